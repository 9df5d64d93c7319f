using Belravel.MeltaNor.Core.Imaging;
using Silk.NET.Input;
using Xunit;

namespace PsmPc.Tests;

public class RulesTests
{
    [Fact]
    public void KeyNamesReachSilkKeys()
    {
        // Names are matched regardless of case, with surrounding spaces trimmed and aliases such
        // as return.
        Assert.Equal(Key.ShiftLeft, InputState.ParseKey("Left_Shift"));
        Assert.Equal(Key.Enter, InputState.ParseKey("return"));
        Assert.Equal(Key.Number7, InputState.ParseKey("7"));
        Assert.Equal(Key.PageDown, InputState.ParseKey(" page_down "));
        Assert.Equal(Key.Backspace, InputState.ParseKey("backspace"));
        Assert.Equal(Key.Z, InputState.ParseKey("z"));
        // Unknown or empty names give null rather than throwing.
        Assert.Null(InputState.ParseKey("nokey"));
        Assert.Null(InputState.ParseKey(""));
    }

    [Fact]
    public void PadNamesGiveButtonsOrTriggers()
    {
        // The second value is a trigger index, -1 when the name is a button or unknown.
        Assert.Equal((ButtonName.LeftBumper, -1), InputState.ParsePad("LEFT_SHOULDER"));
        Assert.Equal((ButtonName.Home, -1), InputState.ParsePad("guide"));
        Assert.Equal((null, 1), InputState.ParsePad("right_trigger"));
        Assert.Equal((null, -1), InputState.ParsePad("nothing"));
        Assert.Equal((null, -1), InputState.ParsePad(null));
    }

    [Fact]
    public void ScriptHoldsEachActionForItsFrames()
    {
        int f = DebugHooks.Frame;
        // Entries are frame:action with an optional *count; actions for the current frame are
        // active at once, and later frames are not yet active.
        DebugHooks.SetScript($"{f}:probe*2;{f}:untapped;{f + 1}:later");
        Assert.True(DebugHooks.ScriptActive("probe"));
        Assert.True(DebugHooks.ScriptActive("untapped"));
        Assert.False(DebugHooks.ScriptActive("later"));
        // No colon fails at the index; a non-numeric frame fails to parse.
        Assert.Throws<IndexOutOfRangeException>(() => DebugHooks.SetScript("nocolon"));
        Assert.Throws<FormatException>(() => DebugHooks.SetScript("x:CROSS"));
    }

    [Fact]
    public void ResizeInterpolatesBetweenPixelCentres()
    {
        var a = new ImageObj { W = 2, H = 1, Mode = ImageMode.A, Pixels = [0, 200] };
        // Destination centres map to source x -0.25, 0.25, 0.75, 1.25; clamping the ends gives 0,
        // 50, 150, 200.
        var r = a.Resized(4, 1);
        Assert.Equal(new byte[] { 0, 50, 150, 200 }, r.Pixels);
        var rgba = new ImageObj { W = 1, H = 1, Mode = ImageMode.Rgba, Pixels = [10, 20, 30, 40] };
        Assert.Equal(new byte[] { 10, 20, 30, 40, 10, 20, 30, 40 }, rgba.Resized(1, 2).Pixels);
    }

    [Fact]
    public void BlendIsSourceOverAndStaysInBounds()
    {
        var img = new ImageObj { W = 2, H = 1, Mode = ImageMode.Rgba, Pixels = [0, 0, 255, 255, 0, 0, 0, 0] };
        // Red 255 × 128/255 = 128, blue 255 × 127/255 = 127; alpha stays 255 over an opaque pixel.
        img.Blend(0, 0, 255, 0, 0, 128);
        Assert.Equal(new byte[] { 128, 0, 127, 255 }, img.Pixels[..4]);
        img.Blend(1, 0, 10, 20, 30, 255);
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, img.Pixels[4..]);
        // Out-of-bounds pixels and zero alpha leave the image unchanged.
        img.Blend(2, 0, 1, 1, 1, 255);
        img.Blend(-1, 0, 1, 1, 1, 255);
        img.Blend(0, 0, 1, 1, 1, 0);
        Assert.Equal(new byte[] { 128, 0, 127, 255 }, img.Pixels[..4]);
        var a = new ImageObj { W = 1, H = 1, Mode = ImageMode.A, Pixels = [128] };
        // Alpha only: 128 + 128 × 127/255 ≈ 191.
        a.Blend(0, 0, 0, 0, 0, 128);
        Assert.Equal(191, a.Pixels[0]);
    }

    [Fact]
    public void HandleTableGivesTheObjectBackOnTheLastRelease()
    {
        var t = new HandleTable<object>();
        var o = new object();
        int h = t.Add(o);
        // Handle 0 is never given out, so it can stand for none.
        Assert.NotEqual(0, h);
        Assert.Null(t.Get(0));
        // AddRef makes two references, so only the second Release gives the object back.
        t.AddRef(h);
        Assert.Null(t.Release(h));
        Assert.Same(o, t.Get(h));
        Assert.Same(o, t.Release(h));
        Assert.Null(t.Get(h));
        Assert.Null(t.Release(h));
        // A freed handle is not handed out again at once.
        Assert.NotEqual(h, t.Add(o));
    }

    [Fact]
    public void RebindSwapsOrPadsTheNamedEntryIntoPlace()
    {
        var l = new List<string> { "A", "B", "C" };
        // C already sits at 2, so it swaps with index 0.
        Gfx.Rebind(l, 0, "C", x => x, n => n + "!");
        Assert.Equal(["C", "B", "A"], l);
        // Index 4 is past the end: the gap is filled with null and the entry comes from the
        // factory.
        Gfx.Rebind(l, 4, "D", x => x, n => n + "!");
        Assert.Equal(["C", "B", "A", null, "D!"], l);
    }
}
