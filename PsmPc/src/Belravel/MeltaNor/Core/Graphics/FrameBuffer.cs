using PsmPc;
using Silk.NET.OpenGL;

namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>A render target: a colour texture and a depth buffer.</summary>
    public class FrameBuffer : IDisposable
    {
        internal int Handle;
        FrameBufferObj Obj => Gfx.FrameBuffers.Get(Handle)!;

        public FrameBuffer()
        {
            Gfx.CreateScreen();
            Handle = Gfx.FrameBuffers.Add(new FrameBufferObj { Fbo = Gfx.gl.GenFramebuffer() });
        }

        /// <summary>Attaches on this buffer's GL frame buffer, then binds back the one the context draws to.</summary>
        void Attach(Action<GL> attach)
        {
            Gfx.gl.BindFramebuffer(FramebufferTarget.Framebuffer, Obj.Fbo);
            attach(Gfx.gl);
            Gfx.BindFrameBuffer(Gfx.Handles[1]);
        }

        public void SetColorTarget(Texture2D texture, int level)
        {
            Obj.Color = texture.Handle;
            Attach(gl => gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, texture.Obj.Tex, level));
        }

        /// <summary>A Depth24Stencil8 buffer serves as depth and stencil.</summary>
        public void SetDepthTarget(DepthBuffer depth)
        {
            Obj.Depth = depth.Handle;
            var pb = depth.Obj;
            var at = pb.Format == PixelFormat.Depth24Stencil8 ? FramebufferAttachment.DepthStencilAttachment : FramebufferAttachment.DepthAttachment;
            Attach(gl => gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, at, RenderbufferTarget.Renderbuffer, pb.Renderbuffer));
        }

        public void Dispose()
        {
            var fb = Gfx.FrameBuffers.Release(Handle);
            if (fb != null) GLTrash.Run(() => Gfx.gl.DeleteFramebuffer(fb.Fbo));
            Handle = 0;
        }
    }
}
