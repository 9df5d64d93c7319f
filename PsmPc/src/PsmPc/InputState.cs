/*
 * Merges keyboard, gamepad and mouse input into PSM-style button state and a single emulated
 * touch, which Fill and FillTouch copy out for the game. Attach stores the input context, builds
 * the key and pad bindings from the runtime options, and hooks mouse and keyboard events,
 * including devices connected later. Latch must run once per frame before Fill and FillTouch. It
 * shifts the current buttons to previous, ORs the keyboard and pad bits, and lets debug hooks and
 * the menu pointer rewrite them. It also folds injected taps and scripted touches into the touch
 * state machine and stops rumble once its deadline passes. Mouse event handlers set flags in the
 * shared static fields, and Latch consumes and clears them.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Belravel.MeltaNor.Core;
using Belravel.MeltaNor.Core.Input;
using Silk.NET.Input;

namespace PsmPc;

/// <summary>
/// PSP/PS Vita input model: GamePadData (analog + buttons) and up to 4 touches on PSM.
/// We map the PSP face buttons onto a console‑style layout and emulate touches from the mouse
/// so scripts can be exercised on PC. Keyboard arrows map to the D‑Pad for convenience.
/// </summary>
public static class InputState
{
    // Defaults can be overridden per logical button from the runtime options.
    private static readonly Dictionary<GamePadButtons, Key[]> keyMap = new();
    /// <summary>
    /// For each logical button, Btn holds a pad button, or TriggerIndex holds 0 (left trigger) or 1
    /// (right trigger); null with -1 means the button is unbound on pads.
    /// </summary>
    private static readonly Dictionary<GamePadButtons, (ButtonName? Btn, int TriggerIndex)> padMap = new();

    private static IInputContext? ctx;
    /// <summary>
    /// cur and prev are the button sets from this Latch and the one before, and Fill derives press
    /// and release edges from them.
    /// </summary>
    private static GamePadButtons cur, prev;
    /// <summary>
    /// Stick axes are reset to zero by every Pads call and stay zero when no pad is connected.
    /// </summary>
    private static float lx, ly, rx, ry;
    /// <summary>
    /// mouseDown means a touch is held, whether by the mouse or a scripted or injected touch; the
    /// two edge flags below are set by events or Latch and cleared at the end of each Latch.
    /// </summary>
    private static bool mouseDown;
    private static bool pressedThisFrame;
    private static bool releasedThisFrame;

    /// <summary>
    /// Window coordinates from the last MouseMove, converted to the virtual frame only in
    /// FillTouch.
    /// </summary>
    private static float mouseX, mouseY;
    private static bool touchActive;
    /// <summary>
    /// Incremented on each new Down, so every press gets a fresh touch ID.
    /// </summary>
    private static int touchId;
    private static TouchStatus touchStatus = TouchStatus.None;

    // scripted touches (debug hooks)
    private static bool scriptedTouchActive, scriptedPos;
    /// <summary>
    /// Held in the centred form InjectTap produces; FillTouch adds 0.5 back before clamping.
    /// </summary>
    private static float scriptedX, scriptedY;

    // injected taps, held for a few frames per call
    private static int injectFrames;
    /// <summary>
    /// injectFrames counts the remaining Latch calls during which the injected tap stays held.
    /// </summary>
    private static float injectX, injectY;

    /// <summary>
    /// pointerOn is toggled by Select; pointerIndex selects an entry in the UiTargets list in snap
    /// mode.
    /// </summary>
    private static bool pointerOn;
    private static int  pointerIndex;
    /// <summary>
    /// Framebuffer-pixel box of the highlighted widget or the cursor, or null whenever the pointer
    /// is off or disabled.
    /// </summary>
    public static (float X, float Y, float W, float H)? PointerRect { get; private set; }

    // current touch phase, for debug output
    public static string DebugTouch => touchStatus != TouchStatus.None ? touchStatus.ToString() : "-";

    // rumble: motors are stopped once this time has passed
    private static double rumbleUntil;
    /// <summary>
    /// Raw buttons from the previous MenuPointer call, taken before the pointer strips anything, so
    /// edge detection still sees buttons the game never receives.
    /// </summary>
    private static GamePadButtons rawPrev;

    /// <summary>
    /// Maps each option token to a logical button; LoadBindings iterates this table, so only these
    /// twelve buttons get bindings.
    /// </summary>
    private static readonly Dictionary<string, GamePadButtons> names = new()
    {
        ["cross"]=GamePadButtons.Cross, ["circle"]=GamePadButtons.Circle, ["square"]=GamePadButtons.Square, ["triangle"]=GamePadButtons.Triangle,
        ["l"]=GamePadButtons.L, ["r"]=GamePadButtons.R, ["start"]=GamePadButtons.Start, ["select"]=GamePadButtons.Select,
        ["up"]=GamePadButtons.Up, ["down"]=GamePadButtons.Down, ["left"]=GamePadButtons.Left, ["right"]=GamePadButtons.Right,
    };

    /// <summary>
    /// Latch returns early until this sets ctx. Only connection events (connected == true) hook new
    /// devices; disconnects are ignored.
    /// </summary>
    public static void Attach(IInputContext input)
    {
        ctx = input;
        LoadBindings(Platform.Options);
        foreach (var m in input.Mice) Hook(m);
        foreach (var kb in input.Keyboards) HookKeys(kb);
        input.ConnectionChanged += (dev, connected) =>
        {
            if (!connected) return;
            if (dev is IMouse m) Hook(m);
            if (dev is IKeyboard kb) HookKeys(kb);
        };
    }

    /// <summary>
    /// Names → Silk Key for key bindings. Accepts "z", "space", "left_ctrl",
    /// "return", "left_shift", etc. (case-insensitive). Null if unknown.
    /// </summary>
    public static Key? ParseKey(string? name)
    {
        // Null, empty or unknown names give null, and LoadBindings drops them.
        if (string.IsNullOrEmpty(name)) return null;
        string n = name.Trim().ToLowerInvariant();
        // Aliases cover names Silk.NET spells differently; a single digit such as "5" becomes
        // Number5. Anything else is matched case-insensitively against Key names with underscores
        // removed, so "enter", "escape" and "space" parse directly.
        return n switch
        {
            "left_shift" => Key.ShiftLeft, "right_shift" => Key.ShiftRight,
            "left_ctrl"  => Key.ControlLeft, "right_ctrl" => Key.ControlRight,
            "left_alt"   => Key.AltLeft, "right_alt" => Key.AltRight,
            "page_up"    => Key.PageUp, "page_down" => Key.PageDown,
            "caps_lock"  => Key.CapsLock, "esc" => Key.Escape, "return" => Key.Enter,
            _ when n.Length == 1 && char.IsDigit(n[0])
                => (Key)Enum.Parse(typeof(Key), "Number" + n),   // digits are NumberN in Silk.NET
            _ => Enum.TryParse<Key>(n.Replace("_", ""), true, out var k) ? k : null,
        };
    }

    /// <summary>Names → gamepad button/trigger for pad bindings.</summary>
    public static (ButtonName? Btn, int TriggerIndex) ParsePad(string? name) => (name ?? "").ToLowerInvariant() switch
    {
        "a" => (ButtonName.A, -1), "b" => (ButtonName.B, -1),
        "x" => (ButtonName.X, -1), "y" => (ButtonName.Y, -1),
        "left_shoulder" => (ButtonName.LeftBumper, -1), "right_shoulder" => (ButtonName.RightBumper, -1),
        "start" => (ButtonName.Start, -1), "back" => (ButtonName.Back, -1), "guide" => (ButtonName.Home, -1),
        "left_stick" => (ButtonName.LeftStick, -1), "right_stick" => (ButtonName.RightStick, -1),
        "dpad_up" => (ButtonName.DPadUp, -1), "dpad_down" => (ButtonName.DPadDown, -1),
        "dpad_left" => (ButtonName.DPadLeft, -1), "dpad_right" => (ButtonName.DPadRight, -1),
        "left_trigger" => (null, 0), "right_trigger" => (null, 1),
        _ => (null, -1)
    };

    /// <summary>
    /// Rebuilds both maps from scratch, using the option value for each token when present and
    /// otherwise the defaults below.
    /// </summary>
    private static void LoadBindings(RuntimeOptions o)
    {
        keyMap.Clear(); padMap.Clear();
        var defKeys = new Dictionary<string, string[]>
        {
            ["cross"] = new[] { "z", "space", "k" },
            ["circle"] = new[] { "x", "l" },
            ["square"] = new[] { "a", "j" },
            ["triangle"] = new[] { "s", "i" },
            ["l"] = new[] { "q" },
            ["r"] = new[] { "w" },
            ["start"] = new[] { "enter", "escape", "p" },
            ["select"] = new[] { "backspace", "tab" },
            ["up"] = new[] { "up" },
            ["down"] = new[] { "down" },
            ["left"] = new[] { "left" },
            ["right"] = new[] { "right" },
        };
        var defPad = new Dictionary<string, string>
        {
            ["cross"] = "a", ["circle"] = "b", ["square"] = "x", ["triangle"] = "y",
            ["l"] = "left_shoulder", ["r"] = "right_shoulder", ["start"] = "start", ["select"] = "back",
            ["up"] = "dpad_up", ["down"] = "dpad_down", ["left"] = "dpad_left", ["right"] = "dpad_right",
        };
        foreach (var (tok, pad) in names)
        {
            // An option list replaces the default keys for that button rather than adding to them;
            // a null list leaves the button with no keys.
            var keys = o.Keys != null && o.Keys.TryGetValue(tok, out var ks) ? ks : defKeys[tok];
            keyMap[pad] = (keys ?? Array.Empty<string>())
                .Select(ParseKey).Where(k => k.HasValue).Select(k => k!.Value).ToArray();
            // An unrecognised pad name parses to (null, -1), leaving the button unbound on pads.
            padMap[pad] = ParsePad(o.Pad != null && o.Pad.TryGetValue(tok, out var pv) ? pv : defPad[tok]);
        }
    }

    private static void HookKeys(IKeyboard k)
    {
        // F11 is the only key handled by event; the bound keys are polled in Keyboard().
        k.KeyDown += (_, key, _) => { if (key == Key.F11) Platform.ToggleFullscreen(); };
    }

    private static void Hook(IMouse m)
    {
        // Mouse presses count as touches only while the MouseAsTouch option is on.
        m.MouseDown += (_, b) => { if (b == MouseButton.Left && Platform.Options.MouseAsTouch) { mouseDown = true; pressedThisFrame = true; } };
        // Checking mouseDown ignores a release whose press was not counted as a touch.
        m.MouseUp   += (_, b) => { if (b == MouseButton.Left && mouseDown) { mouseDown = false; releasedThisFrame = true; } };
        m.MouseMove += (_, p) => { mouseX = p.X; mouseY = p.Y; };
    }

    /// <summary>
    /// ORs in each logical button for which any bound key is held on any keyboard, stopping at the
    /// first match per group. Returns nothing while the window is unfocused, so keys held in
    /// another window never reach the game.
    /// </summary>
    private static GamePadButtons Keyboard()
    {
        GamePadButtons r = 0;
        if (!Platform.Focused || ctx == null) return r;
        foreach (var kb in ctx.Keyboards)
            foreach (var (b, group) in keyMap)
                foreach (var k in group)
                    if (kb.IsKeyPressed(k)) { r |= b; break; }
        return r;
    }

    /// <summary>
    /// Checks every connected pad: bound buttons count, and triggers count once past 0.5. Button
    /// bits from all pads are ORed, but with several pads the last one's stick axes overwrite the
    /// earlier ones.
    /// </summary>
    private static GamePadButtons Pads()
    {
        GamePadButtons r = 0;
        lx = ly = rx = ry = 0;
        if (ctx == null) return r;
        // The deadzone is clamped to 0.05–0.95; with an option of 0 it becomes 0.05, so lx = -0.3
        // sets Left.
        float dz = Math.Clamp(Platform.Options.Deadzone, 0.05f, 0.95f);
        foreach (var gp in ctx.Gamepads)
        {
            if (!gp.IsConnected) continue;
            var pressed = new HashSet<ButtonName>(gp.Buttons.Where(x => x.Pressed).Select(x => x.Name));
            var trig = gp.Triggers;
            foreach (var (b, (btn, trigIdx)) in padMap)
            {
                if (btn != null && pressed.Contains(btn.Value)) r |= b;
                if (trigIdx >= 0 && trig.Count > trigIdx && trig[trigIdx].Position > 0.5f) r |= b;
            }
            var axes = gp.Thumbsticks;
            if (axes.Count > 0) { lx = axes[0].X; ly = axes[0].Y; }
            if (axes.Count > 1) { rx = axes[1].X; ry = axes[1].Y; }
            if (lx < -dz) r |= GamePadButtons.Left;
            if (lx >  dz) r |= GamePadButtons.Right;
            // Negative stick Y maps to Up and positive to Down.
            if (ly < -dz) r |= GamePadButtons.Up;
            if (ly >  dz) r |= GamePadButtons.Down;
        }
        return r;
    }

    /// <summary>
    /// Strength is scaled by the Rumble option and clamped, so 0.8 with an option of 0.5 gives 0.4.
    /// A result of zero or less, or no context, changes nothing, not even the deadline. Otherwise
    /// every motor on every pad is set, and a later call replaces the deadline that Latch checks.
    /// </summary>
    public static void Rumble(float strength, int ms)
    {
        float s = Math.Clamp(strength * Platform.Options.Rumble, 0f, 1f);
        if (s <= 0 || ctx == null) return;
        foreach (var gp in ctx.Gamepads)
            foreach (var m in gp.VibrationMotors) m.Speed = s;
        rumbleUntil = Platform.Now + ms / 1000.0;
    }

    // Single tap in framebuffer coordinates (960x544)
    public static void InjectTap(float x, float y)
    {
        // The tap is held for four Latch calls. Coordinates are centred, so x = 480 on a 960-wide
        // screen gives 0 and x = 0 gives -0.5.
        injectFrames = 4;
        injectX = x / Platform.ScreenWidth - 0.5f;
        injectY = y / Platform.ScreenHeight - 0.5f;
    }

    /// <summary>
    /// The order of steps below matters: debug hooks and the menu pointer see raw buttons before
    /// cur is set, and the touch machine runs after all press sources are known.
    /// </summary>
    public static void Latch()
    {
        if (ctx == null) return;
        // prev is taken before cur is replaced, so Fill reports edges that last exactly one frame.
        prev = cur;

        GamePadButtons raw = Keyboard() | Pads();
        // Automation (debug) can override buttons and the scripted touch
        bool touched = false;
        float sx = 0, sy = 0;
        // Debug hooks may rewrite raw and request a touch at sx, sy, in the same centred form as
        // injected taps.
        DebugHooks.ApplyInput(ref raw, ref touched, ref sx, ref sy);
        // the menu pointer may consume navigation buttons
        raw = MenuPointer(raw);

        // cur holds the buttons after the menu pointer has filtered them, so keys the pointer
        // consumes never reach the game.
        cur = raw;
        // injected taps and scripted touches share one path
        if (injectFrames > 0) { touched = true; sx = injectX; sy = injectY; injectFrames--; }
        // A change in touched raises the same edges as mouse events: false to true is a press,
        // true to false a release. An injected tap is held for four calls and released on the
        // fifth.
        if (touched || scriptedTouchActive)
        {
            if (touched && !scriptedTouchActive) { pressedThisFrame = true; mouseDown = true; }
            if (!touched && scriptedTouchActive) { releasedThisFrame = true; mouseDown = false; }
            scriptedTouchActive = touched;
            // The release keeps the last touched position, which FillTouch reports with Up.
            if (touched) { scriptedX = sx; scriptedY = sy; }
        }

        // Down on the first Latch after a press; Up on a release or whenever the touch is no
        // longer held after Down; otherwise Move or None. A press and release within one frame
        // reports Down, then Move, then Up over three calls.
        if (pressedThisFrame && !touchActive) { touchActive = true; touchStatus = TouchStatus.Down; touchId++; }
        else if (touchActive && ((releasedThisFrame && !mouseDown) || (!mouseDown && touchStatus != TouchStatus.Down)))
        { touchStatus = TouchStatus.Up; touchActive = false; }
        else touchStatus = touchActive ? TouchStatus.Move : TouchStatus.None;

        // Edge flags are cleared here so each event is counted once.
        pressedThisFrame = releasedThisFrame = false;

        // The deadline is cleared first, so the motors are stopped only once per Rumble call.
        if (rumbleUntil > 0 && Platform.Now > rumbleUntil)
        {
            rumbleUntil = 0;
            if (ctx != null) foreach (var gp in ctx.Gamepads)
                foreach (var m in gp.VibrationMotors) m.Speed = 0;
        }
    }

    // Menu pointer — snap between UI buttons or move a virtual crosshair
    private static float cursorX = 480, cursorY = 272;   // framebuffer px
    /// <summary>
    /// Rising edge against rawPrev, computed on unfiltered buttons.
    /// </summary>
    private static bool Pressed(GamePadButtons raw, GamePadButtons b) => (raw & b) != 0 && (rawPrev & b) == 0;

    /// <summary>
    /// Only the "snap" and "cursor" modes enable the pointer; any other value passes raw through
    /// unchanged, including Select. In the two active modes, Select is always removed.
    /// </summary>
    private static GamePadButtons MenuPointer(GamePadButtons raw)
    {
        var mode = Platform.Options.MenuNavigation;
        var pad = raw;
        if (mode != "snap" && mode != "cursor") { rawPrev = raw; PointerRect = null; return raw; }
        // Each toggle resets the index to 0, the first target in reading order.
        if (Pressed(raw, GamePadButtons.Select)) { pointerOn = !pointerOn; pointerIndex = 0; }
        // circle = back to the game
        if (pointerOn && Pressed(raw, GamePadButtons.Circle)) pointerOn = false;
        if (pointerOn)
        {
            if (mode == "snap")
            {
                // Targets are gathered again on every call; if none are found, the pointer
                // switches itself off.
                var t = UiTargets();
                if (t.Count == 0) { pointerOn = false; PointerRect = null; }
                else
                {
                    // Clamped because the target list can shrink between frames.
                    pointerIndex = Math.Clamp(pointerIndex, 0, t.Count - 1);
                    // Direction codes are 0 right, 1 left, 2 down and 3 up, matching the cones in
                    // Nearest; if several are pressed, the first in this order wins.
                    int dir = Pressed(raw, GamePadButtons.Right) ? 0 : Pressed(raw, GamePadButtons.Left) ? 1
                            : Pressed(raw, GamePadButtons.Down) ? 2 : Pressed(raw, GamePadButtons.Up) ? 3 : -1;
                    if (dir >= 0) pointerIndex = Nearest(t, pointerIndex, dir);
                    // This local cur is the selected rectangle, not the latched button field.
                    var cur = t[pointerIndex];
                    PointerRect = cur;
                    // cross = a tap on the centre of the selected widget
                    if (Pressed(raw, GamePadButtons.Cross))
                        InjectTap(cur.X + cur.W / 2f, cur.Y + cur.H / 2f);
                }
            }
            else
            {
                // Cursor mode moves 9 px per Latch while a direction is held, not just on its
                // edge: from 480, two frames of Right reach 498. The position is clamped to the
                // screen, and PointerRect is a 12×12 box centred on it.
                float speed = 9f;
                if ((raw & GamePadButtons.Left)  != 0) cursorX -= speed;
                if ((raw & GamePadButtons.Right) != 0) cursorX += speed;
                if ((raw & GamePadButtons.Up)    != 0) cursorY -= speed;
                if ((raw & GamePadButtons.Down)  != 0) cursorY += speed;
                cursorX = Math.Clamp(cursorX, 0, Platform.ScreenWidth - 1);
                cursorY = Math.Clamp(cursorY, 0, Platform.ScreenHeight - 1);
                PointerRect = new(cursorX - 6, cursorY - 6, 12, 12);
                if (Pressed(raw, GamePadButtons.Cross)) InjectTap(cursorX, cursorY);
            }
            // while the pointer is on, navigation, cross and circle belong to it
            pad &= ~(GamePadButtons.Left | GamePadButtons.Up | GamePadButtons.Right | GamePadButtons.Down
                   | GamePadButtons.Cross | GamePadButtons.Circle);
        }
        else PointerRect = null;
        // select toggles the pointer and never reaches the game
        pad &= ~GamePadButtons.Select;
        rawPrev = raw;
        return pad;
    }

    /// <summary>
    /// Considers only targets whose centre lies more than 4 px in the chosen direction, scored as
    /// distance along the axis plus twice the sideways offset. From (100,100) going right,
    /// (200,100) scores 100 and beats (150,140) at 50 + 80 = 130. Returns from when nothing
    /// qualifies.
    /// </summary>
    private static int Nearest(List<(float X, float Y, float W, float H)> t, int from, int dir)
    {
        float fx = t[from].X + t[from].W / 2, fy = t[from].Y + t[from].H / 2;
        int best = from; float bestScore = float.MaxValue;
        for (int i = 0; i < t.Count; i++)
        {
            if (i == from) continue;
            float dx = t[i].X + t[i].W / 2 - fx, dy = t[i].Y + t[i].H / 2 - fy;
            bool cone = dir switch { 0 => dx > 4, 1 => dx < -4, 2 => dy > 4, _ => dy < -4 };
            if (!cone) continue;
            float main = dir < 2 ? MathF.Abs(dx) : MathF.Abs(dy);
            float off  = dir < 2 ? MathF.Abs(dy) : MathF.Abs(dx);
            float score = main + off * 2f;
            if (score < bestScore) { bestScore = score; best = i; }
        }
        return best;
    }

    // Resolve live UI widgets by reflection so this API can stay standalone.
    private static Type? widgetType, buttonType, checkBoxType;
    private static System.Reflection.PropertyInfo? currentScene, rootWidget, children, visible, enabled, width, height;
    private static System.Reflection.MethodInfo? toScreen;
    private static System.Reflection.FieldInfo? modalScenes;
    /// <summary>
    /// Set only once the UI assembly is found, so lookups retry each call until it loads, but are
    /// never repeated afterwards even if some members were missing.
    /// </summary>
    private static bool uiResolved;

    public static List<(float X, float Y, float W, float H)> UiTargets()
    {
        var res = new List<(float X, float Y, float W, float H)>();
        if (!uiResolved)
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Belravel.MeltaNor.HighLevel.UI");
            if (asm == null) return res;
            uiResolved = true;
            const System.Reflection.BindingFlags anyMember = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
            var sys = asm.GetType("Belravel.MeltaNor.HighLevel.UI.UISystem");
            widgetType   = asm.GetType("Belravel.MeltaNor.HighLevel.UI.Widget");
            buttonType   = asm.GetType("Belravel.MeltaNor.HighLevel.UI.Button");
            checkBoxType = asm.GetType("Belravel.MeltaNor.HighLevel.UI.CheckBox");
            currentScene = sys?.GetProperty("CurrentScene", anyMember);
            modalScenes  = sys?.GetField("modalSceneList", anyMember);
            var sceneType     = asm.GetType("Belravel.MeltaNor.HighLevel.UI.Scene");
            rootWidget   = sceneType?.GetProperty("RootWidget", anyMember);
            children     = widgetType?.GetProperty("Children", anyMember);
            visible      = widgetType?.GetProperty("Visible", anyMember);
            enabled      = widgetType?.GetProperty("Enabled", anyMember);
            width        = widgetType?.GetProperty("Width", anyMember);
            height       = widgetType?.GetProperty("Height", anyMember);
            toScreen     = widgetType?.GetMethod("ConvertLocalToScreen", new[] { typeof(float), typeof(float) });
        }
        // Without the scene, root or coordinate-conversion members, no targets can be found.
        if (currentScene == null || rootWidget == null || toScreen == null) return res;
        // Any reflection failure is swallowed, and the targets collected so far are still sorted
        // and returned.
        try
        {
            // CurrentScene and the modal list are read as statics, hence the null target.
            object? scene = currentScene.GetValue(null);
            // targeting topmost modal screen (menu) instead of stale gameplay HUD
            if (modalScenes?.GetValue(null) is System.Collections.IList modals && modals.Count > 0)
                scene = modals[modals.Count - 1];
            if (scene == null) return res;
            Walk(rootWidget.GetValue(scene)!, res, 0);
        }
        catch { }
        // reading order (top-to-bottom, left-to-right) within a ~8px row band
        res.Sort((a, b) => Math.Abs(a.Y - b.Y) > 8 ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        return res;
    }

    /// <summary>
    /// An invisible widget hides its whole subtree, and recursion stops below depth 32. Buttons and
    /// check boxes are leaves: their children are not walked, and disabled ones are skipped.
    /// </summary>
    private static void Walk(object w, List<(float X, float Y, float W, float H)> res, int depth)
    {
        if (w == null || depth > 32) return;
        if (!(bool)visible!.GetValue(w)!) return;
        var t = w.GetType();
        if (buttonType != null && buttonType.IsAssignableFrom(t) || checkBoxType != null && checkBoxType.IsAssignableFrom(t))
        {
            if ((bool)enabled!.GetValue(w)!)
            {
                // The local corners (0,0) and (Width,Height) are converted to screen space; Min
                // and Abs keep the size positive if the conversion flips axes.
                var p = (Belravel.MeltaNor.Core.Vector2)(toScreen!.Invoke(w, new object[] { 0f, 0f })!);
                var d = (Belravel.MeltaNor.Core.Vector2)(toScreen.Invoke(w, new object[] { (float)width!.GetValue(w)!, (float)height!.GetValue(w)! })!);
                float x0 = Math.Min(p.X, d.X), y0 = Math.Min(p.Y, d.Y);
                float w0 = Math.Abs(d.X - p.X), h0 = Math.Abs(d.Y - p.Y);
                // A rectangle is kept only if it is larger than 2 px each way and overlaps the
                // screen.
                if (w0 > 2 && h0 > 2 && x0 < Platform.ScreenWidth && y0 < Platform.ScreenHeight && x0 + w0 > 0 && y0 + h0 > 0)
                    res.Add((x0, y0, w0, h0));
            }
            return;
        }
        // A widget whose children are not enumerable ends this branch.
        if (children!.GetValue(w) is not System.Collections.IEnumerable ch) return;
        foreach (var c in ch) Walk(c, res, depth + 1);
    }

    /// <summary>
    /// With prev = Cross and cur = Cross|Circle, ButtonsDown is Circle and ButtonsUp is empty.
    /// </summary>
    public static void Fill(ref GamePadData d)
    {
        d.Skip = false;
        d.Buttons = cur;
        d.ButtonsPrev = prev;
        d.ButtonsDown = cur & ~prev;
        d.ButtonsUp = prev & ~cur;
        d.AnalogLeftX = lx; d.AnalogLeftY = ly;
        d.AnalogRightX = rx; d.AnalogRightY = ry;
    }

    /// <summary>
    /// Writes at most one touch, into data[0], and returns the count; returns 0 when there is no
    /// touch or the array is null or empty.
    /// </summary>
    public static int FillTouch(TouchData[] data)
    {
        if (touchStatus == TouchStatus.None || data == null || data.Length == 0) return 0;
        var winSize = Platform.Window.Size;
        var fbSize = Platform.Window.FramebufferSize;
        // Scales window coordinates to framebuffer pixels for high-DPI windows; Max(1, …) avoids
        // dividing by a zero window size.
        float fbScaleX = (float)fbSize.X / Math.Max(1, winSize.X);
        float fbScaleY = (float)fbSize.Y / Math.Max(1, winSize.Y);
        // back into the 960x544 virtual frame via the current letterbox
        float px = (mouseX * fbScaleX - Gfx.PresentX) / Math.Max(1, Gfx.PresentW);
        // With the presented image at x = 160 and 1600 wide, a framebuffer x of 960 gives (960 -
        // 160) / 1600 = 0.5, the centre.
        float py = (mouseY * fbScaleY - Gfx.PresentY) / Math.Max(1, Gfx.PresentH);
        // scripted touches (and their release frame) report the scripted position
        if (scriptedTouchActive || (touchStatus == TouchStatus.Up && scriptedPos)) { px = scriptedX + 0.5f; py = scriptedY + 0.5f; }
        // Remembers whether this report was scripted, so the Up that follows a scripted release
        // keeps the scripted position instead of jumping to the mouse.
        scriptedPos = scriptedTouchActive;
        // Positions are clamped to 0..1, so touches outside the letterbox stick to its edge, and
        // then shifted to -0.5..0.5.
        data[0] = new TouchData
        {
            Skip = false,
            ID = touchId,
            Status = touchStatus,
            X = Math.Clamp(px, 0f, 1f) - 0.5f,
            Y = Math.Clamp(py, 0f, 1f) - 0.5f,
        };
        return 1;
    }
}
