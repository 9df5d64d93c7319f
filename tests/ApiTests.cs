using Belravel.MeltaNor.Core.Audio;
using Belravel.MeltaNor.Core.Environment;
using Belravel.MeltaNor.Core.Imaging;
using Belravel.MeltaNor.Core.Input;
using Xunit;

namespace PsmPc.Tests;

/// <summary>The PSM imaging, audio, input and event API, as an app calls it.</summary>
public class ApiTests
{
    /// <summary>A 3x2 PNG: its first pixel red, the rest blue.</summary>
    static string Png3x2()
    {
        var px = new byte[3 * 2 * 4];
        for (int i = 0; i < 6; i++) px[i * 4 + 2] = px[i * 4 + 3] = 255;
        px[0] = 255; px[2] = 0;
        return TestWindow.File("img.png", Png.Encode(px, 3, 2, false));
    }

    [Fact]
    public void AnImageKnowsItsSizeBeforeDecodingAndResizesEitherWay()
    {
        using var w = TestWindow.Use();
        using var img = new Image(Png3x2());
        Assert.Equal((3, 2), (img.Width, img.Height));
        Assert.Null(img.Obj.Pixels);
        using var late = img.Resize(6, 4);
        Assert.Equal((6, 4), (late.Width, late.Height));
        Assert.Null(late.Obj.Pixels);
        Assert.Equal(6 * 4 * 4, late.ToBuffer().Length);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, late.ToBuffer()[..4]);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, late.ToBuffer()[^4..]);

        img.Decode();
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }, img.ToBuffer()[..8]);
        using var small = img.Resize(1, 1);
        Assert.Equal(1 * 1 * 4, small.ToBuffer().Length);
    }

    [Fact]
    public void TextMarksPixelsOnlyWithinItsWidth()
    {
        using var font = new Font(FontAlias.System, 24, FontStyle.Regular);
        using var img = new Image(ImageMode.Rgba, 200, 40);
        int width = font.GetTextWidth("Hello");
        Assert.InRange(width, 30, 100);
        img.DrawText("Hello", 255, 255, 255, 255, font, 10, 5);
        var px = img.ToBuffer();
        var marked = Enumerable.Range(0, 200 * 40).Where(i => px[i * 4 + 3] != 0).Select(i => i % 200).ToList();
        Assert.NotEmpty(marked);
        Assert.InRange(marked.Min(), 10, 20);
        Assert.InRange(marked.Max(), 10, 10 + width);
    }

    static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < end) { Audio.Update(); Thread.Sleep(10); }
        Assert.True(done());
    }

    [Fact]
    public void SoundsAndMusicPlayPauseStopAndOutliveADeviceChange()
    {
        using var w = TestWindow.Use();
        using var sound = new Sound(TestWindow.File("beep.wav", DecodeTests.Wav(1, 16, new byte[4410])));
        using var sp = sound.CreatePlayer();
        sp.Play();
        Assert.Equal(SoundStatus.Playing, sp.Status);
        Until(() => sp.Status == SoundStatus.Stopped);

        using var bgm = new Bgm(TestWindow.File("tone.mp3", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3"))));
        using var first = bgm.CreatePlayer();
        using var second = bgm.CreatePlayer();
        first.Play();
        Assert.Equal(BgmStatus.Playing, first.Status);
        Until(() => first.Time > 0.1);
        first.Pause();
        Assert.Equal(BgmStatus.Paused, first.Status);
        double at = first.Time;
        Thread.Sleep(100);
        Assert.Equal(at, first.Time);
        first.Resume();
        Assert.Equal(BgmStatus.Playing, first.Status);
        Until(() => first.Time > at);
        second.Play();
        Assert.Equal(BgmStatus.Stopped, first.Status);
        Until(() => second.Status == BgmStatus.Stopped);

        // Music that fails its background decode throws from one Update, then stops waiting.
        using var bad = new Bgm(TestWindow.File("bad.mp3", new byte[1 << 20]));
        using var badPlayer = bad.CreatePlayer();
        badPlayer.Play();
        var decode = badPlayer.Player.Clip!.Pending!;
        Assert.ThrowsAny<AggregateException>(() => decode.Wait(5000));
        int thrown = 0;
        for (int i = 0; i < 10; i++)
            try { Audio.Update(); } catch (AggregateException) { thrown++; }
        Assert.Equal(1, thrown);
        Assert.Equal(BgmStatus.Stopped, badPlayer.Status);

        LauncherAudio.Configure(1, 1, 1, LauncherAudio.Devices()[0]);
        sp.Play();
        Assert.Equal(SoundStatus.Playing, sp.Status);
        // A changed effect gain reaches the playing sound at once.
        LauncherAudio.Configure(1, 1, 0.25f, LauncherAudio.Devices()[0]);
        Silk.NET.OpenAL.AL.GetApi(true).GetSourceProperty(sp.Player.Source, Silk.NET.OpenAL.SourceFloat.Gain, out float gain);
        Assert.Equal(0.25f, gain);
        LauncherAudio.Configure(1, 1, 1, "default");
    }

    [Fact]
    public void ScriptedButtonsAndTapsComeBackWithTheirEdges()
    {
        using var w = TestWindow.Use();
        int f = DebugHooks.Frame;
        DebugHooks.SetScript($"{f + 1}:CROSS*2;{f + 4}:tap@0.25,-0.25*2");
        var pads = new List<GamePadData>();
        var touches = new List<List<TouchData>>();
        for (int i = 0; i < 8; i++)
        {
            SystemEvents.CheckEvents();
            pads.Add(GamePad.GetData(0));
            touches.Add(Touch.GetData(0));
            w.Graphics.SwapBuffers();
        }
        Assert.Equal(GamePadButtons.Cross, pads[1].ButtonsDown);
        Assert.Equal(GamePadButtons.Cross, pads[2].Buttons);
        Assert.Equal((GamePadButtons)0, pads[2].ButtonsDown);
        Assert.Equal(GamePadButtons.Cross, pads[3].ButtonsUp);
        Assert.Empty(touches[3]);
        Assert.Equal([TouchStatus.Down, TouchStatus.Move, TouchStatus.Up], touches[4..7].Select(t => Assert.Single(t).Status));
        Assert.Equal((0.25f, -0.25f), (touches[4][0].X, touches[4][0].Y));
        Assert.Equal((0.25f, -0.25f), (touches[6][0].X, touches[6][0].Y));
        Assert.Empty(touches[7]);
    }

    [Fact]
    public void PsmPathsMapUnderTheRootAndAMissingOneIsNamed()
    {
        using var w = TestWindow.Use();
        string host = Path.Combine(TestWindow.Root, "Documents", "save.dat");
        Assert.Equal(host, Platform.MapPath("Documents/save.dat"));
        Assert.Equal(host, Platform.MapPath("/Documents/save.dat"));
        Assert.Equal(host, Platform.MapPath(@"\Documents\save.dat"));
        Assert.True(Directory.Exists(Path.Combine(TestWindow.Root, "Temp")));
        var e = Assert.Throws<FileNotFoundException>(() => new Belravel.MeltaNor.Core.Graphics.Texture2D("/Application/none.png", false));
        Assert.Contains("/Application/none.png", e.Message);
    }
}
