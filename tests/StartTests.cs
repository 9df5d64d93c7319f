using System.Diagnostics;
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
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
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

        string root = Directory.CreateTempSubdirectory().FullName;
        (code, _, err) = Run("--exit-after", "1", root);
        Assert.NotEqual(0, code);
        Assert.Contains(Path.Combine(root, "Application", "app.exe"), err);
    }
}
