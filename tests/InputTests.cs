using System.Numerics;
using Belravel.MeltaNor.Core.Input;
using Silk.NET.Input;
using Xunit;

namespace PsmPc.Tests;

/// <summary>Keyboard, gamepad and mouse as the input context hands them to InputState, here held by the test.</summary>
public class InputTests
{
    /// <summary>
    /// Reports as held exactly the keys given; KeyDown is never raised, so the keys can only be
    /// seen by polling IsKeyPressed.
    /// </summary>
    sealed class Keys(params Key[] down) : IKeyboard
    {
        public bool IsConnected => true;
        public event Action<IKeyboard, Key, int> KeyDown { add { } remove { } }
        public bool IsKeyPressed(Key key) => down.Contains(key);
    }
    /// <summary>
    /// Raises its events only through Click and Release, so the test decides when the pointer moves
    /// and presses.
    /// </summary>
    sealed class Mouse : IMouse
    {
        public bool IsConnected => true;
        public event Action<IMouse, MouseButton> MouseDown, MouseUp;
        public event Action<IMouse, Vector2> MouseMove;
        /// <summary>
        /// The move comes before the press so the press lands at (x, y).
        /// </summary>
        public void Click(float x, float y) { MouseMove(this, new(x, y)); MouseDown(this, MouseButton.Left); }
        public void Release() => MouseUp(this, MouseButton.Left);
    }
    /// <summary>
    /// Keeps whatever speed is set, so the test can read back what Rumble wrote.
    /// </summary>
    sealed class Motor : IMotor { public float Speed { get; set; } }
    /// <summary>
    /// Lists are settable so sticks and triggers can change between latches.
    /// </summary>
    sealed class Pad : IGamepad
    {
        public bool IsConnected => true;
        public IReadOnlyList<Button> Buttons { get; set; } = [];
        public IReadOnlyList<Trigger> Triggers { get; set; } = [];
        public IReadOnlyList<Thumbstick> Thumbsticks { get; set; } = [];
        public IReadOnlyList<IMotor> VibrationMotors { get; } = [new Motor()];
    }
    /// <summary>
    /// One device of each kind; ConnectionChanged is never raised, so nothing is added or removed
    /// mid-test.
    /// </summary>
    sealed class Context(IKeyboard keys, IMouse mouse, IGamepad pad) : IInputContext
    {
        public IReadOnlyList<IKeyboard> Keyboards => [keys];
        public IReadOnlyList<IMouse> Mice => [mouse];
        public IReadOnlyList<IGamepad> Gamepads => [pad];
        public event Action<IInputDevice, bool> ConnectionChanged { add { } remove { } }
    }

    [Fact]
    public void BindingsSticksMouseTouchesAndRumble()
    {
        using var w = TestWindow.Use();
        var o = Platform.Options;
        // Options are shared state, reset in the finally block.
        o.Keys = new() { ["cross"] = ["m"] };
        o.Pad = new() { ["r"] = "right_trigger" };
        o.Rumble = 1;
        var mouse = new Mouse();
        var pad = new Pad
        {
            Buttons = [new Button(ButtonName.B, 1, true)],
            Triggers = [new Trigger(0, 0), new Trigger(1, 0.8f)],
            Thumbsticks = [new Thumbstick(0, 0.7f, -0.3f)],
        };
        // Another window on the display (the end-to-end test's) may have taken the focus, which mutes the keys.
        typeof(Platform).GetProperty(nameof(Platform.Focused))!.SetValue(null, true);
        try
        {
            InputState.Attach(new Context(new Keys(Key.M, Key.Q), mouse, pad));
            w.Graphics.SwapBuffers();
            InputState.Latch();
            var d = GamePad.GetData(0);
            // m is bound to Cross, Q keeps its default L, B is Circle, the right trigger R, the stick Right.
            Assert.Equal(GamePadButtons.Cross | GamePadButtons.L | GamePadButtons.Circle | GamePadButtons.R | GamePadButtons.Right, d.Buttons);
            Assert.Equal((0.7f, -0.3f), (d.AnalogLeftX, d.AnalogLeftY));

            // Negative Y is Up: at x 0.4, y -0.6 the stick reads as Up and no longer as Right.
            pad.Thumbsticks = [new Thumbstick(0, 0.4f, -0.6f)];
            InputState.Latch();
            Assert.Equal(GamePadButtons.Up, GamePad.GetData(0).Buttons & (GamePadButtons.Up | GamePadButtons.Right));

            // On the 960x544 test window, 720/960 - 0.5 = 0.25 and 136/544 - 0.5 = -0.25.
            mouse.Click(720, 136);
            InputState.Latch();
            var t = Assert.Single(Touch.GetData(0));
            Assert.Equal((TouchStatus.Down, 0.25f, -0.25f), (t.Status, t.X, t.Y));
            mouse.Release();
            InputState.Latch();
            Assert.Equal(TouchStatus.Up, Assert.Single(Touch.GetData(0)).Status);

            // With 0 as the second argument, the motor is back at 0 after a short wait and the
            // next Latch.
            InputState.Rumble(0.5f, 0);
            Assert.Equal(0.5f, pad.VibrationMotors[0].Speed);
            Thread.Sleep(5);
            InputState.Latch();
            Assert.Equal(0f, pad.VibrationMotors[0].Speed);
        }
        finally
        {
            // Reattaching the platform input keeps the fake devices out of later tests.
            o.Keys = null; o.Pad = null; o.Rumble = 0;
            InputState.Attach(Platform.Input);
        }
    }
}
