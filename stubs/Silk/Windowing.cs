// Stand-in for Silk.NET.Windowing, which no registry serves here: the members PsmPc calls, over GLFW 3
// (Glfw.cs). A window is a GLFW window with its OpenGL context; fullscreen and exclusive modes go through
// glfwSetWindowMonitor, a hidden border through the decorated attribute.
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;
using Silk.NET.Stubs;

namespace Silk.NET.Windowing;

public enum ContextAPI { None, OpenGL }
public enum ContextProfile { Core, Compatability }
[Flags] public enum ContextFlags { Default = 0 }
public enum WindowState { Normal, Minimized, Maximized, Fullscreen }
public enum WindowBorder { Resizable, Fixed, Hidden }

public readonly struct APIVersion
{
    public readonly int MajorVersion, MinorVersion;
    public APIVersion(int major, int minor) { MajorVersion = major; MinorVersion = minor; }
}

public struct GraphicsAPI
{
    public ContextAPI API; public ContextProfile Profile; public ContextFlags Flags; public APIVersion Version;
    public GraphicsAPI(ContextAPI api, ContextProfile profile, ContextFlags flags, APIVersion version)
    { API = api; Profile = profile; Flags = flags; Version = version; }
}

public struct VideoMode
{
    public Vector2D<int>? Resolution; public int? RefreshRate;
    public VideoMode(Vector2D<int>? resolution, int? refreshRate) { Resolution = resolution; RefreshRate = refreshRate; }
}

public struct WindowOptions
{
    public string Title;
    public Vector2D<int> Size, Position;
    public GraphicsAPI API;
    /// <summary>
    /// Nothing in this stub reads ShouldSwapAutomatically or IsEventDriven. In Silk.NET the first
    /// makes the window swap buffers after each Render event of its run loop, and the second makes
    /// DoEvents wait for an event. Here the caller swaps through the context, and DoEvents always
    /// polls.
    /// </summary>
    public bool VSync, ShouldSwapAutomatically, IsEventDriven;
    public int? PreferredDepthBufferBits, PreferredStencilBufferBits;
    public VideoMode VideoMode;
    public WindowBorder WindowBorder;

    /// <summary>
    /// The default title here is "Window", whereas Silk.NET's default options use "Silk.NET
    /// Window".
    /// </summary>
    public static WindowOptions Default => new()
    {
        Title = "Window", Size = new(1280, 720), Position = new(50, 50), VSync = true, ShouldSwapAutomatically = true,
        API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(3, 3)),
    };
}

public interface IMonitor
{
    string Name { get; }
    Rectangle<int> Bounds { get; }
    VideoMode VideoMode { get; }
    IEnumerable<VideoMode> GetAllVideoModes();
}

public interface IWindow : IGLContextSource
{
    string Title { get; set; }
    Vector2D<int> Size { get; set; }
    Vector2D<int> Position { get; set; }
    Vector2D<int> FramebufferSize { get; }
    WindowBorder WindowBorder { get; set; }
    WindowState WindowState { get; set; }
    IMonitor? Monitor { get; set; }
    bool IsClosing { get; }
    event Action<bool>? FocusChanged;
    void Initialize();
    void DoEvents();
}

public static class Window
{
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

public static class Monitor
{
    public static unsafe IEnumerable<IMonitor> GetMonitors(IWindow? window)
    {
        Glfw.Init();
        IntPtr* list = Glfw.glfwGetMonitors(out int n);
        var res = new List<IMonitor>();
        for (int i = 0; i < n; i++) res.Add(new GlfwMonitor(list[i]));
        return res;
    }

