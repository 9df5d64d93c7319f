// Stand-in for Silk.NET.Input, which no registry serves here: the members PsmPc calls, over the same GLFW 3
// window (Glfw.cs). One keyboard and one mouse fed by GLFW's callbacks, and a gamepad for each GLFW joystick
// slot read from glfwGetGamepadState. GLFW has no rumble: a motor keeps the speed it is given.
using System.Numerics;
using Silk.NET.Stubs;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>GLFW's key codes.</summary>
public enum Key
{
    Unknown = -1, Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    Semicolon = 59, Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91, BackSlash, RightBracket, GraveAccent = 96, World1 = 161, World2,
    Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
    CapsLock = 280, ScrollLock, NumLock, PrintScreen, Pause,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25,
    Keypad0 = 320, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadAdd, KeypadEnter, KeypadEqual,
    ShiftLeft = 340, ControlLeft, AltLeft, SuperLeft, ShiftRight, ControlRight, AltRight, SuperRight, Menu,
}

public enum MouseButton { Left, Right, Middle }

/// <summary>GLFW's gamepad button order.</summary>
public enum ButtonName
{
    A, B, X, Y, LeftBumper, RightBumper, Back, Start, Home, LeftStick, RightStick, DPadUp, DPadRight, DPadDown, DPadLeft,
}

public readonly record struct Button(ButtonName Name, int Index, bool Pressed);
public readonly record struct Trigger(int Index, float Position);
public readonly record struct Thumbstick(int Index, float X, float Y);

public interface IMotor { float Speed { get; set; } }
public interface IInputDevice { bool IsConnected { get; } }

public interface IKeyboard : IInputDevice
{
    event Action<IKeyboard, Key, int>? KeyDown;
    bool IsKeyPressed(Key key);
}

public interface IMouse : IInputDevice
{
    event Action<IMouse, MouseButton>? MouseDown;
    event Action<IMouse, MouseButton>? MouseUp;
    event Action<IMouse, Vector2>? MouseMove;
}

public interface IGamepad : IInputDevice
{
    IReadOnlyList<Button> Buttons { get; }
    IReadOnlyList<Trigger> Triggers { get; }
    IReadOnlyList<Thumbstick> Thumbsticks { get; }
    IReadOnlyList<IMotor> VibrationMotors { get; }
}

public interface IInputContext
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
    IReadOnlyList<IGamepad> Gamepads { get; }
    event Action<IInputDevice, bool>? ConnectionChanged;
}

public static class InputWindowExtensions
{
    public static IInputContext CreateInput(this IWindow window) => new GlfwInput(((GlfwWindow)window).Handle);
}

internal sealed class GlfwInput : IInputContext
{
    readonly GlfwKeyboard keyboard;
    readonly GlfwMouse mouse;
    readonly GlfwGamepad[] pads = Enumerable.Range(0, 16).Select(i => new GlfwGamepad(i)).ToArray();
    readonly Glfw.JoystickFn joystickFn;

    public GlfwInput(IntPtr window)
    {
        keyboard = new GlfwKeyboard(window);
        mouse = new GlfwMouse(window);
        joystickFn = (jid, ev) => { if (jid is >= 0 and < 16) ConnectionChanged?.Invoke(pads[jid], ev == 0x40001); };
        Glfw.glfwSetJoystickCallback(joystickFn);
    }

    public IReadOnlyList<IKeyboard> Keyboards => [keyboard];
    public IReadOnlyList<IMouse> Mice => [mouse];
    public IReadOnlyList<IGamepad> Gamepads => pads;
    public event Action<IInputDevice, bool>? ConnectionChanged;
}

internal sealed class GlfwKeyboard : IKeyboard
{
    readonly IntPtr window;
    readonly Glfw.KeyFn keyFn;
    public event Action<IKeyboard, Key, int>? KeyDown;

    public GlfwKeyboard(IntPtr window)
    {
        this.window = window;
        keyFn = (_, key, scancode, action, _) => { if (action == Glfw.Press) KeyDown?.Invoke(this, (Key)key, scancode); };
        Glfw.glfwSetKeyCallback(window, keyFn);
    }

    public bool IsConnected => true;
    public bool IsKeyPressed(Key key) => key >= Key.Space && Glfw.glfwGetKey(window, (int)key) == Glfw.Press;
}

internal sealed class GlfwMouse : IMouse
{
    readonly Glfw.MouseButtonFn buttonFn;
    readonly Glfw.CursorPosFn posFn;
    public event Action<IMouse, MouseButton>? MouseDown, MouseUp;
    public event Action<IMouse, Vector2>? MouseMove;

    public GlfwMouse(IntPtr window)
    {
        buttonFn = (_, b, action, _) => (action == Glfw.Press ? MouseDown : MouseUp)?.Invoke(this, (MouseButton)b);
        posFn = (_, x, y) => MouseMove?.Invoke(this, new Vector2((float)x, (float)y));
        Glfw.glfwSetMouseButtonCallback(window, buttonFn);
        Glfw.glfwSetCursorPosCallback(window, posFn);
    }

    public bool IsConnected => true;
}

internal sealed class GlfwGamepad(int jid) : IGamepad
{
    sealed class Motor : IMotor { public float Speed { get; set; } }
    readonly IMotor[] motors = [new Motor(), new Motor()];

    public bool IsConnected => Glfw.glfwJoystickIsGamepad(jid) != 0;

    unsafe Glfw.GamepadState State() => Glfw.glfwGetGamepadState(jid, out var s) != 0 ? s : default;

    public unsafe IReadOnlyList<Button> Buttons
    {
        get
        {
            var s = State();
            var res = new Button[15];
            for (int i = 0; i < 15; i++) res[i] = new Button((ButtonName)i, i, s.Buttons[i] == Glfw.Press);
            return res;
        }
    }

    /// <summary>GLFW's trigger axes run -1 (released) to 1 (pressed); here 0 to 1.</summary>
    public unsafe IReadOnlyList<Trigger> Triggers
    {
        get { var s = State(); return [new Trigger(0, (s.Axes[4] + 1) / 2), new Trigger(1, (s.Axes[5] + 1) / 2)]; }
    }

    public unsafe IReadOnlyList<Thumbstick> Thumbsticks
    {
        get { var s = State(); return [new Thumbstick(0, s.Axes[0], s.Axes[1]), new Thumbstick(1, s.Axes[2], s.Axes[3])]; }
    }

    public IReadOnlyList<IMotor> VibrationMotors => motors;
}
