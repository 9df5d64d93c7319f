/*
 * Shows the fixed-size game frame (Gfx.ScreenTex) in the window framebuffer. Present works out the
 * output rectangle from the aspect option and fills any uncovered border with a sky gradient, a
 * tiled brick picture, or a dimmed blur of the frame. It then draws the frame with the chosen
 * filter, first prescaling by a whole factor when sharp_smooth needs it. Every draw here and in
 * Overlay goes through Quad, which calls Init, so the shared program, vertex buffer and helper
 * textures are created on first use.
 */
using System;
using System.IO;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using StbImageSharp;

namespace PsmPc;

internal static class Presenter
{
    /// <summary>
    /// prog is also the guard for Init: zero means nothing has been created yet.
    /// </summary>
    private static uint prog, vao, vbo;
    private static int uTint;
    /// <summary>
    /// prescaleTex is the k-times prescale target attached to prescaleFbo; prescaleK records the k
    /// it was made for.
    /// </summary>
    private static uint prescaleFbo, prescaleTex; private static int prescaleK;
    private static uint blurFbo, blurTex, skyTex, brickTex; private static int brickW, brickH;
    /// <summary>
    /// Size of the small target that the frame is downsampled into for the blur border.
    /// </summary>
    private const int BlurW = 96, BlurH = 54;
    /// <summary>
    /// A 1×1 opaque white texture; tinting it through Quad draws solid-colour rectangles.
    /// </summary>
    public static uint White;
    private static GL gl => Platform.GL;