    public static IMonitor? GetMainMonitor(IWindow? window)
    {
        Glfw.Init();
        IntPtr m = Glfw.glfwGetPrimaryMonitor();
        return m == IntPtr.Zero ? null : new GlfwMonitor(m);
    }
}

internal sealed unsafe class GlfwMonitor(IntPtr handle) : IMonitor
{
    public readonly IntPtr Handle = handle;
    public string Name => Marshal.PtrToStringUTF8(Glfw.glfwGetMonitorName(Handle)) ?? "";
    public Rectangle<int> Bounds
    {
        get
        {
            Glfw.glfwGetMonitorPos(Handle, out int x, out int y);
            var m = Glfw.glfwGetVideoMode(Handle);
            return new Rectangle<int>(x, y, m->Width, m->Height);
        }
    }
    public VideoMode VideoMode => Mode(Glfw.glfwGetVideoMode(Handle));
    public IEnumerable<VideoMode> GetAllVideoModes()
    {
        var modes = Glfw.glfwGetVideoModes(Handle, out int n);
        var res = new List<VideoMode>();
        for (int i = 0; i < n; i++) res.Add(Mode(modes + i));
        return res;
    }
    static VideoMode Mode(Glfw.VidMode* m) => new(new Vector2D<int>(m->Width, m->Height), m->RefreshRate);
}

internal sealed class GlfwWindow(WindowOptions options) : IWindow
{
    internal IntPtr Handle;
    WindowOptions opts = options;
    IMonitor? monitor;
    Glfw.FocusFn? focusFn;
    GlfwContext? context;

    public event Action<bool>? FocusChanged;
    public IGLContext? GLContext => context;

    /// <summary>
    /// The options' API kind and flags are never read, so a ContextAPI of None still gets an OpenGL
    /// context made current here. Silk.NET creates the window with no client API in that case.
    /// </summary>
    public void Initialize()
    {
        Glfw.Init();
        Glfw.glfwWindowHint(Glfw.ContextVersionMajor, opts.API.Version.MajorVersion);
        Glfw.glfwWindowHint(Glfw.ContextVersionMinor, opts.API.Version.MinorVersion);
        Glfw.glfwWindowHint(Glfw.OpenGLProfile, opts.API.Profile == ContextProfile.Core ? Glfw.CoreProfile : Glfw.CompatProfile);
        Glfw.glfwWindowHint(Glfw.DepthBits, opts.PreferredDepthBufferBits ?? Glfw.DontCare);
        Glfw.glfwWindowHint(Glfw.StencilBits, opts.PreferredStencilBufferBits ?? Glfw.DontCare);
        Glfw.glfwWindowHint(Glfw.Decorated, opts.WindowBorder == WindowBorder.Hidden ? 0 : 1);
        Glfw.glfwWindowHint(Glfw.Resizable, opts.WindowBorder == WindowBorder.Resizable ? 1 : 0);
        Handle = Glfw.glfwCreateWindow(opts.Size.X, opts.Size.Y, opts.Title, IntPtr.Zero, IntPtr.Zero);
        if (Handle == IntPtr.Zero) throw new InvalidOperationException("GLFW could not create the window");
        Glfw.glfwSetWindowPos(Handle, opts.Position.X, opts.Position.Y);
        focusFn = (_, f) => FocusChanged?.Invoke(f != 0);
        Glfw.glfwSetWindowFocusCallback(Handle, focusFn);
        context = new GlfwContext(this);
        context.MakeCurrent();
        context.SwapInterval(opts.VSync ? 1 : 0);
    }

    public string Title { get => opts.Title; set { opts.Title = value; Glfw.glfwSetWindowTitle(Handle, value); } }

    public Vector2D<int> Size
    {
        get { Glfw.glfwGetWindowSize(Handle, out int x, out int y); return new(x, y); }
        set => Glfw.glfwSetWindowSize(Handle, value.X, value.Y);
    }

    public Vector2D<int> Position
    {
        get { Glfw.glfwGetWindowPos(Handle, out int x, out int y); return new(x, y); }
        set => Glfw.glfwSetWindowPos(Handle, value.X, value.Y);
    }

    public Vector2D<int> FramebufferSize
    {
        get { Glfw.glfwGetFramebufferSize(Handle, out int x, out int y); return new(x, y); }
    }

