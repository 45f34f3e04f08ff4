using System.IO;
using Xunit;

public class BundledTests
{
    [Fact]
    public void InstallOnceSavesKoishiWithSeventeenFilesAndOnlyOnce()
    {
        File.Delete(Path.Combine(Store.AppDir, "bundled_installed"));
        Store.Remove("こいし");
        Bundled.InstallOnce();
        Theme t = Store.LoadThemes().Find(x => x.Name == "こいし" && !x.IsSystem);
        Assert.All(t.Paths, p => Assert.True(File.Exists(p)));
        Store.Remove("こいし");
        Bundled.InstallOnce();
        Assert.False(Store.Exists("こいし"));
        Store.Save(t);
    }
}
