/*
 * Graphics pipeline settings as enums: blend factors and modes, cull and depth and stencil tests,
 * draw primitives, pixel buffers, shader types and texture sampling.
 */
namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>
    /// Members have no explicit values, so they number from 0 (Zero) to 10 (SrcAlphaSaturate).
    /// </summary>
    public enum BlendFuncFactor : byte
    {
        Zero, One, SrcColor, OneMinusSrcColor, SrcAlpha, OneMinusSrcAlpha,
        DstColor, OneMinusDstColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate
    }
    public enum BlendFuncMode : byte { Add, Subtract, ReverseSubtract }

    /// <summary>
    /// All is Color|Depth|Stencil, that is 1+2+4 = 7.
    /// </summary>
    [System.Flags] public enum ClearMask : uint { None = 0, Color = 1, Depth = 2, Stencil = 4, All = 7 }
    /// <summary>
    /// Rgb is R|G|B = 7 and Rgba adds A for 15.
    /// </summary>
    [System.Flags] public enum ColorMask : byte { None = 0, R = 1, G = 2, B = 4, A = 8, Rgb = 7, Rgba = 15 }
    public enum CullFaceDirection : byte { Cw, Ccw }
    /// <summary>
    /// FrontAndBack is Front|Back = 3.
    /// </summary>
    [System.Flags] public enum CullFaceMode : byte { None = 0, Front = 1, Back = 2, FrontAndBack = 3 }

    /// <summary>
    /// Members run from Always = 0 to GEqual = 7.
    /// </summary>
    public enum DepthFuncMode : byte
    {
        Always, Never, Equal, NotEqual, Less, Greater, LEqual, GEqual,
        /// <summary>
        /// The alias has the same value as NotEqual, so the two compare equal and ToString may
        /// return either name.
        /// </summary>
        [System.Obsolete("Use NotEqual")] NotEequal = NotEqual
    }

    public enum DrawMode : ushort
    {
        Points, Lines, LineStrip, Triangles, TriangleStrip, TriangleFan
    }

    [System.Flags]
    public enum EnableMode : uint
    {
        None = 0, ScissorTest = 1, CullFace = 2, Blend = 4, DepthTest = 8,
        PolygonOffsetFill = 16, StencilTest = 32, Dither = 64, All = 127
    }

    [System.Flags]
    internal enum GraphicsExtension : uint
    {
        None = 0, DepthTexture = 1, Texture3D = 2, TextureNpot = 4, TextureFilterAnisotropic = 8,
        Rgb8Rgba8 = 16, Depth24 = 32, Depth32 = 64, PackedDepthStencil = 128,
        VertexHalfFloat = 256, Vertex1010102 = 512, TextureFloat = 1024, TextureHalfFloat = 2048,
        TextureFloatLinear = 4096, TextureHalfFloatLinear = 8192, Texture2101010Rev = 16384
    }

    internal enum InternalOption : uint { None = 0, SystemResource = 1 }
    public enum MultiSampleMode : uint { None = 0, Msaa2x = 1, Msaa4x = 2 }

    [System.Flags]
    public enum PixelBufferOption : uint { None = 0, Renderable = 1 }

    public enum PixelBufferType : uint { None = 0, Texture2D = 1, TextureCube = 2, ColorBuffer = 3, DepthBuffer = 4 }

    /// <summary>
    /// Float2 to Float4 take the values 257 to 259 by implicit increment.
    /// </summary>
    public enum ShaderAttributeType : uint { None = 0, Float = 256, Float2, Float3, Float4 }

    /// <summary>
    /// Unlisted members increment from the one before: Int2–Int4 are 1025–1027, Bool2–Bool4 are
    /// 769–771, and SamplerCube is 32770.
    /// </summary>
    public enum ShaderUniformType : uint
    {
        None = 0,
        Float = 256, Float2, Float3, Float4,
        Float2x2 = 273, Float3x3 = 290, Float4x4 = 307,
        Int = 1024, Int2, Int3, Int4,
        Bool = 768, Bool2, Bool3, Bool4,
        Sampler2D = 32769, SamplerCube
    }

    public enum StencilFuncMode : byte
    {
        Always, Never, Equal, NotEqual, Less, Greater, LEqual, GEqual,
        /// <summary>
        /// As in DepthFuncMode, the alias shares NotEqual's value.
        /// </summary>
        [System.Obsolete("Use NotEqual")] NotEequal = NotEqual
    }
    public enum StencilOpMode : byte { Keep, Zero, Replace, Invert, Incr, Decr, IncrWrap, DecrWrap }

    public enum TextureCubeFace : byte { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum TextureFilterMode : byte { Nearest, Linear, Disabled }
    public enum TextureWrapMode : byte { ClampToEdge, Repeat }
}
