/*
 * Tests for CursorAnim.Load: .ani step order and delays with and without seq/rate chunks, each
 * image decoding branch (32 bpp with alpha, 32 bpp with AND mask, palette, PNG), and null for
 * garbage or a missing file. Sample files are built in memory with the small helpers below.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

public class CursorAnimTests
{
    /// <summary>Concatenates ints, uints, shorts, bytes (little-endian), ASCII strings and byte arrays.</summary>
    static byte[] B(params object[] xs)
    {
        var m = new MemoryStream();
        foreach (var x in xs)
        {
            byte[] b = x is int ? BitConverter.GetBytes((int)x) : x is uint ? BitConverter.GetBytes((uint)x) : x is short ? BitConverter.GetBytes((short)x)
                : x is string ? System.Text.Encoding.ASCII.GetBytes((string)x) : x as byte[] ?? new[] { (byte)x };
            m.Write(b, 0, b.Length);
        }
        return m.ToArray();
    }

    static byte[] Dib(int w, int h, short bpp, int used, params object[] rest)
        => B(40, w, h * 2, (short)1, bpp, 0, 0, 0, 0, used, 0, B(rest));

    /// <summary>A .cur file holding the given images (PNG entries get 0 = 256 in the directory).</summary>
    static byte[] Cur(params byte[][] imgs)
    {
        var dir = B((short)0, (short)2, (short)imgs.Length);
        var body = new MemoryStream();
        foreach (var im in imgs)
        {
            bool png = im[0] == 0x89;
            dir = B(dir, png ? (byte)0 : im[4], png ? (byte)0 : (byte)(im[8] / 2), (short)0, (short)0, (short)0,
                im.Length, 6 + 16 * imgs.Length + (int)body.Length);
            body.Write(im, 0, im.Length);
        }
        return B(dir, body.ToArray());
    }

    static byte[] Chunk(string id, params object[] body)
    {
        var b = B(body);
        return B(id, b.Length, b, new byte[b.Length % 2]);
    }

    static byte[] Ani(int jif, params byte[][] extra)
    {
        var icon = Chunk("icon", Cur(Dib(1, 1, 32, 0, -1, 0)));
        var body = B("ACON", Chunk("anih", 36, 2, 2, 0, 0, 0, 0, jif, 1), B(extra), Chunk("LIST", "fram", icon, icon));
        return B("RIFF", body.Length, body);
    }

    /// <summary>Writes the data to a temp file and loads it through an environment variable.</summary>
    static CursorAnim Load(byte[] data, bool fast = false)
    {
        Environment.SetEnvironmentVariable("CA_TEST", Path.GetTempPath());
        string name = Guid.NewGuid() + ".cur";
        File.WriteAllBytes(Path.Combine(Path.GetTempPath(), name), data);
        try { return CursorAnim.Load("%CA_TEST%" + name, fast); }
        finally { File.Delete(Path.Combine(Path.GetTempPath(), name)); }
    }

    static uint[] Px(CursorAnim a)
    {
        var b = a.Frames[0];
        return (from y in Enumerable.Range(0, b.Height) from x in Enumerable.Range(0, b.Width)
                select (uint)b.GetPixel(x, y).ToArgb()).ToArray();
    }

    [Fact]
    public void AniUsesSeqAndRate()
    {
        var a = Load(Ani(10, Chunk("junk", (byte)7), Chunk("rate", 6, 12, 3), Chunk("seq ", 1, 0, 1)));
        Assert.Equal(2, a.Frames.Count);
        Assert.Equal(new[] { 1, 0, 1 }, a.Steps);
        Assert.Equal(new[] { 100, 200, 50 }, a.Delays);
    }

    [Fact]
    public void AniDefaultsToFramesInOrderAtHeaderRate()
    {
        var a = Load(Ani(6));
        Assert.Equal(new[] { 0, 1 }, a.Steps);
        Assert.Equal(new[] { 100, 100 }, a.Delays);
        Assert.Single(Load(Ani(6), fast: true).Frames);
    }

    [Fact]
    public void Dib32WithAlphaIgnoresMask()
    {
        // Bottom-up rows: opaque blue at the bottom, half-transparent colour on top; mask all set.
        var a = Load(Cur(Dib(1, 2, 32, 0, 0xFF0000FF, 0x80102030, -1, -1)));
        Assert.Equal(new uint[] { 0x80102030, 0xFF0000FF }, Px(a));
    }

    [Fact]
    public void Dib32WithoutAlphaUsesMask()
    {
        var a = Load(Cur(Dib(2, 1, 32, 0, 0x00FF0000, 0x000000FF, 0x40)));
        Assert.Equal(new uint[] { 0xFFFF0000, 0 }, Px(a));
        Assert.Equal(new[] { 0 }, a.Steps);
        Assert.Equal(new[] { 0 }, a.Delays);
    }

    [Fact]
    public void PaletteDibUsesClrUsedAndMask()
    {
        // 4 bpp, two palette entries (green, white), rows bottom-up.
        var a = Load(Cur(Dib(2, 2, 4, 2, 0x0000FF00, 0x00FFFFFF, 0x10, 0x01, 0x40, 0)));
        Assert.Equal(new uint[] { 0xFF00FF00, 0xFFFFFFFF, 0xFFFFFFFF, 0 }, Px(a));
    }

    [Fact]
    public void PngEntryIsDecodedAndLargestWins()
    {
        var png = new MemoryStream();
        using (var src = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
        {
            src.SetPixel(0, 0, Color.Blue);
            src.Save(png, ImageFormat.Png);
        }
        var a = Load(Cur(Dib(1, 1, 32, 0, -1, 0), png.ToArray()));
        Assert.Equal(new uint[] { 0xFF0000FF, 0 }, Px(a));
    }

    [Fact]
    public void GarbageAndMissingFilesGiveNull()
    {
        Assert.Null(Load(B("RIFF", 4, "WAVE garbage")));
        Assert.Null(CursorAnim.Load(Path.Combine(Path.GetTempPath(), "no-such-cursor.cur")));
    }
}
