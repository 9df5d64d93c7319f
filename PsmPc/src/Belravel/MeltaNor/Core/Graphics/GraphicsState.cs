/*
 * Plain value structs carry the render state, the sampling settings and the format codes the
 * graphics classes pass around. GraphicsContext keeps one GraphicsState and hands it whole to
 * Gfx.ApplyState after each change. Because these are structs, assignment copies them, so editing
 * a copy leaves the context's state as it was.
 */
namespace Belravel.MeltaNor.Core.Graphics
{
    public struct ImageRect { public int X, Y, Width, Height; }
    public struct CullFace { public CullFaceMode Mode; public CullFaceDirection Direction; }
    public struct BlendFunc { public BlendFuncMode Mode; public BlendFuncFactor SrcFactor, DstFactor; }
    public struct DepthFunc { public DepthFuncMode Mode; public bool WriteMask; }
    public struct PolygonOffset { public float Factor, Units; }
    public struct StencilFunc { public StencilFuncMode Mode; public int Reference, ReadMask, WriteMask; }
    public struct StencilOp { public StencilOpMode Fail, ZFail, ZPass; }

    /// <summary>Every piece of render state a context holds; Gfx.ApplyState sends it all to GL.</summary>
    public struct GraphicsState
    {
        public EnableMode Enable;
        public ImageRect Scissor, Viewport;
        public Vector2 DepthRange;
        public Vector4 ClearColor;
        public float ClearDepth;
        public int ClearStencil;
        public CullFace CullFace;
        /// <summary>
        /// Colour and alpha have separate functions: SetBlendFunc writes both, and
        /// SetBlendFuncAlpha writes only alpha.
        /// </summary>
        public BlendFunc BlendFuncRgb, BlendFuncAlpha;
        public DepthFunc DepthFunc;
        public PolygonOffset PolygonOffset;
        /// <summary>
        /// The context's setters always write the same value to front and back.
        /// </summary>
        public StencilFunc StencilFuncFront, StencilFuncBack;
        public StencilOp StencilOpFront, StencilOpBack;
        public ColorMask ColorMask;
        public float LineWidth;
    }

    public enum PixelFormat : uint
    {
        None = 0, Rgba, RgbaH, Rgba4444, Rgba5551, Rgb565, LuminanceAlpha, LuminanceAlphaH, Luminance, LuminanceH,
        Alpha, AlphaH, Depth16, Depth24, Depth24Stencil8,
    }

    /// <summary>
    /// Bits 8..11 the component type (Float 0x100, Half 0x200, Short 0x600, UShort 0x700, Byte 0x800,
    /// UByte 0x900), 0x1000 normalized, the low byte the component count less one.
    /// </summary>
    public enum VertexFormat : uint
    {
        None = 0,
        /// <summary>
        /// Example: Float3 is 0x100 + 2 = 0x102, three floats, and Short4N is 0x1600 + 3 = 0x1603,
        /// four normalized shorts.
        /// </summary>
        Float = 0x100, Float2, Float3, Float4,
        Half = 0x200, Half2, Half3, Half4,
        Short = 0x600, Short2, Short3, Short4,
        UShort = 0x700, UShort2, UShort3, UShort4,
        Byte = 0x800, Byte2, Byte3, Byte4,
        UByte = 0x900, UByte2, UByte3, UByte4,
        ShortN = 0x1600, Short2N, Short3N, Short4N,
        UShortN = 0x1700, UShort2N, UShort3N, UShort4N,
        ByteN = 0x1800, Byte2N, Byte3N, Byte4N,
        UByteN = 0x1900, UByte2N, UByte3N, UByte4N,
    }

    public struct TextureFilter
    {
        public TextureFilterMode Mag, Min, Mip;
        public TextureFilter(TextureFilterMode mag, TextureFilterMode min, TextureFilterMode mip) { Mag = mag; Min = min; Mip = mip; }
    }

    public struct TextureWrap
    {
        public TextureWrapMode S, T;
        public TextureWrap(TextureWrapMode s, TextureWrapMode t) { S = s; T = t; }
    }
}
