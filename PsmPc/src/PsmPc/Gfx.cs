/*
 * Maps a PSM-style immediate-mode graphics API onto OpenGL through Silk.NET. Callers refer to
 * shaders, frame buffers, vertex buffers and pixel buffers by integer handles kept in HandleTable
 * instances, and the Handles array records which of them are currently bound. On each draw,
 * PrepareDraw reads Handles to bind the program, vertex attributes, texture units and index buffer
 * before Draw issues the GL call. Vertex data, indices and uniform values are staged on CPU-side
 * objects with dirty flags and uploaded only just before a draw that uses them. CreateScreen must
 * run before other GL work; CreateShader and CreatePixelBuffer call it themselves. Present ends a
 * frame, then rebinds the VAO, the frame buffer and the last applied GraphicsState for the next
 * frame.
 */
using System;
using System.Collections.Generic;
using Silk.NET.OpenGL;
using Belravel.MeltaNor.Core.Graphics;
using Belravel.MeltaNor.Core.Imaging;
using PixelFormat = Belravel.MeltaNor.Core.Graphics.PixelFormat;
using TextureWrapMode = Belravel.MeltaNor.Core.Graphics.TextureWrapMode;
using CullFaceMode = Belravel.MeltaNor.Core.Graphics.CullFaceMode;
using Buffer = System.Buffer;

namespace PsmPc;

/// <summary>GL backend for PSM's immediate-mode rendering calls: handle tables,
/// state mirroring, uniform plumbing and the present blit.</summary>
internal static class Gfx
{
    /// <summary>
    /// Reads Platform.GL on every access rather than caching it, so all code here uses whatever
    /// context Platform currently holds.
    /// </summary>
    public static GL gl => Platform.GL;

    // ---- handle tables ----

    public static readonly HandleTable<PixelBufferObj> PixelBuffers = new();
    public static readonly HandleTable<VertexBufferObj> VertexBuffers = new();
    public static readonly HandleTable<FrameBufferObj> FrameBuffers = new();
    public static readonly HandleTable<ShaderObj> Shaders = new();

    /// <summary>Handle slots: [0]=shader, [1]=frame buffer,
    /// [4..7]=vertex buffers, [8..15]=texture units.</summary>
    public static int[] Handles = new int[16];

    /// <summary>
    /// Set once by CreateScreen. ScreenFbo is the target BindFrameBuffer falls back to, and Vao is
    /// the single vertex array object that Present rebinds each frame.
    /// </summary>
    public static uint ScreenFbo, ScreenTex, ScreenDepth, Vao;
    /// <summary>
    /// Guards CreateScreen so that the screen objects and the VAO are created only once.
    /// </summary>
    public static bool Created;

    /// <summary>
    /// Records which generic attribute locations the previous PrepareDraw enabled, so the next one
    /// disables only those that are no longer fed. Locations 32 and above are never tracked or
    /// enabled.
    /// </summary>
    static readonly bool[] attribEnabled = new bool[32];

    // ---- native backbuffer ----

