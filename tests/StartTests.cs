/*
 * Runs the built PsmPc program as a child process through `dotnet` and checks its exit code, its
 * output and the screenshots it writes. `Run` is the one entry point: each test passes
 * command-line arguments and gets back the exit code, stdout and stderr. The tests cover the help
 * text, the failures for a bad option or a missing app, and a scripted tap that changes what the
 * app under `stubs/App` draws.
 */
using System.Diagnostics;
using StbImageSharp;
using Xunit;

namespace PsmPc.Tests;

/// <summary>The built program, run as a user runs it.</summary>
public class StartTests
{
    internal static (int Code, string Out, string Err) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PsmPc.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read to the end, so a full pipe on
        // either stream cannot block the child while the test waits on the other.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // A hung run fails after two minutes instead of blocking the test run.
        Assert.True(p.WaitForExit(120_000), "PsmPc did not exit");
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void HelpListsUsageMonitorsAndAudioDevices()
    {
        var (code, output, _) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("usage: PsmPc [options] [ROOT]", output);
        Assert.Contains("audio devices", output);
        // Monitor lines, an indented name, a colon and a `WxH@n` mode, are only expected when an X
        // display is set.
        if (Environment.GetEnvironmentVariable("DISPLAY") != null)
            Assert.Matches(@"\n  .+: \d+x\d+@\d+", output);
    }

    [Fact]
    public void AnUnknownOptionOrAMissingAppStops()
    {
        var (code, _, err) = Run("--frobnicate");
        Assert.NotEqual(0, code);
        Assert.Contains("unknown option --frobnicate", err);
        Assert.Contains("usage:", err);

        // An empty temporary root has no `Application/app.exe`, so the error must name that
        // expected path; `--exit-after 1` bounds the run if it starts anyway.
        string root = Directory.CreateTempSubdirectory().FullName;
        (code, _, err) = Run("--exit-after", "1", root);
        Assert.NotEqual(0, code);
        Assert.Contains(Path.Combine(root, "Application", "app.exe"), err);
    }

    [Fact]
    public void TheStandInAppDrawsAndATapOnAButtonActs()
    {
        string app = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/App"));
        string shots = Directory.CreateTempSubdirectory().FullName;
        // Frame 12 taps the third button, which clears the image box.
        var (code, output, err) = Run("--shots", shots, "--shot-every", "8", "--exit-after", "40", "--script", "12:tap@-0.0625,0.327", app);
        Assert.True(code == 0, output + err);
        // Reads the RGB bytes of a pixel from row-major RGBA data, skipping alpha; for example,
        // (60, 60) in a 960-wide image starts at byte (60*960+60)*4.
        byte[] At(ImageResult img, int x, int y) => img.Data.AsSpan((y * img.Width + x) * 4, 3).ToArray();
        // With `--shot-every 8`, frame 8 is captured before the tap on frame 12 and frame 40 after
        // it.
        var before = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(shots, "frame00008.png")), ColorComponents.RedGreenBlueAlpha);
        var after = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(shots, "frame00040.png")), ColorComponents.RedGreenBlueAlpha);
        // The textured quad: red then green across its top.
        Assert.True(At(after, 60, 60) is [> 200, < 40, < 40], string.Join(",", At(after, 60, 60)));
        Assert.True(At(after, 200, 60) is [< 40, > 200, < 40], string.Join(",", At(after, 200, 60)));
        // The line of text, white on the background.
        int lit = 0;
        // Counts near-white pixels in a 256x32 strip; 30 to 4000 of its 8192 pixels requires some
        // text without fixing the font's exact shape.
        for (int y = 60; y < 92; y++) for (int x = 280; x < 536; x++) if (At(after, x, y) is [> 200, > 200, > 200]) lit++;
        Assert.InRange(lit, 30, 4000);
        // The image box shows the picture until the tap, then the background.
        Assert.True(At(before, 665, 425) is [> 200, < 40, < 40], string.Join(",", At(before, 665, 425)));
        // After the tap, the image box's pixel must match a background sample taken elsewhere.
        Assert.Equal(At(after, 800, 300), At(after, 665, 425));
    }
}