    public WindowBorder WindowBorder
    {
        get => Glfw.glfwGetWindowAttrib(Handle, Glfw.Decorated) == 0 ? WindowBorder.Hidden
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Resizable) != 0 ? WindowBorder.Resizable : WindowBorder.Fixed;
        set
        {
            Glfw.glfwSetWindowAttrib(Handle, Glfw.Decorated, value == WindowBorder.Hidden ? 0 : 1);
            Glfw.glfwSetWindowAttrib(Handle, Glfw.Resizable, value == WindowBorder.Resizable ? 1 : 0);
        }
    }

    public WindowState WindowState
    {
        get => Glfw.glfwGetWindowMonitor(Handle) != IntPtr.Zero ? WindowState.Fullscreen
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Iconified) != 0 ? WindowState.Minimized
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Maximized) != 0 ? WindowState.Maximized : WindowState.Normal;
        set
        {
            if (value != WindowState.Fullscreen && Glfw.glfwGetWindowMonitor(Handle) != IntPtr.Zero)
                Glfw.glfwSetWindowMonitor(Handle, IntPtr.Zero, opts.Position.X, opts.Position.Y, opts.Size.X, opts.Size.Y, 0);
            switch (value)
            {
                case WindowState.Minimized: Glfw.glfwIconifyWindow(Handle); break;
                case WindowState.Maximized: Glfw.glfwMaximizeWindow(Handle); break;
                case WindowState.Normal: Glfw.glfwRestoreWindow(Handle); break;
                case WindowState.Fullscreen:
                    if ((Monitor ?? Windowing.Monitor.GetMainMonitor(this)) is not GlfwMonitor m) return;
                    opts.Position = Position; opts.Size = Size;
                    // The options' video mode (exclusive mode) wins; without one the monitor keeps its own.
                    var mode = opts.VideoMode.Resolution != null ? opts.VideoMode : m.VideoMode;
                    var res = mode.Resolution ?? m.Bounds.Size;
                    Glfw.glfwSetWindowMonitor(Handle, m.Handle, 0, 0, res.X, res.Y, mode.RefreshRate ?? Glfw.DontCare);
                    break;
            }
        }
    }

    /// <summary>The monitor the window is fullscreen on, else the one set last, else the one holding its centre.</summary>
    public IMonitor? Monitor
    {
        get
        {
            IntPtr full = Glfw.glfwGetWindowMonitor(Handle);
            if (full != IntPtr.Zero) return new GlfwMonitor(full);
            if (monitor != null) return monitor;
            var c = Position + Size / 2;
            return Windowing.Monitor.GetMonitors(this).FirstOrDefault(m => m.Bounds.Contains(c));
        }
        set
        {
            monitor = value;
            if (value == null || WindowState == WindowState.Fullscreen) return;
            var b = value.Bounds;
            Position = b.Origin + (b.Size - Size) / 2;
        }
    }

    public bool IsClosing => Glfw.glfwWindowShouldClose(Handle) != 0;

    public void DoEvents() => Glfw.glfwPollEvents();
}

internal sealed class GlfwContext(GlfwWindow window) : IGLContext
{
    public IntPtr Handle => window.Handle;
    public IGLContextSource? Source => window;
    public bool IsCurrent => Glfw.glfwGetCurrentContext() == window.Handle;
    public void SwapInterval(int interval) => Glfw.glfwSwapInterval(interval);
    public void SwapBuffers() => Glfw.glfwSwapBuffers(window.Handle);
    public void MakeCurrent() => Glfw.glfwMakeContextCurrent(window.Handle);
    public void Clear() => Glfw.glfwMakeContextCurrent(IntPtr.Zero);

    public IntPtr GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var addr, slot) ? addr : throw new EntryPointNotFoundException(proc);

    public bool TryGetProcAddress(string proc, out IntPtr addr, int? slot = null)
    {
        addr = Glfw.glfwGetProcAddress(proc);
        return addr != IntPtr.Zero;
    }

    public void Dispose() { }
}
