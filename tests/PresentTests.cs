using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Xunit;

namespace PsmPc.Tests;

public class PresentTests
{
    /// <summary>Sets the window's size and waits until its frame buffer has it.</summary>
    static void Resize(int w, int h)
    {
        Platform.Window.Size = new Vector2D<int>(w, h);
        // Waits at most 100 × 10 ms, about one second, for the frame buffer to take the size.
        for (int i = 0; i < 100 && Platform.Window.FramebufferSize != new Vector2D<int>(w, h); i++) { Platform.Window.DoEvents(); Thread.Sleep(10); }
    }

    static unsafe byte[] WindowPixel(int x, int y)
    {
        var px = new byte[4];
        Platform.GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        // Reads the back buffer, where Present drew, before any swap.
        Platform.GL.ReadBuffer(ReadBufferMode.Back);
        // GL rows count from the bottom, so (5, 5) sits in the bottom-left border.
        fixed (byte* p = px) Platform.GL.ReadPixels(x, y, 1, 1, Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, p);
        return px[..3];
    }

    [Fact]
    public void TheScreenIsPlacedByAspectIntegerScalingAndBorders()
    {
        using var w = TestWindow.Use();
        var o = Platform.Options;
        try
        {
            Resize(1280, 1000);
            Presenter.Present();
            // Original aspect: height 1280 × 544 / 960 = 725, centred at (1000 - 725) / 2 = 137.
            Assert.Equal((0, 137, 1280, 725), (Presenter.X, Presenter.Y, Presenter.W, Presenter.H));
            Assert.Equal(new byte[] { 0, 0, 0 }, WindowPixel(5, 5));
            o.IntegerScaling = true;
            o.Borders = "sky";
            Presenter.Present();
            // Double size (1920) is too wide, so scale 1: (1280 - 960) / 2 = 160, (1000 - 544) / 2
            // = 228.
            Assert.Equal((160, 228, 960, 544), (Presenter.X, Presenter.Y, Presenter.W, Presenter.H));
            // The sky border shows up as a strong blue channel.
            Assert.True(WindowPixel(5, 5)[2] > 150);
            o.Aspect = "stretch";
            Presenter.Present();
            Assert.Equal((0, 0, 1280, 1000), (Presenter.X, Presenter.Y, Presenter.W, Presenter.H));
            o.Aspect = "fill";
            Presenter.Present();
            // Fill gives 1280x720, centred at (1000 - 720) / 2 = 140.
            Assert.Equal((0, 140, 1280, 720), (Presenter.X, Presenter.Y, Presenter.W, Presenter.H));
        }
        finally
        {
            o.IntegerScaling = false; o.Borders = "black"; o.Aspect = "original";
            Resize(960, 544);
            // Gfx.Present binds the PSM vertex array back after the presenter's; called alone, the test does.
            Platform.GL.BindVertexArray(Gfx.Vao);
        }
    }

    [Fact]
    public void FullscreenFillsTheMonitorAndGivesBackTheWindow()
    {
        using var w = TestWindow.Use();
        var before = (Platform.Window.Size, Platform.Window.Position);
        Platform.ToggleFullscreen();
        Assert.Equal(WindowBorder.Hidden, Platform.Window.WindowBorder);
        Assert.Equal(Platform.FindMonitor("")!.Bounds.Size, Platform.Window.Size);
        Platform.ToggleFullscreen();
        Assert.Equal(WindowBorder.Resizable, Platform.Window.WindowBorder);
        // Leaving fullscreen must give back both the size and the position.
        Assert.Equal(before, (Platform.Window.Size, Platform.Window.Position));
    }
}
