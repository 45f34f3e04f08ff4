/*
 * Tests for Importer: how Map gives roles by file name, which folders ThemeFolders lists, and
 * ExtractZip on a ZIP that holds one top folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

public class ImporterTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>Creates empty files (paths relative to root) and returns root.</summary>
    string Make(params string[] files)
    {
        Directory.CreateDirectory(root);
        foreach (string f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
            File.WriteAllText(Path.Combine(root, f), "");
        }
        return root;
    }

    [Fact]
    public void Map_PicksLongestKeywordAndLabel()
    {
        Make("Normal Select.ani", "Handwriting.cur", "Link Select.CUR", "ヘルプの選択.cur", "Foo.cur", "a.txt");
        string[] map = Importer.Map(root, out var unused);
        Assert.Equal("Normal Select.ani", Path.GetFileName(map[0]));
        Assert.Null(map[7]);
        Assert.Equal("Handwriting.cur", Path.GetFileName(map[6]));
        Assert.Equal("Link Select.CUR", Path.GetFileName(map[14]));
        Assert.Equal("ヘルプの選択.cur", Path.GetFileName(map[1]));
        Assert.Equal(new[] { Path.Combine(root, "Foo.cur") }, unused);
    }

    [Fact]
    public void Map_ExactKeyFirstLongestWinsTakenRoleUnused()
    {
        Make("A Normal.cur", "Arrow.ani", "no.cur", "Open Hand.cur");
        string[] map = Importer.Map(root, out var unused);
        Assert.Equal("Arrow.ani", Path.GetFileName(map[0]));
        Assert.Equal("no.cur", Path.GetFileName(map[7]));
        Assert.Equal("Open Hand.cur", Path.GetFileName(map[14]));
        Assert.Equal(new[] { Path.Combine(root, "A Normal.cur") }, unused);
    }

    [Fact]
    public void ThemeFolders_OnePerThemeFolderRootFirst()
    {
        Assert.Empty(Importer.ThemeFolders(Make()));
        Make("b/x.ani", "a/y.cur", "c/z.txt");
        string a = Path.Combine(root, "a"), b = Path.Combine(root, "b");
        Assert.Equal(new[] { a, b }, Importer.ThemeFolders(root));
        Make("z.ANI");
        Assert.Equal(new[] { root, a, b }, Importer.ThemeFolders(root));
    }

    [Fact]
    public void ExtractZip_TopFolderIsTheTheme()
    {
        Make("src/Top/Arrow.ani");
        string zip = Path.Combine(root, "t.zip");
        ZipFile.CreateFromDirectory(Path.Combine(root, "src"), zip);
        string dir = Importer.ExtractZip(zip);
        try
        {
            Assert.StartsWith(Path.GetTempPath(), dir);
            Assert.Equal(new[] { Path.Combine(dir, "Top") }, Importer.ThemeFolders(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
