/*
 * Each texture is a handle into Gfx.PixelBuffers. Subclass constructors ask Gfx to create the
 * buffer and keep the handle, and the base class looks up the buffer's size and GL object through
 * that handle on each access. Upload writes a whole mip level of a 2D texture or of one cube face.
 * Dispose releases the handle and deletes the GL texture when a buffer came back.
 */
using PsmPc;
using Silk.NET.OpenGL;

namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>A pixel buffer the app samples or renders into.</summary>
    public abstract class Texture : IDisposable
    {
        internal int Handle;
        internal PixelBufferObj Obj => Gfx.PixelBuffers.Get(Handle)!;

        public int Width => Obj.Width;
        public int Height => Obj.Height;

        public void SetFilter(TextureFilterMode mag, TextureFilterMode min, TextureFilterMode mip) =>
            Gfx.ApplyFilter(Obj, new TextureFilter(mag, min, mip));
        public void SetWrap(TextureWrapMode s, TextureWrapMode t) => Gfx.ApplyWrap(Obj, new TextureWrap(s, t));

        /// <summary>A whole level of the image at target, in the buffer's own format.</summary>
        protected unsafe void Upload(GLEnum target, int level, byte[] pixels)
        {
            var pb = Obj;
            // The buffer's own format sets the GL pixel format and type, so the bytes passed in
            // must already be in that layout.
            var (_, format, type, _) = Gfx.TexFormat(pb.Format);
            Gfx.gl.BindTexture(pb.IsCube ? GLEnum.TextureCubeMap : GLEnum.Texture2D, pb.Tex);
            // Each level halves the size but never goes below 1. Level 3 of a 100x60 texture
            // uploads 12x7.
            fixed (byte* p = pixels)
                Gfx.gl.TexSubImage2D(target, level, 0, 0, (uint)Math.Max(1, pb.Width >> level), (uint)Math.Max(1, pb.Height >> level), format, type, p);
        }

        public void Dispose()
        {
            var pb = Gfx.PixelBuffers.Release(Handle);
            if (pb != null) Gfx.DeleteGLTexture(pb);
            Handle = 0;
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>An image file (PNG, JPEG, ...), decoded to Rgba.</summary>
        public Texture2D(string file, bool mipmap) => Handle = Gfx.TextureFromImage(Platform.ReadFile(file), mipmap);
        public Texture2D(int width, int height, bool mipmap, PixelFormat format, PixelBufferOption option = PixelBufferOption.None) =>
            Handle = Gfx.CreatePixelBuffer(PixelBufferType.Texture2D, width, height, mipmap, format, option);

        public void SetPixels(int level, byte[] pixels) => Upload(GLEnum.Texture2D, level, pixels);
    }

    public class TextureCube : Texture
    {
        public TextureCube(int size, bool mipmap, PixelFormat format) =>
            Handle = Gfx.CreatePixelBuffer(PixelBufferType.TextureCube, size, size, mipmap, format, PixelBufferOption.None);

        /// <summary>
        /// Faces are counted on from the positive X target, so face value 0 is positive X.
        /// </summary>
        public void SetPixels(int level, TextureCubeFace face, byte[] pixels) => Upload(GLEnum.TextureCubeMapPositiveX + (int)face, level, pixels);
    }

    /// <summary>A renderbuffer a frame buffer draws its depth (and stencil) into.</summary>
    public class DepthBuffer : Texture
    {
        public DepthBuffer(int width, int height, PixelFormat format) =>
            Handle = Gfx.CreatePixelBuffer(PixelBufferType.DepthBuffer, width, height, false, format, PixelBufferOption.Renderable);
    }
}
