// Stand-in support for Silk.NET.Windowing and Silk.NET.Input, which no registry serves here: the GLFW 3
// calls both make, by P/Invoke into Debian's libglfw.so.3.
using System.Runtime.InteropServices;

namespace Silk.NET.Stubs;

internal static unsafe class Glfw
{
    const string Lib = "libglfw.so.3";

    public const int Focused = 0x20001, Iconified = 0x20002, Resizable = 0x20003, Visible = 0x20004,
        Decorated = 0x20005, Maximized = 0x20008, DepthBits = 0x21005, StencilBits = 0x21006,
        ContextVersionMajor = 0x22002, ContextVersionMinor = 0x22003, OpenGLProfile = 0x22008,
        CompatProfile = 0x32002, CoreProfile = 0x32001, DontCare = -1, Press = 1, Release = 0;

    [StructLayout(LayoutKind.Sequential)]
    public struct VidMode { public int Width, Height, Red, Green, Blue, RefreshRate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GamepadState { public fixed byte Buttons[15]; public fixed float Axes[6]; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void FocusFn(IntPtr w, int focused);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void KeyFn(IntPtr w, int key, int scancode, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void MouseButtonFn(IntPtr w, int button, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CursorPosFn(IntPtr w, double x, double y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void JoystickFn(int jid, int ev);

    static bool inited;
    /// <summary>
    /// Repeat calls return at once here and a failed glfwInit throws. GLFW's own glfwInit does
    /// nothing and returns true when already initialised, and returns false on failure.
    /// </summary>
    public static void Init()
    {
        if (inited) return;
        if (glfwInit() == 0) throw new InvalidOperationException("GLFW could not initialise (no display?)");
        inited = true;
    }

    [DllImport(Lib)] static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern IntPtr glfwCreateWindow(int w, int h, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, IntPtr monitor, IntPtr share);
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(IntPtr w);
    [DllImport(Lib)] public static extern IntPtr glfwGetCurrentContext();
    [DllImport(Lib)] public static extern void glfwSwapBuffers(IntPtr w);
    [DllImport(Lib)] public static extern void glfwSwapInterval(int i);
    [DllImport(Lib)] public static extern IntPtr glfwGetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(IntPtr w);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(IntPtr w);
    [DllImport(Lib)] public static extern void glfwSetWindowTitle(IntPtr w, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(IntPtr w, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowSize(IntPtr w, int x, int y);
    [DllImport(Lib)] public static extern void glfwGetWindowPos(IntPtr w, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowPos(IntPtr w, int x, int y);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(IntPtr w, out int x, out int y);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(IntPtr w, int attrib);
    [DllImport(Lib)] public static extern void glfwSetWindowAttrib(IntPtr w, int attrib, int value);
    [DllImport(Lib)] public static extern IntPtr glfwGetWindowMonitor(IntPtr w);
    [DllImport(Lib)] public static extern void glfwSetWindowMonitor(IntPtr w, IntPtr monitor, int x, int y, int width, int height, int refresh);
    [DllImport(Lib)] public static extern void glfwIconifyWindow(IntPtr w);
    [DllImport(Lib)] public static extern void glfwRestoreWindow(IntPtr w);
    [DllImport(Lib)] public static extern void glfwMaximizeWindow(IntPtr w);
    [DllImport(Lib)] public static extern IntPtr glfwSetWindowFocusCallback(IntPtr w, FocusFn cb);
    [DllImport(Lib)] public static extern IntPtr* glfwGetMonitors(out int count);
    [DllImport(Lib)] public static extern IntPtr glfwGetPrimaryMonitor();
    [DllImport(Lib)] public static extern IntPtr glfwGetMonitorName(IntPtr m);
    [DllImport(Lib)] public static extern void glfwGetMonitorPos(IntPtr m, out int x, out int y);
    [DllImport(Lib)] public static extern VidMode* glfwGetVideoMode(IntPtr m);
    [DllImport(Lib)] public static extern VidMode* glfwGetVideoModes(IntPtr m, out int count);
    [DllImport(Lib)] public static extern IntPtr glfwSetKeyCallback(IntPtr w, KeyFn cb);
    [DllImport(Lib)] public static extern int glfwGetKey(IntPtr w, int key);
    [DllImport(Lib)] public static extern IntPtr glfwSetMouseButtonCallback(IntPtr w, MouseButtonFn cb);
    [DllImport(Lib)] public static extern IntPtr glfwSetCursorPosCallback(IntPtr w, CursorPosFn cb);
    [DllImport(Lib)] public static extern IntPtr glfwSetJoystickCallback(JoystickFn cb);
    [DllImport(Lib)] public static extern int glfwJoystickIsGamepad(int jid);
    [DllImport(Lib)] public static extern int glfwGetGamepadState(int jid, out GamepadState state);
}