    /// <summary>GL objects for PSM's 960x544 screen: a 32-bit colour texture, a
    /// depth-stencil renderbuffer and the frame buffer joining them.</summary>
    public static void CreateScreen()
    {
        // Repeated calls from CreateShader and CreatePixelBuffer return here once setup has
        // completed.
        if (Created)
            return;
        Platform.EnsureInit();
        // Every VertexAttribPointer and element-buffer binding made in PrepareDraw is recorded in
        // this one VAO.
        Vao = gl.GenVertexArray();
        gl.BindVertexArray(Vao);
        ScreenTex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, ScreenTex);
        unsafe
        {
            // A null data pointer allocates the 960x544 colour storage without uploading any
            // pixels.
            gl.TexImage2D(
                TextureTarget.Texture2D,
                0,
                (int)InternalFormat.Rgba8,
                Platform.ScreenWidth,
                Platform.ScreenHeight,
                0,
                Silk.NET.OpenGL.PixelFormat.Rgba,
                PixelType.UnsignedByte,
                (void*)0
            );
        }
        // Linear min filtering uses no mipmaps, so the single-level texture is complete for
        // sampling. The GL default min filter expects mipmaps.
        gl.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureMinFilter,
            (int)TextureMinFilter.Linear
        );
        gl.TexParameter(
            TextureTarget.Texture2D,
            TextureParameterName.TextureMagFilter,
            (int)TextureMagFilter.Linear
        );
        // The depth-stencil renderbuffer has the same size as the colour texture, which a complete
        // frame buffer requires.
        ScreenDepth = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, ScreenDepth);
        gl.RenderbufferStorage(
            RenderbufferTarget.Renderbuffer,
            InternalFormat.Depth24Stencil8,
            Platform.ScreenWidth,
            Platform.ScreenHeight
        );
        ScreenFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, ScreenFbo);
        gl.FramebufferTexture2D(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D,
            ScreenTex,
            0
        );
        gl.FramebufferRenderbuffer(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.DepthStencilAttachment,
            RenderbufferTarget.Renderbuffer,
            ScreenDepth
        );
        // An incomplete frame buffer is only logged. Creation continues, and Created still becomes
        // true.
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
            Platform.Log("screen framebuffer incomplete: " + status);
        // An alignment of 1 means row data of any byte width (odd widths, 1-, 2- or 3-byte pixels)
        // is read and written tightly packed, with no padding to 4 bytes.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        // ScreenFbo is still bound here, so this clear gives the screen a defined opaque black
        // colour, depth and stencil before the first frame.
        gl.ClearColor(0f, 0f, 0f, 1);
        gl.Clear(
            ClearBufferMask.ColorBufferBit
                | ClearBufferMask.DepthBufferBit
                | ClearBufferMask.StencilBufferBit
        );
        // Set only after every step above has run. If a GL call throws earlier, the next call
        // starts setup again.
        Created = true;
    }

    /// <summary>
    /// Copied from Presenter after every composite. The initial values cover the whole screen until
    /// the first Present.
    /// </summary>
    public static int PresentX,
        PresentY,
        PresentW = Platform.ScreenWidth,
        PresentH = Platform.ScreenHeight;
    /// <summary>
    /// The draw count of the last finished frame, kept after DrawsThisFrame is reset.
    /// </summary>
    public static int LastFrameDraws;

    public static void Present()
    {
        // Frame boundary: run the deferred GL deletions.
        GLTrash.Flush();
        // PSM_DRAWLOG=N: log the frame's draw count and GL error until frame N.
        if (DrawLogFrames > DebugHooks.Frame)
        {
            // GetError returns and clears one pending error flag, so logging here also consumes
            // that error.
            var err = gl.GetError();
            Platform.Log($"frame {DebugHooks.Frame}: {DrawsThisFrame} draws, glError={err}");
        }
        // The counter is reset before hooks, the overlay and the presenter run. Any draws they
        // issue through Draw count toward the next frame.
        LastFrameDraws = DrawsThisFrame;
        DrawsThisFrame = 0;
        Platform.RunFrameHooks();
        Overlay.Draw();
        DebugHooks.OnPresent();
        Presenter.Present();
        DebugHooks.AfterCompose();
        PresentX = Presenter.X;
        PresentY = Presenter.Y;
        PresentW = Presenter.W;
        PresentH = Presenter.H;
        // The null-forgiving operator assumes the window has a GL context by the time frames are
        // presented.
        Platform.Window.GLContext!.SwapBuffers();
        Platform.WaitForFrame();
        // Restore the VAO, frame buffer and PSM state for the next frame.
        gl.BindVertexArray(Vao);
        // Handles[1] still names the caller's frame buffer. If it resolves to nothing,
        // BindFrameBuffer picks ScreenFbo.
        BindFrameBuffer(Handles[1]);
        // Re-applies the last state pushed by the caller. Passing lastState by ref makes
        // ApplyState's first assignment a self-copy.
        ApplyState(ref lastState);
    }

    public static void BindFrameBuffer(int handle)
    {
        // An unknown handle, or a handle with no object, renders to the screen frame buffer.
        var fb = FrameBuffers.Get(handle);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, fb?.Fbo ?? ScreenFbo);
    }

    // ---- graphics state mirror ----

    static GraphicsState lastState;

    /// <summary>
    /// Maps a boolean onto glEnable/glDisable so ApplyState can push every capability on each call
    /// without branching at each site.
    /// </summary>
    static void Toggle(EnableCap cap, bool on)
    {
        if (on)
            gl.Enable(cap);
        else
            gl.Disable(cap);
    }

    /// <summary>
    /// Indexed directly by the byte value of a PSM blend factor, so the order must match that
    /// enum's numbering. Values of 11 and above are outside the table and raise
    /// IndexOutOfRangeException.
    /// </summary>
    static readonly GLEnum[] blendFactors =
    [
        GLEnum.Zero,
        GLEnum.One,
        GLEnum.SrcColor,
        GLEnum.OneMinusSrcColor,
        GLEnum.SrcAlpha,
        GLEnum.OneMinusSrcAlpha,
        GLEnum.DstColor,
        GLEnum.OneMinusDstColor,
        GLEnum.DstAlpha,
        GLEnum.OneMinusDstAlpha,
        GLEnum.SrcAlphaSaturate,
    ];

    /// <summary>
    /// Indexed with % 3, so any byte lands on an entry; for example, mode 4 selects FuncSubtract.
    /// </summary>
    static readonly GLEnum[] blendModes =
    [
        GLEnum.FuncAdd,
        GLEnum.FuncSubtract,
        GLEnum.FuncReverseSubtract,
    ];

    /// <summary>
    /// Eight entries indexed with &amp; 7, so only the low three bits count; for example, mode 9
    /// selects Never.
    /// </summary>
    static readonly GLEnum[] compareFuncs =
    [
        GLEnum.Always,
        GLEnum.Never,
        GLEnum.Equal,
        GLEnum.Notequal,
        GLEnum.Less,
        GLEnum.Greater,
        GLEnum.Lequal,
        GLEnum.Gequal,
    ];

    /// <summary>
    /// Eight entries, also indexed with &amp; 7 by ApplyState.
    /// </summary>
    static readonly GLEnum[] stencilOps =
    [
        GLEnum.Keep,
        GLEnum.Zero,
        GLEnum.Replace,
        GLEnum.Invert,
        GLEnum.Incr,
        GLEnum.Decr,
        GLEnum.IncrWrap,
        GLEnum.DecrWrap,
    ];

    /// <summary>
    /// Draw indexes this with % Length (6), so mode 7 wraps to Lines. The order must match the
    /// DrawMode numbering.
    /// </summary>
    public static readonly GLEnum[] DrawModes =
    [
        GLEnum.Points,
        GLEnum.Lines,
        GLEnum.LineStrip,
        GLEnum.Triangles,
        GLEnum.TriangleStrip,
        GLEnum.TriangleFan,
    ];

    /// <summary>
    /// Stores a copy in lastState first, then pushes every field to GL on every call with no
    /// diffing. The result does not depend on earlier GL state, apart from the cull-face mode noted
    /// below.
    /// </summary>
    public static void ApplyState(ref GraphicsState s)
    {
        lastState = s;
        Toggle(EnableCap.ScissorTest, (s.Enable & EnableMode.ScissorTest) != 0);
        // A CullFace mode of None keeps culling off even with the enable bit set. The switch below
        // sets no face for it either.
        Toggle(EnableCap.CullFace, (s.Enable & EnableMode.CullFace) != 0 && s.CullFace.Mode != CullFaceMode.None);
        Toggle(EnableCap.Blend, (s.Enable & EnableMode.Blend) != 0);
        Toggle(EnableCap.DepthTest, (s.Enable & EnableMode.DepthTest) != 0);
        Toggle(EnableCap.PolygonOffsetFill, (s.Enable & EnableMode.PolygonOffsetFill) != 0);
        Toggle(EnableCap.StencilTest, (s.Enable & EnableMode.StencilTest) != 0);
        Toggle(EnableCap.Dither, (s.Enable & EnableMode.Dither) != 0);
        // Negative widths and heights are clamped to 0 before the uint cast, which would otherwise
        // wrap them to huge values.
        gl.Scissor(
            s.Scissor.X,
            s.Scissor.Y,
            (uint)Math.Max(0, s.Scissor.Width),
            (uint)Math.Max(0, s.Scissor.Height)
        );
        // The viewport is clamped the same way as the scissor box.
        gl.Viewport(
            s.Viewport.X,
            s.Viewport.Y,
            (uint)Math.Max(0, s.Viewport.Width),
            (uint)Math.Max(0, s.Viewport.Height)
        );
        // X is the near value and Y the far value.
        gl.DepthRange(s.DepthRange.X, s.DepthRange.Y);
        // This overwrites the black clear colour that CreateScreen set, so later clears use the
        // caller's colour.
        gl.ClearColor(s.ClearColor.X, s.ClearColor.Y, s.ClearColor.Z, s.ClearColor.W);
        gl.ClearDepth(s.ClearDepth);
        gl.ClearStencil(s.ClearStencil);
        // Mode None or an unlisted value leaves the previous glCullFace setting in place.
        switch (s.CullFace.Mode)
        {
            case CullFaceMode.Front:
                gl.CullFace(GLEnum.Front);
                break;
            case CullFaceMode.Back:
                gl.CullFace(GLEnum.Back);
                break;
            case CullFaceMode.FrontAndBack:
                gl.CullFace(GLEnum.FrontAndBack);
                break;
        }
        // A direction of Cw makes clockwise faces the front; any other value makes
        // counter-clockwise faces the front.
        gl.FrontFace(s.CullFace.Direction == CullFaceDirection.Cw ? GLEnum.CW : GLEnum.Ccw);
        // The % 3 keeps any mode byte inside the three-entry equation table.
        gl.BlendEquationSeparate(
            blendModes[(byte)s.BlendFuncRgb.Mode % 3],
            blendModes[(byte)s.BlendFuncAlpha.Mode % 3]
        );
        // These factor indices are not masked, unlike the other tables.
        gl.BlendFuncSeparate(
            blendFactors[(byte)s.BlendFuncRgb.SrcFactor],
            blendFactors[(byte)s.BlendFuncRgb.DstFactor],
            blendFactors[(byte)s.BlendFuncAlpha.SrcFactor],
            blendFactors[(byte)s.BlendFuncAlpha.DstFactor]
        );
        // DepthMask follows this, so depth writes depend on WriteMask even when the depth test is
        // off.
        gl.DepthFunc(compareFuncs[(byte)s.DepthFunc.Mode & 7]);
        gl.DepthMask(s.DepthFunc.WriteMask);
        gl.PolygonOffset(s.PolygonOffset.Factor, s.PolygonOffset.Units);
        // Front and back faces get separate function, reference, read mask, write mask and
        // operations. The reference is cast to int and the masks to uint.
        gl.StencilFuncSeparate(
            GLEnum.Front,
            compareFuncs[(byte)s.StencilFuncFront.Mode & 7],
            (int)s.StencilFuncFront.Reference,
            (uint)s.StencilFuncFront.ReadMask
        );
        gl.StencilMaskSeparate(GLEnum.Front, (uint)s.StencilFuncFront.WriteMask);
        gl.StencilOpSeparate(
            GLEnum.Front,
            stencilOps[(byte)s.StencilOpFront.Fail & 7],
            stencilOps[(byte)s.StencilOpFront.ZFail & 7],
            stencilOps[(byte)s.StencilOpFront.ZPass & 7]
        );
        gl.StencilFuncSeparate(
            GLEnum.Back,
            compareFuncs[(byte)s.StencilFuncBack.Mode & 7],
            (int)s.StencilFuncBack.Reference,
            (uint)s.StencilFuncBack.ReadMask
        );
        gl.StencilMaskSeparate(GLEnum.Back, (uint)s.StencilFuncBack.WriteMask);
        gl.StencilOpSeparate(
            GLEnum.Back,
            stencilOps[(byte)s.StencilOpBack.Fail & 7],
            stencilOps[(byte)s.StencilOpBack.ZFail & 7],
            stencilOps[(byte)s.StencilOpBack.ZPass & 7]
        );
        // Each channel is writable only when its bit is set in the PSM ColorMask flags.
        gl.ColorMask(
            (s.ColorMask & ColorMask.R) != 0,
            (s.ColorMask & ColorMask.G) != 0,
            (s.ColorMask & ColorMask.B) != 0,
            (s.ColorMask & ColorMask.A) != 0
        );
        // Widths below 1, including 0 and negative values, are raised to 1.
        gl.LineWidth(Math.Max(1f, s.LineWidth));
    }

    // ---- textures ----

    public static (GLEnum internalFormat, GLEnum format, GLEnum type, int bpp) TexFormat(PixelFormat f) =>
        f switch
        {
            PixelFormat.Rgba => (
                GLEnum.Rgba8,
                GLEnum.Rgba,
                GLEnum.UnsignedByte,
                4
            ),
            PixelFormat.RgbaH => (
                GLEnum.Rgba16f,
                GLEnum.Rgba,
                GLEnum.HalfFloat,
                8
            ),
            PixelFormat.Rgba4444 => (
                GLEnum.Rgba4,
                GLEnum.Rgba,
                GLEnum.UnsignedShort4444,
                2
            ),
            PixelFormat.Rgba5551 => (
                GLEnum.Rgb5A1,
                GLEnum.Rgba,
                GLEnum.UnsignedShort5551,
                2
            ),
            PixelFormat.Rgb565 => (
                GLEnum.Rgb565,
                GLEnum.Rgb,
                GLEnum.UnsignedShort565,
                2
            ),
            PixelFormat.LuminanceAlpha => (
                (GLEnum)0x190A,
                (GLEnum)0x190A,
                GLEnum.UnsignedByte,
                2
            ),
            PixelFormat.LuminanceAlphaH => (
                (GLEnum)0x881F,
                (GLEnum)0x190A,
                GLEnum.HalfFloat,
                4
            ),
            PixelFormat.Luminance => (
                (GLEnum)0x1909,
                (GLEnum)0x1909,
                GLEnum.UnsignedByte,
                1
            ),
            PixelFormat.LuminanceH => (
                (GLEnum)0x881E,
                (GLEnum)0x1909,
                GLEnum.HalfFloat,
                2
            ),
            PixelFormat.Alpha => (
                GLEnum.Alpha,
                GLEnum.Alpha,
                GLEnum.UnsignedByte,
                1
            ),
            PixelFormat.AlphaH => (
                (GLEnum)0x881C,
                GLEnum.Alpha,
                GLEnum.HalfFloat,
                2
            ),
            _ => (GLEnum.Rgba8, GLEnum.Rgba, GLEnum.UnsignedByte, 4),
        };

    // ---- drawing ----

    /// <summary>VertexFormat component count: the low byte of the value plus one,
    /// or 0 when the format is empty.</summary>
    public static int FormatComps(VertexFormat f) => f == VertexFormat.None ? 0 : ((int)f & 0xff) + 1;

    /// <summary>PSM VertexFormat -> GL vertex attrib type. Type masks:
    /// FLOAT=0x100, HALF=0x200, SHORT=0x600, USHORT=0x700, BYTE=0x800,
    /// UBYTE=0x900; 0x1000 marks a normalized format.</summary>
    public static (GLEnum type, int size, bool normalized) FormatType(VertexFormat f)
    {
        // Bits 8..11 select the component type, and bit 12 marks normalization. For a value of
        // 0x1902: t = 0x900, so the type is UnsignedByte, normalized; FormatComps gives 3, so
        // FormatSize is 3 bytes.
        int t = (int)f & 0xf00;
        // The normalized flag is applied only to the integer types. Float and half entries always
        // report false.
        bool n = ((int)f & 0x1000) != 0;
        return t switch
        {
            0x100 => (GLEnum.Float, 4, false),
            0x200 => (GLEnum.HalfFloat, 2, false),
            0x600 => (GLEnum.Short, 2, n),
            0x700 => (GLEnum.UnsignedShort, 2, n),
            0x800 => (GLEnum.Byte, 1, n),
            0x900 => (GLEnum.UnsignedByte, 1, n),
            _ => (GLEnum.Float, 4, false),
        };
    }

    /// <summary>
    /// Bytes per vertex element, as components times component size; for example, 4 floats give 16.
    /// VertexFormat.None gives 0 because FormatComps returns 0.
    /// </summary>
    public static int FormatSize(VertexFormat f)
    {
        var (_, s, _) = FormatType(f);
        return FormatComps(f) * s;
    }

    /// <summary>Bind everything a draw needs: program, attributes, uniforms and
    /// textures, all mirroring whatever was last set on the caller's context.
    /// Returns false when there is nothing to draw with.</summary>
    public static bool PrepareDraw(out VertexBufferObj? vb0)
    {
        // Flushing deferred deletions here as well as in Present means objects queued during the
        // frame are freed before anything is bound.
        GLTrash.Flush();
        // vb0 is read before the shader check so the out parameter is set on every return path.
        vb0 = VertexBuffers.Get(Handles[4]);
        var sh = Shaders.Get(Handles[0]);
        if (sh == null || sh.Program == 0)
            return false;
        gl.UseProgram(sh.Program);
        // glUniform calls apply to the current program, so uploading must follow UseProgram.
        UploadUniforms(sh);

        // This is a running index into the shader's attribute list across all four vertex buffer
        // slots. For example, with a 2-format buffer in slot 4 and a 1-format buffer in slot 5,
        // the shader's attributes 0 and 1 come from the first and attribute 2 from the second.
        // Empty slots consume nothing.
        int attr = 0;
        // Rebuilt on every draw; it is compared with attribEnabled afterwards to decide what to
        // disable.
        var enabled = new bool[attribEnabled.Length];
        for (int slot = 0; slot < 4; slot++)
        {
            var vb = VertexBuffers.Get(Handles[4 + slot]);
            if (vb == null)
                continue;
            // UploadVertices binds the array buffer only when it uploads, so the bind on the next
            // line is still needed.
            UploadVertices(vb);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, vb.Vbo);
            for (int a = 0; a < vb.Formats.Length; a++)
            {
                // Once every shader attribute has a source, any further formats in this or later
                // buffers are ignored.
                if (attr >= sh.Attributes.Count)
                    break;
                int loc = sh.Attributes[attr].Location;
                // An attribute whose location is -1 (inactive) or 32 or above is skipped, but it
                // still consumes its place in the attr order.
                if (loc >= 0 && loc < enabled.Length)
                {
                    var (type, _, norm) = FormatType(vb.Formats[a]);
                    gl.EnableVertexAttribArray((uint)loc);
                    unsafe
                    {
                        // With a VBO bound, the pointer argument is a byte offset into the buffer;
                        // stride is also in bytes.
                        gl.VertexAttribPointer(
                            (uint)loc,
                            FormatComps(vb.Formats[a]),
                            type,
                            norm,
                            (uint)vb.Stride,
                            (void*)vb.Offsets[a]
                        );
                    }
                    // The instance divisor is set per buffer, so every attribute sourced from one
                    // buffer advances at the same rate.
                    gl.VertexAttribDivisor((uint)loc, (uint)vb.InstDivisor);
                    enabled[loc] = true;
                }
                attr++;
            }
        }
        // Attributes the vertex declaration doesn't feed get the ShaderProgram's
        // const value, or (0, 0, 0, 1).
        for (int i = 0; i < sh.Attributes.Count; i++)
        {
            // Only attributes left without an array get a constant value.
            int loc = sh.Attributes[i].Location;
            if (loc < 0 || loc >= enabled.Length || enabled[loc])
                continue;
            // ConstAttribs is keyed by attribute index, not GL location. Missing components
            // default to 0, with w defaulting to 1; for example, {0.5, 0.25} gives (0.5, 0.25, 0,
            // 1).
            sh.ConstAttribs.TryGetValue(i, out var cv);
            gl.VertexAttrib4(
                (uint)loc,
                cv != null && cv.Length > 0 ? cv[0] : 0f,
                cv != null && cv.Length > 1 ? cv[1] : 0f,
                cv != null && cv.Length > 2 ? cv[2] : 0f,
                cv != null && cv.Length > 3 ? cv[3] : 1f
            );
        }
        // Disables arrays that were enabled by the previous draw but not this one, then records
        // the new set for the next draw.
        for (int i = 0; i < enabled.Length; i++)
        {
            if (attribEnabled[i] && !enabled[i])
                gl.DisableVertexAttribArray((uint)i);
            attribEnabled[i] = enabled[i];
        }

        // All eight units are rebound on every draw. An empty slot binds texture 0 to the 2D
        // target of that unit.
        for (int u = 0; u < 8; u++)
        {
            var pb = PixelBuffers.Get(Handles[8 + u]);
            gl.ActiveTexture(TextureUnit.Texture0 + u);
            gl.BindTexture(
                pb?.IsCube == true ? TextureTarget.TextureCubeMap : TextureTarget.Texture2D,
                pb?.Tex ?? 0
            );
        }
        // Leaves unit 0 active, so later texture binds (CreatePixelBuffer, ApplyFilter,
        // TextureFromImage) change unit 0.
        gl.ActiveTexture(TextureUnit.Texture0);
        // Only the slot-4 buffer supplies indices. Binding the element buffer while the VAO is
        // bound stores it in the VAO.
        if (vb0 != null && vb0.IndexCount > 0)
        {
            UploadIndices(vb0);
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, vb0.Ibo);
        }
        return true;
    }

    public static void Draw(
        DrawMode mode,
        int first,
        int count,
        int instFirst = 0,
        int instCount = 1,
        bool instanced = false
    )
    {
        // A non-positive count returns before any binding or deferred deletion takes place.
        if (count <= 0)
            return;
        if (!PrepareDraw(out var vb0))
        {
            // Nothing to draw with: no shader bound.
            if (DrawLogFrames > DebugHooks.Frame)
                Platform.Log($"draw skipped: no shader (h={Handles[0]})");
            return;
        }
        // Only draws that reach the GL call are counted.
        DrawsThisFrame++;
        if (DrawLogFrames > DebugHooks.Frame)
        {
            // PrepareDraw returned true, so this shader lookup succeeded.
            var sh = Shaders.Get(Handles[0])!;
            var vp = lastState.Viewport;
            Platform.Log(
                $"f{DebugHooks.Frame} draw {mode} first={first} count={count} sh={Handles[0]} fb={Handles[1]} vb0={Handles[4]}(v{vb0?.VertexCount} i{vb0?.IndexCount} fmt[{(vb0 == null ? "" : string.Join(",", vb0.Formats))}]) tex0={Handles[8]} vp=({vp.X},{vp.Y},{vp.Width},{vp.Height}) enable={lastState.Enable} blend={lastState.BlendFuncRgb.SrcFactor}/{lastState.BlendFuncRgb.DstFactor}"
            );
            // Only uniforms holding exactly 16 floats are logged, such as a single 4x4 matrix.
            foreach (var u in sh.Uniforms)
                if (u is { F.Length: 16 })
                    Platform.Log($"   {u.Name} = [{string.Join(", ", u.F)}]");
            if (vb0 is { Stride: > 0 })
            {
                // With indices, the logged vertex is the one the first index names; otherwise it
                // is vertex number first.
                int vi = vb0.IndexCount > 0 ? vb0.Indices[first] : first;
                // Logs up to 12 floats of the vertex, as many as fit in its stride.
                var v = new float[Math.Min(vb0.Stride / 4, 12)];
                // BlockCopy works in bytes, so the source offset is the vertex index times the
                // stride.
                Buffer.BlockCopy(vb0.Data, vi * vb0.Stride, v, 0, v.Length * 4);
                Platform.Log($"   vertex[{vi}] = [{string.Join(", ", v)}]");
            }
        }
        // Out-of-range modes wrap through the modulo rather than failing.
        var glMode = DrawModes[(ushort)mode % DrawModes.Length];
        if (vb0 != null && vb0.IndexCount > 0)
        {
            unsafe
            {
                // Indices are 16-bit, so the byte offset is first * 2; for example, first = 6
                // starts at byte 12. Instanced calls start at instance instFirst.
                if (instanced)
                    gl.DrawElementsInstancedBaseInstance(
                        glMode,
                        (uint)count,
                        GLEnum.UnsignedShort,
                        (void*)(first * 2),
                        (uint)instCount,
                        (uint)instFirst
                    );
                else
                    gl.DrawElements(
                        glMode,
                        (uint)count,
                        GLEnum.UnsignedShort,
                        (void*)(first * 2)
                    );
            }
        }
        else if (instanced)
            gl.DrawArraysInstancedBaseInstance(
                glMode,
                first,
                (uint)count,
                (uint)instCount,
                (uint)instFirst
            );
        else
            gl.DrawArrays(glMode, first, (uint)count);
    }

    /// <summary>Number of gl* draw calls this frame.</summary>
    public static int DrawsThisFrame;

    /// <summary>PSM_DRAWLOG=N: log every draw call (and the GL state it will use)
    /// during frames 0..N-1.</summary>
    public static readonly int DrawLogFrames = int.TryParse(
        Environment.GetEnvironmentVariable("PSM_DRAWLOG"),
        out var dl
    )
        ? dl
        : 0;

    /// <summary>
    /// A buffer name is generated on first use even when there is nothing new to upload.
    /// </summary>
    public static void UploadVertices(VertexBufferObj vb)
    {
        if (vb.Vbo == 0)
            vb.Vbo = gl.GenBuffer();
        // Clean buffers skip the upload, so unchanged data is sent to GL only once.
        if (!vb.VDirty)
            return;
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, vb.Vbo);
        unsafe
        {
            // Each upload reallocates the whole buffer from the full Data array.
            fixed (byte* p = vb.Data)
                gl.BufferData(
                    BufferTargetARB.ArrayBuffer,
                    (nuint)vb.Data.Length,
                    p,
                    BufferUsageARB.DynamicDraw
                );
        }
        // The flag is cleared only after the upload has run.
        vb.VDirty = false;
    }

    /// <summary>
    /// Works like UploadVertices, but for the 16-bit index array on the element buffer.
    /// </summary>
    public static void UploadIndices(VertexBufferObj vb)
    {
        if (vb.Ibo == 0)
            vb.Ibo = gl.GenBuffer();
        if (!vb.IDirty)
            return;
        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, vb.Ibo);
        unsafe
        {
            // The size is Indices.Length * 2 because each index takes two bytes.
            fixed (ushort* p = vb.Indices)
                gl.BufferData(
                    BufferTargetARB.ElementArrayBuffer,
                    (nuint)(vb.Indices.Length * 2),
                    p,
                    BufferUsageARB.DynamicDraw
                );
        }
        vb.IDirty = false;
    }

    /// <summary>
    /// Sends only uniforms marked dirty that GL reported as active. The call used is chosen by GL's
    /// type, not by the PSM type.
    /// </summary>
    static void UploadUniforms(ShaderObj sh)
    {
        foreach (var u in sh.Uniforms)
        {
            if (u == null || !u.Dirty || u.Location < 0)
                continue;
            // The flag is cleared before the upload, so a uniform whose type matches no case below
            // still counts as sent.
            u.Dirty = false;
            int n = u.Size;
            unsafe
            {
                switch (u.GlType)
                {
                    // Values for these sampler types are stored but never sent to GL.
                    case GLEnum.Sampler1D:
                    case GLEnum.Sampler3D:
                        break;
                    case GLEnum.Float:
                        fixed (float* p = u.F)
                            gl.Uniform1(u.Location, (uint)n, p);
                        break;
                    case GLEnum.FloatVec2:
                        fixed (float* p = u.F)
                            gl.Uniform2(u.Location, (uint)n, p);
                        break;
                    case GLEnum.FloatVec3:
                        fixed (float* p = u.F)
                            gl.Uniform3(u.Location, (uint)n, p);
                        break;
                    case GLEnum.FloatVec4:
                        fixed (float* p = u.F)
                            gl.Uniform4(u.Location, (uint)n, p);
                        break;
                    // Transpose is false, so stored values are treated as column-major.
                    case GLEnum.FloatMat2:
                        fixed (float* p = u.F)
                            gl.UniformMatrix2(u.Location, (uint)n, false, p);
                        break;
                    case GLEnum.FloatMat3:
                        fixed (float* p = u.F)
                            gl.UniformMatrix3(u.Location, (uint)n, false, p);
                        break;
                    case GLEnum.FloatMat4:
                        fixed (float* p = u.F)
                            gl.UniformMatrix4(u.Location, (uint)n, false, p);
                        break;
                    // Samplers are uploaded as ints holding the texture unit number.
                    case GLEnum.Int:
                    case GLEnum.Bool:
                    case GLEnum.Sampler2D:
                    case GLEnum.SamplerCube:
                        fixed (int* p = u.I)
                            gl.Uniform1(u.Location, (uint)n, p);
                        break;
                    case GLEnum.IntVec2:
                    case GLEnum.BoolVec2:
                        fixed (int* p = u.I)
                            gl.Uniform2(u.Location, (uint)n, p);
                        break;
                    case GLEnum.IntVec3:
                    case GLEnum.BoolVec3:
                        fixed (int* p = u.I)
                            gl.Uniform3(u.Location, (uint)n, p);
                        break;
                    case GLEnum.IntVec4:
                    case GLEnum.BoolVec4:
                        fixed (int* p = u.I)
                            gl.Uniform4(u.Location, (uint)n, p);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Floats or ints stored per uniform element: 4 for mat2, 9 for mat3 and 16 for mat4. Unlisted
    /// types also get 4.
    /// </summary>
    public static int GlComps(GLEnum t) =>
        t switch
        {
            GLEnum.Float or GLEnum.Int or GLEnum.Bool or GLEnum.Sampler2D or GLEnum.SamplerCube =>
                1,
            GLEnum.FloatVec2 or GLEnum.IntVec2 or GLEnum.BoolVec2 => 2,
            GLEnum.FloatVec3 or GLEnum.IntVec3 or GLEnum.BoolVec3 => 3,
            GLEnum.FloatVec4
            or GLEnum.IntVec4
            or GLEnum.BoolVec4
            or GLEnum.FloatMat2 => 4,
            GLEnum.FloatMat3 => 9,
            GLEnum.FloatMat4 => 16,
            _ => 4,
        };

    /// <summary>
    /// Decides whether CreateShader gives a uniform int storage (I) or float storage (F). Bool and
    /// sampler types count as ints.
    /// </summary>
    public static bool IsIntType(GLEnum t) =>
        t
            is GLEnum.Int
                or GLEnum.IntVec2
                or GLEnum.IntVec3
                or GLEnum.IntVec4
                or GLEnum.Bool
                or GLEnum.BoolVec2
                or GLEnum.BoolVec3
                or GLEnum.BoolVec4
                or GLEnum.Sampler2D
                or GLEnum.SamplerCube;

    // ShaderProgram's uniform setters call these; values are
    // stored and uploaded on the next draw.
    public static void SetUniform(
        int handle,
        int index,
        int to,
        ReadOnlySpan<float> src,
        int srcComps,
        int count
    )
    {
        // Unknown handles, out-of-range indices and inactive uniforms are ignored without error.
        var sh = Shaders.Get(handle);
        if (sh == null || index < 0 || index >= sh.Uniforms.Count)
            return;
        var u = sh.Uniforms[index];
        if (u == null || u.Location < 0)
            return;
        // Writes elements starting at array element to, and stops at the uniform's Size, so extra
        // source elements are dropped.
        for (int a = 0; a < count; a++)
        {
            int dst = to + a;
            if (dst >= u.Size)
                break;
            for (int c = 0; c < u.Comps; c++)
            {
                float v;
                // This reads a 3x3 matrix from 4x4 column-major source data. Component c comes
                // from column c / 3 and row c % 3, so a = 0 reads source indices 0, 1, 2, 4, 5, 6,
                // 8, 9, 10.
                if (u.Comps == 9 && srcComps == 16) // mat3 <- padded column
                    v = src[a * 16 + (c / 3) * 4 + (c % 3)];
                else
                    v = c < srcComps ? src[a * srcComps + c] : 0f;
                // Int storage takes the float truncated toward zero; for example, 2.7 becomes 2.
                if (u.I != null)
                    u.I[dst * u.Comps + c] = (int)v;
                else
                    u.F[dst * u.Comps + c] = v;
            }
        }
        // The new values reach GL in the next PrepareDraw that uses this shader.
        u.Dirty = true;
    }

    /// <summary>
    /// Writes only the first component of each element; for example, an ivec2 with to = 1 writes
    /// I[2]. Float storage gets the int converted to float.
    /// </summary>
    public static void SetUniformInt(int handle, int index, int to, ReadOnlySpan<int> src, int count)
    {
        var sh = Shaders.Get(handle);
        if (sh == null || index < 0 || index >= sh.Uniforms.Count)
            return;
        var u = sh.Uniforms[index];
        if (u == null || u.Location < 0)
            return;
        for (int a = 0; a < count && to + a < u.Size; a++)
        {
            if (u.I != null)
                u.I[(to + a) * u.Comps] = src[a];
            else
                u.F[(to + a) * u.Comps] = src[a];
        }
        u.Dirty = true;
    }

    // ---- shaders ----

    /// <summary>Parse compiled .cgx images, translate them to desktop GLSL,
    /// compile and link into a GL program, and build the uniform and attribute
    /// tables.</summary>
    public static int CreateShader(byte[] vpImage, byte[] fpImage)
    {
        // Makes sure the platform, the VAO and the screen exist before any shader objects are
        // created.
        CreateScreen();
        Platform.Trace("cs:parse");
        var vp = Cgx.Parse(vpImage);
        // A null fragment image makes the vertex image supply both programs.
        var fp = fpImage == null ? vp : Cgx.Parse(fpImage);
        // Throws FormatException when the parsed image has no GLSL of the required kind.
        string vsrc = vp.VertexGlsl ?? throw new FormatException("cgx has no vertex program");
        string fsrc = fp.FragmentGlsl ?? throw new FormatException("cgx has no fragment program");

        Platform.Trace("cs:compile");
        uint vs = Compile(GLEnum.VertexShader, Cgx.ToDesktop(vsrc));
        uint fs;
        // If the fragment shader fails, the compiled vertex shader is deleted before the exception
        // is rethrown.
        try { fs = Compile(GLEnum.FragmentShader, Cgx.ToDesktop(fsrc)); }
        catch { gl.DeleteShader(vs); throw; }
        uint prog = gl.CreateProgram();
        gl.AttachShader(prog, vs);
        gl.AttachShader(prog, fs);
        Platform.Trace("cs:link");
        gl.LinkProgram(prog);
        // On a failed link the program and both shaders are deleted, and the GL log goes into the
        // exception.
        gl.GetProgram(prog, ProgramPropertyARB.LinkStatus, out int ok);
        if (ok == 0)
        {
            string log = gl.GetProgramInfoLog(prog);
            gl.DeleteProgram(prog);
            gl.DeleteShader(vs);
            gl.DeleteShader(fs);
            throw new InvalidOperationException(
                "PSM shader link failed: " + log
            );
        }
        // After a successful link the program no longer needs the shader objects, so they are
        // detached and deleted.
        gl.DetachShader(prog, vs);
        gl.DetachShader(prog, fs);
        gl.DeleteShader(vs);
        gl.DeleteShader(fs);

        var sh = new ShaderObj { Program = prog };
        // Walk the uniforms of both programs, each name once.
        var seen = new HashSet<string>();
        // Each uniform's texture unit comes from its semantic via TexUnit.
        void AddUniforms(Cgx c)
        {
            foreach (var p in c.Uniforms)
                if (seen.Add(p.Name))
                    sh.Uniforms.Add(
                        new ShaderObj.Uniform
                        {
                            Name = p.Name,
                            PsmType = (ShaderUniformType)p.Type,
                            TexUnit = TexUnit(p.Semantic),
                        }
                    );
        }
        // Vertex-program uniforms come first, then any fragment-program uniforms not already seen.
        // This order is the uniform index used by SetUniform and SetUniformInt.
        AddUniforms(vp);
        if (!ReferenceEquals(fp, vp))
            AddUniforms(fp);
        // Attributes come only from the vertex program. Their order is the attribute index that
        // PrepareDraw and ConstAttribs use.
        foreach (var p in vp.Attributes)
            sh.Attributes.Add(
                new ShaderObj.Attribute { Name = p.Name, PsmType = (ShaderAttributeType)p.Type }
            );

        Platform.Trace("cs:resolve");
        // Resolve GL locations after linking. The active-uniform listing gives
        // GL's own type & element count, which decide the glUniform* call.
        gl.GetProgram(prog, ProgramPropertyARB.ActiveUniforms, out int count);
        // Maps each active uniform name to GL's type and array size, for the matching loop below.
        var activeByName = new Dictionary<string, (GLEnum type, int size)>();
        for (uint i = 0; i < count; i++)
        {
            var name = gl.GetActiveUniform(
                prog,
                i,
                out int sz,
                out Silk.NET.OpenGL.UniformType t
            );
            // GL reports arrays as "name[0]"; the suffix is stripped so names match the parsed
            // ones, for example "bones[0]" becomes "bones".
            if (name.EndsWith("[0]"))
                name = name[..^3];
            activeByName[name] = ((GLEnum)t, sz);
        }
        // The program must be current for the sampler glUniform1 calls below.
        gl.UseProgram(prog);
        int texUnits = 0;
        foreach (var u in sh.Uniforms)
        {
            u.Location = gl.GetUniformLocation(prog, u.Name);
            if (!activeByName.TryGetValue(u.Name, out var active))
            { // optimised out
                // A uniform missing from the active list gets location -1 and no storage, so
                // SetUniform and UploadUniforms skip it.
                u.Location = -1;
                continue;
            }
            u.GlType = active.type;
            // Size is at least 1, so a non-array uniform still has one element of storage.
            u.Size = Math.Max(1, active.size);
            u.Comps = GlComps(active.type);
            if (IsIntType(active.type))
                u.I = new int[u.Comps * u.Size];
            else
                u.F = new float[u.Comps * u.Size];
            if (
                active.type is GLEnum.Sampler2D or GLEnum.SamplerCube
            )
            {
                // Bind each sampler to the texture slot its TEXUNITn semantic
                // (or declaration order) names.
                int texUnit = u.TexUnit >= 0 ? u.TexUnit : texUnits;
                texUnits = Math.Max(texUnits, texUnit + 1);
                // The unit is stored in I[0] and sent at once. Dirty stays false, so
                // UploadUniforms does not resend it.
                u.I[0] = texUnit;
                gl.Uniform1(u.Location, texUnit);
            }
        }
        Platform.Trace("cs:attrs");
        // An inactive attribute gets location -1, which PrepareDraw skips.
        foreach (var a in sh.Attributes)
            a.Location = gl.GetAttribLocation(prog, a.Name);

        // The handle returned here is what callers later place in Handles[0].
        int h = Shaders.Add(sh);
        if (Platform.Verbose)
        {
            Platform.Log(
                $"shader {h}: uniforms [{string.Join(", ", sh.Uniforms.ConvertAll(x => x.Name))}] attributes [{string.Join(", ", sh.Attributes.ConvertAll(x => x.Name))}]"
            );
        }
        return h;
    }

    /// <summary>
    /// "TEXUNIT3" gives 3. Null, any other prefix, or "TEXUNIT" with no parsable number gives -1.
    /// </summary>
    static int TexUnit(string semantic) =>
        semantic != null && semantic.StartsWith("TEXUNIT") && int.TryParse(semantic[7..], out var v)
            ? v
            : -1;

    /// <summary>
    /// On failure the shader object is deleted and the exception carries the GL log and the full
    /// translated source.
    /// </summary>
    static uint Compile(GLEnum type, string src)
    {
        uint s = gl.CreateShader(type);
        gl.ShaderSource(s, src);
        gl.CompileShader(s);
        gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
        if (ok == 0)
        {
            string log = gl.GetShaderInfoLog(s);
            gl.DeleteShader(s);
            throw new InvalidOperationException(
                $"PSM shader compile failed ({type}): {log}\n{src}"
            );
        }
        return s;
    }

    /// <summary>Puts the entry named <paramref name="name"/> at
    /// <paramref name="index"/>: if it sits at another index, the two entries
    /// trade places, otherwise the index gets a fresh entry from
    /// <paramref name="make"/>.</summary>
    public static void Rebind<T>(
        List<T> list,
        int index,
        string name,
        Func<T, string?> nameOf,
        Func<string, T> make
    )
        where T : class
    {
        // The index is found before padding, so padding never changes j.
        int j = list.FindIndex(x => x != null && nameOf(x) == name);
        // Pads the list with nulls up to index. For example, with [A, B], index 3 and A's name,
        // the list grows to [A, B, null, null] and the swap gives [null, B, null, A].
        while (list.Count <= index)
            list.Add(default!);
        if (j == index)
            return;
        // With no entry of that name, make creates one and it replaces whatever sat at index.
        if (j < 0)
            list[index] = make(name);
        else
            (list[index], list[j]) = (list[j], list[index]);
    }

    // ---- pixel buffers (textures / render targets) ----

    public static int CreatePixelBuffer(
        PixelBufferType type,
        int width,
        int height,
        bool mipmap,
        PixelFormat format,
        PixelBufferOption option
    )
    {
        // The screen and platform setup must exist before GL objects are created.
        CreateScreen();
        // Format None defaults to Depth24Stencil8 for depth buffers and Rgba otherwise.
        if (format == PixelFormat.None)
            format = type == PixelBufferType.DepthBuffer ? PixelFormat.Depth24Stencil8 : PixelFormat.Rgba;
        var pb = new PixelBufferObj
        {
            Type = type,
            Width = width,
            Height = height,
            Format = format,
            Option = option,
            Levels = 1,
        };
        // Adds one level per halving of the larger side down to 1. For example, 256x64 gives 8
        // halvings, so 9 levels.
        if (mipmap)
            for (int s = Math.Max(width, height); s > 1; s >>= 1)
                pb.Levels++;

        // Depth buffers get only a renderbuffer and return early, so they skip texture storage,
        // filtering and wrap setup.
        if (type == PixelBufferType.DepthBuffer)
        {
            pb.Renderbuffer = gl.GenRenderbuffer();
            gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, pb.Renderbuffer);
            // Any format other than Depth16 or Depth24 maps to Depth24Stencil8.
            var internalFormat =
                format switch
                {
                    PixelFormat.Depth16 => InternalFormat.DepthComponent16,
                    PixelFormat.Depth24 => InternalFormat.DepthComponent24,
                    _ => InternalFormat.Depth24Stencil8,
                };
            gl.RenderbufferStorage(
                RenderbufferTarget.Renderbuffer,
                internalFormat,
                (uint)width,
                (uint)height
            );
            return PixelBuffers.Add(pb);
        }

        pb.Tex = gl.GenTexture();
        var target = pb.IsCube ? TextureTarget.TextureCubeMap : TextureTarget.Texture2D;
        gl.BindTexture(target, pb.Tex);
        // The format, data format and data type are needed for allocation even though no data is
        // uploaded.
        var (iFmt, dataFmt, dataType, bpp) = TexFormat(format);
        // Each level's sides halve and are floored at 1; for example, 256x64 is 2x1 at level 7 and
        // 1x1 at level 8.
        for (int level = 0; level < pb.Levels; level++)
        {
            uint w = (uint)Math.Max(1, width >> level);
            uint h = (uint)Math.Max(1, height >> level);
            unsafe
            {
                if (pb.IsCube)
                {
                    // The six face targets are consecutive GL enums starting at PositiveX, so
                    // adding face steps through them.
                    for (int face = 0; face < 6; face++)
                        gl.TexImage2D(
                            GLEnum.TextureCubeMapPositiveX + face,
                            level,
                            (int)iFmt,
                            w,
                            h,
                            0,
                            dataFmt,
                            dataType,
                            (void*)0
                        );
                }
                else
                    gl.TexImage2D(
                        GLEnum.Texture2D,
                        level,
                        (int)iFmt,
                        w,
                        h,
                        0,
                        dataFmt,
                        dataType,
                        (void*)0
                    );
            }
        }
        // Limits sampling to the allocated levels, so the texture is complete even when mipmap is
        // false.
        gl.TexParameter(target, TextureParameterName.TextureMaxLevel, pb.Levels - 1);
        // New textures start with linear filtering and clamp-to-edge wrapping until the caller
        // sets its own.
        ApplyFilter(
            pb,
            new TextureFilter(
                TextureFilterMode.Linear,
                TextureFilterMode.Linear,
                TextureFilterMode.Linear
            )
        );
        ApplyWrap(
            pb,
            new TextureWrap(TextureWrapMode.ClampToEdge, TextureWrapMode.ClampToEdge)
        );
        return PixelBuffers.Add(pb);
    }

    /// <summary>
    /// Binds on whichever texture unit is active, which is unit 0 after PrepareDraw.
    /// </summary>
    public static void ApplyFilter(PixelBufferObj pb, TextureFilter f)
    {
        var target = pb.IsCube ? TextureTarget.TextureCubeMap : TextureTarget.Texture2D;
        gl.BindTexture(target, pb.Tex);
        bool minLin = f.Min == TextureFilterMode.Linear;
        GLEnum min;
        // With a single level, or mip filtering disabled, the plain min filter is used, so a
        // mipmapped filter never applies to a texture without mipmaps.
        if (pb.Levels <= 1 || f.Mip == TextureFilterMode.Disabled)
            min = minLin ? GLEnum.Linear : GLEnum.Nearest;
        else if (f.Mip == TextureFilterMode.Linear)
            min = minLin ? GLEnum.LinearMipmapLinear : GLEnum.NearestMipmapLinear;
        else
            min = minLin ? GLEnum.LinearMipmapNearest : GLEnum.NearestMipmapNearest;
        gl.TexParameter(target, TextureParameterName.TextureMinFilter, (int)min);
        // Only a Nearest mag filter maps to GL nearest; every other value is linear.
        gl.TexParameter(
            target,
            TextureParameterName.TextureMagFilter,
            f.Mag == TextureFilterMode.Nearest ? (int)GLEnum.Nearest : (int)GLEnum.Linear
        );
    }

    /// <summary>
    /// Only Repeat maps to GL repeat; every other wrap mode clamps to the edge.
    /// </summary>
    public static void ApplyWrap(PixelBufferObj pb, TextureWrap w)
    {
        var target = pb.IsCube ? TextureTarget.TextureCubeMap : TextureTarget.Texture2D;
        gl.BindTexture(target, pb.Tex);
        gl.TexParameter(
            target,
            TextureParameterName.TextureWrapS,
            w.S == TextureWrapMode.Repeat ? (int)GLEnum.Repeat : (int)GLEnum.ClampToEdge
        );
        gl.TexParameter(
            target,
            TextureParameterName.TextureWrapT,
            w.T == TextureWrapMode.Repeat ? (int)GLEnum.Repeat : (int)GLEnum.ClampToEdge
        );
    }

    /// <summary>Encoded image file bytes -> texture. PSM hands us compressed
    /// bytes, not pixels.</summary>
    public static int TextureFromImage(byte[] fileImage, bool mipmap)
    {
        // The image is always decoded to 8-bit RGBA, whatever channels the file holds, which
        // matches the Rgba format requested below.
        var img = StbImageSharp.ImageResult.FromMemory(
            fileImage,
            StbImageSharp.ColorComponents.RedGreenBlueAlpha
        );
        int handle = CreatePixelBuffer(
            PixelBufferType.Texture2D,
            img.Width,
            img.Height,
            mipmap,
            PixelFormat.Rgba,
            PixelBufferOption.None
        );
        var pb = PixelBuffers.Get(handle)!;
        // The texture is bound explicitly so the upload does not depend on which binding the
        // helper calls left.
        gl.BindTexture(TextureTarget.Texture2D, pb.Tex);
        unsafe
        {
            // Only level 0 is uploaded, as tightly packed rows thanks to the unpack alignment of 1
            // set in CreateScreen.
            fixed (byte* p = img.Data)
                gl.TexSubImage2D(
                    TextureTarget.Texture2D,
                    0,
                    0,
                    0,
                    (uint)img.Width,
                    (uint)img.Height,
                    Silk.NET.OpenGL.PixelFormat.Rgba,
                    PixelType.UnsignedByte,
                    p
                );
        }
        // GenerateMipmap fills levels 1 and up from level 0 into the storage CreatePixelBuffer
        // allocated.
        if (mipmap)
            gl.GenerateMipmap(TextureTarget.Texture2D);
        return handle;
    }

    /// <summary>
    /// The GL names are copied into locals so the queued action does not read pb later. A zero name
    /// is skipped.
    /// </summary>
    public static void DeleteGLTexture(PixelBufferObj pb)
    {
        // Deferred: the GL objects are deleted on the next GLTrash flush.
        uint tex = pb.Tex,
            rb = pb.Renderbuffer;
        // The action is queued, and runs at the next GLTrash.Flush in Present or PrepareDraw.
        GLTrash.Run(() =>
        {
            if (tex != 0)
                gl.DeleteTexture(tex);
            if (rb != 0)
                gl.DeleteRenderbuffer(rb);
        });
    }
}
