/*
 * Plain mutable records for graphics objects: a pixel buffer's type, size, levels, format and GL
 * texture or renderbuffer name; a vertex buffer's CPU-side bytes, indices, layout, GL buffer names
 * and dirty flags; a framebuffer's name and attachments.
 */
using PssGfx = Belravel.MeltaNor.Core.Graphics;

namespace PsmPc;

internal sealed class PixelBufferObj
{
    public PssGfx.PixelBufferType Type;
    public int Width, Height, Levels;
    public PssGfx.PixelFormat Format;
    public PssGfx.PixelBufferOption Option;
    public uint Tex;
    public uint Renderbuffer;
    public bool IsCube => Type == PssGfx.PixelBufferType.TextureCube;
}

internal sealed class VertexBufferObj
{
    public int VertexCount, IndexCount, InstDivisor;
    public PssGfx.VertexFormat[] Formats;
    public int[] Offsets;
    public int Stride;
    public byte[] Data;
    public ushort[] Indices;
    public uint Vbo, Ibo;
    public bool VDirty, IDirty;
}

internal sealed class FrameBufferObj
{
    public uint Fbo;
    public int Color, Depth;
}
