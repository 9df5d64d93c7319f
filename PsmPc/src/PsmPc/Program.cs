/*
 * Parses the command line, finds the app assembly under the root folder and loads runtime.json
 * into RuntimeOptions. It then starts the platform and runs the app's entry point on this thread,
 * returning that entry point's exit code. Help prints the usage, then the monitors, their modes
 * and the audio devices the platform and audio layer list.
 */
using System.Reflection;
using System.Text.Json;

namespace PsmPc;

/// <summary>The start: reads ROOT/runtime.json, opens the window and runs the PSM app at ROOT/Application/app.exe.</summary>
public static class Program
{
	const string Usage = """
		usage: PsmPc [options] [ROOT]
		  ROOT               the app's folder, holding runtime.json and Application/app.exe (default: the program's folder)
		  -h, --help         this text, then the monitors with their modes and the audio devices
		  -v, --verbose      log more
		  --shots DIR        save a shot of the screen into DIR every 60 frames
		  --shot-every N     ... every N frames instead
		  --window-shot      shoot the window instead of the screen
		  --exit-after N     exit after N frames
		  --script S         scripted input: "FRAME:ACTION[*HOLD];...", ACTION a button name (CROSS)
		                     or tap@X,Y, X and Y from -0.5 to 0.5 across the screen
		""";

	static readonly JsonSerializerOptions json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

	public static int Main(string[] args)
	{
		NativeLibs.UseReleaseFolder();
		string root = AppContext.BaseDirectory;
		try
		{
			// Options take effect in order, and each non-option argument replaces the root, so the
			// last one given wins.
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "-h": case "--help": Help(); return 0;
					case "-v": case "--verbose": Platform.Verbose = true; break;
					// args[++i] takes the next argument as this option's value. When none is left,
					// the index is out of range, and the catch below turns that into exit code 2.
					case "--shots": DebugHooks.ShotDir = args[++i]; break;
					case "--shot-every": DebugHooks.ShotEvery = int.Parse(args[++i]); break;
					case "--window-shot": DebugHooks.ShotWindow = true; break;
					case "--exit-after": DebugHooks.ExitAfter = int.Parse(args[++i]); break;
					case "--script": DebugHooks.SetScript(args[++i]); break;
					default:
						if (args[i].StartsWith('-')) throw new FormatException("unknown option " + args[i]);
						root = args[i];
						break;
				}
			}
		}
		catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
		{
			Console.Error.WriteLine(e is FormatException ? e.Message : "an option lacks its value");
			Console.Error.WriteLine(Usage);
			return 2;
		}
		// A shot folder without a positive interval falls back to every 60 frames.
		if (DebugHooks.ShotDir != null && DebugHooks.ShotEvery <= 0) DebugHooks.ShotEvery = 60;

		string app = Path.Combine(Path.GetFullPath(root), "Application", "app.exe");
		if (!File.Exists(app))
		{
			Console.Error.WriteLine("no PSM app at " + app);
			return 1;
		}
		string config = Path.Combine(root, "runtime.json");
		// Without runtime.json the app runs on default options.
		var options = File.Exists(config) ? JsonSerializer.Deserialize<RuntimeOptions>(File.ReadAllText(config), json) : new RuntimeOptions();
		Platform.Init(root, options!);

		// The app runs on this thread, the one that owns the window and its GL context.
		var entry = Assembly.LoadFrom(app).EntryPoint ?? throw new BadImageFormatException("no entry point in " + app);
		// An entry point that takes parameters gets one empty string array, so the app sees no
		// arguments.
		object?[]? appArgs = entry.GetParameters().Length == 0 ? null : [Array.Empty<string>()];
		// DoNotWrapExceptions lets the app's own exceptions surface unwrapped. A return that isn't
		// an int, such as from a void entry point, becomes exit code 0.
		return entry.Invoke(null, BindingFlags.DoNotWrapExceptions, null, appArgs, null) is int code ? code : 0;
	}

	static void Help()
	{
		Console.WriteLine(Usage);
		Console.WriteLine("monitors and their modes (runtime.json: Monitor, FullscreenResolution):");
		foreach (var (name, modes) in Platform.ListMonitors())
			Console.WriteLine($"  {name}: {string.Join(" ", modes)}");
		Console.WriteLine("audio devices (runtime.json: AudioDevice):");
		foreach (var d in LauncherAudio.Devices())
			Console.WriteLine("  " + d);
	}
}
