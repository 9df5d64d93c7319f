using System.Globalization;
using Silk.NET.OpenGL;

namespace PsmPc;

/// <summary>Screenshot and scripted-input hooks for headless verification. Unset by default, so nothing here
/// runs in a normal launch.</summary>
public static class DebugHooks
{
    public static string? ShotDir;
    public static int ShotEvery;
    public static int ExitAfter;

    // "frame:tap@X,Y*N" or "frame:CROSS*N" (a button name). N holds the input for N frames instead of a
    // one-frame pulse; without it a tap is held 4 frames and a button 6.
    private static readonly List<(int Frame, string Action, int Hold)> script = [];
    /// <summary>
    /// A part with no ':' or a non-numeric frame or hold throws.
    /// </summary>
    public static void SetScript(string s)
    {
        foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split(':', 2);
            string act = kv[1];
            // Any action containing "tap" defaults to 4 frames, anything else to 6.
            int hold = act.Contains("tap") ? 4 : 6;
            int at = act.IndexOf('*');
            // "120:tap@480,272*10" holds the tap on frames 120 to 129.
            if (at >= 0) { hold = int.Parse(act[(at + 1)..]); act = act[..at]; }
            script.Add((int.Parse(kv[0]), act, hold));
        }
    }

    public static int Frame { get; private set; }

    /// <summary>True while a scripted hold for the action covers the current frame, for polls that read input
    /// outside the regular input path.</summary>
    public static bool ScriptActive(string action)
    { foreach (var (f, act, hold) in script) if (act == action && Frame >= f && Frame < f + hold) return true; return false; }

    internal static void ApplyInput(ref Belravel.MeltaNor.Core.Input.GamePadButtons buttons, ref bool touchDown, ref float tx, ref float ty)
    {
        foreach (var (f, act, hold) in script)
        {
            if (Frame < f || Frame >= f + hold) continue;
            // Buttons are matched case-insensitively and OR together. Unknown names are ignored.
            if (act.StartsWith("tap"))
            {
                touchDown = true;
                // A tap without "@X,Y" lands at (0,0).
                tx = 0; ty = 0;
                int at = act.IndexOf('@');
                if (at >= 0)
                {
                    var c = act[(at + 1)..].Split(',');
                    // Invariant culture so "1.5" parses the same under any locale.
                    tx = float.Parse(c[0], CultureInfo.InvariantCulture);
                    ty = float.Parse(c[1], CultureInfo.InvariantCulture);
                }
            }
            else if (Enum.TryParse<Belravel.MeltaNor.Core.Input.GamePadButtons>(act, true, out var b))
                buttons |= b;
        }
    }

    public static bool ShotWindow;   // capture the window back buffer instead of the screen target
    private static bool windowShotDue;

    /// <summary>Called once per composed frame, after everything drew. The window back buffer is captured
    /// separately in AfterCompose.</summary>
    internal static void OnPresent()
    {
        // Frame counts from 1. With ShotEvery 60, shots land on frames 60, 120 and so on.
        Frame++;
        if (ShotDir != null && ShotEvery > 0 && Frame % ShotEvery == 0)
        {
            // Window shots wait for AfterCompose.
            if (ShotWindow) windowShotDue = true;
            else SaveShot(Path.Combine(ShotDir, $"frame{Frame:D5}.png"));
        }
        if (ExitAfter > 0 && Frame >= ExitAfter)
        {
            Platform.Log($"exit after {Frame} frames");
            // Audio is shut down before the process exits.
            Audio.Shutdown();
            Environment.Exit(0);
        }
    }

    internal static unsafe void AfterCompose()
    {
        if (!windowShotDue) return;
        windowShotDue = false;
        var fs = Platform.Window.FramebufferSize;
        int w = fs.X, h = fs.Y;
        var px = new byte[w * h * 4];
        var gl = Platform.GL;
        gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        gl.ReadBuffer(ReadBufferMode.Back);
        fixed (byte* p = px) gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        System.IO.Directory.CreateDirectory(ShotDir!);
        // GL rows run bottom-up, hence flipY.
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(ShotDir!, $"window{Frame:D5}.png"), Png.Encode(px, w, h, flipY: true));
    }

    public static unsafe void SaveShot(string path)
    {
        // The screen target is read at a fixed 960x544.
        int w = Platform.ScreenWidth, h = Platform.ScreenHeight;
        var px = new byte[w * h * 4];
        var gl = Platform.GL;
        gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, Gfx.ScreenFbo);
        fixed (byte* p = px) gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, Png.Encode(px, w, h, flipY: true));
    }
}
