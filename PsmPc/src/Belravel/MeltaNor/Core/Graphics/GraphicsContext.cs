/*
 * Bindings and render state take two routes to the renderer. SetShaderProgram, SetVertexBuffer and
 * SetTexture only write handles into Gfx.Handles slots: 0 for the program, from 4 for vertex
 * buffers and from 8 for texture units. SetFrameBuffer writes slot 1 and also binds it at once.
 * Render state is a single GraphicsState copy that every setter changes and then passes whole to
 * Gfx.ApplyState.
 */
using PsmPc;
using Silk.NET.OpenGL;

namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>
    /// The app's rendering context: binds programs, buffers, textures and frame buffers into Gfx.Handles,
    /// keeps the render state and sends it to GL on each change.
    /// </summary>
    public class GraphicsContext
    {
        GraphicsState state;

        /// <summary>
        /// Viewport and scissor start at the full screen, with depth range 0 to 1, Less depth
        /// testing with writes on, and blending that keeps the source (One, Zero). Fields left
        /// unset, such as Enable, cull face and stencil, keep their zero defaults. The state is
        /// sent once here so GL starts out matching this copy.
        /// </summary>
        public GraphicsContext()
        {
            Gfx.CreateScreen();
            state.Viewport = state.Scissor = new ImageRect { Width = Platform.ScreenWidth, Height = Platform.ScreenHeight };
            state.ColorMask = ColorMask.Rgba;
            state.DepthRange = new Vector2(0, 1);
            state.ClearDepth = 1;
            state.DepthFunc = new DepthFunc { Mode = DepthFuncMode.Less, WriteMask = true };
            state.BlendFuncRgb = state.BlendFuncAlpha = new BlendFunc { Mode = BlendFuncMode.Add, SrcFactor = BlendFuncFactor.One, DstFactor = BlendFuncFactor.Zero };
            state.LineWidth = 1;
            Gfx.ApplyState(ref state);
        }

        /// <summary>
        /// Null stores 0 in the slot. The index is added to the slot base, so vertex buffer 1 lands
        /// in slot 5 and texture unit 2 in slot 10. Nothing checks that the index is in range.
        /// </summary>
        public void SetShaderProgram(ShaderProgram program) => Gfx.Handles[0] = program?.Handle ?? 0;
        public void SetVertexBuffer(int index, VertexBuffer buffer) => Gfx.Handles[4 + index] = buffer?.Handle ?? 0;
        public void SetTexture(int unit, Texture texture) => Gfx.Handles[8 + unit] = texture?.Handle ?? 0;

        /// <summary>Null draws to the screen again.</summary>
        public void SetFrameBuffer(FrameBuffer buffer)
        {
            // FrameBuffer's attach helper rebinds whatever slot 1 holds after it attaches, so this
            // slot must always name the buffer being drawn to.
            Gfx.Handles[1] = buffer?.Handle ?? 0;
            Gfx.BindFrameBuffer(Gfx.Handles[1]);
        }

        /// <summary>
        /// Every setter ends here, so each single change sends the whole state again.
        /// </summary>
        void Apply() => Gfx.ApplyState(ref state);

        public void Enable(EnableMode mode, bool on = true)
        {
            // Example: with Enable holding modes A and B, Enable(B, false) clears only B's bits
            // and keeps A, and Enable(B) ORs B back in.
            state.Enable = on ? state.Enable | mode : state.Enable & ~mode;
            Apply();
        }
        public void SetViewport(int x, int y, int w, int h) { state.Viewport = new ImageRect { X = x, Y = y, Width = w, Height = h }; Apply(); }
        public void SetScissor(int x, int y, int w, int h) { state.Scissor = new ImageRect { X = x, Y = y, Width = w, Height = h }; Apply(); }
        public void SetDepthRange(float near, float far) { state.DepthRange = new Vector2(near, far); Apply(); }
        public void SetClearColor(float r, float g, float b, float a) { state.ClearColor = new Vector4(r, g, b, a); Apply(); }
        public void SetClearDepth(float depth) { state.ClearDepth = depth; Apply(); }
        public void SetClearStencil(int stencil) { state.ClearStencil = stencil; Apply(); }
        public void SetCullFace(CullFaceMode mode, CullFaceDirection direction) { state.CullFace = new CullFace { Mode = mode, Direction = direction }; Apply(); }

        /// <summary>Colour and alpha alike.</summary>
        public void SetBlendFunc(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst)
        {
            state.BlendFuncRgb = state.BlendFuncAlpha = new BlendFunc { Mode = mode, SrcFactor = src, DstFactor = dst };
            Apply();
        }
        /// <summary>
        /// Only alpha changes here, and a later SetBlendFunc overwrites this alpha again.
        /// </summary>
        public void SetBlendFuncAlpha(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst)
        {
            state.BlendFuncAlpha = new BlendFunc { Mode = mode, SrcFactor = src, DstFactor = dst };
            Apply();
        }
        public void SetDepthFunc(DepthFuncMode mode, bool writeMask) { state.DepthFunc = new DepthFunc { Mode = mode, WriteMask = writeMask }; Apply(); }
        public void SetPolygonOffset(float factor, float units) { state.PolygonOffset = new PolygonOffset { Factor = factor, Units = units }; Apply(); }

        /// <summary>Front and back faces alike.</summary>
        public void SetStencilFunc(StencilFuncMode mode, int reference, int readMask, int writeMask)
        {
            state.StencilFuncFront = state.StencilFuncBack = new StencilFunc { Mode = mode, Reference = reference, ReadMask = readMask, WriteMask = writeMask };
            Apply();
        }
        public void SetStencilOp(StencilOpMode fail, StencilOpMode zFail, StencilOpMode zPass)
        {
            // Like the stencil function, the op is written to front and back faces alike.
            state.StencilOpFront = state.StencilOpBack = new StencilOp { Fail = fail, ZFail = zFail, ZPass = zPass };
            Apply();
        }
        public void SetColorMask(ColorMask mask) { state.ColorMask = mask; Apply(); }
        public void SetLineWidth(float width) { state.LineWidth = width; Apply(); }

        /// <summary>
        /// Each of the three flags tested maps to its GL buffer bit, and any other bits in the mask
        /// are ignored.
        /// </summary>
        public void Clear(ClearMask mask = ClearMask.All) =>
            Gfx.gl.Clear((mask.HasFlag(ClearMask.Color) ? ClearBufferMask.ColorBufferBit : 0) | (mask.HasFlag(ClearMask.Depth) ? ClearBufferMask.DepthBufferBit : 0)
                | (mask.HasFlag(ClearMask.Stencil) ? ClearBufferMask.StencilBufferBit : 0));

        public void DrawArrays(DrawMode mode, int first, int count) => Gfx.Draw(mode, first, count);
        public void DrawArraysInstanced(DrawMode mode, int first, int count, int instFirst, int instCount) =>
            Gfx.Draw(mode, first, count, instFirst, instCount, true);

        /// <summary>Shows the frame: Gfx.Present composes it into the window and paces the next.</summary>
        public void SwapBuffers() => Gfx.Present();
    }
}
