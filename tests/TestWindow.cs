using Belravel.MeltaNor.Core.Graphics;
using Silk.NET.OpenGL;

namespace PsmPc.Tests;

/// <summary>The one window the drawing tests share, its root a temporary folder; Use makes its context current
/// on the test's thread until disposed.</summary>
sealed class TestWindow : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("psmpc").FullName;
    static GraphicsContext graphics;

    public static TestWindow Use()
    {
        if (Platform.Window == null) Platform.Init(Root, "tests", 1);
        Platform.Window.GLContext!.MakeCurrent();
        graphics ??= new GraphicsContext();
        return new TestWindow();
    }

    public GraphicsContext Graphics => graphics;

    /// <summary>Writes a PSM file under the root, returning its PSM path.</summary>
    public static string File(string name, byte[] data)
    {
        System.IO.File.WriteAllBytes(Path.Combine(Root, name), data);
        return "/" + name;
    }

    /// <summary>The screen's pixel at (x, y), y down.</summary>
    public static unsafe byte[] Pixel(int x, int y)
    {
        var px = new byte[4];
        Platform.GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, Gfx.ScreenFbo);
        fixed (byte* p = px) Platform.GL.ReadPixels(x, Platform.ScreenHeight - 1 - y, 1, 1, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, p);
        return px[..3];
    }

    public void Dispose() => Platform.Window.GLContext!.Clear();
}
