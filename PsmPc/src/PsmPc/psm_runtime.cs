using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Silk.NET.Core;
using Silk.NET.Core.Loader;
using Silk.NET.Core.Native;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace PsmPc;

/// <summary>
/// Tell Silk.NET to pick up native libs from our 'runtime/native' folder
/// (the release zip keeps SDL2.dll etc. there instead of next to the exe).
/// Must run before anything loads a native library, i.e. call this first
/// thing in Main, even before any help/usage output.
/// </summary>
public static class NativeLibs
{
	public static void UseReleaseFolder()
	{
		var native = Path.Combine(AppContext.BaseDirectory, "runtime", "native");
		if (!Directory.Exists(native)) return;
		// Index 0 puts the release folder ahead of the default search paths. Nothing changes if
		// the folder is absent or the resolver is not the default one.
		if (PathResolver.Default is DefaultPathResolver resolver)
			resolver.Resolvers.Insert(0, name => new[] { Path.Combine(native, name) });
	}
}

/// <summary>Runtime options as loaded from runtime.json (with defaults).</summary>
public sealed class RuntimeOptions
{
	public string Title = "PSM";
	public string Mode = "windowed";          // windowed | borderless | exclusive
	public string Monitor = "";               // name, empty = main
	public double WindowScale = 1.5;          // 960x544 windowed size multiplier
	public string FullscreenResolution = "desktop"; // desktop | WIDTHxHEIGHT or WIDTHxHEIGHT@REFRESH
	public string Filter = "sharp_smooth";
	public string Aspect = "original";
	public string Borders = "black";
	public bool IntegerScaling;
	public bool Vsync = false;
	public bool ShowFps;
	public float Master = 1.0f;
	public float Music = 1.0f;
	public float Sfx = 1.0f;
	public string AudioDevice = "default";
	public bool MuteInBackground = true;
	public bool MouseAsTouch = true;
	public string MenuNavigation = "snap";
	public float Rumble = 0f;                 // 0..1
	public float Deadzone = 0.5f;             // 0..1 stick deadzone
	public Dictionary<string, string[]>? Keys; // game keyboard layout
	public Dictionary<string, string>? Pad;    // game pad layout
	public bool DebugOverlay;
}

/// <summary>
/// PSM runtime entry point: virtual filesystem root, window/GL/input setup,
/// frame pacing, the PSM clock and logging.
/// </summary>
public static class Platform
{
	public const int ScreenWidth = 960;
	public const int ScreenHeight = 544;

	// --- Virtual filesystem -------------------------------------------------
	// PSM game paths map onto a single 'data' folder: 'Documents/save.snd'
	// and '/Documents/save.snd' both resolve to <root>/Documents/save.snd.
	public static string Root { get; private set; } = null!;

	public static RuntimeOptions Options { get; private set; } = new();

	// --- GL / window / input (created once on the main thread) -------------
	public static IWindow Window { get; private set; } = null!;
	public static GL GL { get; private set; } = null!;
	public static IInputContext Input { get; private set; } = null!;

	public static bool Verbose { get; set; }

