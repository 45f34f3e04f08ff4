/*
 * Sets the process up to be DPI-aware, stores the screen's horizontal DPI relative to 96 in UI.S
 * before UI.Init runs, then shows MainForm. InstallOnce copies the embedded .ani resources for 17
 * roles into a theme folder and saves the theme only if at least one file was copied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main()
    {
        try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }
        // At 144 DPI this gives 1.5; if the call fails, S is left unchanged.
        try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) UI.S = g.DpiX / 96f; } catch { }
        UI.Init();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}

internal static class Bundled
{
    /// 初回起動時だけ、付属テーマ「こいし」を用意する。
    public static void InstallOnce()
    {
        try
        {
            var marker = Path.Combine(Store.AppDir, "bundled_installed");
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(Store.AppDir);
            // The marker is written before anything is copied, so a failed or partial install is
            // never retried.
            File.WriteAllText(marker, "1");
            // An existing theme with this name is never overwritten.
            if (Store.Exists("こいし")) return;

            var asm = Assembly.GetExecutingAssembly();
            var themeDir = Store.ThemeDir("こいし");
            var t = new Theme { Name = "こいし" };
            for (int i = 0; i < 17; i++)
            {
                // A role without a matching resource keeps an empty path.
                t.Paths[i] = "";
                using (var src = asm.GetManifestResourceStream("koishi." + Roles.Keys[i] + ".ani"))
                {
                    if (src == null) continue;
                    Directory.CreateDirectory(themeDir);
                    var dst = Path.Combine(themeDir, Roles.Keys[i] + ".ani");
                    using (var outp = File.Create(dst)) src.CopyTo(outp);
                    t.Paths[i] = dst;
                }
            }
            bool any = false;
            foreach (var p in t.Paths) if (p != "") { any = true; break; }
            if (any) Store.Save(t);
        }
        catch { /* 付属素材は任意。失敗しても起動を妨げない */ }
    }
}
