/*
 * Paints a scrollable panel for one theme, laid out top to bottom: a header with the theme name, a
 * count of set pointers and an apply button; a large preview of the selected pointer with file
 * details and replace and reset buttons; and a grid of 17 pointer tiles. SetTheme loads each
 * pointer's animation through Loader, and DoLayout places every rectangle in content coordinates.
 * OnPaint shifts those rectangles by the scroll and slide offsets, and Hit maps mouse points back
 * the same way. Mouse handlers only record hover and press ids and raise the three events. Nothing
 * in this class calls Step, so the owner must call it with elapsed time to ease every animated
 * value, advance pointer frames and invalidate what changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>全幅プレビュー型のコンテンツビュー。選択中テーマの各カーソルをタイルで一覧し、選択カーソルを大きく表示する。</summary>
class ContentView : Control
{
    /// <summary>
    /// A null Theme makes Hit return null and OnPaint draw only the empty-state text; Paths is
    /// indexed 0–16 in step with the tiles.
    /// </summary>
    public Theme Theme;
    public bool IsActive;
    /// <summary>
    /// Index 0–16 of the selected pointer, shown in the large preview and passed to PickClicked and
    /// ClearClicked; a mouse-down on a tile sets it.
    /// </summary>
    public int Sel;
    /// <summary>
    /// Called once per pointer path in SetTheme; a null result makes that tile show the dashed "標準"
    /// placeholder and disables reset for it.
    /// </summary>
    public Func<string, CursorAnim> Loader;
    public event Action ApplyClicked;
    public event Action<int> PickClicked, ClearClicked;

    /// <summary>
    /// These per-pointer arrays share the tile index: the loaded animation, the current position in
    /// its Steps sequence, and the TickCount at which that position next advances.
    /// </summary>
    private readonly CursorAnim[] anims = new CursorAnim[17];
    private readonly int[] steps = new int[17];
    private readonly int[] nextTick = new int[17];
    private readonly RectangleF[] tiles = new RectangleF[17];
    /// <summary>
    /// Keyed by hit ids such as "apply" or "tile3" and eased between 0 and 1 by Step; ring holds
    /// the selection outline strength for each tile.
    /// </summary>
    private readonly Dictionary<string, float> hov = new Dictionary<string, float>();
    private readonly Dictionary<string, float> prs = new Dictionary<string, float>();
    private float[] ring = new float[17];
    /// <summary>
    /// Starts at 1, so the first paint has no fade; SetTheme drops it to 0 to replay the fade and
    /// slide-in.
    /// </summary>
    private float fade = 1f;
    private RectangleF titleR, subR, applyR, heroR, heroPrev, heroInfo, pickR, clearR, sectionR;
    private float contentH;
    private string hoverId, pressId;
    /// <summary>
    /// scroll is the drawn offset and eases toward scrollT; only scrollT is moved by the wheel and
    /// clamped.
    /// </summary>
    private float scroll, scrollT;
    private float barA;
    /// <summary>
    /// barUntil and toastUntil are TickCount deadlines. Step eases barA and toastA toward 1 before
    /// the deadline and toward 0 after it.
    /// </summary>
    private int barUntil;
    private string toast;
    private float toastA;
    private int toastUntil;
    /// <summary>
    /// Set by the owner during a drag; Step eases dropA from it so the drop overlay fades in and
    /// out.
    /// </summary>
    public bool Dropping;
    private float dropA;

    public ContentView()
    {
        // Every pixel, including the background, is painted in OnPaint through a back buffer, and
        // a resize repaints the whole control.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = UI.MainBg;
    }

    /// <summary>テーマを切り替える。アニメーション定義は Loader 経由で読む。</summary>
    public void SetTheme(Theme t, bool active, bool animate)
    {
        // True when switching to a different theme, or to or from none. Reloading the same theme
        // (same Name and IsSystem) therefore keeps the scroll position and skips the fade.
        bool changed = Theme == null || t == null || Theme.Name != t.Name || Theme.IsSystem != t.IsSystem;
        Theme = t; IsActive = active;
        for (int i = 0; i < 17; i++)
        {
            anims[i] = t == null || Loader == null ? null : Loader(t.Paths[i]);
            steps[i] = 0;
            // The first frame change is scheduled after frame 0's delay; a pointer with no
            // animation just gets the current tick.
            nextTick[i] = Environment.TickCount + (anims[i] != null ? anims[i].Delays[0] : 0);
        }
        if (changed && animate) { fade = 0f; scroll = scrollT = 0f; }
        // Layout is redone because the apply button's width depends on IsActive through its label.
        DoLayout();
        Invalidate();
    }

    public void ShowToast(string text) { toast = text; toastUntil = Environment.TickCount + 2600; }

    // ホバーとプレスの現在値（0〜1）。未登録は 0。
    private float Hv(string id) { float v; hov.TryGetValue(id, out v); return v; }
    private float Pr(string id) { float v; prs.TryGetValue(id, out v); return v; }

    /// <summary>クライアント幅からヘッダー、ヒーロー、見出し、タイルグリッドの位置を計算する。</summary>
    private void DoLayout()
    {
        // Margins are 36 scaled units, and the content width never falls below 300 scaled units,
        // so narrow windows clip instead of collapsing.
        float m = UI.Pf(36f), pad = m;
        float w = Math.Max(UI.Pf(300f), Width - m * 2);
        float y = UI.Pf(30f);
        using (Graphics g = CreateGraphics())
        {
            UI.Quality(g);
            string lab = IsActive ? "✓ 使用中" : "このテーマを使う";
            // The apply button is sized to its label plus 40, and the title and subtitle take the
            // remaining header width minus a 20 gap.
            float ah = UI.Measure(g, lab, UI.F(10f, true)).Width + UI.Pf(40f);
            applyR = new RectangleF(pad + w - ah, y + UI.Pf(8f), ah, UI.Pf(38f));
            titleR = new RectangleF(pad, y, w - ah - UI.Pf(20f), UI.Pf(42f));
            subR = new RectangleF(pad, y + UI.Pf(42f), w - ah - UI.Pf(20f), UI.Pf(22f));
            y += UI.Pf(86f);
            heroR = new RectangleF(pad, y, w, UI.Pf(208f));
            heroPrev = new RectangleF(heroR.X + UI.Pf(20f), heroR.Y + UI.Pf(20f), UI.Pf(168f), UI.Pf(168f));
            heroInfo = new RectangleF(heroPrev.Right + UI.Pf(28f), heroR.Y + UI.Pf(28f), heroR.Right - heroPrev.Right - UI.Pf(52f), UI.Pf(120f));
            // The pick and reset buttons are bottom-aligned in the hero card: 36 tall, with 24
            // below them.
            float rowY = heroR.Bottom - UI.Pf(24f) - UI.Pf(36f);
            float pw = UI.Measure(g, "ファイルを選ぶ…", UI.F(10f, true)).Width + UI.Pf(36f);
            float cw = UI.Measure(g, "標準に戻す", UI.F(10f, true)).Width + UI.Pf(36f);
            pickR = new RectangleF(heroInfo.X, rowY, pw, UI.Pf(36f));
            clearR = new RectangleF(pickR.Right + UI.Pf(10f), rowY, cw, UI.Pf(36f));
            y = heroR.Bottom + UI.Pf(34f);
        }
        sectionR = new RectangleF(pad, y, w, UI.Pf(26f));
        y += UI.Pf(60f);
        // カーソル一覧はグリッドを取る — 列数は幅から1列以上、各セルはプレビュー + 名前
        {
            float gap = UI.Pf(16f);
            float minTile = UI.Pf(134f);
            // With gap 16 and minimum tile 134, a 760 width gives (760+16)/(134+16) = 5 columns,
            // each (760−64)/5 = 139.2 wide and 165.2 tall; the 17 tiles then fill 4 rows.
            int cols = Math.Max(1, (int)((w + gap) / (minTile + gap)));
            float tw = (w - gap * (cols - 1)) / cols;
            float th = tw + UI.Pf(26f);
            for (int i = 0; i < 17; i++) tiles[i] = new RectangleF(pad + (i % cols) * (tw + gap), y + (i / cols) * (th + gap), tw, th);
            // The last tile ends the content, so its bottom plus the margin is the scrollable
            // height.
            contentH = tiles[16].Bottom + pad;
            ClampScroll();
        }
    }

    /// <summary>
    /// The target may run from 0 to contentH minus Height. If the content is shorter than the
    /// control, it is forced to 0.
    /// </summary>
    private void ClampScroll() { scrollT = Math.Max(0f, Math.Min(scrollT, Math.Max(0f, contentH - Height))); }

    protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

    // ---- 入力 ----

    // テーマ切替時のフェードに合わせた縦方向のずらし量。
    private float Slide { get { return (1f - fade) * UI.Pf(14f); } }

    /// <summary>
    /// Returns the id of the element under a client point, or null. Earlier checks win, apply only
    /// counts when the theme is not active, and clear only counts when the selected pointer has an
    /// animation.
    /// </summary>
    private string Hit(Point p)
    {
        if (Theme == null) return null;
        // The point is converted to content coordinates, the inverse of the translation used in
        // OnPaint and Inv.
        PointF q = new PointF(p.X, p.Y + scroll - Slide);
        if (applyR.Contains(q) && !IsActive) return "apply";
        if (pickR.Contains(q)) return "pick";
        if (clearR.Contains(q) && anims[Sel] != null) return "clear";
        if (heroPrev.Contains(q)) return "heroprev";
        for (int i = 0; i < 17; i++) if (tiles[i].Contains(q)) return "tile" + i;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        hoverId = Hit(e.Location);
        // The hand cursor appears over any interactive element. Hover visuals follow later, in
        // Step.
        Cursor = hoverId != null ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { hoverId = null; pressId = null; base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // タイルは押した時点で選択を切り替える。
        Focus();
        pressId = Hit(e.Location);
        if (pressId != null && pressId.StartsWith("tile"))
        {
            // Characters after the "tile" prefix give the index, so selection changes on press,
            // before any click completes.
            Sel = int.Parse(pressId.Substring(4));
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        string now = Hit(e.Location);
        // An action fires only when the release lands on the same element as the press. A
        // right-click on a tile clears Sel, which the press already set to that tile.
        if (now != null && now == pressId)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (now == "apply" && ApplyClicked != null) ApplyClicked();
                if ((now == "pick" || now == "heroprev") && PickClicked != null) PickClicked(Sel);
                if (now == "clear" && ClearClicked != null) ClearClicked(Sel);
            }
            else if (e.Button == MouseButtons.Right && now.StartsWith("tile") && ClearClicked != null && anims[Sel] != null) ClearClicked(Sel);
        }
        pressId = null;
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        string id = Hit(e.Location);
        // ダブルクリックしたタイルはファイル選択を開く。
        if (id != null && id.StartsWith("tile") && e.Button == MouseButtons.Left && PickClicked != null)
            PickClicked(Sel);
        base.OnMouseDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Positive Delta (wheel up) lowers the target and moves toward the top. One notch of 120
        // moves it by 120 × Pf(0.9).
        scrollT -= e.Delta * UI.Pf(0.9f);
        ClampScroll();
        // Keeps the scrollbar visible for 900 ms after each wheel notch.
        barUntil = Environment.TickCount + 900;
        base.OnMouseWheel(e);
    }

    // ---- アニメーション 1 フレームの進行 ----

    private bool Anim(Dictionary<string, float> d, string id, bool on, float dt, float k)
    {
        // Eases one hover or press value toward 1 or 0. It returns false once Ease yields no
        // change, so settled elements stop being invalidated.
        float v; d.TryGetValue(id, out v);
        float to = UI.Ease(v, on ? 1f : 0f, dt, k);
        if (to == v) return false;
        d[id] = to;
        return true;
    }

    /// <summary>汚れた矩形を、スクロール・スライドの現在オフセットと拡張量を考慮して無効化する。</summary>
    private void Inv(RectangleF r, float grow)
    {
        // Maps a content rectangle to client coordinates and grows it, so shadows and lifts drawn
        // outside it are repainted too.
        r.Offset(0, Slide - scroll);
        r.Inflate(grow, grow);
        Invalidate(Rectangle.Ceiling(r));
    }

    public bool Step(float dt)
    {
        // ef は全体の再描画、busy は部分再描画が必要なことを示す。
        bool ef = false, busy = false;
        // The ids and rectangles are parallel arrays; their order must match.
        string[] ids = { "apply", "pick", "clear", "heroprev" };
        RectangleF[] rs = { applyR, pickR, clearR, heroPrev };
        for (int i = 0; i < ids.Length; i++)
        {
            var h = Anim(hov, ids[i], hoverId == ids[i], dt, 20f);
            var p = Anim(prs, ids[i], pressId == ids[i], dt, 32f);
            if (h || p) { Inv(rs[i], UI.Pf(12f)); busy = true; }
        }
        for (int i = 0; i < 17; i++)
        {
            string id = "tile" + i;
            var h = Anim(hov, id, hoverId == id, dt, 16f);
            var p = Anim(prs, id, pressId == id, dt, 32f);
            // The selection ring eases toward 1 for the selected tile and 0 for the others, so
            // switching tiles fades one ring out while the other fades in.
            float sel = UI.Ease(ring[i], Sel == i ? 1f : 0f, dt, 18f);
            bool rc = sel != ring[i];
            ring[i] = sel;
            // The 26 margin leaves room for the hover lift and shadows drawn around the tile.
            if (h || p || rc) { Inv(tiles[i], UI.Pf(26f)); busy = true; }
        }
        float fv = UI.Ease(fade, 1f, dt, 11f);
        if (fv != fade) { fade = fv; ef = true; }
        float sv = UI.Ease(scroll, scrollT, dt, 16f);
        if (sv != scroll)
        {
            // Scrolling in motion keeps the scrollbar shown for at least 600 ms more.
            scroll = sv; ef = true; barUntil = Math.Max(barUntil, Environment.TickCount + 600);
        }
        // The bar target is 1 only before the deadline and only when the content is taller than
        // the control.
        int bt = (Environment.TickCount < barUntil && contentH > Height) ? 1 : 0;
        sv = UI.Ease(barA, bt, dt, 10f);
        if (sv != barA) { barA = sv; Invalidate(new Rectangle(Width - UI.P(16f), 0, UI.P(16f), Height)); busy = true; }
        int tt = (toast != null && Environment.TickCount < toastUntil) ? 1 : 0;
        sv = UI.Ease(toastA, tt, dt, 14f);
        // Only the bottom 110-unit strip is repainted, which is where PaintOverlays draws the
        // toast.
        if (sv != toastA) { toastA = sv; Invalidate(new Rectangle(0, Height - UI.P(110f), Width, UI.P(110f))); busy = true; }
        sv = UI.Ease(dropA, Dropping ? 1f : 0f, dt, 16f);
        if (sv != dropA) { dropA = sv; ef = true; }
        // 各カーソルのコマを進め、絵が変わったタイルと、選択中ならヒーロープレビューも再描画する。
        int now = Environment.TickCount;
        for (int i = 0; i < 17; i++)
        {
            CursorAnim a = anims[i];
            // Pointers without animation or with a single step never advance. The subtraction
            // keeps the due-time test correct when TickCount wraps.
            if (a == null || a.Steps.Count < 2 || now - nextTick[i] < 0) continue;
            int prev = a.Steps[steps[i]];
            // The position wraps to the start, and the next due time uses that step's own delay.
            steps[i] = (steps[i] + 1) % a.Steps.Count;
            nextTick[i] = now + a.Delays[steps[i]];
            // Partial invalidation is skipped when a full repaint is already queued, and also when
            // the new step shows the same frame.
            if (!ef && a.Steps[steps[i]] != prev)
            {
                Inv(tiles[i], UI.Pf(4f));
                if (i == Sel) Inv(heroPrev, UI.Pf(2f));
            }
        }
        if (ef) Invalidate();
        // Returns true while anything moved this frame.
        return ef || busy;
    }

    // ---- 描画 ----

    private Bitmap Frame(int i)
    {
        CursorAnim a = anims[i];
        // The modulo keeps the index inside Steps even if the stored position exceeds its length.
        return a != null ? a.Frames[a.Steps[steps[i] % a.Steps.Count]] : null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        UI.Quality(g);
        g.Clear(UI.MainBg);
        if (Theme == null)
        {
            // With no theme, only the two centered messages and the overlays are drawn.
            UI.Text(g, "テーマがありません", UI.F(16f, true), UI.Ink2, new RectangleF(0, 0, Width, Height - UI.Pf(30f)), StringAlignment.Center, StringAlignment.Center);
            UI.Text(g, "左下の「テーマを追加」から、フォルダか ZIP を選んでください", UI.F(10f, false), UI.Ink3, new RectangleF(0, UI.Pf(30f), Width, Height - UI.Pf(30f)), StringAlignment.Center, StringAlignment.Center);
            PaintOverlays(g);
            return;
        }
        // スクロールとスライドは平行移動で反映する。
        GraphicsState cs = g.Save();
        // Every content rectangle is drawn shifted by the slide minus the scroll.
        g.TranslateTransform(0f, Slide - scroll);
        // The clip rectangle is mapped into content coordinates so sections outside the repainted
        // area can be skipped. For example, with scroll 200 and no slide, clip Y 0 becomes content
        // Y 200.
        RectangleF vt = new RectangleF(e.ClipRectangle.X, e.ClipRectangle.Y - Slide + scroll, e.ClipRectangle.Width, e.ClipRectangle.Height);
        // ---- ヘッダー ----
        if (vt.IntersectsWith(RectangleF.Union(titleR, applyR)) || vt.IntersectsWith(subR))
        {
        UI.Text(g, Theme.Name, UI.F(22f, true), UI.Ink, titleR, StringAlignment.Near, StringAlignment.Center);
        // Counts pointers whose animation loaded, for example "12 / 17".
        int set = anims.Count(a => a != null);
        string sub = (Theme.IsSystem ? "Windows 付属のテーマ ・ " : "") + set + " / " + 17 + " 個のカーソルを設定済み";
        UI.Text(g, sub, UI.F(10f, false), UI.Ink2, subR, StringAlignment.Near, StringAlignment.Center);
        if (IsActive)
        {
            UI.FillRound(g, applyR, applyR.Height / 2f, Color.FromArgb(222, 245, 228));
            UI.Text(g, "✓ 使用中", UI.F(10f, true), Color.FromArgb(30, 140, 60), applyR, StringAlignment.Center, StringAlignment.Center);
        }
        else UI.Pill(g, applyR, "このテーマを使う", "primary", Hv("apply"), Pr("apply"), true);
        }
        // ---- ヒーロープレビュー ----
        if (vt.IntersectsWith(RectangleF.Inflate(heroR, UI.Pf(20f), UI.Pf(20f))))
        {
        UI.DrawShadow(g, heroR, UI.P(18f), UI.P(16f), 34, UI.Pf(6f), 1f);
        UI.FillRound(g, heroR, UI.Pf(18f), Color.White);
        float hv = Hv("heroprev");
        UI.PreviewBg(g, heroPrev, UI.Pf(14f));
        if (hv > 0.01f) UI.FillRound(g, heroPrev, UI.Pf(14f), Color.FromArgb((int)(18 * hv), 0, 90, 255));
        Bitmap hf = Frame(Sel);
        if (hf != null) UI.DrawCursorImage(g, hf, RectangleF.Inflate(heroPrev, -UI.Pf(14f), -UI.Pf(14f)));
        else UI.Text(g, "Windows 標準", UI.F(10f, false), UI.Ink3, heroPrev, StringAlignment.Center, StringAlignment.Center);
        RectangleF ir = heroInfo;
        UI.Text(g, Roles.Labels[Sel], UI.F(17f, true), UI.Ink, new RectangleF(ir.X, ir.Y, ir.Width, UI.Pf(34f)), StringAlignment.Near, StringAlignment.Center);
        // An empty path shows the default message; otherwise it shows the file name after
        // expanding environment variables.
        string fn = string.IsNullOrEmpty(Theme.Paths[Sel]) ? "Windows 標準のカーソルを使用" : Path.GetFileName(Environment.ExpandEnvironmentVariables(Theme.Paths[Sel]));
        int i1 = fn.IndexOf("__");
        // Text up to the first "__" is dropped, so "x__arrow.cur" shows "arrow.cur". A "__" at
        // position 0 is kept.
        if (i1 > 0) fn = fn.Substring(i1 + 2);
        UI.Text(g, fn, UI.F(9.5f, false), UI.Ink2, new RectangleF(ir.X, ir.Y + UI.Pf(38f), ir.Width, UI.Pf(22f)), StringAlignment.Near, StringAlignment.Center);
        CursorAnim sa = anims[Sel];
        if (sa != null)
        {
            // For example, "アニメーション ・ 8 コマ ・ 32×32 px". The size is that of the first frame.
            string info = (sa.Frames.Count > 1 ? "アニメーション ・ " + sa.Frames.Count + " コマ" : "静止画") + " ・ " + sa.Frames[0].Width + "×" + sa.Frames[0].Height + " px";
            RectangleF pill = new RectangleF(ir.X, ir.Y + UI.Pf(66f), UI.Measure(g, info, UI.F(8.5f, true)).Width + UI.Pf(20f), UI.Pf(24f));
            UI.FillRound(g, pill, pill.Height / 2f, Color.FromArgb(240, 240, 245));
            UI.Text(g, info, UI.F(8.5f, true), UI.Ink2, pill, StringAlignment.Center, StringAlignment.Center);
        }
        UI.Pill(g, pickR, "ファイルを選ぶ…", "tinted", Hv("pick"), Pr("pick"), true);
        // The reset button is drawn enabled only when the selected pointer has an animation,
        // matching the clear test in Hit.
        UI.Pill(g, clearR, "標準に戻す", "plain", Hv("clear"), Pr("clear"), anims[Sel] != null);
        }
        // ---- カーソル一覧の見出し ----
        UI.Text(g, "すべてのカーソル", UI.F(12.5f, true), UI.Ink, sectionR, StringAlignment.Near, StringAlignment.Center);
        UI.Text(g, "クリックで選択 ・ ダブルクリックで変更 ・ 右クリックで標準に戻す", UI.F(9f, false), UI.Ink3,
                new RectangleF(sectionR.X, sectionR.Bottom + UI.Pf(2f), sectionR.Width, UI.Pf(20f)), StringAlignment.Near, StringAlignment.Center);
        // ---- タイル ----
        for (int i = 0; i < 17; i++)
        {
            RectangleF tile = tiles[i];
            if (!vt.IntersectsWith(RectangleF.Inflate(tile, UI.Pf(20f), UI.Pf(20f)))) continue;
            string id = "tile" + i;
            float hv = Hv(id), pv = Pr(id);
            // A full press shrinks the tile by 3% around its center.
            float sc = 1f - 0.03f * pv;
            // Hover lifts the tile by up to 3 scaled units.
            RectangleF t = new RectangleF(tile.X + tile.Width * (1f - sc) / 2f, tile.Y + tile.Height * (1f - sc) / 2f - UI.Pf(3f) * hv, tile.Width * sc, tile.Height * sc);
            // The shallow and deep shadows cross-fade by the hover value.
            UI.DrawShadow(g, t, UI.P(14f), UI.P(8f), 26, UI.Pf(2f), 1f - hv);
            UI.DrawShadow(g, t, UI.P(14f), UI.P(16f), 46, UI.Pf(7f), hv);
            UI.FillRound(g, t, UI.Pf(14f), Color.White);
            if (ring[i] > 0.01f) UI.StrokeRound(g, RectangleF.Inflate(t, UI.Pf(1.5f), UI.Pf(1.5f)), UI.Pf(15.5f), UI.Alpha(UI.Accent, ring[i]), UI.Pf(2.5f));
            // The preview is a square as wide as the tile minus 10 on each side; the label uses
            // the space below it.
            RectangleF preview = new RectangleF(t.X + UI.Pf(10f), t.Y + UI.Pf(10f), t.Width - UI.Pf(20f), t.Width - UI.Pf(20f));
            UI.PreviewBg(g, preview, UI.Pf(10f));
            Bitmap f = Frame(i);
            if (f != null) UI.DrawCursorImage(g, f, RectangleF.Inflate(preview, -UI.Pf(8f), -UI.Pf(8f)));
            else
            {
                using (Pen pen = new Pen(UI.Ink3, UI.Pf(1.2f)) { DashStyle = DashStyle.Dash })
                using (GraphicsPath p = UI.Round(RectangleF.Inflate(preview, -UI.Pf(10f), -UI.Pf(10f)), UI.Pf(8f))) g.DrawPath(pen, p);
                UI.Text(g, "標準", UI.F(9f, false), UI.Ink3, preview, StringAlignment.Center, StringAlignment.Center);
            }
            // The selected tile's label is bold in the accent color; unset pointers get a dimmer
            // ink.
            UI.Text(g, Roles.Labels[i], UI.F(9f, Sel == i), Sel == i ? UI.Accent : (f != null ? UI.Ink : UI.Ink2),
                new RectangleF(t.X + UI.Pf(6f), preview.Bottom + UI.Pf(2f), t.Width - UI.Pf(12f), t.Bottom - preview.Bottom - UI.Pf(4f)), StringAlignment.Center, StringAlignment.Center);
        }
        // The transform is restored here, so the fade wash, scrollbar and overlays cover the fixed
        // client area. The wash is fully opaque at fade 0 and gone at 1.
        g.Restore(cs);
        // フェードイン中は背景色を重ねて薄く見せる。
        if (fade < 0.999f)
        using (SolidBrush b = new SolidBrush(UI.Alpha(UI.MainBg, 1f - fade))) g.FillRectangle(b, ClientRectangle);
        // スクロールバー
        if (barA > 0.01f && contentH > Height)
        {
            // Height 600 with contentH 1200 gives a track of 584 and a bar of 292. At scroll 300
            // the bar sits at 8 + 292 × 0.5 = 154.
            float th = Height - UI.Pf(16f);
            float barH = Math.Max(UI.Pf(40f), th * Height / contentH);
            float y = UI.Pf(8f) + (th - barH) * (scroll / Math.Max(1f, contentH - Height));
            UI.FillRound(g, new RectangleF(Width - UI.Pf(9f), y, UI.Pf(5f), barH), UI.Pf(2.5f), Color.FromArgb((int)(90 * barA), 0, 0, 0));
        }
        PaintOverlays(g);
    }

    // ドラッグ中の枠とトーストは、カーソルのスクロールやスライドの状態とは無関係に描く。
    private void PaintOverlays(Graphics g)
    {
        // The drop overlay whitens the whole control and draws a dashed frame 24 units inside the
        // edges; its alpha follows dropA.
        if (dropA > 0.01f)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(215 * dropA), 245, 248, 255))) g.FillRectangle(b, ClientRectangle);
            RectangleF r = RectangleF.Inflate(ClientRectangle, -UI.Pf(24f), -UI.Pf(24f));
            using (Pen pen = new Pen(UI.Alpha(UI.Accent, dropA), UI.Pf(2.5f)) { DashStyle = DashStyle.Dash })
            using (GraphicsPath p = UI.Round(r, UI.Pf(20f))) g.DrawPath(pen, p);
            UI.Text(g, "ドロップしてテーマを追加（フォルダ・ZIP）", UI.F(16f, true), UI.Alpha(UI.Accent, dropA), r, StringAlignment.Center, StringAlignment.Center);
        }
        if (toastA > 0.01f && toast != null)
        {
            Font f = UI.F(10f, true);
            // The toast is as wide as its text plus 44, but never wider than the control minus 40.
            float tw = Math.Min(Width - UI.Pf(40f), UI.Measure(g, toast, f).Width + UI.Pf(44f));
            // As toastA rises from 0 to 1, the toast slides up 18 units into its final place, 28
            // above the bottom edge.
            RectangleF tr = new RectangleF((Width - tw) / 2f, Height - UI.Pf(28f) - UI.Pf(42f) + (1f - toastA) * UI.Pf(18f), tw, UI.Pf(42f));
            UI.DrawShadow(g, tr, UI.P(21f), UI.P(12f), 60, UI.Pf(4f), toastA);
            UI.FillRound(g, tr, tr.Height / 2f, Color.FromArgb((int)(235 * toastA), 36, 36, 40));
            UI.Text(g, toast, f, UI.Alpha(Color.White, toastA), tr, StringAlignment.Center, StringAlignment.Center);
        }
    }
}
