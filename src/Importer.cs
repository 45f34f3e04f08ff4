/*
 * Finds pointer files to import and decides which role each one takes. ExtractZip unpacks a ZIP
 * into a new temporary folder, ThemeFolders lists the folders that directly hold .ani or .cur
 * files (each becomes one theme), and Map gives each file in one folder at most one of the 17
 * roles by its file name: an exact role key first, then the longest keyword the name contains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

/// <summary>フォルダや ZIP からカーソルを読み込むための手助け。</summary>
static class Importer
{
    /// <summary>ZIP を一時フォルダの下の新しいフォルダに展開し、そのフォルダを返す。片付けは呼び出し側。</summary>
    public static string ExtractZip(string path)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        ZipFile.ExtractToDirectory(path, dir);
        return dir;
    }

    /// <summary>
    /// The folders at or below <paramref name="folder"/> that directly hold .ani or .cur files:
    /// <paramref name="folder"/> itself first, then the rest in ordinal order of their full paths.
    /// </summary>
    public static List<string> ThemeFolders(string folder)
    {
        List<string> dirs = new List<string> { folder };
        dirs.AddRange(Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
            .OrderBy(d => d, StringComparer.Ordinal));
        return dirs.Where(d => Directory.GetFiles(d).Any(IsCursor)).ToList();
    }

    static bool IsCursor(string f)
    {
        string ext = Path.GetExtension(f);
        return ext.Equals(".ani", StringComparison.OrdinalIgnoreCase) || ext.Equals(".cur", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives each .ani/.cur file directly in <paramref name="folder"/> at most one role, by name.
    /// Returns 17 source paths in Roles order (null where no file fits); files that got no role,
    /// or whose role was already taken, go to <paramref name="unused"/>.
    /// </summary>
    public static string[] Map(string folder, out List<string> unused)
    {
        // Keywords per role, in Roles.Keys order; Roles.Labels[i] is a keyword for role i too.
        string[] words =
        {
            "normal pointer arrow", "help", "working appstarting", "busy wait", "precision cross",
            "text ibeam beam", "handwriting pen", "unavailable", "vert", "horz", "dgn1", "dgn2",
            "move", "alternate", "link hand", "pin location", "person"
        };
        string[] map = new string[17];
        unused = new List<string>();
        // Exact key names go first so that, for example, Arrow.ani wins over Normal.ani.
        var files = Directory.GetFiles(folder)
            .Where(IsCursor)
            .Select(f => new { Src = f, Name = Path.GetFileNameWithoutExtension(f) })
            .Select(f => new { f.Src, f.Name, Key = Array.FindIndex(Roles.Keys,
                k => k.Equals(f.Name, StringComparison.OrdinalIgnoreCase)) })
            .OrderBy(f => f.Key < 0)
            .ThenBy(f => Path.GetFileName(f.Src), StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            int role = f.Key, best = 0;
            string name = f.Name.ToLowerInvariant();
            // The longest keyword wins, so "handwriting" is not "hand"; "no" is only an exact key.
            for (int i = 0; f.Key < 0 && i < 17; i++)
            {
                foreach (string w in words[i].Split(' ').Concat(new[] { Roles.Labels[i] }))
                {
                    if (w.Length > best && name.Contains(w.ToLowerInvariant())) { best = w.Length; role = i; }
                }
            }
            if (role >= 0 && map[role] == null) map[role] = f.Src;
            else unused.Add(f.Src);
        }
        return map;
    }
}
