/*
 * Draws a debug overlay into the game's screen framebuffer. The overlay shows an fps counter, a
 * draw and frame summary, and one line from each registered provider, stacked in the top-right
 * corner. It also draws an outline around the current pointer rectangle. Each text line is
 * rasterised once into an RGBA image with a black one-pixel outline, turned into a GL texture
 * through Presenter.MakeTexture, and cached by string. Drawing goes through Presenter.Quad in
 * screen pixel coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Silk.NET.OpenGL;
using CoreImaging = Belravel.MeltaNor.Core.Imaging;

namespace PsmPc;

public static class Overlay
{
    /// <summary>
    /// Each callback is invoked every frame; a null or empty return adds no line.
    /// </summary>
    public static readonly List<Func<string>> Providers = new();
    /// <summary>
    /// Maps text to its texture and pixel size, so repeated strings such as an unchanged fps line
    /// cost no re-rasterisation.
    /// </summary>
    private static readonly Dictionary<string, (uint tex, int w, int h)> cache = new();
    private static FontObj font;
    private static string fpsText = "";
    /// <summary>
    /// frames counts calls to Draw since fpsT0, the time fpsText was last recomputed.
    /// </summary>
    private static int frames; private static double fpsT0;

    /// <summary>
    /// Loads the font lazily: the bundled asset font at size 20 if the file exists, otherwise the
    /// system font at size 18. A load exception leaves font null, so the next call tries again.
    /// </summary>
    private static FontObj Font()
    {
        if (font != null) return font;
        string p = Platform.MapPath("/Application/assets/fonts/Munro.ttf");
        try { font = File.Exists(p) ? FontObj.Load(p, "Munro", 20, CoreImaging.FontStyle.Regular) : FontObj.Load(FontObj.SystemFontPath(CoreImaging.FontStyle.Regular), "System", 18, CoreImaging.FontStyle.Regular); }
        catch { }
        return font;
    }

    private static (uint tex, int w, int h) Text(string s)
    {
        if (cache.TryGetValue(s, out var c)) return c;
        // Once the cache holds more than 64 entries, every cached texture is deleted and the cache
        // restarts, so it never grows past 65 entries.
        if (cache.Count > 64) { foreach (var e in cache.Values) Platform.GL.DeleteTexture(e.tex); cache.Clear(); }
        // With no font, the result is (0, 0, 0), which Draw skips.
        var f = Font(); if (f == null) return default;
        // The 4 extra pixels leave a 2-pixel margin on every side for the outline drawn at offsets
        // of ±1.
        int w = (int)Math.Ceiling(f.TextWidth(s)) + 4, h = f.Ascent + f.Descent + 4;
        var img = new ImageObj { W = w, H = h, Mode = CoreImaging.ImageMode.Rgba, Pixels = new byte[w * h * 4] };
        // Stamps the text in black at the eight neighbouring offsets; the white pass that follows
        // then leaves a 1-pixel dark border round each glyph.
        for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
                if (ox != 0 || oy != 0) Draw(img, f, s, 2 + ox, 2 + oy, 0, 0, 0);
        Draw(img, f, s, 2, 2, 255, 255, 255);
        var flip = new byte[img.Pixels.Length];
        // Rows are reversed because Quad samples v=0 at the bottom edge, so the top image row must
        // be uploaded last to appear on top.
        for (int r = 0; r < h; r++) Array.Copy(img.Pixels, r * w * 4, flip, (h - 1 - r) * w * 4, w * 4);
        var t = Presenter.MakeTexture(w, h, flip, false, false);
        return cache[s] = (t, w, h);
    }

    /// <summary>
    /// Also draws Image.DrawText's text, at a of alpha.
    /// </summary>
    internal static void Draw(ImageObj img, FontObj f, string s, int x, int y, int r, int g, int b, int a = 255)
    {
        // px stays a float so fractional advances accumulate without drift; py is the baseline,
        // since Box offsets are taken from it.
        float px = x; int py = y + f.Ascent;
        for (int i = 0; i < s.Length; i++)
        {
            int cp = s[i];
            // Gets the glyph's bounds relative to the pen position and baseline; an empty box, as
            // for a space, draws nothing but still advances.
            f.Box(cp, out int x0, out int y0, out int x1, out int y1);
            int w = x1 - x0, h = y1 - y0;
            if (w > 0 && h > 0)
            {
                byte[] m = f.Render(cp, w, h);
                for (int yy = 0; yy < h; yy++)
                    for (int xx = 0; xx < w; xx++)
                        if (m[yy * w + xx] > 96) img.Blend((int)Math.Round(px) + x0 + xx, py + y0 + yy, r, g, b, a);
            }
            // The advance takes the next character (0 after the last one), so kerning between the
            // pair is included.
            px += f.Advance(cp, i + 1 < s.Length ? s[i + 1] : 0);
        }
    }

    /// <summary>
    /// Must run while the game frame is still in Gfx.ScreenFbo, because the overlay is drawn into
    /// that framebuffer at screen resolution.
    /// </summary>
    internal static void Draw()
    {
        var o = Platform.Options;
        frames++; double now = Platform.Now;
        // Recomputes the rate at most every half second, e.g. 31 frames over 0.52 s gives "60
        // fps".
        if (now - fpsT0 >= .5) { fpsText = $"{frames / (now - fpsT0):F0} fps"; frames = 0; fpsT0 = now; }

        var lines = new List<string>();
        if (o.ShowFps || o.DebugOverlay) lines.Add(fpsText);
        if (o.DebugOverlay) lines.Add($"{Gfx.LastFrameDraws} draws  frame {DebugHooks.Frame}  touch {InputState.DebugTouch}");
        foreach (var p in Providers)
        {
            string s = null;
            // A provider that throws is skipped for this frame only.
            try { s = p(); } catch { }
            if (!string.IsNullOrEmpty(s)) lines.Add(s);
        }
        var rect = InputState.PointerRect;
        // Returns before touching any GL state when there is nothing to show.
        if (lines.Count == 0 && rect == null) return;

        var gl = Platform.GL;
        gl.BindFramebuffer(GLEnum.Framebuffer, Gfx.ScreenFbo);
        gl.Viewport(0, 0, Platform.ScreenWidth, Platform.ScreenHeight);
        // Scissor, depth, stencil and culling stay disabled after this method returns; only
        // blending is switched back off.
        gl.Disable(GLEnum.ScissorTest);
        gl.Disable(GLEnum.DepthTest);
        gl.Disable(GLEnum.StencilTest);
        gl.Disable(GLEnum.CullFace);
        gl.ColorMask(true, true, true, true);
        gl.Enable(GLEnum.Blend);
        gl.BlendFunc(GLEnum.SrcAlpha, GLEnum.OneMinusSrcAlpha);

        // Lines stack down from 6 px below the top, right-aligned 8 px from the right edge.
        int y = 6;
        foreach (var line in lines)
        {
            var (t, w, h) = Text(line);
            // A line whose texture failed (t == 0) is skipped without taking vertical space.
            if (t != 0)
            {
                Presenter.Quad(t, Platform.ScreenWidth - w - 8, y, w, h, Platform.ScreenWidth, Platform.ScreenHeight, 0, 0, 1, 1);
                y += h;
            }
        }
        if (rect != null)
        {
            var (rx, ry, rw, rh) = rect.Value;
            // The four strips of thickness T sit just outside the rectangle. For (10, 20, 100,
            // 50): top (7, 17, 106, 3), bottom (7, 70, 106, 3), left (7, 20, 3, 50), right (110,
            // 20, 3, 50). The White texture is tinted with a fixed colour.
            float T = 3;
            Presenter.Quad(Presenter.White, rx - T, ry - T, rw + 2 * T, T, Platform.ScreenWidth, Platform.ScreenHeight, 0, 0, 1, 1, .9607843f, .2784314f, .5529412f);
            Presenter.Quad(Presenter.White, rx - T, ry + rh, rw + 2 * T, T, Platform.ScreenWidth, Platform.ScreenHeight, 0, 0, 1, 1, .9607843f, .2784314f, .5529412f);
            Presenter.Quad(Presenter.White, rx - T, ry, T, rh, Platform.ScreenWidth, Platform.ScreenHeight, 0, 0, 1, 1, .9607843f, .2784314f, .5529412f);
            Presenter.Quad(Presenter.White, rx + rw, ry, T, rh, Platform.ScreenWidth, Platform.ScreenHeight, 0, 0, 1, 1, .9607843f, .2784314f, .5529412f);
        }
        gl.Disable(GLEnum.Blend);
    }
}
