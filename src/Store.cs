/*
 * Keeps themes as Windows' own cursor schemes. User themes are the values of
 * HKCU\Control Panel\Cursors\Schemes (name → 17 comma-joined paths); Windows' themes are read from
 * the same key under HKLM and never written. Applying a theme writes the 17 role values, the
 * scheme name and its source under HKCU\Control Panel\Cursors and asks Windows to reload them.
 * Files a theme owns are copied into AppDir\themes\<name>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Store
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, IntPtr vparam, uint winIni);
    const uint SPI_SETCURSORS = 0x57, SPIF_UPDATEINIFILE = 1, SPIF_SENDCHANGE = 2;

    const string CursorsKey = @"Control Panel\Cursors";
    const string UserSchemes = @"Control Panel\Cursors\Schemes";
    const string SystemSchemes = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Control Panel\Cursors\Schemes";

    public static string AppDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CursorManager"); }
    }

    /// <summary>テーマのファイル置き場。ファイル名に使えない文字は _ にする。</summary>
    public static string ThemeDir(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(AppDir, "themes", name);
    }

    public static bool Exists(string name)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UserSchemes))
            return k != null && k.GetValue(name) != null;
    }

    /// <summary>name が空いていればそのまま、無ければ「name (2)」「name (3)」… の最初の空き。</summary>
    public static string UniqueName(string name)
    {
        string n = name;
        for (int i = 2; Exists(n); i++) n = name + " (" + i + ")";
        return n;
    }

    public static void Save(Theme t)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UserSchemes))
            k.SetValue(t.Name, string.Join(",", t.Paths.Select(p => p ?? "")), RegistryValueKind.ExpandString);
    }

    public static void Remove(string name)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UserSchemes, true))
            if (k != null) k.DeleteValue(name, false);
    }

    /// <summary>ユーザーのテーマ、続いて Windows 付属のテーマ。それぞれ名前順。</summary>
    public static List<Theme> LoadThemes()
    {
        List<Theme> list = Read(Registry.CurrentUser, UserSchemes, false);
        list.AddRange(Read(Registry.LocalMachine, SystemSchemes, true));
        return list;
    }

    static List<Theme> Read(RegistryKey root, string path, bool sys)
    {
        var list = new List<Theme>();
        using (RegistryKey k = root.OpenSubKey(path))
        {
            if (k == null) return list;
            foreach (string name in k.GetValueNames())
            {
                if (name == "") continue;
                string[] parts = (k.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "").Split(',');
                var t = new Theme { Name = name, IsSystem = sys };
                for (int i = 0; i < 17; i++) t.Paths[i] = i < parts.Length ? parts[i] : "";
                list.Add(t);
            }
        }
        return list.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>使用中のテーマ名（無ければ ""）。sys は Scheme Source が 2（Windows 付属）のとき true。</summary>
    public static string ActiveName(out bool sys)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CursorsKey))
        {
            sys = k != null && Convert.ToInt32(k.GetValue("Scheme Source", 0)) == 2;
            return k == null ? "" : k.GetValue("") as string ?? "";
        }
    }

    public static void Apply(Theme t) { Write(t.Paths, t.Name, t.IsSystem ? 2 : 1); }

    public static void ApplyDefault() { Write(new string[17], "", 0); }

    static void Write(string[] paths, string name, int source)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CursorsKey))
        {
            for (int i = 0; i < 17; i++) k.SetValue(Roles.Keys[i], paths[i] ?? "", RegistryValueKind.ExpandString);
            k.SetValue("", name);
            k.SetValue("Scheme Source", source, RegistryValueKind.DWord);
        }
        // Windows reloads its pointers from the registry; there is no user32 under Mono.
        try { SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); } catch { }
    }

    /// <summary>今使われている 17 個のパス（無い役割は ""）。</summary>
    public static string[] CurrentPaths()
    {
        var r = new string[17];
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CursorsKey))
            for (int i = 0; i < 17; i++)
                r[i] = k == null ? "" : k.GetValue(Roles.Keys[i], "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        return r;
    }

    /// <summary>
    /// Copies src into the theme's folder as "Key__file" (or "Key_N__file"), always a new file so
    /// the caller may delete the old path afterwards, and returns the copy; "" for an empty src.
    /// </summary>
    public static string CopyInto(string theme, int role, string src)
    {
        if (string.IsNullOrEmpty(src)) return "";
        src = Environment.ExpandEnvironmentVariables(src);
        string dir = ThemeDir(theme);
        Directory.CreateDirectory(dir);
        string file = Path.GetFileName(src);
        string dst = Path.Combine(dir, Roles.Keys[role] + "__" + file);
        for (int i = 2; File.Exists(dst); i++) dst = Path.Combine(dir, Roles.Keys[role] + "_" + i + "__" + file);
        File.Copy(src, dst);
        return dst;
    }

    /// <summary>このアプリが AppDir に保存したファイルだけを消す。失敗は無視する。</summary>
    public static void TryDelete(string path)
    {
        try
        {
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            if (full.StartsWith(Path.GetFullPath(AppDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) File.Delete(full);
        }
        catch { }
    }
}
