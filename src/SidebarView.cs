/*
 * Draws a scrollable, grouped list of themes and a two-button footer, all painted by hand.
 * DoLayout turns Themes into Row entries in content coordinates and places the footer buttons; hit
 * tests and painting both shift those rows by ListTop and the current scroll. Mouse and key
 * handlers only set targets (scrollT, Selected, hover, hoverBtn, pressBtn) and raise events, while
 * Step eases the shown values toward those targets and invalidates. SetThemes or a resize must run
 * DoLayout before rows are read, since ItemRect, HitItem and painting use only the rows list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>左のサイドバー。スクロールする一覧と下部ボタン帯。
///  - 選択ハイライトはバネで選択行へ追従する
///  - 行にカーソルのサムネイル + マイテーマ/Windows 付属の見出し
///  - 下部は「テーマを追加」と「⋯」のボタン
/// Step はタイマーから呼ばれ、静止しているときは false を返す。</summary>
class SidebarView : Control {
    /// <summary>
    /// Raised on left mouse-down, right mouse-up or the arrow keys, always after Selected already
    /// holds the new index.
    /// </summary>
    public event Action<int> SelectedChanged;     // クリック（値は直ちに反映）
    public event Action<int> ItemActivated;       // ダブルクリック/Enter
    public event Action<int, Point> ItemMenu;     // 右クリック
    public event Action<Point> AddClicked, MoreClicked;
    public Func<string, Bitmap> Thumb;            // カーソルのパス → サムネイル
    public static Image Logo;

    /// <summary>
    /// An index into this list is what rows, Selected, hover, hov and every event carry.
    /// </summary>
    public List<Theme> Themes = new List<Theme>();
    public int Selected = -1;
    /// <summary>
    /// A theme gets the badge only when both its Name and its IsSystem flag match these two values.
    /// </summary>
    string activeName = ""; bool activeSys;       // 「使用中」バッジ

    List<Row> rows = new List<Row>();
    /// <summary>
    /// scroll is the offset being shown and scrollT the target it eases toward; contentH is the
    /// full list height in content coordinates.
    /// </summary>
    float scroll, scrollT, contentH;
    int hover = -1, press = -1;
    /// <summary>
    /// Per-theme hover fade between 0 and 1, keyed by theme index; a missing key reads as 0.
    /// </summary>
    Dictionary<int, float> hov = new Dictionary<int, float>();
    string hoverBtn, pressBtn;
    /// <summary>
    /// H fields are hover fades and P fields are press fades for the footer buttons, each between 0
    /// and 1.
    /// </summary>
    float addH, moreH, addP, moreP;
    RectangleF addR, moreR;

    float ListTop      { get { return UI.Pf(70f); } }
    float BottomBar    { get { return UI.Pf(62f); } }
    float ListH        { get { return Height - ListTop - BottomBar; } }

    public SidebarView() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = UI.SideBg;
    }

    /// <summary>
    /// Setting hlY to -1 makes the next Step place the highlight on the selected row at once,
    /// rather than sliding it from a row of the old list.
    /// </summary>
    public void SetThemes(List<Theme> t, int sel) { Themes = t; Selected = sel; DoLayout(); hlY = -1; Invalidate(); }
    public void SetActive(string name, bool sys) { activeName = name; activeSys = sys; Invalidate(); }

    // 行割り: 「マイテーマ / Windows 付属」見出し + 48px の行
    void DoLayout() {
        // Worked example in Pf units: one user theme, then one system theme, gives heading 0–30,
        // row 30–78, y=80, a 10 gap to 90, heading 90–120, row 120–168, y=170, and contentH=178.
        rows.Clear();
        float y = 0, pad = UI.Pf(10f), w = Width - UI.Pf(20f), rh = UI.Pf(48f), hh = UI.Pf(30f);
        bool seenUser = false, seenSys = false;
        for (int i = 0; i < Themes.Count; i++) {
            if (!Themes[i].IsSystem && !seenUser) { rows.Add(new Row { Header = "マイテーマ", R = new RectangleF(pad, y, w, hh) }); y += hh; seenUser = true; }
            if (Themes[i].IsSystem && !seenSys) { if (seenUser) y += UI.Pf(10); rows.Add(new Row { Header = "Windows 付属", R = new RectangleF(pad, y, w, hh) }); y += hh; seenSys = true; }
            rows.Add(new Row { Index = i, R = new RectangleF(pad, y, w, rh) });
            y += rh + UI.Pf(2);
        }
        contentH = y + UI.Pf(8);
        float top = Height - BottomBar;
        addR = new RectangleF(UI.Pf(12), top + UI.Pf(14), UI.Pf(150), UI.Pf(34));           // 「テーマを追加」
        moreR = new RectangleF(Width - UI.Pf(12) - UI.Pf(34), top + UI.Pf(14), UI.Pf(34), UI.Pf(34)); // ⋯
        ClampScroll();
    }
    /// <summary>
    /// The target stays in 0..contentH−ListH; when the content is shorter than the list area, the
    /// upper bound is 0 and the list cannot scroll.
    /// </summary>
    void ClampScroll() { scrollT = Math.Max(0, Math.Min(scrollT, Math.Max(0, contentH - ListH))); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

    RectangleF? ItemRect(int index) {
        foreach (var r in rows) if (r.Index == index) return r.R;
        return null;
    }
    public void EnsureVisible(int index) {
        // Only the target moves, by the least amount that brings the row fully into view; Step
        // then eases scroll toward it.
        var rr = ItemRect(index); if (!rr.HasValue) return;
        if (rr.Value.Y < scrollT) scrollT = rr.Value.Y;
        if (rr.Value.Bottom > scrollT + ListH) scrollT = rr.Value.Bottom - ListH;
        ClampScroll();
    }

    // ---- 選択ハイライト: Y 座標だけをバネで補間する ----
    float hlY = -1;

    public bool Step(float dt) {
        bool dirty = false;
        // Each value eases toward its target, and any value that changes sets dirty, so Step
        // returns false only when every animation has settled.
        float ns = UI.Ease(scroll, scrollT, dt, 18f);
        if (ns != scroll) { scroll = ns; dirty = true; }
        var tr = Selected >= 0 ? ItemRect(Selected) : null;
        if (tr.HasValue) {
            // Row Y values are never negative, so -1 works as a "not placed yet" mark.
            if (hlY < 0f) { hlY = tr.Value.Y; dirty = true; }               // 最初の1コマは飛ばさず置く
            float nh = UI.Ease(hlY, tr.Value.Y, dt, 20f);
            if (nh != hlY) { hlY = nh; dirty = true; }
        }
        for (int i = 0; i < Themes.Count; i++) {
            float h; hov.TryGetValue(i, out h);
            // Fades run for every theme, so a row that loses hover keeps fading out until it
            // reaches 0.
            float nah = UI.Ease(h, hover == i ? 1f : 0f, dt, 22f);
            if (nah != h) { hov[i] = nah; dirty = true; }
        }
        float a = UI.Ease(addH, hoverBtn == "add" ? 1f : 0f, dt, 22f); if (a != addH) { addH = a; dirty = true; }
        float m = UI.Ease(moreH, hoverBtn == "more" ? 1f : 0f, dt, 22f); if (m != moreH) { moreH = m; dirty = true; }
        // Press fades use a higher rate than the hover fades.
        float ap = UI.Ease(addP, pressBtn == "add" ? 1f : 0f, dt, 30f); if (ap != addP) { addP = ap; dirty = true; }
        float mp = UI.Ease(moreP, pressBtn == "more" ? 1f : 0f, dt, 30f); if (mp != moreP) { moreP = mp; dirty = true; }
        if (dirty) Invalidate();
        return dirty;   // false = 静止
    }

    // ---- 当たり ----
    int HitItem(Point p) {
        // The footer and the top header return -1 even if a row extends under them. The mouse Y is
        // then turned into content Y: with ListTop 70 and scroll 0, a mouse Y of 100 maps to 30.
        if (p.Y < ListTop || p.Y > Height - BottomBar) return -1;
        float y = p.Y - ListTop + scroll;
        // Heading rows have Index -1 and are never hit.
        foreach (var r in rows) if (r.Index >= 0 && r.R.Contains(p.X, y)) return r.Index;
        return -1;
    }
    string HitBtn(Point p) {
        if (addR.Contains(p)) return "add";
        if (moreR.Contains(p)) return "more";
        return null;
    }

    // ---- 入力 ----
    protected override void OnMouseMove(MouseEventArgs e) {
        hover = HitItem(e.Location);
        hoverBtn = HitBtn(e.Location);
        Cursor = (hover >= 0 || hoverBtn != null) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; hoverBtn = null; pressBtn = null; base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e) {
        Focus();
        press = HitItem(e.Location);
        pressBtn = HitBtn(e.Location);
        // The selection changes on a left press, not on release, and is not raised again when the
        // row is already selected.
        if (press >= 0 && e.Button == MouseButtons.Left && press != Selected) {
            Selected = press;
            // The handler is copied to a local before the null check; the other events follow the
            // same pattern.
            var h = SelectedChanged; if (h != null) h(press);
        }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        string bt = HitBtn(e.Location);
        // A button click counts only when the left-button press and release land on the same
        // button. The point passed is the button's top-left corner, truncated to int.
        if (bt != null && bt == pressBtn && e.Button == MouseButtons.Left) {
            if (bt == "add") { var h = AddClicked; if (h != null) h(new Point((int)addR.X, (int)addR.Y)); }
            if (bt == "more") { var h = MoreClicked; if (h != null) h(new Point((int)moreR.X, (int)moreR.Y)); }
        }
        int idx = HitItem(e.Location);
        // A right-click selects the row first, then raises ItemMenu with the mouse point in
        // control coordinates.
        if (e.Button == MouseButtons.Right && idx >= 0) {
            if (idx != Selected) { Selected = idx; var h = SelectedChanged; if (h != null) h(idx); }
            var m = ItemMenu; if (m != null) m(idx, e.Location);
        }
        press = -1; pressBtn = null;
        base.OnMouseUp(e);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        int idx = HitItem(e.Location);
        if (idx >= 0 && e.Button == MouseButtons.Left) { var h = ItemActivated; if (h != null) h(idx); }
        base.OnMouseDoubleClick(e);
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        // One wheel notch of 120 moves the target by 120 × UI.Pf(0.6f); a positive delta scrolls
        // up.
        scrollT -= e.Delta * UI.Pf(0.6f);
        ClampScroll();
        base.OnMouseWheel(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        int ni = Selected;
        // With nothing selected (-1), both Down and Up select index 0. With an empty list, Down
        // gives -1, and the ni >= 0 check skips it.
        if (e.KeyCode == Keys.Down) ni = Math.Min(Themes.Count - 1, Selected + 1);
        if (e.KeyCode == Keys.Up) ni = Math.Max(0, Selected - 1);
        if (e.KeyCode == Keys.Return && Selected >= 0) { var ha = ItemActivated; if (ha != null) ha(Selected); }
        if (ni != Selected && ni >= 0) { Selected = ni; EnsureVisible(ni); var h = SelectedChanged; if (h != null) h(ni); }
        base.OnKeyDown(e);
    }
    /// <summary>
    /// Arrow keys are marked as input keys so that OnKeyDown receives them instead of focus
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys k) { return k == Keys.Up || k == Keys.Down || base.IsInputKey(k); }

    // ---- 描画 ----
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; UI.Quality(g);
        g.Clear(UI.SideBg);

        // ヘッダー（ロゴ + 「カーソル」）
        float tx = UI.Pf(22f);
        if (Logo != null) {
            var gs = g.Save(); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(Logo, new RectangleF(UI.Pf(20f), UI.Pf(22f), UI.Pf(32f), UI.Pf(32f))); g.Restore(gs);
            tx = UI.Pf(60f);
        }
        UI.Text(g, "カーソル", UI.F(17f, true), UI.Ink,
            new RectangleF(tx, UI.Pf(20f), Width - tx - UI.Pf(20f), UI.Pf(36f)), StringAlignment.Near, StringAlignment.Center);

        // 一覧（スクロール変換の中）
        var clip = new RectangleF(0, ListTop, Width, ListH);
        // Inside this block, drawing uses content coordinates, offset by ListTop minus scroll and
        // clipped to the list area.
        var st = g.Save(); g.SetClip(clip); g.TranslateTransform(0, ListTop - scroll);
        var itemR = Selected >= 0 ? ItemRect(Selected) : null;
        if (itemR.HasValue && hlY >= 0f) {
            var hl = new RectangleF(itemR.Value.X, hlY, itemR.Value.Width, itemR.Value.Height);
            UI.DrawShadow(g, hl, UI.P(10f), UI.P(6f), 40, UI.Pf(2f), 1f);    // 浮いた面の影
            UI.FillRound(g, hl, UI.Pf(10f), UI.Accent);
        }
        foreach (var r in rows) {
            var rr = r.R;
            if (r.Header != null) {
                UI.Text(g, r.Header, UI.F(8.5f, true), UI.Ink3, new RectangleF(rr.X + UI.Pf(10), rr.Y + UI.Pf(6), rr.Width, rr.Height - UI.Pf(6)), StringAlignment.Near, StringAlignment.Center);
                continue;
            }
            var th = Themes[r.Index];
            // 選択ハイライトとの重なり具合（0〜1）
            float sel = 0f;
            // sel measures how far the sliding highlight covers this row: a highlight 24 into a
            // 48-high row gives 0.5. It blends thumbnail, text and badge colours toward their
            // selected look.
            if (itemR.HasValue && hlY >= 0f) sel = Math.Max(0f, 1f - Math.Abs(hlY - rr.Y) / rr.Height);
            float h; hov.TryGetValue(r.Index, out h);
            // The selected row gets no hover tint, because the highlight already covers it.
            if (h > 0.01f && r.Index != Selected) UI.FillRound(g, rr, UI.Pf(10), Color.FromArgb((int)(14 * h), 0, 0, 0));
            // カーソルのサムネイル
            var thumbR = new RectangleF(rr.X + UI.Pf(8), rr.Y + UI.Pf(7), UI.Pf(34), UI.Pf(34));
            UI.FillRound(g, thumbR, UI.Pf(8), UI.Mix(Color.White, Color.FromArgb(70, 255, 255, 255), sel));
            var imageR = thumbR; imageR.Inflate(-UI.Pf(3), -UI.Pf(3));
            // When Thumb is null or returns null, the system arrow cursor is drawn instead, and
            // any exception from that drawing is ignored.
            var bmp = Thumb != null ? Thumb(th.Paths[0]) : null;
            if (bmp != null) UI.DrawCursorImage(g, bmp, imageR);
            else { try { Cursors.Arrow.DrawStretched(g, Rectangle.Round(imageR)); } catch { } }
            // 名前 + 使用中バッジ
            bool inUse = th.Name == activeName && th.IsSystem == activeSys;
            float nx = thumbR.Right + UI.Pf(10);
            // The name's text box is shortened by the badge width, so a long name stops before the
            // pill.
            float bw = inUse ? UI.Pf(48f) : 0f;
            UI.Text(g, th.Name, UI.F(10f, inUse), UI.Mix(UI.Ink, Color.White, sel),
                new RectangleF(nx, rr.Y, rr.Right - nx - bw - UI.Pf(10), rr.Height), StringAlignment.Near, StringAlignment.Center);
            if (inUse) { // 緑のピル
                var bdg = new RectangleF(rr.Right - bw - UI.Pf(8), rr.Y + (rr.Height - UI.Pf(20)) / 2f, bw, UI.Pf(20));
                UI.FillRound(g, bdg, bdg.Height / 2, UI.Mix(Color.FromArgb(220, 245, 226), Color.FromArgb(60, 255, 255, 255), sel));
                UI.Text(g, "使用中", UI.F(7.5f, true), UI.Mix(Color.FromArgb(30, 140, 60), Color.White, sel), bdg, StringAlignment.Center, StringAlignment.Center);
            }
        }
        g.Restore(st);

        // スクロールしているときだけ一覧の上端に区切り線
        if (scroll > 1f) using (var pen = new Pen(UI.Line)) g.DrawLine(pen, 0, ListTop, Width, ListTop);

        // --- 下部ボタン帯
        float sb = Height - BottomBar;
        using (var pen = new Pen(UI.Line)) g.DrawLine(pen, 0, sb, Width, sb);    // 帯の上端
        // A press shrinks the button about its centre: when fully pressed, sc is 0.96, so 150 wide
        // becomes 144, shifted right by 3.
        var r2 = addR; float sc = 1f - 0.04f * addP; // 押下で少し縮む
        r2 = new RectangleF(r2.X + r2.Width * (1 - sc) / 2, r2.Y + r2.Height * (1 - sc) / 2, r2.Width * sc, r2.Height * sc);
        if (addH > 0.01f) UI.FillRound(g, r2, r2.Height / 2, Color.FromArgb((int)(16 * addH), 0, 0, 0));
        // 左の＋
        var ar = new RectangleF(r2.X + UI.Pf(5), r2.Y + UI.Pf(5), r2.Height - UI.Pf(10), r2.Height - UI.Pf(10));
        UI.FillRound(g, ar, ar.Height / 2, UI.Accent);
        using (var pc = new Pen(Color.White, UI.Pf(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            float cx = ar.X + ar.Width / 2, cy = ar.Y + ar.Height / 2, s = ar.Width * 0.26f;
            g.DrawLine(pc, cx - s, cy, cx + s, cy);
            g.DrawLine(pc, cx, cy - s, cx, cy + s);
        }
        UI.Text(g, "テーマを追加", UI.F(10f, true), UI.Accent,
            new RectangleF(ar.Right + UI.Pf(8), r2.Y, r2.Right - ar.Right, r2.Height), StringAlignment.Near, StringAlignment.Center);
        // 右の「⋯」
        var mr = moreR; float mc = 1f - 0.06f * moreP; // 押下で少し縮む
        mr = new RectangleF(mr.X + mr.Width * (1 - mc) / 2, mr.Y + mr.Height * (1 - mc) / 2, mr.Width * mc, mr.Height * mc);
        // The more button always has a faint fill of alpha 10, and hover raises it to as much as
        // 26.
        UI.FillRound(g, mr, mr.Height / 2, Color.FromArgb((int)(10 + 16 * moreH), 0, 0, 0));
        // Three dots are drawn at horizontal offsets of −6.5, 0 and +6.5 (Pf units) from the
        // button's centre.
        using (var brG = new SolidBrush(UI.Ink2))
            for (int i = -1; i <= 1; i++) { float d = UI.Pf(3.6f); g.FillEllipse(brG, mr.X + mr.Width / 2 + i * UI.Pf(6.5f) - d / 2, mr.Y + mr.Height / 2 - d / 2, d, d); }
    }

    /// <summary>
    /// A row with a non-null Header is a group heading with Index -1. Otherwise Index points into
    /// Themes, and R is in content coordinates.
    /// </summary>
    class Row { public string Header; public int Index = -1; public RectangleF R; }
}