	public static void Init(string root, RuntimeOptions o)
	{
		// A second call does nothing, so options and root from the first call win.
		if (Window != null) return;
		Options = o ?? new RuntimeOptions();
		Root = Path.GetFullPath(root);
		Directory.CreateDirectory(Path.Combine(Root, "Documents"));
		Directory.CreateDirectory(Path.Combine(Root, "Temp"));

		var mon = FindMonitor(Options.Monitor);
		// With no monitor found, sizing and centring assume a 1920x1080 area at the origin.
		Rectangle<int> area = mon?.Bounds ?? new Rectangle<int>(0, 0, 1920, 1080);
		// A zero or negative scale falls back to 1.5.
		double scale = Options.WindowScale > 0 ? Options.WindowScale : 1.5;
		var size = new Vector2D<int>((int)(ScreenWidth * scale), (int)(ScreenHeight * scale));
		// Scale 1.5 gives 1440x816, clamped to the monitor so the window never exceeds it.
		size = new Vector2D<int>(Math.Min(size.X, area.Size.X), Math.Min(size.Y, area.Size.Y));

		var opts = WindowOptions.Default;
		opts.Title = Options.Title;
		opts.Size = size;
		// This centres the window: 1440x816 on 1920x1080 sits at origin + (240, 132).
		opts.Position = area.Origin + (area.Size - size) / 2;
		opts.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Compatability, ContextFlags.Default, new APIVersion(3, 3));
		opts.VSync = Options.Vsync;
		// Buffers are presented only when the caller swaps them.
		opts.ShouldSwapAutomatically = false;
		opts.IsEventDriven = false;   // PumpEvents drives the loop
		// Depth + stencil backing.
		opts.PreferredDepthBufferBits = 24;
		opts.PreferredStencilBufferBits = 8;
		// The centred windowed rect is saved before borderless overrides it, so ToggleFullscreen
		// can restore it even when starting borderless.
		windowedPos = opts.Position;
		windowedSize = size;
		// Exclusive mode needs a monitor; without one the window stays windowed.
		if (Options.Mode == "exclusive" && mon != null)
		{
			var vm = ParseVideoMode(Options.FullscreenResolution, mon);
			if (vm != null) opts.VideoMode = vm.Value;
		}
		if (Options.Mode == "borderless")
		{
			opts.WindowBorder = WindowBorder.Hidden;
			opts.Position = area.Origin;
			opts.Size = area.Size;
		}

		Window = Silk.NET.Windowing.Window.Create(opts);
		Window.Initialize();
		if (Options.Mode == "exclusive" && mon != null)
		{
			Window.Monitor = mon;                      // place on the target monitor first
			Window.WindowState = WindowState.Fullscreen; // then go exclusive (mode switch)
		}

		// OS focus changes update the audio listener.
		Window.FocusChanged += f =>
		{
			Focused = f;
			Audio.UpdateListener();
		};

		GL = Window.CreateOpenGL();

		Input = Window.CreateInput();
		InputState.Attach(Input);

		Log($"OpenGL: {GL.GetStringS(StringName.Version)} / {GL.GetStringS(StringName.Renderer)}; "
			+ $"window {Options.Mode} {Window.Size.X}x{Window.Size.Y} on '{mon?.Name}'");

