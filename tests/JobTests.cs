/*
 * One test a job of the program (PLAN.md's list, 1 to 12), run through a MainForm as the program
 * builds it, on the throw-away HOME of the test command. The sidebar is driven with its own key
 * handler; MainForm's handlers are reached by reflection. Modal dialogs (MessageBox, InputBox and
 * the file dialog) are answered from a WinForms Timer that closes the open dialog with the right
 * result; the folder and ZIP pickers are skipped by starting at ImportFrom, the first call after
 * them, and a drop is raised as the form's own DragDrop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each Fact drives a freshly built MainForm against the shared on-disk Store. Every theme a test
/// saves is removed by name at its end, and several tests also change the active scheme with
/// Store.Apply. xUnit creates a new instance for each test, so form and said start fresh every
/// time.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Lets Get and Call reach private and protected instance members. Static members are not
    /// included.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The test command must set MONO_REGISTRY_PATH. If it is unset, GetDirectoryName returns null
    /// and Path.Combine throws, so the type initializer fails. The stub Windows tree used for
    /// fixture pointers sits beside that file.
    /// </summary>
    static readonly string Stubs = Path.GetDirectoryName(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
    /// <summary>
    /// A static pointer. Folder copies it for every name that does not end in .ani.
    /// </summary>
    static readonly string Cur = Path.Combine(Stubs, "Windows", "Cursors", "aero_arrow.cur");
    /// <summary>
    /// An animated pointer. Job05 expects 4 frames from it.
    /// </summary>
    static readonly string Ani = Path.Combine(Stubs, "Windows", "Cursors", "aero_busy.ani");
    /// <summary>
    /// The display name of a system scheme as Store.LoadThemes returns it.
    /// </summary>
    const string Win = "Windows 標準 (システム スキーム)";
    /// <summary>
    /// Points %SystemRoot% into the stub tree. Job09 depends on this when it compares a saved copy
    /// byte for byte with Cur.
    /// </summary>
    static JobTests() { Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Stubs, "Windows")); }

    MainForm form;
    /// <summary>
    /// The text of each message box, in the order the boxes were answered.
    /// </summary>
    readonly List<string> said = new List<string>();
    /// <summary>
    /// Root of every fixture folder and ZIP. Dispose deletes the whole tree and ignores any
    /// failure.
    /// </summary>
    static readonly string Temp = Path.Combine(Path.GetTempPath(), "CursorManager.Tests");
    public void Dispose() { if (form != null) form.Dispose(); try { Directory.Delete(Temp, true); } catch { } }

    /// <summary>
    /// If the field does not exist, GetField returns null and the GetValue call throws.
    /// </summary>
    static object Get(object o, string field) { return o.GetType().GetField(field, Any).GetValue(o); }
    /// <summary>
    /// Looks the method up by name only, so an overloaded name throws AmbiguousMatchException.
    /// Exceptions thrown inside the method arrive wrapped in TargetInvocationException.
    /// </summary>
    static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Any).Invoke(o, args); }
    /// <summary>
    /// Read on every use, so it always returns the form's current view.
    /// </summary>
    SidebarView Side { get { return (SidebarView)Get(form, "side"); } }
    ContentView Content { get { return (ContentView)Get(form, "content"); } }
    /// <summary>
    /// Reloads from disk on every call. It matches user themes only, so a copy can share a system
    /// scheme's name without being confused with it. Returns null if no theme matches.
    /// </summary>
    static Theme Saved(string name) { return Store.LoadThemes().FirstOrDefault(t => t.Name == name && !t.IsSystem); }
    /// <summary>
    /// Depth-first walk: each control comes before its children, and c itself is left out.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    /// <summary>
    /// DoEvents runs the messages queued by Show before the test reads any state.
    /// </summary>
    void Open() { form = new MainForm(); form.Show(); Application.DoEvents(); }

    /// <summary>
    /// Calls the protected handler directly, so the sidebar needs no focus.
    /// </summary>
    void Key(Keys k) { Call(Side, "OnKeyDown", new KeyEventArgs(k)); }

    /// <summary>Selects a row with the arrow keys, as a user does.</summary>
    void Select(string name, bool sys = false)
    {
        // Count presses of Up reach the first row from any start, provided Up stops at the top.
        // The Down loop then checks both name and IsSystem, and it never ends if no row matches.
        for (int i = 0; i < Side.Themes.Count; i++) Key(Keys.Up);
        while (Side.Themes[Side.Selected].Name != name || Side.Themes[Side.Selected].IsSystem != sys) Key(Keys.Down);
    }

    /// <summary>Answers the next modal dialogs in order; what each message box said goes to said.</summary>
    void Answer(params Action<Form>[] answers)
    {
        // The answers in the order the dialogs are expected to open.
        var q = new Queue<Action<Form>>(answers);
        // Dialogs already answered, so a dialog that is still closing is not answered again on the
        // next tick.
        var done = new HashSet<Form>();
        // A WinForms Timer ticks through the message loop that ShowDialog runs. That is how the
        // answers arrive while the test thread is blocked inside Call.
        var tm = new Timer { Interval = 150 };
        tm.Tick += (s, e) =>
        {
            // The last matching form in OpenForms is the most recently opened modal that has not
            // been answered.
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && !done.Contains(x));
            // If no dialog is open yet, or every answer is used, the timer waits for the next
            // tick.
            if (f == null || q.Count == 0) return;
            done.Add(f);
            // Only message-box forms carry this private field, so only their text is added to
            // said.
            var text = f.GetType().GetField("msgbox_text", Any);
            if (text != null) said.Add((string)text.GetValue(f));
            q.Dequeue()(f);
        };
        tm.Start();
    }
    /// <summary>
    /// Setting DialogResult on a modal form closes it with that result.
    /// </summary>
    static Action<Form> Reply(DialogResult r) { return f => f.DialogResult = r; }
    /// <summary>
    /// Types the name into the input box's private text box, then confirms with OK.
    /// </summary>
    static Action<Form> Name(string name) { return f => { ((TextBox)Get(f, "tb")).Text = name; f.DialogResult = DialogResult.OK; }; }
    static Action<Form> File(string path)
    {
        return f =>
        {
            // The first editable combo box in the dialog takes the typed path, and the Open button
            // is clicked as a user would.
            All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(f).OfType<Button>().First(b => b.Text == "Open").PerformClick();
        };
    }

    static string Folder(string name, params string[] files)
    {
        // The GUID level keeps equal names apart. It also means the parent of the returned folder
        // holds only that folder, which Job06 and Job07 use as a parent folder or a ZIP root.
        string dir = Path.Combine(Temp, Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(dir);
        // The content follows only the extension: .ani files get Ani's bytes and every other name
        // gets Cur's.
        foreach (string f in files) System.IO.File.Copy(f.EndsWith(".ani") ? Ani : Cur, Path.Combine(dir, f));
        return dir;
    }
    static Theme Make(string name)
    {
        var t = new Theme { Name = name };
        // Of the 17 roles, 0 and 1 get their own copies of Cur and the other 15 are empty.
        for (int i = 0; i < 17; i++) t.Paths[i] = i < 2 ? Store.CopyInto(name, i, Cur) : "";
        Store.Save(t);
        return t;
    }

    [Fact]
    public void Job01_StartListsUserThemesThenWindowsThemesWithTheActiveOneSelected()
    {
        // Applies the system scheme first so it is the active row when the form opens.
        Store.Apply(Store.LoadThemes().First(x => x.Name == Win));
        Open();
        List<Theme> list = Side.Themes;
        Assert.Contains(list, t => t.Name == "こいし" && !t.IsSystem);
        // Every user row must come before every system row.
        Assert.True(list.FindLastIndex(t => !t.IsSystem) < list.FindIndex(t => t.IsSystem));
        Assert.Equal(Win, list[Side.Selected].Name);
        Assert.Equal(Win, Get(Side, "activeName"));
        Assert.True(Content.IsActive);
    }

    [Fact]
    public void Job02_BrowsingShowsTheSelectedThemesPointers()
    {
        Open();
        Select("こいし");
        Assert.Equal("こいし", Content.Theme.Name);
        var anims = (CursorAnim[])Get(Content, "anims");
        // Every entry must be loaded with more than one frame. A null entry would fail here.
        Assert.All(anims, a => Assert.True(a.Frames.Count > 1));
        Select(Win, true);
        Assert.Equal(Win, Content.Theme.Name);
        // For this scheme exactly 4 roles are loaded and the rest stay null.
        Assert.Equal(4, ((CursorAnim[])Get(Content, "anims")).Count(a => a != null));
    }

    [Fact]
    public void Job03_EnterAppliesTheSelectedTheme()
    {
        // Resets to the default first, so pressing Enter really changes the active theme.
        Store.ApplyDefault();
        Open();
        Select("こいし");
        Key(Keys.Return);
        bool sys;
        Assert.Equal("こいし", Store.ActiveName(out sys));
        Assert.Equal(Saved("こいし").Paths, Store.CurrentPaths());
        Assert.Equal("こいし", Get(Side, "activeName"));
        Assert.Equal("「こいし」に切り替えました", Get(Content, "toast"));
    }

    [Fact]
    public void Job04_PickingAFileRefusesANonPointerThenCopiesAWindowsTheme()
    {
        // The file has the right extension, but its text content is not a pointer.
        string bad = Path.Combine(Folder("bad"), "note.cur");
        System.IO.File.WriteAllText(bad, "not a pointer");
        Open();
        Select(Win, true);
        // The file dialog gets the bad path, then the error box is confirmed with OK.
        Answer(File(bad), Reply(DialogResult.OK));
        Call(form, "PickFor", 5);
        Assert.Equal("このファイルはカーソルとして読み込めませんでした。", said.Single());
        // A refused file must not create a copy of the system scheme.
        Assert.Null(Saved(Win + " のコピー"));

        // The second answer, Yes, goes to the message box that follows the pick.
        Answer(File(Ani), Reply(DialogResult.Yes));
        Call(form, "PickFor", 5);
        Theme copy = Saved(Win + " のコピー");
        Assert.StartsWith(Store.ThemeDir(copy.Name), copy.Paths[5]);
        // Role 0, which was not picked, is also a file on disk, so the copy carries the scheme's
        // other pointers.
        Assert.True(System.IO.File.Exists(copy.Paths[0]) && System.IO.File.Exists(copy.Paths[5]));
        Assert.Equal(copy.Name, Content.Theme.Name);
        Store.Remove(copy.Name);
    }

    [Fact]
    public void Job05_ResetEmptiesTheRoleAndDeletesItsFile()
    {
        Theme t = Make("reset");
        Open();
        Select("reset");
        Call(form, "ClearFor", 1);
        Assert.Equal("", Saved("reset").Paths[1]);
        // The file the role used before is gone from disk.
        Assert.False(System.IO.File.Exists(t.Paths[1]));
        Assert.Equal("", Content.Theme.Paths[1]);

        // Another file of the same name takes the freed path; the view shows the new one.
        string other = Path.Combine(Folder("other"), Path.GetFileName(Cur));
        // The name is Cur's, but the bytes are Ani's.
        System.IO.File.Copy(Ani, other);
        Answer(File(other));
        Call(form, "PickFor", 1);
        // The new file takes the path the reset freed, and the reloaded view then shows Ani's 4
        // frames.
        Assert.Equal(t.Paths[1], Saved("reset").Paths[1]);
        Assert.Equal(4, ((CursorAnim[])Get(Content, "anims"))[1].Frames.Count);
        Store.Remove("reset");
    }

    [Fact]
    public void Job06_ImportFromAFolderAParentFolderAndAnEmptyFolder()
    {
        Open();
        // Two of the three names match a role. With extra.cur unassigned, the toast reports 2
        // assigned and 1 unassigned.
        string one = Folder("one", "Normal Select.cur", "Busy.ani", "extra.cur");
        Answer(Name("imported"));
        Call(form, "ImportFrom", one);
        Theme t = Saved("imported");
        Assert.EndsWith("Normal Select.cur", t.Paths[0]);
        Assert.EndsWith("Busy.ani", t.Paths[3]);
        Assert.Equal("2 個のカーソルを割り当てました（1 個は未割り当て）", Get(Content, "toast"));

        // The parent holds p1 with Arrow.cur and p2 with Hand.cur. After Yes, each subfolder
        // becomes a theme named after it, and Hand.cur lands in role 14.
        string parent = Path.GetDirectoryName(Folder("p1", "Arrow.cur"));
        Directory.CreateDirectory(Path.Combine(parent, "p2"));
        System.IO.File.Copy(Cur, Path.Combine(parent, "p2", "Hand.cur"));
        Answer(Reply(DialogResult.Yes));
        Call(form, "ImportFrom", parent);
        Assert.NotNull(Saved("p1"));
        Assert.NotEmpty(Saved("p2").Paths[14]);

        Answer(Reply(DialogResult.OK));
        // The parent holds a single empty folder, so the only box is the no-files message,
        // confirmed with OK.
        Call(form, "ImportFrom", Path.GetDirectoryName(Folder("none")));
        Assert.Equal("カーソルファイル (.ani / .cur) が見つかりませんでした。", said.Last());
        foreach (string n in new[] { "imported", "p1", "p2" }) Store.Remove(n);
    }

    [Fact]
    public void Job07_ImportFromAZipTakesItsFolderNameAndCleansUp()
    {
        string zip = Path.Combine(Temp, "zipped.zip");
        // The archive root holds the folder zipped, because CreateFromDirectory leaves out the
        // base folder itself.
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(Folder("zipped", "Arrow.cur")), zip);
        Open();
        Answer(Reply(DialogResult.OK));
        Call(form, "ImportFrom", zip);
        Theme t = Saved("zipped");
        // The pointer is copied under the theme's own folder, not left in the unpacked copy of the
        // archive.
        Assert.StartsWith(Store.ThemeDir("zipped"), t.Paths[0]);
        Assert.True(System.IO.File.Exists(t.Paths[0]));

        // Pointers at the top of a ZIP and in a folder of it: the top ones take the ZIP's name.
        string top = Folder("top", "Arrow.cur");
        Directory.CreateDirectory(Path.Combine(top, "sub"));
        System.IO.File.Copy(Cur, Path.Combine(top, "sub", "Hand.cur"));
        // This archive has Arrow.cur at its root and sub/Hand.cur inside.
        ZipFile.CreateFromDirectory(top, Path.Combine(Temp, "bulk.zip"));
        Answer(Reply(DialogResult.Yes));
        Call(form, "ImportFrom", Path.Combine(Temp, "bulk.zip"));
        Assert.NotEmpty(Saved("bulk").Paths[0]);
        Assert.NotEmpty(Saved("sub").Paths[14]);
        foreach (string n in new[] { "zipped", "bulk", "sub" }) Store.Remove(n);
    }

    [Fact]
    public void Job08_DroppingAFolderImportsIt()
    {
        Open();
        Answer(Name("dropped"));
        Call(form, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Folder("d", "Arrow.cur") }),
            0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        // The test does not assume the import is done when the handler returns. It pumps messages
        // for up to 100 × 20 ms, about 2 s.
        for (int i = 0; i < 100 && Saved("dropped") == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        Assert.NotEmpty(Saved("dropped").Paths[0]);
        Store.Remove("dropped");
    }

    [Fact]
    public void Job09_SaveCurrentCopiesThePointersInUse()
    {
        Store.Apply(Store.LoadThemes().First(x => x.Name == Win));
        Open();
        Answer(Name("saved"));
        Call(form, "SaveCurrent");
        Theme t = Saved("saved");
        Assert.StartsWith(Store.ThemeDir("saved"), t.Paths[0]);
        // Role 0 of the scheme resolves to the stub Cur, so the saved copy must match it byte for
        // byte.
        Assert.Equal(System.IO.File.ReadAllBytes(Cur), System.IO.File.ReadAllBytes(t.Paths[0]));
        Assert.Equal("", t.Paths[1]);
        Store.Remove("saved");
    }

    [Fact]
    public void Job10_RenameMovesTheFolderAndRefusesAUsedName()
    {
        // Renaming the active theme must also move the registered paths, which is checked below.
        Store.Apply(Make("old"));
        Open();
        Select("old");
        Answer(Name("new"));
        Call(form, "Rename");
        Theme t = Saved("new");
        Assert.Null(Saved("old"));
        // The trailing separator stops a longer folder name that merely begins with the new name
        // from passing.
        Assert.StartsWith(Store.ThemeDir("new") + Path.DirectorySeparatorChar, t.Paths[0]);
        Assert.True(System.IO.File.Exists(t.Paths[0]));
        Assert.Equal(t.Paths, Store.CurrentPaths());

        Answer(Name("こいし"), Reply(DialogResult.OK));
        Call(form, "Rename");
        // Single works because the input box answered first adds nothing to said.
        Assert.Equal("その名前は既に使われています。", said.Single());
        Assert.NotNull(Saved("new"));
        Store.ApplyDefault();
        Store.Remove("new");
    }

    [Fact]
    public void Job11_DeleteRemovesTheThemeAndItsFilesButNotTheActiveOne()
    {
        Theme t = Make("gone");
        Store.Apply(Make("busy"));
        Open();
        Select("busy");
        Answer(Reply(DialogResult.OK));
        Call(form, "Delete");
        // StartsWith is used because the message goes on after this sentence.
        Assert.StartsWith("今使っているテーマは削除できません。", said.Single());
        Assert.NotNull(Saved("busy"));

        Select("gone");
        Answer(Reply(DialogResult.Yes));
        Call(form, "Delete");
        Assert.Null(Saved("gone"));
        Assert.False(Directory.Exists(Store.ThemeDir("gone")));
        Assert.DoesNotContain(Side.Themes, x => x.Name == "gone");
        Store.ApplyDefault();
        Store.Remove("busy");
    }

    [Fact]
    public void Job12_TheMoreMenuGoesBackToWindowsDefaultPointers()
    {
        Store.Apply(Saved("こいし"));
        Open();
        // The More button's private bounds; the click lands 5 pixels inside them.
        var r = (RectangleF)Get(Side, "moreR");
        var click = new MouseEventArgs(MouseButtons.Left, 1, (int)r.X + 5, (int)r.Y + 5, 0);
        Call(Side, "OnMouseDown", click);
        Call(Side, "OnMouseUp", click);
        // Mono keeps every ToolStrip in ToolStripManager.toolstrips; the menu just shown is among them.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Last picks the latest matching item among the visible menus, because menus from earlier
        // tests may still be listed.
        strips.Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible).SelectMany(m => m.Items.Cast<ToolStripItem>())
            .Last(i => i.Text == "Windows 標準のカーソルに戻す").PerformClick();
        bool sys;
        Assert.Equal("", Store.ActiveName(out sys));
        Assert.All(Store.CurrentPaths(), p => Assert.Equal("", p));
        Assert.Equal("", Get(Side, "activeName"));
    }
}
