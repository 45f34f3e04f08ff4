/*
 * Runs the main window of the pointer theme manager and a small text prompt dialog. MainForm
 * builds the sidebar list and the content view, wires their events to actions, and drives both
 * views from one frame timer. Every action goes through Store and then calls Reload or
 * RefreshActive, so the views are always rebuilt from saved state rather than patched in place.
 * Cursor images are loaded lazily through two path-keyed caches that the views reach via the
 * Loader and Thumb delegates. Imports from folders, zip files or drag and drop all meet in
 * ImportFrom, which turns each found folder into one saved theme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

/* =========================================================================
 *  カーソル管理 — Windows のマウスカーソルをテーマごとに切り替える
 *
 *  使い方:  起動すると左の一覧からテーマを選び、右でカーソルを差し替えます。
 * ======================================================================= */
// ---------------------------------------------------------------------------
//  その他
// ---------------------------------------------------------------------------
class InputBox : Form
{
    /// <summary>
    /// Created with the form so Ask can read the text after ShowDialog returns, before the using
    /// block disposes the form.
    /// </summary>
    TextBox tb = new TextBox();
    /// <summary>
    /// Returns the trimmed text only when OK is pressed; Cancel, Esc or closing the window gives
    /// null, so callers treat null and an empty string alike as "no name".
    /// </summary>
    public static string Ask(IWin32Window owner, string title, string label, string value)
    {
        using (InputBox f = new InputBox(title, label, value))
            return f.ShowDialog(owner) == DialogResult.OK ? f.tb.Text.Trim() : null;
    }
    /// <summary>
    /// The constructor is private: the dialog is only opened through Ask, which owns and disposes
    /// it.
    /// </summary>
    InputBox(string title, string label, string value)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UI.F(10f);
        BackColor = Color.White;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        TableLayoutPanel root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1,
            Padding = new Padding(UI.P(22), UI.P(18), UI.P(22), UI.P(16)) };
        root.Controls.Add(new Label { Text = label, AutoSize = true, Font = UI.F(10.5f, true), ForeColor = UI.Ink,
            Margin = new Padding(0, 0, 0, UI.P(8)) });
        tb.Text = value;
        tb.Width = UI.P(340);
        tb.Font = UI.F(11f);
        tb.Margin = new Padding(0, 0, 0, UI.P(16));
        root.Controls.Add(tb);

        // With RightToLeft flow the first control added sits at the right edge, so OK ends up
        // rightmost with Cancel to its left.
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0) };
        Button ok = MakeBtn("OK", true);
        ok.DialogResult = DialogResult.OK;
        Button no = MakeBtn("キャンセル", false);
        no.DialogResult = DialogResult.Cancel;
        row.Controls.Add(ok);
        row.Controls.Add(no);
        root.Controls.Add(row);
        Controls.Add(root);
        // Enter presses OK and Esc presses Cancel; their DialogResult values close the dialog
        // without click handlers.
        AcceptButton = ok;
        CancelButton = no;
        // The default text is selected on show so typing replaces it at once.
        Shown += (s, e) => { tb.Focus(); tb.SelectAll(); };
    }
    /// <summary>
    /// The primary button gets the accent colour with white text; the other gets a light grey fill
    /// with ink text.
    /// </summary>
    Button MakeBtn(string text, bool primary)
    {
        Button b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, Font = UI.F(10f, true),
            Padding = new Padding(UI.P(14), UI.P(4), UI.P(14), UI.P(4)),
            Margin = new Padding(UI.P(8), 0, 0, 0) };
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = primary ? UI.Accent : Color.FromArgb(236, 236, 241);
        b.ForeColor = primary ? Color.White : UI.Ink;
        return b;
    }
}
// ---------------------------------------------------------------------------
class MainForm : Form
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    SidebarView side = new SidebarView();
    ContentView content = new ContentView();

    List<Theme> themes = new List<Theme>();
    /// <summary>
    /// Keys are file paths, compared case-insensitively so two spellings of the same Windows path
    /// share one entry.
    /// </summary>
    readonly Dictionary<string, CursorAnim> animCache = new Dictionary<string, CursorAnim>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Thumbnails for sidebar rows, kept apart from animCache because they may come from a fast
    /// load rather than a full one.
    /// </summary>
    readonly Dictionary<string, Bitmap> thumbCache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fires about every 15 ms on the UI thread; each tick advances both views' animations.
    /// </summary>
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15 };
    Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at the previous tick, used to compute the frame delta.
    /// </summary>
    double last;

    public MainForm()
    {
        Text = "カーソル管理";
        Font = UI.F(10f);
        BackColor = UI.MainBg;

        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Size is the smaller of the preferred size and 92% of the primary screen's work area, so
        // the window fits on small screens.
        ClientSize = new Size(Math.Min(UI.P(1180), (int)(wa.Width * 0.92)), Math.Min(UI.P(780), (int)(wa.Height * 0.92)));
        MinimumSize = new Size(UI.P(820), UI.P(560));
        StartPosition = FormStartPosition.CenterScreen;
        // Failing to extract the executable's icon only leaves the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        AllowDrop = true;
        DoubleBuffered = true;

        side.Dock = DockStyle.Left;
        side.Width = UI.P(276);
        Panel divider = new Panel { Dock = DockStyle.Left, Width = Math.Max(1, UI.P(1)), BackColor = UI.Line };
        content.Dock = DockStyle.Fill;
        content.Loader = LoadAnim;
        side.Thumb = ThumbFor;

        // The Fill view is added first so that the left-docked sidebar and divider, added later,
        // take their edges before content fills the remaining space.
        Controls.Add(content);
        Controls.Add(divider);
        Controls.Add(side);

        // Selecting a row shows it with animation; activating a row (or the Apply button) applies
        // it as the pointer theme.
        side.SelectedChanged += i => ShowTheme(true);
        side.ItemActivated += i => Safe(ApplySelected);
        // The views report points in their own coordinates; they are converted to screen
        // coordinates before the menus are shown.
        side.ItemMenu += (i, p) => ThemeMenu(side.PointToScreen(p));
        side.AddClicked += p => AddMenu(side.PointToScreen(p));
        side.MoreClicked += p => MoreMenu(side.PointToScreen(p));
        content.ApplyClicked += () => Safe(ApplySelected);
        content.PickClicked += r => Safe(() => PickFor(r));
        content.ClearClicked += r => Safe(() => ClearFor(r));

        // Drag & drop folders / .zip files anywhere over the window
        DragEventHandler dragEnter = (s, e) =>
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                // Tells the content view to draw its drop highlight; DragLeave and DragDrop both
                // clear it again.
                content.Dropping = true;
            }
        };
        EventHandler dragLeave = (s, e) => content.Dropping = false;
        DragEventHandler dragDrop = (s, e) =>
        {
            content.Dropping = false;
            // Only the first dropped path is imported; other paths in the same drop are ignored.
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths != null && paths.Length > 0)
            {
                Activate();
                // BeginInvoke lets the drop handler return before ImportFrom opens its dialogs and
                // message boxes.
                BeginInvoke(new Action(() => Safe(() => ImportFrom(paths[0]))));
            }
        };
        // セルなどの子コントロールがドロップ先になると MainForm に届かないので、
        // 子コントロール全部にも同じハンドラを付ける
        List<Control> dragTargets = new List<Control> { this };
        // Breadth-first walk over the control tree as it exists now; only controls present at this
        // point receive the drag handlers.
        Queue<Control> dragQueue = new Queue<Control>();
        dragQueue.Enqueue(this);
        while (dragQueue.Count > 0)
        {
            foreach (Control ch in dragQueue.Dequeue().Controls)
            {
                dragTargets.Add(ch);
                dragQueue.Enqueue(ch);
            }
        }
        DragEventHandler dragOver = (s, e) =>
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        };
        foreach (Control c in dragTargets)
        {
            c.AllowDrop = true;
            c.DragEnter += dragEnter;
            c.DragOver += dragOver;
            c.DragLeave += dragLeave;
            c.DragDrop += dragDrop;
        }

        timer.Tick += (s, e) =>
        {
            double now = clock.Elapsed.TotalSeconds;
            // The delta is capped at 0.05 s, so after a stall (for example a 2 s modal dialog)
            // animations advance by 0.05 s rather than jumping ahead by 2 s.
            float dt = (float)Math.Min(0.05, now - last);
            last = now;
            side.Step(dt);
            content.Step(dt);
        };
        timer.Start();

        // Data
        try
        {
            // The logo is copied into a new Bitmap so it no longer depends on the resource stream,
            // which the using block disposes.
            using (Stream st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                if (st != null) SidebarView.Logo = new Bitmap(Image.FromStream(st));
        }
        catch { }
        // Runs before the first Reload so the initial theme list is loaded after it.
        Bundled.InstallOnce();
        bool sys;
        // Starts with the currently active theme selected; the flag tells a Windows theme from a
        // user theme of the same name.
        string name = Store.ActiveName(out sys);
        Reload(name, sys);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // The attribute calls are wrapped in try because older Windows may not accept them;
            // failure only leaves the default frame.
            int v = 2; // round corners
            DwmSetWindowAttribute(Handle, 33, ref v, 4);
            // Packs the sidebar colour as a Win32 COLORREF, with red in the low byte, then green,
            // then blue.
            int col = UI.SideBg.R | (UI.SideBg.G << 8) | (UI.SideBg.B << 16);
            DwmSetWindowAttribute(Handle, 35, ref col, 4); // title bar colour (Win11)
        }
        catch { }
    }

    #region actions

    /// <summary>
    /// Wraps user actions so any exception becomes an error box showing its message instead of
    /// ending the app.
    /// </summary>
    void Safe(Action a)
    {
        try { a(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Loads the full animation for a path once until the next Reload; a null result is cached too,
    /// so a file that failed to load is not read again.
    /// </summary>
    CursorAnim LoadAnim(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        CursorAnim a;
        if (!animCache.TryGetValue(path, out a)) { a = CursorAnim.Load(path); animCache[path] = a; }
        return a;
    }

    /// <summary>サイドバーの小さいプレビュー行用の縮小画像（Load の fast で作ったものをキャッシュ。
    /// ライブ動作中はアニメのフレーム群への参照だけ先にもらうのでディスクを読まない）</summary>
    Bitmap ThumbFor(string path)
    {
        // Empty paths mean the role has no cursor and give no thumbnail.
        if (string.IsNullOrEmpty(path)) return null;
        Bitmap b;
        if (!thumbCache.TryGetValue(path, out b))
        {
            CursorAnim a;
            // Reuses a full animation already in animCache if there is one, otherwise does a fast
            // load; the first frame becomes the thumbnail, and null is cached for unreadable
            // files.
            CursorAnim src = (animCache.TryGetValue(path, out a) && a != null) ? a : CursorAnim.Load(path, fast: true);
            b = src == null ? null : src.Frames[0];
            thumbCache[path] = b;
        }
        return b;
    }

    Theme Selected
    {
        // Returns null when nothing is selected (index -1) or the index is outside the current
        // list.
        get { return (side.Selected < 0 || side.Selected >= themes.Count) ? null : themes[side.Selected]; }
    }

    bool IsActive(Theme t)
    {
        if (t == null) return false;
        bool sys;
        string name = Store.ActiveName(out sys);
        // Both name and the system flag must match, since a user theme can share a name with a
        // Windows theme.
        return name == t.Name && sys == t.IsSystem;
    }

    /// <summary>保存済みのテーマで一覧とサイドバーを作り直す</summary>
    void Reload(string name, bool sys)
    {
        // Replaces the list from storage, so Theme objects held before this call belong to the old
        // list.
        themes = Store.LoadThemes();
        // A saved file may now stand under a path that an earlier, deleted file had, so images read
        // before are dropped and read again.
        animCache.Clear();
        thumbCache.Clear();
        // Selection falls back in order: same name and kind, then same name of any kind, then the
        // first theme; an empty list leaves -1. Reload(null, false) after a delete therefore
        // selects the first theme.
        int idx = themes.FindIndex(t => t.Name == name && t.IsSystem == sys);
        if (idx < 0) idx = themes.FindIndex(t => t.Name == name);
        if (idx < 0 && themes.Count > 0) idx = 0;
        side.SetThemes(themes, idx);
        side.EnsureVisible(idx);
        bool activeSys;
        string activeName = Store.ActiveName(out activeSys);
        side.SetActive(activeName, activeSys);
        ShowTheme(false);
    }

    void ShowTheme(bool animate)
    {
        Theme t = Selected;
        content.SetTheme(t, IsActive(t), animate);
    }

    /// <summary>
    /// Updates only the active markers and the content view without reloading the list, for changes
    /// that alter the active theme but not saved themes.
    /// </summary>
    void RefreshActive()
    {
        bool sys;
        string name = Store.ActiveName(out sys);
        side.SetActive(name, sys);
        content.SetTheme(Selected, IsActive(Selected), false);
    }

    void ApplySelected()
    {
        Theme t = Selected;
        if (t == null) return;
        Store.Apply(t);
        RefreshActive();
        content.ShowToast("「" + t.Name + "」に切り替えました");
    }

    /// <summary>付属のテーマは直接いじれないので、編集するときだけコピーを作る</summary>
    Theme EditableCopy(Theme t)
    {
        // User themes are returned as they are; a Windows theme is copied only after the user
        // agrees, and null means they declined.
        if (!t.IsSystem) return t;
        if (MessageBox.Show(this, "Windows 付属のテーマは直接変更できません。\nコピーを作って編集しますか？",
            "カーソル管理", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
        Theme copy = new Theme { Name = Store.UniqueName(t.Name + " のコピー") };
        // Copies all 17 role files into the new theme's own storage, so later edits change only
        // the copy.
        for (int i = 0; i < 17; i++)
            copy.Paths[i] = Store.CopyInto(copy.Name, i, t.Paths[i]);
        Store.Save(copy);
        Reload(copy.Name, false);
        // Reload has selected the copy by name with the user flag, so Selected is now the copy;
        // callers keep editing through this return value.
        return Selected;
    }

    void AfterEdit(Theme t, int role, string msg)
    {
        Store.Save(t);
        // If the edited theme is in use, it is applied again so the change shows immediately.
        if (IsActive(t)) Store.Apply(t);
        // Reload rebuilds the content view, so its selected cell is saved and restored around it.
        int sel = content.Sel;
        Reload(t.Name, false);
        content.Sel = sel;
        content.ShowToast(msg);
    }

    void PickFor(int role)
    {
        Theme t = Selected;
        if (t == null) return;
        string file;
        using (OpenFileDialog d = new OpenFileDialog
        {
            Title = Roles.Labels[role] + " のカーソルを選ぶ",
            Filter = "カーソル (*.ani;*.cur)|*.ani;*.cur|すべてのファイル|*.*"
        })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            file = d.FileName;
        }
        // The file is checked before EditableCopy so an unreadable file never creates a copy of a
        // Windows theme.
        if (CursorAnim.Load(file) == null)
        {
            MessageBox.Show(this, "このファイルはカーソルとして読み込めませんでした。", "カーソル管理");
            return;
        }
        t = EditableCopy(t);
        if (t == null) return;
        // The new file is copied in before the old one is deleted, so the role never points at
        // nothing in between.
        string oldPath = t.Paths[role];
        t.Paths[role] = Store.CopyInto(t.Name, role, file);
        if (!string.IsNullOrEmpty(oldPath)) Store.TryDelete(oldPath);
        AfterEdit(t, role, "「" + Roles.Labels[role] + "」を変更しました");
    }

    void ClearFor(int role)
    {
        Theme t = Selected;
        if (t == null || string.IsNullOrEmpty(t.Paths[role])) return;
        t = EditableCopy(t);
        if (t == null) return;
        Store.TryDelete(t.Paths[role]);
        // An empty path marks the role as unset; the toast reports it as returned to the standard
        // cursor.
        t.Paths[role] = "";
        AfterEdit(t, role, "「" + Roles.Labels[role] + "」を標準に戻しました");
    }

    void ThemeMenu(Point screen)
    {
        Theme t = Selected;
        if (t == null) return;
        ContextMenuStrip cm = Menus.Make();
        // The last argument enables the item: apply only when not already active, rename and
        // delete only for user themes.
        Menus.Item(cm, "このテーマを使う", () => Safe(ApplySelected), !IsActive(t));
        cm.Items.Add(new ToolStripSeparator());
        Menus.Item(cm, "名前を変更…", () => Safe(Rename), !t.IsSystem);
        Menus.Item(cm, "削除…", () => Safe(Delete), !t.IsSystem);
        cm.Show(screen);
    }

    void MoreMenu(Point screen)
    {
        ContextMenuStrip cm = Menus.Make();
        Menus.Item(cm, "フォルダからテーマを追加…", () => Safe(ImportFolder), true);
        Menus.Item(cm, "ZIP からテーマを追加…", () => Safe(ImportZip), true);
        Menus.Item(cm, "今の設定をテーマとして保存…", () => Safe(SaveCurrent), true);
        cm.Items.Add(new ToolStripSeparator());
        Theme t = Selected;
        Menus.Item(cm, "名前を変更…", () => Safe(Rename), t != null && !t.IsSystem);
        Menus.Item(cm, "削除…", () => Safe(Delete), t != null && !t.IsSystem);
        cm.Items.Add(new ToolStripSeparator());
        Menus.Item(cm, "Windows 標準のカーソルに戻す", () => Safe(() =>
        {
            Store.ApplyDefault();
            RefreshActive();
            content.ShowToast("Windows 標準のカーソルに戻しました");
        }), true);
        // Show above the button
        cm.Show(screen.X, screen.Y - cm.GetPreferredSize(Size.Empty).Height - UI.P(6));
    }

    void AddMenu(Point screen)
    {
        ContextMenuStrip cm = Menus.Make();
        Menus.Item(cm, "フォルダを選ぶ…", () => Safe(ImportFolder), true);
        Menus.Item(cm, "ZIP ファイルを選ぶ…", () => Safe(ImportZip), true);
        cm.Show(screen.X, screen.Y - cm.GetPreferredSize(Size.Empty).Height - UI.P(6));
    }

    // ------------------------------ import ------------------------------

    void ImportFolder()
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog
        {
            Description = "カーソル (.ani / .cur) が入っているフォルダを選んでください。キャラごとのフォルダが入った親フォルダでもOKです。"
        })
            if (d.ShowDialog(this) == DialogResult.OK) ImportFrom(d.SelectedPath);
    }

    void ImportZip()
    {
        using (OpenFileDialog d = new OpenFileDialog
        {
            Title = "カーソルの ZIP ファイルを選ぶ",
            Filter = "ZIP ファイル (*.zip)|*.zip"
        })
            if (d.ShowDialog(this) == DialogResult.OK) ImportFrom(d.FileName);
    }

    /// <summary>
    ///  フォルダや ZIP を調べて、ファイルの種類からテーマを作る。
    ///  1つだけ見つかればその場で名前を聞き、複数あればテーマごとに自動で作成する。
    /// </summary>
    void ImportFrom(string path)
    {
        string extracted = null;
        try
        {
            string folder = path;
            // A .zip file is extracted to a temporary folder that the finally block deletes; any
            // other file imports its containing folder.
            if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                Cursor = Cursors.WaitCursor;
                try { extracted = Importer.ExtractZip(path); }
                finally { Cursor = Cursors.Default; }
                folder = extracted;
            }
            else if (File.Exists(path))
            {
                folder = Path.GetDirectoryName(path);
            }

            // ThemeFolders returns the folders that each become one theme; none found means there
            // is nothing to import.
            List<string> folders = Importer.ThemeFolders(folder);
            if (folders.Count == 0)
            {
                MessageBox.Show(this, "カーソルファイル (.ani / .cur) が見つかりませんでした。", "カーソル管理");
                return;
            }

            if (folders.Count == 1)
            {
                // 名前を付けてテーマを1つ作る
                string deflt = (extracted != null && folders[0] == extracted)
                    ? Path.GetFileNameWithoutExtension(path)
                    : Path.GetFileName(folders[0].TrimEnd('\\'));
                string name = InputBox.Ask(this, "テーマを追加", "テーマの名前", Store.UniqueName(deflt));
                if (string.IsNullOrEmpty(name)) return;
                // A user-chosen name may clash with an existing theme; it is replaced only after
                // confirmation.
                if (Store.Exists(name) && MessageBox.Show(this, "「" + name + "」は既にあります。上書きしますか？",
                    "カーソル管理", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                int unused;
                int mapped = ImportOne(folders[0], name, out unused);
                Reload(name, false);
                content.ShowToast(mapped + " 個のカーソルを割り当てました" + (unused > 0 ? "（" + unused + " 個は未割り当て）" : ""));
            }
            else
            {
                // In bulk import each folder name becomes a theme name; UniqueName below keeps
                // them from overwriting existing themes without asking. The ZIP's extracted folder
                // takes the ZIP's name, as a single theme does above.
                List<string> names = folders.Select(f => f == extracted ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(f.TrimEnd('\\'))).ToList();
                // Shows up to 6 names followed by " など"; for example, 9 folders list the first 6.
                string preview = string.Join("、", names.Take(6)) + (names.Count > 6 ? " など" : "");
                if (MessageBox.Show(this, names.Count + " 個のテーマが見つかりました。\n" + preview + "\n\nまとめて追加しますか？",
                    "カーソル管理", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Cursor = Cursors.WaitCursor;
                string firstName = null;
                try
                {
                    for (int i = 0; i < folders.Count; i++)
                    {
                        string name = Store.UniqueName(names[i]);
                        int unused;
                        ImportOne(folders[i], name, out unused);
                        if (firstName == null) firstName = name;
                    }
                }
                finally { Cursor = Cursors.Default; }
                // Selects the first imported theme after the batch.
                Reload(firstName, false);
                content.ShowToast(folders.Count + " 個のテーマを追加しました");
            }
        }
        finally
        {
            // 展開した一時フォルダを片付ける（テーマは独自のフォルダにコピー済み）
            if (extracted != null) try { Directory.Delete(extracted, true); } catch { }
        }
    }

    /// <returns>割り当てられた個数</returns>
    int ImportOne(string folder, string name, out int unusedCount)
    {
        // Map gives one source path per role (17 entries), with null for roles that got no file,
        // plus a list of files that fit no role.
        List<string> unused;
        string[] map = Importer.Map(folder, out unused);
        Theme t = new Theme { Name = name };
        for (int i = 0; i < 17; i++)
            t.Paths[i] = map[i] == null ? "" : Store.CopyInto(name, i, map[i]);
        Store.Save(t);
        unusedCount = unused.Count;
        // The return value counts assigned roles; for example, 12 matched files and 3 unmatched
        // ones give 12 and unusedCount 3.
        return map.Count(m => m != null);
    }

    void SaveCurrent()
    {
        bool sys;
        string active = Store.ActiveName(out sys);
        // The default name is based on the active theme's name, or a generic name when none is
        // active, made unique so it never collides by default.
        string name = InputBox.Ask(this, "今の設定を保存", "テーマの名前",
            Store.UniqueName(string.IsNullOrEmpty(active) ? "今の設定" : active + " (保存)"));
        if (string.IsNullOrEmpty(name)) return;
        if (Store.Exists(name) && MessageBox.Show(this, "「" + name + "」は既にあります。上書きしますか？",
            "カーソル管理", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Takes the 17 paths currently in use and copies each into the new theme, so the saved
        // theme keeps working if the originals change.
        string[] cur = Store.CurrentPaths();
        Theme t = new Theme { Name = name };
        for (int i = 0; i < 17; i++)
            t.Paths[i] = Store.CopyInto(name, i, cur[i]);
        Store.Save(t);
        Reload(name, false);
        content.ShowToast("今の設定を「" + name + "」として保存しました");
    }

    void Rename()
    {
        Theme t = Selected;
        if (t == null || t.IsSystem) return;
        string name = InputBox.Ask(this, "名前を変更", "新しい名前", t.Name);
        if (string.IsNullOrEmpty(name) || name == t.Name) return;
        if (Store.Exists(name)) { MessageBox.Show(this, "その名前は既に使われています。", "カーソル管理"); return; }
        bool wasActive = IsActive(t);
        // フォルダも付け替える
        string oldDir = Store.ThemeDir(t.Name), newDir = Store.ThemeDir(name);
        // The folder moves only if the old one exists, the target is free, and the two differ by
        // more than letter case; otherwise the files stay where they are.
        if (Directory.Exists(oldDir) && !Directory.Exists(newDir) && !string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(oldDir, newDir);
            // Only paths inside the old folder are rewritten; matching on the trailing separator
            // keeps a sibling folder whose name merely starts with the old name from matching. For
            // example, oldDir\0.cur becomes newDir\0.cur.
            for (int i = 0; i < 17; i++)
                if (!string.IsNullOrEmpty(t.Paths[i]) && t.Paths[i].StartsWith(oldDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    t.Paths[i] = newDir + t.Paths[i].Substring(oldDir.Length);
        }
        // The old entry is removed before saving under the new name, so the theme is not listed
        // twice.
        Store.Remove(t.Name);
        t.Name = name;
        Store.Save(t);
        if (wasActive) Store.Apply(t); // 適用中のカーソルを新しいパスで適用し直す
        Reload(name, false);
    }

    void Delete()
    {
        Theme t = Selected;
        if (t == null || t.IsSystem) return;
        // The active theme cannot be deleted, because its files are what the current pointers use.
        if (IsActive(t))
        {
            MessageBox.Show(this, "今使っているテーマは削除できません。\n先に別のテーマに切り替えてください。", "カーソル管理");
            return;
        }
        if (MessageBox.Show(this, "「" + t.Name + "」を削除しますか？\n(このアプリが保存したカーソルファイルも削除されます)",
            "カーソル管理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        Store.Remove(t.Name);
        // Deletes every role file the theme lists, then its folder, but only if nothing else is
        // left in it.
        foreach (string p in t.Paths)
            if (!string.IsNullOrEmpty(p)) Store.TryDelete(p);
        try
        {
            string dir = Store.ThemeDir(t.Name);
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch { }
        Reload(null, false);
        content.ShowToast("「" + t.Name + "」を削除しました");
    }

    #endregion
}
