/*
 * Checks Store's save, load, apply and copy operations directly, with no form, and UITests checks
 * UI.Ease on its own. The assembly attribute below turns off parallel runs for the whole test
 * assembly, so tests that share Store's disk and active-scheme state run one at a time. Each test
 * removes the themes it saves.
 */
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StoreTests
{
    [Fact]
    public void ApplyThenActiveNameAndCurrentPathsRoundTrip()
    {
        var t = new Theme { Name = "rt" };
        // Role 3 keeps the unexpanded %SystemRoot% form and must come back unchanged.
        for (int i = 0; i < 17; i++) t.Paths[i] = i == 3 ? @"%SystemRoot%\Cursors\aero_busy.ani" : "";
        Store.Apply(t);
        bool sys;
        Assert.Equal("rt", Store.ActiveName(out sys));
        Assert.False(sys);
        Assert.Equal(t.Paths, Store.CurrentPaths());
        Store.ApplyDefault();
        Assert.Equal("", Store.ActiveName(out sys));
        Assert.All(Store.CurrentPaths(), p => Assert.Equal("", p));
    }

    [Fact]
    public void LoadThemesPutsUserThemesFirstSortedAndPadsSystemSchemes()
    {
        // Saved in reverse order, so the ascending order checked below comes from LoadThemes.
        foreach (var n in new[] { "zz", "aa" }) { var t = new Theme { Name = n }; t.Paths = Enumerable.Repeat("", 17).ToArray(); Store.Save(t); }
        var all = Store.LoadThemes();
        var user = all.TakeWhile(t => !t.IsSystem).Select(t => t.Name).ToList();
        Assert.True(user.IndexOf("aa") < user.IndexOf("zz"));
        var black = all.Single(t => t.Name == "Windows 黒 (システム スキーム)");
        Assert.True(black.IsSystem);
        Assert.Equal(17, black.Paths.Length);
        Assert.Equal(@"%SystemRoot%\Cursors\arrow_r.cur", black.Paths[0]);
        Assert.Equal("", black.Paths[16]);
        // The second removal of "aa" hits a missing theme and must not throw.
        Store.Remove("zz"); Store.Remove("aa"); Store.Remove("aa");
        Assert.False(Store.Exists("aa"));
    }

    [Fact]
    public void UniqueNameSkipsTakenNames()
    {
        var t = new Theme { Name = "u" }; t.Paths = Enumerable.Repeat("", 17).ToArray();
        // One object is saved under two names, so "u" and "u (2)" are taken and the next free name
        // is "u (3)".
        Store.Save(t); t.Name = "u (2)"; Store.Save(t);
        Assert.Equal("u (3)", Store.UniqueName("u"));
        Assert.Equal("v", Store.UniqueName("v"));
        Store.Remove("u"); Store.Remove("u (2)");
    }

    [Fact]
    public void CopyIntoAlwaysMakesANewFileAndTryDeleteStaysInsideAppDir()
    {
        string src = Path.Combine(Path.GetTempPath(), "pick me.cur");
        File.WriteAllText(src, "x");
        // Copying a file that already lives in the theme folder still makes a new file, whose name
        // ends in "__pick me.cur".
        string first = Store.CopyInto("copy", 0, src), second = Store.CopyInto("copy", 0, first);
        Assert.NotEqual(first, second);
        Assert.True(File.Exists(first) && File.Exists(second));
        Assert.EndsWith("__pick me.cur", second);
        // An empty source gives an empty path and makes no file.
        Assert.Equal("", Store.CopyInto("copy", 0, ""));
        Store.TryDelete(first);
        Assert.False(File.Exists(first));
        // A file outside the app's folder is left in place.
        Store.TryDelete(src);
        Assert.True(File.Exists(src));
        File.Delete(src);
    }
}

public class UITests
{
    [Fact]
    public void EaseReachesItsTargetExactlyAndStays()
    {
        float v = 0f;
        // Up to 200 steps must land exactly on 1f. Once there, a further step returns 1f, and the
        // first step from 0 falls between 0.2 and 0.3.
        for (int i = 0; i < 200 && v != 1f; i++) v = UI.Ease(v, 1f, 0.015f, 20f);
        Assert.Equal(1f, v);
        Assert.Equal(1f, UI.Ease(v, 1f, 0.015f, 20f));
        Assert.InRange(UI.Ease(0f, 1f, 0.015f, 20f), 0.2f, 0.3f);
    }
}