		// Finer sleep granularity so sub-frame waits are accurate.
		if (OperatingSystem.IsWindows())
			timeBeginPeriod(1);
	}

	/// <summary>Same as above without a config file (tests/embedding): just a title and window scale.</summary>
	public static void Init(string root, string title, double windowScale = 1.5)
		=> Init(root, new RuntimeOptions { Title = title, WindowScale = windowScale });

	// lazily create a window if something is called before Init
	public static void EnsureInit()
	{
		// Before Init, the exe folder becomes the root.
		if (Window == null) Init(AppContext.BaseDirectory, "PSM");
	}

	public static IMonitor? FindMonitor(string name)
	{
		try
		{
			// An empty or unmatched name gives the main monitor. Any exception gives null, which
			// callers treat as no monitor.
			if (!string.IsNullOrEmpty(name))
				foreach (var m in Silk.NET.Windowing.Monitor.GetMonitors(null))
					if (m.Name == name) return m;
			return Silk.NET.Windowing.Monitor.GetMainMonitor(null);
		}
		catch { return null; }
	}

	/// <summary>(monitorName, ["WxH@Hz", ...]) for the exclusive-mode picker.</summary>
	public static List<(string name, List<string> modes)> ListMonitors()
	{
		var list = new List<(string, List<string>)>();
		try
		{
			foreach (var m in Silk.NET.Windowing.Monitor.GetMonitors(null))
			{
				var modes = m.GetAllVideoModes()
					.Where(v => v.Resolution != null)
					.Select(v => $"{v.Resolution!.Value.X}x{v.Resolution.Value.Y}@{v.RefreshRate ?? 60}")
					.Distinct().ToList();
				list.Add((m.Name, modes));
			}
		}
		catch { }
		// If enumeration throws partway, monitors already added are still returned.
		return list;
	}

	private static VideoMode? ParseVideoMode(string s, IMonitor m)
	{
		// A malformed string also falls back to the monitor's current mode. "1920x1080" without
		// "@" leaves the refresh rate null.
		if (string.IsNullOrEmpty(s) || s == "desktop") return m.VideoMode;
		try
		{
			var parts = s.Split('@');               // "1920x1080@60"
			var res = parts[0].Split('x');
			var size = new Vector2D<int>(int.Parse(res[0]), int.Parse(res[1]));
			int? hz = parts.Length > 1 ? int.Parse(parts[1]) : null;
			return new VideoMode(size, hz);
		}
		catch { return m.VideoMode; }
	}

	private static Vector2D<int> windowedPos, windowedSize;

	/// <summary>Flip between borderless fullscreen and the saved window rect.</summary>
	public static void ToggleFullscreen()
	{
		var w = Window;
		// A hidden border counts as fullscreen, so a window started borderless toggles back to the
		// saved rect.
		if (w.WindowState == WindowState.Fullscreen || w.WindowBorder == WindowBorder.Hidden)
		{
			w.WindowState = WindowState.Normal;
			w.WindowBorder = WindowBorder.Resizable;
			w.Size = windowedSize;
			w.Position = windowedPos;
		}
		else
		{
			// The rect is saved before switching so the next toggle can restore it.
			windowedPos = w.Position; windowedSize = w.Size;
			var mon = w.Monitor ?? FindMonitor("");
			var area = mon?.Bounds;
			if (area is null) return;
			w.WindowBorder = WindowBorder.Hidden;
			w.Position = area.Value.Origin;
			w.Size = area.Value.Size;
		}
	}

	// --- VFS resolution -----------------------------------------------------
	/// <summary>Map a PSM path ('Documents/save.snd', '/Documents/save.snd') to a host path under Root.</summary>
	public static string? MapPath(string? psmPath)
	{
		if (psmPath is null) return null;
		string rel = psmPath.Replace('\\', '/');
		// Leading slashes are stripped because Path.Combine would treat a rooted second part as
		// absolute and drop Root.
		if (rel.StartsWith("/")) rel = rel.TrimStart('/');
		return Path.Combine(Root ?? AppContext.BaseDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
	}

	public static byte[] ReadFile(string psmPath)
	{
		string host = MapPath(psmPath)!;
		// The message carries the game path, not the host path.
		if (!File.Exists(host)) throw new FileNotFoundException("PSM file not found: " + psmPath, psmPath);
		return File.ReadAllBytes(host);
	}

	// --- Frame pacing -------------------------------------------------------
	public static void PumpEvents()
	{
		Window.DoEvents();
		if (Window.IsClosing)
		{
			// Audio is shut down before Environment.Exit ends the process from inside the pump.
			Audio.Shutdown();
			Environment.Exit(0);
		}
	}

	public static double TargetFps { get; set; } = 60.0;

	/// <summary>
	/// Absolute-deadline pacing: next frame's deadline = previous deadline + 1/TargetFps, so
	/// per-frame overrun costs nothing as long as the average rate holds. Sleeps coarse-to-fine
	/// (Sleep(1) with timeBeginPeriod(1) wakes within ~1-2 ms; spinning only the last stretch),
	/// resyncing when fallen behind by more than 0.25 s.
	/// </summary>
	public static void WaitForFrame()
	{
		double period = 1.0 / TargetFps;
		double now = clock.Elapsed.TotalSeconds;
		// A deadline more than 0.25 s behind is reset to now. At 60 fps a 100 ms stall leaves six
		// frames that run back to back, while a 300 ms stall resyncs instead of rushing 18 frames.
		if (nextFrameTime == 0 || now - nextFrameTime > 0.25) nextFrameTime = now;
		nextFrameTime += period;
		while (true)
		{
			double wait = nextFrameTime - clock.Elapsed.TotalSeconds;
			if (wait <= 0) break;
			// Sleep(1) is used only while more than 2 ms remain, so oversleep cannot pass the
			// deadline by much.
			if (wait > 0.002) Thread.Sleep(1);   // coarse
			else Thread.SpinWait(50);            // last ~2 ms
		}
	}

	private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
	private static double nextFrameTime;

	/// <summary>Monotonic seconds (PSM clock).</summary>
	public static double Now => clock.Elapsed.TotalSeconds;

	// callbacks invoked by RunFrameHooks once per frame
	public static readonly List<Action> FrameHooks = new();
	internal static void RunFrameHooks()
	{
		foreach (var h in FrameHooks)
		{
			// A throwing hook is logged and the remaining hooks still run.
			try { h(); } catch (Exception e) { Log("frame hook: " + e.Message); }
		}
	}

	// --- Logging / diagnostics ----------------------------------------------
	public static bool Focused { get; private set; } = true;

	/// <summary>
	/// This is read once at type initialisation, so setting PSM_TRACE later has no effect.
	/// </summary>
	public static readonly bool Tracing = Environment.GetEnvironmentVariable("PSM_TRACE") == "1";

	public static void Trace(string msg)
	{
		if (Tracing) Console.WriteLine("[trace] " + msg);
	}

	public static void Log(string msg) => Console.WriteLine("[psm] " + msg);

	[DllImport("winmm.dll")]
	private static extern uint timeBeginPeriod(uint period);
}

