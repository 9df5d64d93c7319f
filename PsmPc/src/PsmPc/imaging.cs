/*
 * Stores images and fonts behind integer handles, using StbImageSharp to decode images and
 * StbTrueTypeSharp to measure and rasterize glyphs. NewFromFile keeps the encoded bytes and reads
 * only the size from the header. EnsureDecoded later turns those bytes into RGBA pixels and
 * rescales them when DecodeW and DecodeH ask for another size. Resized and Blend work on either
 * pixel layout, one alpha byte or four RGBA bytes per pixel. FontObj.Load shares font file bytes
 * across sizes and turns font units into pixel metrics.
 */
using StbImageSharp;
using StbTrueTypeSharp;
using System.IO;
using System.Collections.Generic;

namespace PsmPc;

sealed class ImageObj
{
    public int W, H;
    public Belravel.MeltaNor.Core.Imaging.ImageMode Mode;
    public byte[]? Pixels;     // RGBA or I8
    /// <summary>
    /// Every index into Pixels is multiplied by this per-pixel byte count, so Mode and the buffer
    /// layout must agree.
    /// </summary>
    public int Bpp => Mode == Belravel.MeltaNor.Core.Imaging.ImageMode.A ? 1 : 4;
    // lazy decode:
    public byte[]? FileData;
    public int DecodeW, DecodeH;
    /// <summary>
    /// Returns at once after the first decode, so it is cheap to call before any pixel access. The
    /// first call needs FileData to be set. Decoding replaces W and H with the decoded size.
    /// </summary>
    public void EnsureDecoded()
    {
        if (Pixels != null) return;
        var r = ImageResult.FromMemory(FileData!, ColorComponents.RedGreenBlueAlpha);
        W = r.Width; H = r.Height; Pixels = r.Data; Mode = Belravel.MeltaNor.Core.Imaging.ImageMode.Rgba;
        if (DecodeW > 0 && DecodeH > 0 && (DecodeW != W || DecodeH != H))
        {
            // Resized calls EnsureDecoded again, which returns immediately because Pixels is
            // already set, so there is no recursion.
            var dst = Resized(DecodeW, DecodeH);
            W = dst.W; H = dst.H; Pixels = dst.Pixels;
        }
    }
    public ImageObj Resized(int nw, int nh)
    {
        EnsureDecoded();
        // Max(1, ...) keeps the buffer non-empty when nw or nh is zero. The loops then write
        // nothing.
        int bpp = Bpp; var src = Pixels!; var dst = new byte[System.Math.Max(1, nw * nh * bpp)];
        for (int dy = 0; dy < nh; dy++)
        {
            // Maps the centre of the destination row into source space. For example, with H=4 and
            // nh=2, dy=0 gives fy=0.5, which blends rows 0 and 1 equally.
            float fy = (dy + 0.5f) * H / nh - 0.5f;
            // The clamps keep samples inside the image. At the bottom edge y1 repeats the last
            // row. A negative fy at the top gives ty=0, so row 0 is used alone.
            int y0 = System.Math.Clamp((int)System.Math.Floor(fy), 0, H - 1), y1 = System.Math.Min(y0 + 1, H - 1); float ty = System.Math.Clamp(fy - y0, 0f, 1f);
            for (int dx = 0; dx < nw; dx++)
            {
                float fx = (dx + 0.5f) * W / nw - 0.5f;
                int x0 = System.Math.Clamp((int)System.Math.Floor(fx), 0, W - 1), x1 = System.Math.Min(x0 + 1, W - 1); float tx = System.Math.Clamp(fx - x0, 0f, 1f);
                for (int c = 0; c < bpp; c++)
                {
                    float p00 = src[(y0 * W + x0) * bpp + c], p10 = src[(y0 * W + x1) * bpp + c];
                    float p01 = src[(y1 * W + x0) * bpp + c], p11 = src[(y1 * W + x1) * bpp + c];
                    float v = (p00 + (p10 - p00) * tx) * (1 - ty) + (p01 + (p11 - p01) * tx) * ty;
                    // Adding 0.5 before truncating rounds to the nearest value.
                    dst[(dy * nw + dx) * bpp + c] = (byte)System.Math.Clamp((int)(v + 0.5f), 0, 255);
                }
            }
        }
        return new ImageObj { W = nw, H = nh, Mode = Mode, Pixels = dst };
    }
    // src-over blend one pixel (straight alpha)
    public void Blend(int x, int y, int r, int g, int b, int a)
    {
        // The unsigned casts reject negative coordinates in the same test as those past the right
        // or bottom edge.
        if ((uint)x >= (uint)W || (uint)y >= (uint)H || a <= 0) return;
        if (Mode == Belravel.MeltaNor.Core.Imaging.ImageMode.A) {
            // alpha-only dest: add coverage
            int i2 = y * W + x;
            // Coverage builds up rather than being replaced. For example, a=128 over 128 gives
            // 128+128*127/255=191.
            Pixels![i2] = (byte)System.Math.Min(255, a + Pixels[i2] * (255 - a) / 255);
            return;
        }
        int i = (y * W + x) * 4;
        var pa = Pixels![i + 3];
        // oa is the output alpha times 255. Each colour is weighted by its share of alpha and then
        // divided by oa, so the result stays straight alpha. With a=255 the source colour replaces
        // the destination exactly.
        int oa = a * 255 + pa * (255 - a);
        if (oa <= 0) return;
        Pixels[i] = (byte)((r * a * 255 + Pixels[i] * pa * (255 - a)) / oa);
        Pixels[i + 1] = (byte)((g * a * 255 + Pixels[i+1] * pa * (255 - a)) / oa);
        Pixels[i + 2] = (byte)((b * a * 255 + Pixels[i+2] * pa * (255 - a)) / oa);
        Pixels[i + 3] = (byte)(oa / 255);
    }
}

