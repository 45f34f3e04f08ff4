/*
 * Reads a Windows pointer file into 32-bpp ARGB bitmaps. A .cur or .ico file gives one frame; a
 * .ani file (RIFF form ACON) gives one frame per icon chunk of its LIST fram, plus the step order
 * from its seq chunk and the time per step from its rate chunk or anih header. The file kind is
 * told by content, not by extension. From each icon directory only the largest image is decoded,
 * either PNG data or a DIB (32, 24 or 1/4/8 bpp with a palette) with its 1-bpp AND mask.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>読み込んだカーソル 1 つ。静止カーソルは 1 コマ・1 ステップ・表示時間 0。</summary>
class CursorAnim
{
    /// <summary>Decoded frames, each a Format32bppArgb bitmap.</summary>
    public List<Bitmap> Frames = new List<Bitmap>();
    /// <summary>The index into Frames shown at each step.</summary>
    public List<int> Steps = new List<int>();
    /// <summary>Milliseconds each step stays on screen, indexed like Steps.</summary>
    public List<int> Delays = new List<int>();

    /// <summary>
    /// Loads a .cur, .ico or .ani file after expanding environment variables in the path. With fast
    /// only the first frame is decoded and Steps and Delays are {0}. Returns null for a missing,
    /// unreadable or unknown file.
    /// </summary>
    public static CursorAnim Load(string path, bool fast = false)
    {
        try
        {
            byte[] d = File.ReadAllBytes(Environment.ExpandEnvironmentVariables(path));
            var a = new CursorAnim();
            if (d.Length >= 12 && Tag(d, 0) == "RIFF" && Tag(d, 8) == "ACON") a.ReadAni(d, fast);
            else a.Frames.Add(DecodeIcon(d, 0));
            if (a.Frames.Count == 0) return null;
            if (fast || a.Steps.Count == 0) { a.Steps = new List<int> { 0 }; a.Delays = new List<int> { 0 }; }
            return a;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>RIFF のチャンクを順に読み、コマ・ステップ・表示時間を組み立てる。</summary>
    void ReadAni(byte[] d, bool fast)
    {
        int jifRate = 0;
        List<int> rate = null, seq = null;
        int end = Math.Min(d.Length, 8 + I32(d, 4));
        for (int p = 12; p + 8 <= end; )
        {
            string id = Tag(d, p);
            int len = I32(d, p + 4), body = p + 8;
            if (id == "anih") jifRate = I32(d, body + 28);
            else if (id == "rate") rate = Dwords(d, body, len);
            else if (id == "seq ") seq = Dwords(d, body, len);
            else if (id == "LIST" && Tag(d, body) == "fram")
            {
                // fram の中は icon チャンクの並び。各チャンクが丸ごと 1 つの .cur/.ico ファイル。
                for (int q = body + 4; q + 8 <= body + len; q += 8 + ((I32(d, q + 4) + 1) & ~1))
                {
                    if (Tag(d, q) != "icon") continue;
                    Frames.Add(DecodeIcon(d, q + 8));
                    if (fast) return;
                }
            }
            p = body + ((len + 1) & ~1);
        }
        if (seq == null)
        {
            seq = new List<int>();
            for (int i = 0; i < Frames.Count; i++) seq.Add(i);
        }
        Steps = seq;
        for (int i = 0; i < seq.Count; i++) Delays.Add((rate != null ? rate[i] : jifRate) * 1000 / 60);
    }

    /// <summary>
    /// Decodes the largest image (by width*height, then bit count) of the icon or cursor file that
    /// starts at offset o.
    /// </summary>
    static Bitmap DecodeIcon(byte[] d, int o)
    {
        int type = U16(d, o + 2);
        if (U16(d, o) != 0 || (type != 1 && type != 2)) throw new InvalidDataException();
        long bestKey = -1;
        int best = 0, bestSize = 0;
        for (int i = 0, n = U16(d, o + 4); i < n; i++)
        {
            int e = o + 6 + 16 * i;
            int w = d[e] == 0 ? 256 : d[e], h = d[e + 1] == 0 ? 256 : d[e + 1];
            int img = o + I32(d, e + 12);
            // .cur では見出しの planes/bitCount 欄がホットスポットなので、ビット数は画像側から取る。
            int bpp = IsPng(d, img) ? 32 : U16(d, img + 14);
            long key = (long)w * h * 1024 + bpp;
            if (key > bestKey) { bestKey = key; best = img; bestSize = I32(d, e + 8); }
        }
        if (bestKey < 0) throw new InvalidDataException();
        return IsPng(d, best) ? DecodePng(d, best, bestSize) : DecodeDib(d, best);
    }

    /// <summary>PNG を読み、Format32bppArgb に写し直す（元のストリームを閉じられるように）。</summary>
    static Bitmap DecodePng(byte[] d, int p, int size)
    {
        using (var ms = new MemoryStream(d, p, size))
        using (var src = new Bitmap(ms))
        {
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
            }
            return bmp;
        }
    }

    /// <summary>
    /// Decodes a DIB whose BITMAPINFOHEADER height covers the XOR image and the AND mask. The mask
    /// (bit 1 = transparent) is used unless the image is 32 bpp with some non-zero alpha.
    /// </summary>
    static Bitmap DecodeDib(byte[] d, int p)
    {
        int w = I32(d, p + 4), h = I32(d, p + 8) / 2, bpp = U16(d, p + 14), used = I32(d, p + 32);
        int pal = p + I32(d, p);
        int xor = pal + 4 * (bpp <= 8 ? (used != 0 ? used : 1 << bpp) : 0);
        int xs = (w * bpp + 31) / 32 * 4, ms = (w + 31) / 32 * 4, and = xor + xs * h;
        bool useMask = bpp != 32;
        if (!useMask)
        {
            useMask = true;
            for (int y = 0; y < h && useMask; y++)
                for (int x = 0; x < w; x++) if (d[xor + y * xs + 4 * x + 3] != 0) { useMask = false; break; }
        }
        var px = new int[w * h];
        for (int y = 0; y < h; y++)
        {
            // 行は下から上へ並ぶ。
            int r = xor + (h - 1 - y) * xs, m = and + (h - 1 - y) * ms;
            for (int x = 0; x < w; x++)
            {
                int c;
                if (bpp == 32) c = BitConverter.ToInt32(d, r + 4 * x);
                else if (bpp == 24) c = d[r + 3 * x] | d[r + 3 * x + 1] << 8 | d[r + 3 * x + 2] << 16;
                else
                {
                    int bit = x * bpp;
                    int idx = (d[r + bit / 8] >> (8 - bpp - bit % 8)) & ((1 << bpp) - 1);
                    c = I32(d, pal + 4 * idx) & 0xFFFFFF;
                }
                if (useMask) c = ((d[m + x / 8] >> (7 - x % 8)) & 1) != 0 ? 0 : c | unchecked((int)0xFF000000);
                px[y * w + x] = c;
            }
        }
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, bd.Scan0 + y * bd.Stride, w);
        bmp.UnlockBits(bd);
        return bmp;
    }

    static bool IsPng(byte[] d, int p)
    {
        return d.Length >= p + 8 && d[p] == 0x89 && d[p + 1] == 'P' && d[p + 2] == 'N' && d[p + 3] == 'G'
            && d[p + 4] == 13 && d[p + 5] == 10 && d[p + 6] == 26 && d[p + 7] == 10;
    }

    static List<int> Dwords(byte[] d, int p, int len)
    {
        var list = new List<int>();
        for (int i = 0; i + 4 <= len; i += 4) list.Add(I32(d, p + i));
        return list;
    }

    static string Tag(byte[] d, int p) { return System.Text.Encoding.ASCII.GetString(d, p, 4); }
    static int I32(byte[] d, int p) { return BitConverter.ToInt32(d, p); }
    static int U16(byte[] d, int p) { return BitConverter.ToUInt16(d, p); }
}
