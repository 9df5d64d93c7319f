/*
 * Drives the UI system's scripted input on the shared test window. `Frames` shifts a script's
 * frame numbers so that they start from the current debug frame, then steps frame by frame and
 * records the snap pointer's rectangle and the touches. The first two tests build scenes from
 * fixed 100x50 widgets and reset the scene to null when they finish. The third test checks that
 * culling frees only the textures that no image box still uses.
 */
using Belravel.MeltaNor.Core.Environment;
using Belravel.MeltaNor.Core.Input;
using Belravel.MeltaNor.HighLevel.UI;
using Xunit;

namespace PsmPc.Tests;

public class UiTests
{
    /// <summary>
    /// Positions `w` relative to its parent with a fixed 100x50 size and returns it, so a caller
    /// can set further properties inline.
    /// </summary>
    static T Add<T>(Widget parent, T w, float x, float y) where T : Widget
    {
        w.X = x; w.Y = y; w.Width = 100; w.Height = 50;
        parent.AddChildLast(w);
        return w;
    }

    /// <summary>Runs the script over n frames, giving each frame's pointer and touches.</summary>
    static List<((float X, float Y, float W, float H)? Pointer, List<TouchData> Touches)> Frames(TestWindow w, string script, int n)
    {
        int f = DebugHooks.Frame;
        // Makes the script's frame numbers relative: if the frame is 200, `"1:SELECT*1;3:RIGHT*1"`
        // becomes `"201:SELECT*1;203:RIGHT*1"`. Each part needs a number before its colon.
        DebugHooks.SetScript(string.Join(";", script.Split(';').Select(p => $"{f + int.Parse(p.Split(':')[0])}:{p.Split(':')[1]}")));
        var res = new List<((float, float, float, float)?, List<TouchData>)>();
        for (int i = 0; i < n; i++)
        {
            // Entry i is recorded after the events of relative frame i, which is why the
            // assertions index the results by the script's own frame offsets.
            SystemEvents.CheckEvents();
            res.Add((InputState.PointerRect, Touch.GetData(0)));
            w.Graphics.SwapBuffers();
        }
        return res;
    }

    [Fact]
    public void TheSnapPointerWalksEnabledVisibleButtonsAndTapsWithCross()
    {
        using var w = TestWindow.Use();
        var scene = new Scene();
        var panel = Add(scene.RootWidget, new Widget(), 50, 50);
        Add(panel, new Button(), 50, 50);
        Add(panel, new Button(), 250, 50).Enabled = false;
        Add(panel, new CheckBox(), 450, 50);
        var hidden = Add(scene.RootWidget, new Widget(), 0, 300);
        hidden.Visible = false;
        Add(hidden, new Button(), 700, 0);
        UISystem.SetScene(scene);

        // The panel offsets its children by (50, 50). `SELECT` shows the pointer on the first
        // button at (100, 100). `RIGHT` skips the disabled button and lands on the check box at
        // (500, 100). A second `RIGHT` stays there, because the hidden widget's button is not
        // reachable. `CROSS` taps the check box's centre (550, 125), normalized by 960x544 and
        // shifted by -0.5, and the last `SELECT` hides the pointer.
        var frames = Frames(w, "1:SELECT*1;3:RIGHT*1;5:RIGHT*1;7:CROSS*1;9:SELECT*1", 10);
        Assert.Null(frames[0].Pointer);
        Assert.Equal((100f, 100f, 100f, 50f), frames[1].Pointer);
        Assert.Equal((500f, 100f, 100f, 50f), frames[3].Pointer);
        Assert.Equal((500f, 100f, 100f, 50f), frames[5].Pointer);
        var tap = Assert.Single(frames[7].Touches);
        Assert.Equal(TouchStatus.Down, tap.Status);
        Assert.Equal(550 / 960f - 0.5f, tap.X, 4);
        Assert.Equal(125 / 544f - 0.5f, tap.Y, 4);
        Assert.Null(frames[9].Pointer);
        UISystem.SetScene(null);
    }

    [Fact]
    public void AModalScenesButtonsWinOverTheCurrentScene()
    {
        using var w = TestWindow.Use();
        var scene = new Scene();
        Add(scene.RootWidget, new Button(), 10, 10);
        var modal = new Scene();
        Add(modal.RootWidget, new Button(), 400, 300);
        UISystem.SetScene(scene);
        UISystem.ShowModalScene(modal);
        // While the modal scene is shown, its button is the first target; after it closes, the
        // scene's button at (10, 10) is the target again.
        Assert.Equal((400f, 300f, 100f, 50f), Frames(w, "1:SELECT*1;3:SELECT*1", 4)[1].Pointer);
        UISystem.CloseModalScene(modal);
        Assert.Equal((10f, 10f, 100f, 50f), Frames(w, "1:SELECT*1;3:SELECT*1", 4)[1].Pointer);
        UISystem.SetScene(null);
    }

    [Fact]
    public void CullingUnloadsOnlyTheTexturesNoImageBoxUses()
    {
        using var w = TestWindow.Use();
        string a = TestWindow.File("a.png", Png.Encode(new byte[4], 1, 1, false));
        string b = TestWindow.File("b.png", Png.Encode(new byte[4], 1, 1, false));
        var box1 = new ImageBox { Image = new ImageAsset(a) };
        var box2 = new ImageBox { Image = new ImageAsset(b) };
        var texA = box1.Image.Texture;
        var texB = box2.Image.Texture;
        // A new asset for path `a` gets the same texture as `box1`, which leaves no box using `b`.
        box2.Image = new ImageAsset(a);
        Assert.Same(texA, box2.Image.Texture);
        ImageAssetTracker.CullUnusedImages();
        // Culling frees `b`'s texture, so its handle becomes 0, and a later load creates a new
        // one; `a`'s texture survives and is still returned by a load.
        Assert.Equal(0, texB.Handle);
        Assert.NotEqual(0, texA.Handle);
        Assert.Same(texA, AssetManager.LoadTexture(a));
        Assert.NotSame(texB, AssetManager.LoadTexture(b));
        box1.Image = null;
        box2.Image = null;
        // Once no box holds an image, culling frees `a`'s texture as well.
        ImageAssetTracker.CullUnusedImages();
        Assert.Equal(0, texA.Handle);
    }
}