    /// <summary>
    /// Builds a program that multiplies the texture sample by a tint uniform, plus a 4-vertex
    /// buffer of position and uv pairs.
    /// </summary>
    private static unsafe void Init()
    {
        if (prog != 0) return;
        prog = Link("#version 120\nattribute vec2 pos; attribute vec2 uv; varying vec2 v; void main(){ gl_Position = vec4(pos, 0.0, 1.0); v = uv; }",
                    "#version 120\nuniform sampler2D tex; uniform vec4 tint; varying vec2 v; void main(){ gl_FragColor = texture2D(tex, v) * tint; }");
        // Attribute locations only take effect at link time, so the program is linked again to fix
        // pos at 0 and uv at 1, matching the VertexAttribPointer indices below.
        gl.BindAttribLocation(prog, 0, "pos"); gl.BindAttribLocation(prog, 1, "uv"); gl.LinkProgram(prog);
        uTint = gl.GetUniformLocation(prog, "tint");
        gl.UseProgram(prog);
        // The sampler is set to unit 0 once, and Quad always binds to Texture0.
        gl.Uniform1(gl.GetUniformLocation(prog, "tex"), 0);
        vao = gl.GenVertexArray(); vbo = gl.GenBuffer();
        gl.BindVertexArray(vao);
        gl.BindBuffer(GLEnum.ArrayBuffer, vbo);
        // 64 bytes is 4 vertices × 4 floats × 4 bytes; stride 16 with uv at byte offset 8.
        gl.BufferData(GLEnum.ArrayBuffer, 64, null, GLEnum.StreamDraw);
        gl.EnableVertexAttribArray(0); gl.VertexAttribPointer(0, 2, GLEnum.Float, false, 16, (void*)0);
        gl.EnableVertexAttribArray(1); gl.VertexAttribPointer(1, 2, GLEnum.Float, false, 16, (void*)8);
        White = MakeTexture(1, 1, new byte[] { 255, 255, 255, 255 }, false, false);
        // A 1×2 linear texture whose texel centres sit at v=0.25 and v=0.75; sampling between
        // those in Present gives a smooth two-colour gradient with no flat bands.
        skyTex = MakeTexture(1, 2, new byte[] { 223, 241, 255, 255, 81, 145, 208, 255 }, true, false);

        string brickPath = Platform.MapPath("/Application/assets/pictures/loadingNoTuffy.png");
        if (File.Exists(brickPath))
        {
            var img = ImageResult.FromMemory(File.ReadAllBytes(brickPath), ColorComponents.RedGreenBlueAlpha);
            // The size check keeps the 200×260 cut starting at column 1080, row 300 inside the
            // image.
            if (img.Width >= 200 + 1080 && img.Height >= 300 + 260)
            {
                var px = new byte[200 * 260 * 4];
                for (int y = 0; y < 260; y++)
                    Array.Copy(img.Data, ((300 + y) * img.Width + 1080) * 4, px, (259 - y) * 200 * 4, 200 * 4);
                brickW = 200; brickH = 260;
                brickTex = MakeTexture(200, 260, px, false, true);
                // MakeTexture leaves the new texture bound, so these calls change it from repeat
                // to mirrored repeat.
                gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.MirroredRepeat);
                gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.MirroredRepeat);
            }
        }
        blurTex = MakeTexture(BlurW, BlurH, null, true, false);
        // Saves the current framebuffer binding before blurFbo is bound.
        gl.GetInteger(GLEnum.FramebufferBinding, out int bound);
        blurFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(GLEnum.Framebuffer, blurFbo);
        gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, GLEnum.Texture2D, blurTex, 0);
        // The caller's framebuffer is bound again, so a Quad that ran Init still draws into it.
        gl.BindFramebuffer(GLEnum.Framebuffer, (uint)bound);
    }

    /// <summary>
    /// Compiles both stages and links them; no compile or link status is read.
    /// </summary>
    private static uint Link(string vs, string fs)
    {
        uint Compile(GLEnum t, string src) { uint s = gl.CreateShader(t); gl.ShaderSource(s, src); gl.CompileShader(s); return s; }
        uint p = gl.CreateProgram();
        gl.AttachShader(p, Compile(GLEnum.VertexShader, vs));
        gl.AttachShader(p, Compile(GLEnum.FragmentShader, fs));
        gl.LinkProgram(p);
        return p;
    }

    /// <summary>
    /// Creates an RGBA8 texture with no mipmaps and leaves it bound to Texture2D on the active
    /// unit. A null rgba allocates storage without contents, which render targets use.
    /// </summary>
    public static unsafe uint MakeTexture(int w, int h, byte[] rgba, bool linear, bool repeat)
    {
        uint t = gl.GenTexture();
        gl.BindTexture(GLEnum.Texture2D, t);
        fixed (byte* p = rgba)
            gl.TexImage2D(GLEnum.Texture2D, 0, (int)InternalFormat.Rgba8, (uint)w, (uint)h, 0, GLEnum.Rgba, GLEnum.UnsignedByte, rgba == null ? null : p);
        // Min and mag filters are both set to non-mipmap modes; the default min filter expects
        // mipmaps and would leave the texture incomplete.
        var f = linear ? GLEnum.Linear : GLEnum.Nearest;
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)f);
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)f);
        var wrap = repeat ? GLEnum.Repeat : GLEnum.ClampToEdge;
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapS, (int)wrap);
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapT, (int)wrap);
        return t;
    }

    /// <summary>
    /// Draws a textured, tinted rectangle given in pixels from the top-left of a targetW×targetH
    /// target. A filter, if given, is written into the texture and stays set after the call.
    /// </summary>
    public static unsafe void Quad(uint tex, float x, float y, float w, float h, int targetW, int targetH,
        float u0, float v0, float u1, float v1, float r = 1, float g = 1, float b = 1, float a = 1, GLEnum? filter = null)
    {
        Init();
        // Pixel to clip space, e.g. with targetW=960: x=0 gives -1 and x+w=960 gives 1.
        float x0 = x / targetW * 2 - 1, x1 = (x + w) / targetW * 2 - 1;
        // Y is flipped so that pixel y=0 maps to clip +1, the top of the target.
        float y0 = 1 - y / targetH * 2, y1 = 1 - (y + h) / targetH * 2;
        // Strip order is bottom-left, bottom-right, top-left, top-right, with v0 on the bottom
        // edge, which matches framebuffer textures whose origin is bottom-left.
        var v = stackalloc float[16]
        {
            x0, y1, u0, v0,  x1, y1, u1, v0,  x0, y0, u0, v1,  x1, y0, u1, v1
        };
        gl.UseProgram(prog);
        gl.BindVertexArray(vao);
        gl.BindBuffer(GLEnum.ArrayBuffer, vbo);
        gl.BufferSubData(GLEnum.ArrayBuffer, 0, 64, v);
        gl.ActiveTexture(GLEnum.Texture0);
        gl.BindTexture(GLEnum.Texture2D, tex);
        if (filter.HasValue)
        {
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)filter.Value);
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)filter.Value);
        }
        gl.Uniform4(uTint, r, g, b, a);
        gl.DrawArrays(GLEnum.TriangleStrip, 0, 4);
    }

    /// <summary>
    /// Hold the last output rectangle in window pixels (size W×H at offset X, Y); each Present
    /// overwrites them.
    /// </summary>
    public static int W = Platform.ScreenWidth, H = Platform.ScreenHeight;
    public static int X, Y;

    public static void Present()
    {
        Init();
        var o = Platform.Options;
        Vector2D<int> fb = Platform.Window.FramebufferSize;
        // Clamped to at least 1 so a zero-size framebuffer cannot make the scale below zero or
        // divide by zero.
        int cw = Math.Max(1, fb.X), ch = Math.Max(1, fb.Y);
        const int TW = Platform.ScreenWidth, TH = Platform.ScreenHeight;
        // The largest uniform scale at which the whole frame fits the window.
        float fit = Math.Min(cw / (float)TW, ch / (float)TH);
        float sw, sh;
        switch (o.Aspect)
        {
            case "stretch": sw = cw; sh = ch; break;
            // Fits a 16:9 box to the window's width, or to its height if too tall: 1920×1200 gives
            // 1920×1080, and 2560×1080 gives 1920×1080.
            case "fill": sw = cw; sh = cw * 9 / 16f; if (sh > ch) { sh = ch; sw = ch * 16 / 9f; } break;
            default:
                // The small epsilon keeps a fit such as 1.99999 from flooring to 1; e.g. fit 2.7
                // gives scale 2.
                float scale = o.IntegerScaling ? Math.Max(1, (float)Math.Floor(fit + 1e-4f)) : fit;
                // When the window is too small even for 1×, e.g. fit 0.8, it falls back to the
                // fractional fit.
                if (o.IntegerScaling && scale > fit) scale = fit;
                sw = TW * scale; sh = TH * scale; break;
        }
        W = (int)Math.Round(sw); H = (int)Math.Round(sh);
        // Centres the output; integer division can leave the odd pixel on the right or bottom.
        X = (cw - W) / 2; Y = (ch - H) / 2;

        gl.Disable(GLEnum.ScissorTest);
        gl.Disable(GLEnum.Blend);
        gl.Disable(GLEnum.DepthTest);
        gl.Disable(GLEnum.StencilTest);
        gl.Disable(GLEnum.CullFace);
        gl.ColorMask(true, true, true, true);

        // The frame is downsampled with linear filtering into the 96×54 target before the default
        // framebuffer is cleared. This happens on every frame while the blur border option is set.
        if (o.Borders == "blur")
        {
            gl.BindFramebuffer(GLEnum.ReadFramebuffer, Gfx.ScreenFbo);
            gl.BindFramebuffer(GLEnum.DrawFramebuffer, blurFbo);
            gl.BlitFramebuffer(0, 0, TW, TH, 0, 0, BlurW, BlurH, (uint)ClearBufferMask.ColorBufferBit, GLEnum.Linear);
        }

        gl.BindFramebuffer(GLEnum.Framebuffer, 0);
        gl.Viewport(0, 0, (uint)cw, (uint)ch);
        gl.ClearColor(0, 0, 0, 1);
        gl.Clear(ClearBufferMask.ColorBufferBit);

        // Border fills only run when the output leaves part of the window uncovered.
        if (W < cw || H < ch)
        {
            switch (o.Borders)
            {
                case "sky":
                    // u is fixed at the centre column, and v spans between the two texel centres,
                    // so the gradient covers the full window height.
                    Quad(skyTex, 0, 0, cw, ch, cw, ch, .5f, .25f, .5f, .75f);
                    break;
                case "bricks":
                    if (brickTex != 0)
                    {
                        // Tile scale follows output size with a floor of 0.5, times 0.75: for H =
                        // 2·TH, k = 1.5 and each tile is 300×390 pixels. The uv range repeats the
                        // tile across the window.
                        float k = Math.Max(.5f, (float)H / TH) * .75f;
                        Quad(brickTex, 0, 0, cw, ch, cw, ch, 0, 0, cw / (brickW * k), ch / (brickH * k), .8f, .8f, .8f);
                    }
                    break;
                case "blur":
                    // z is the zoom at which the frame's aspect covers the whole window. For W×H
                    // 1600×900 in 1920×1200, z = 1.333, giving 2133×1200 centred at x = -106.
                    float z = Math.Max(cw / (float)W, ch / (float)H);
                    float bw = W * z, bh = H * z;
                    Quad(blurTex, (cw - bw) / 2, (ch - bh) / 2, bw, bh, cw, ch, 0, 0, 1, 1, .45f, .45f, .45f, 1, GLEnum.Linear);
                    break;
            }
        }

        var f = o.Filter == "linear" ? GLEnum.Linear : GLEnum.Nearest;
        uint src = Gfx.ScreenTex;
        // sharp_smooth keeps pixels crisp at non-integer scales. Exact integer multiples stay
        // nearest. Otherwise, if upscaling, the frame is nearest-prescaled by the largest whole
        // factor k and the remaining stretch is done linearly; if downscaling, it is drawn
        // linearly.
        if (o.Filter == "sharp_smooth")
        {
            // e.g. output at 2.5× the frame size gives k = 2, so the final linear stretch is only
            // 1.25×.
            int k = Math.Max(1, (int)Math.Floor(Math.Min(W / (float)TW, H / (float)TH) + 1e-4f));
            bool exact = W == TW * k && H == TH * k;
            if (!exact && W >= TW)
            {
                EnsurePrescale(k);
                gl.BindFramebuffer(GLEnum.ReadFramebuffer, Gfx.ScreenFbo);
                gl.BindFramebuffer(GLEnum.DrawFramebuffer, prescaleFbo);
                gl.BlitFramebuffer(0, 0, TW, TH, 0, 0, TW * k, TH * k, (uint)ClearBufferMask.ColorBufferBit, GLEnum.Nearest);
                // Rebinds the window framebuffer, since EnsurePrescale and the blit left other
                // framebuffers bound.
                gl.BindFramebuffer(GLEnum.Framebuffer, 0);
                gl.Viewport(0, 0, (uint)cw, (uint)ch);
                src = prescaleTex; f = GLEnum.Linear;
            }
            else if (!exact) f = GLEnum.Linear;
        }
        // The filter is written into the source texture itself, so Gfx.ScreenTex keeps it after
        // presenting.
        Quad(src, X, Y, W, H, cw, ch, 0, 0, 1, 1, 1, 1, 1, 1, f);
    }

    /// <summary>
    /// Keeps one prescale target per factor: the FBO is created once, and the texture is only
    /// replaced when k changes. Leaves prescaleFbo bound.
    /// </summary>
    private static void EnsurePrescale(int k)
    {
        if (prescaleK == k && prescaleFbo != 0) return;
        if (prescaleTex != 0) gl.DeleteTexture(prescaleTex);
        if (prescaleFbo == 0) prescaleFbo = gl.GenFramebuffer();
        // Linear filtering on this texture is what smooths the final non-integer stretch.
        prescaleTex = MakeTexture(Platform.ScreenWidth * k, Platform.ScreenHeight * k, null, true, false);
        gl.BindFramebuffer(GLEnum.Framebuffer, prescaleFbo);
        gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, GLEnum.Texture2D, prescaleTex, 0);
        prescaleK = k;
    }
}