/// <summary>
/// Test-only perf clock: value-compatible with Stopwatch, but its ELAPSED time accrues
/// only while the emulated 60 Hz frames run (counted by DebugHooks.Frame). A stalled
/// frame then costs 1/60 s of test time, like real hardware.
/// A process whose frame counter never advances accrues nothing.
/// </summary>
public static class TestClock
{
	private sealed class State { public bool Running; public int StartFrame; public double Accumulated; }
	/// <summary>
	/// The weak table ties state to each Stopwatch's lifetime, so entries never need removing. An
	/// unseen Stopwatch gets fresh, stopped state.
	/// </summary>
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Stopwatch, State> states = new();

	private static State Of(Stopwatch sw) => states.GetValue(sw, _ => new State());

	/// <summary>
	/// Started at frame 100 with 0.5 s accumulated, at frame 190 this gives 0.5 + 90/60 = 2.0 s.
	/// </summary>
	private static double FrameSeconds(State s) =>
		s.Accumulated + (s.Running ? (DebugHooks.Frame - s.StartFrame) / 60.0 : 0.0);

	// --- static ops = the Stopwatch ops, transparently timed ---
	public static Stopwatch StartNew()
	{
		var sw = new Stopwatch();
		Start(sw);
		return sw;
	}

	public static void Start(Stopwatch sw)
	{
		var s = Of(sw);
		// Starting an already running clock keeps its original start frame.
		if (!s.Running) { s.Running = true; s.StartFrame = DebugHooks.Frame; }
		sw.Start();
	}

	public static void Stop(Stopwatch sw)
	{
		var s = Of(sw);
		// The running span is folded into Accumulated so a later Start continues from it.
		if (s.Running) { s.Accumulated = FrameSeconds(s); s.Running = false; }
		sw.Stop();
	}

	public static void Reset(Stopwatch sw)
	{
		var s = Of(sw);
		s.Running = false; s.Accumulated = 0;
		sw.Reset();
	}

	public static void Restart(Stopwatch sw) { Reset(sw); Start(sw); }

	public static bool IsRunning(Stopwatch sw) => Of(sw).Running;

	// --- timed property equivalents ---
	public static TimeSpan Elapsed(Stopwatch sw) => TimeSpan.FromSeconds(FrameSeconds(Of(sw)));

	/// <summary>
	/// This truncates, so a single frame reads as 16 ms.
	/// </summary>
	public static long ElapsedMilliseconds(Stopwatch sw) => (long)(FrameSeconds(Of(sw)) * 1000.0);

	/// <summary>
	/// Ticks are scaled by Stopwatch.Frequency so callers' tick-to-seconds math still holds.
	/// </summary>
	public static long ElapsedTicks(Stopwatch sw) => (long)(FrameSeconds(Of(sw)) * Stopwatch.Frequency);
}