sealed class FontObj
{
    public string Name; public int Size; public Belravel.MeltaNor.Core.Imaging.FontStyle Style;
    public byte[] Data = null!;
    public StbTrueType.stbtt_fontinfo Info = null!;
    public float Scale; public int Ascent, Descent, LineGap;
    static readonly Dictionary<string, byte[]> fileCache = new();
    public static FontObj Load(string hostPath, string name, int size, Belravel.MeltaNor.Core.Imaging.FontStyle style)
    {
        // The cache is keyed by path, so the same file loaded at several sizes is read once and
        // its bytes are shared.
        if (!fileCache.TryGetValue(hostPath, out var data)) fileCache[hostPath] = data = File.ReadAllBytes(hostPath);
        var f = new FontObj { Name = name, Size = size, Style = style, Data = data };
        f.Info = StbTrueType.CreateFont(data, 0) ?? throw new InvalidDataException("bad font: " + hostPath);
        f.Scale = StbTrueType.stbtt_ScaleForPixelHeight(f.Info, size);
        unsafe { int a, d, l; StbTrueType.stbtt_GetFontVMetrics(f.Info, &a, &d, &l);
            // The descent comes back negative and is negated into a positive pixel height. All
            // three metrics are rounded up.
            f.Ascent = (int)System.Math.Ceiling(a * f.Scale); f.Descent = (int)System.Math.Ceiling(-d * f.Scale); f.LineGap = (int)System.Math.Ceiling(l * f.Scale); }
        return f;
    }
    public unsafe float Advance(int cp, int next)
    {
        int adv, lsb; StbTrueType.stbtt_GetCodepointHMetrics(Info, cp, &adv, &lsb);
        float w = adv * Scale;
        // A next of 0 skips kerning, which TextWidth uses for the last character.
        if (next > 0) w += StbTrueType.stbtt_GetCodepointKernAdvance(Info, cp, next) * Scale;
        return w;
    }
    /// <summary>The advances of the string's characters, each kerned with the next.</summary>
    public float TextWidth(string s)
    {
        float adv = 0;
        // Each UTF-16 char is measured as a separate codepoint.
        for (int i = 0; i < s.Length; i++) adv += Advance(s[i], i + 1 < s.Length ? s[i + 1] : 0);
        return adv;
    }
    public unsafe void Box(int cp, out int x0, out int y0, out int x1, out int y1)
    {
        // Box uses the same Scale as Render, so x1-x0 and y1-y0 give the w and h that Render
        // needs.
        int a, b, c, d; StbTrueType.stbtt_GetCodepointBitmapBox(Info, cp, Scale, Scale, &a, &b, &c, &d);
        x0 = a; y0 = b; x1 = c; y1 = d;
    }
    /// <summary>The glyph's coverage bitmap, w by h bytes, for the box Box gives.</summary>
    public unsafe byte[] Render(int cp, int w, int h)
    {
        var m = new byte[w * h];
        // The stride equals w, so the rows are packed with no padding.
        fixed (byte* p = m) StbTrueType.stbtt_MakeCodepointBitmap(Info, p, w, h, w, Scale, Scale, cp);
        return m;
    }
    public static string SystemFontPath(Belravel.MeltaNor.Core.Imaging.FontStyle style)
    {
        var dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
        // The bold list ends with regular faces, so bold text still finds a font when no bold file
        // is installed.
        string[] bold = { "segoeuib.ttf", "arialbd.ttf", "segoeui.ttf", "arial.ttf" };
        string[] reg = { "segoeui.ttf", "arial.ttf", "tahoma.ttf" };
        foreach (var f in (style & Belravel.MeltaNor.Core.Imaging.FontStyle.Bold) != 0 ? bold : reg)
        {
            var p = Path.Combine(dir, f); if (File.Exists(p)) return p;
        }
        foreach (var p in new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/System/Library/Fonts/Supplemental/Arial.ttf" })
            if (File.Exists(p)) return p;
        throw new FileNotFoundException("no system font found for FontAlias.System");
    }
}

static class Imaging
{
    public static readonly HandleTable<ImageObj> Images = new();
    public static readonly HandleTable<FontObj> Fonts = new();
    public static int NewFromFile(byte[] data)   // size read synchronously from the header; pixels decoded later
    {
        var obj = new ImageObj { FileData = data };
        // quick header probe
        using (var ms = new MemoryStream(data)) { var info = ImageInfo.FromStream(ms) ?? throw new InvalidDataException("unsupported image format"); obj.W = info.Width; obj.H = info.Height; }
        return Images.Add(obj);
    }
}
