#region:PURPOSE
// Polls keyboard, mouse and gamepad once a frame and offers a single, 
// named polling point for every game action (Enums.cs).
// Gameplay reads actions, never keys  — which is what makes the control
// layer swappable (PC today, mobile/touch later): only this file's mappings
// change, not the callers.
//
// Multiple controls may map to one action,
// so a player can use keyboard, mouse, or gamepad at the same time with no
// mode toggle. The UI "glyph" for each action follows the LAST device that
// produced real input (keyboard/mouse vs gamepad), which is why some prompts
// adapt to the controller and some don't.
//
// Movement is returned for orientation; the caller applies it.
#endregion

using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.Input;

public sealed class InputSystem
{
    private KeyboardState _kb;
    private KeyboardState _pkb;
    private MouseState _ms;
    private MouseState _pms;
    private GamePadState _gp;
    private GamePadState _pgp;

    public InputDevice Device { get; private set; } = InputDevice.KeyboardMouse;

    // Off while the window is inactive: actions would otherwise stay stuck down across an alt-tab.
    bool _active = true;

    /// <summary>When true, keys, buttons and the wheel read as idle;
    /// set while a frozen screen (help overlay, pause menu) is up</summary>
    public bool Suppressed { get; set; }

    /// <summary>
    /// When true, every device reads as idle, so clicks/keys made during that
    /// time can't fire.
    /// </summary>
    public bool IgnoreDevices { get; set; }

    /// <summary>Mouse buttons as an action source (in addition to Keys/Buttons).</summary>
    public enum MouseBtn
    {
        Left,
        Right,
        Middle,
    }

    private readonly System.Collections.Generic.Dictionary<GameAction, (Keys[] Keys, MouseBtn[] Mouse,
        Buttons[] Pad)> _bind = new()
        {
            [GameAction.Jump] = (new[] { Keys.Space }, Array.Empty<MouseBtn>(), new[] { Buttons.A }),
            [GameAction.Stop] = (new[] { Keys.X }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.Loot] = (new[] { Keys.Z }, Array.Empty<MouseBtn>(), new[] { Buttons.DPadDown }),

            [GameAction.Attack] = (Array.Empty<Keys>(), new[] { MouseBtn.Right }, new[] { Buttons.RightTrigger }),

            [GameAction.Ability1] = (new[] { Keys.Q }, Array.Empty<MouseBtn>(), new[] { Buttons.X }),
            [GameAction.Ability2] = (new[] { Keys.E }, Array.Empty<MouseBtn>(), new[] { Buttons.Y }),
            [GameAction.Ability3] = (new[] { Keys.R }, Array.Empty<MouseBtn>(), new[] { Buttons.B }),
            [GameAction.Ability4] = (new[] { Keys.F }, Array.Empty<MouseBtn>(), new[] { Buttons.RightShoulder }),
            [GameAction.Blink] = (new[] { Keys.LeftShift }, Array.Empty<MouseBtn>(), new[] { Buttons.LeftShoulder }),

            [GameAction.CastOrMove] = (Array.Empty<Keys>(), new[] { MouseBtn.Left }, Array.Empty<Buttons>()),
            [GameAction.CycleTarget] = (new[] { Keys.Tab }, Array.Empty<MouseBtn>(), new[] { Buttons.DPadRight }),
            [GameAction.CycleTargetBack] = (Array.Empty<Keys>(), Array.Empty<MouseBtn>(), new[] { Buttons.DPadLeft }),
            [GameAction.ClearTarget] = (new[] { Keys.Escape }, Array.Empty<MouseBtn>(), new[] { Buttons.RightStick }),
            [GameAction.CancelAim] = (Array.Empty<Keys>(), Array.Empty<MouseBtn>(), new[] { Buttons.LeftTrigger }),

            [GameAction.ShowRanges] = (new[] { Keys.LeftAlt }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleDebug] = (new[] { Keys.F3 }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleHelp] = (new[] { Keys.F1 }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.TogglePvp] = (new[] { Keys.P }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.Quit] = (new[] { Keys.F10 }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.HealthPotion] = (new[] { Keys.D1 }, Array.Empty<MouseBtn>(), new[] { Buttons.DPadUp }),
            [GameAction.ManaPotion] = (new[] { Keys.D2 }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleInventory] = (new[] { Keys.I }, Array.Empty<MouseBtn>(), new[] { Buttons.Back }),
            [GameAction.ToggleQuestLog] = (new[] { Keys.J }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleCharacterSheet] = (new[] { Keys.C }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleGuild] = (new[] { Keys.G }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleCrafting] = (new[] { Keys.K }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.TogglePvpBoard] = (new[] { Keys.L }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.ToggleMap] = (new[] { Keys.M }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),

            [GameAction.MoveForward] = (new[] { Keys.W }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.MoveBack] = (new[] { Keys.S }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.MoveLeft] = (new[] { Keys.A }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
            [GameAction.MoveRight] = (new[] { Keys.D }, Array.Empty<MouseBtn>(), Array.Empty<Buttons>()),
        };

    public const float MoveDeadZone = 0.30f;

    /// true while the game window is focused (Game1 passes IsActive). Windows doesn't
    /// reset actions on focus loss, so alt-tab left movement keys held and the player
    /// kept running — ignore all devices until the window is active again.
    public void Update(bool windowActive)
    {
        // Squared length above 0.2 means about 0.447 deflection, which is stricter than the 0.3
        // move deadzone. A light stick nudge can move the player without switching the glyphs to
        // the pad.
        bool Stick(Vector2 v) => v.LengthSquared() > 0.2f;

        _pkb = _kb;
        _pms = _ms;
        _pgp = _gp;
        _active = windowActive;

        // Frozen screen (the help overlay / pause menu) behind which the game
        // must not hear input — scrolling for zoom was slipping through, so
        // zoom the camera while menus were up. When suppressed, report buttonless;
        // the edge state follows so there's no press-edge on the first frame
        // after reopening.)
        _kb = windowActive && !Suppressed && !IgnoreDevices ? Keyboard.GetState() : default;
        // The mouse is still read while the window is unfocused, so MousePosition and the wheel
        // keep tracking. Mouse buttons are gated instead by _active inside IsDown.
        _ms = !IgnoreDevices ? Mouse.GetState() : default;
        GamePadState g = !IgnoreDevices ? GamePad.GetState(PlayerIndex.One) : default;
        if (g.IsConnected != _padConnected)
        {
            _padConnected = g.IsConnected;
            Console.WriteLine(_padConnected
                ? "[Input] gamepad connected: " + GamePad.GetCapabilities(PlayerIndex.One).DisplayName
                : "[Input] gamepad disconnected");
        }

        // Pad input is zeroed while suppressed or unfocused, but the connection check above still
        // runs on the raw read, so connect and disconnect events are logged even behind an
        // overlay.
        _gp = !Suppressed && windowActive ? g : default;
        if (Suppressed || IgnoreDevices)
            // Freeze the wheel, not just the buttons - per-frame wheel deltas would otherwise bank 
            // and dump the instant the overlay closes.
            _ms = new MouseState(_ms.X, _ms.Y, _pms.ScrollWheelValue,
                ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released,
                ButtonState.Released);
        // When the idle gate releases, snap _p* to live: held keys/buttons already pressed count as
        // HELD not freshly pressed, so the player doesn't suddenly move when they open/close the
        // screen or click out of Settings holding movement. (Not while windowActive = false; keyboard
        // reads empty then and the snap is redundant.)
        if (_wasSuppressed && !Suppressed && !IgnoreDevices)
        {
            _pkb = _kb;
            _pgp = _gp;
            _pms = _ms;
        }

        // Must be stored after the snap check, or the release edge would never be seen.
        _wasSuppressed = Suppressed || IgnoreDevices;

        // Device = where the player's attention is; drives prompt glyphs. 
        // Stick/trigger thresholds keep the pad's resting noise from flipping it.
        if (_gp.IsConnected && (Stick(_gp.ThumbSticks.Left) || Stick(_gp.ThumbSticks.Right) ||
                                _gp.Triggers.Right > MoveDeadZone || AnyButton(_gp)))
            Device = InputDevice.Gamepad;
        else if (_kb.GetPressedKeyCount() > 0 || _ms.Position != _pms.Position ||
                 _ms.LeftButton == ButtonState.Pressed || _ms.RightButton == ButtonState.Pressed)
            Device = InputDevice.KeyboardMouse;
    }

    private static bool AnyButton(GamePadState g) =>
        g.Buttons.A == ButtonState.Pressed || g.Buttons.B == ButtonState.Pressed ||
        g.Buttons.X == ButtonState.Pressed || g.Buttons.Y == ButtonState.Pressed ||
        g.Buttons.LeftShoulder == ButtonState.Pressed || g.Buttons.RightShoulder == ButtonState.Pressed;

    public bool Held(GameAction a) => IsDown(a, _kb, _ms, _gp);

    /// <summary>
    /// The edge compares this frame against the previous frame's gated state. An action bound to
    /// two sources stays down while either one is held, so moving from one source to the other
    /// raises no new press.
    /// </summary>
    public bool Pressed(GameAction a) => IsDown(a, _kb, _ms, _gp) && !IsDown(a, _pkb, _pms, _pgp);

    public bool Released(GameAction a) => !IsDown(a, _kb, _ms, _gp) && IsDown(a, _pkb, _pms, _pgp);

    private bool IsDown(GameAction a, KeyboardState kb, MouseState ms, GamePadState gp)
    {
        (Keys[] keys, MouseBtn[] mouse, Buttons[] pad) = _bind[a];
        foreach (Keys k in keys)
            if (kb.IsKeyDown(k))
                return true;

        // Uses the focus flag stored by Update for the current frame. This applies to the
        // previous-frame check in Pressed and Released too, so a mouse button held on the frame
        // focus is lost produces a Released edge.
        if (_active)
        {
            foreach (MouseBtn m in mouse)
            {
                ButtonState s = m == MouseBtn.Left ? ms.LeftButton :
                    m == MouseBtn.Right ? ms.RightButton : ms.MiddleButton;
                if (s == ButtonState.Pressed)
                    return true;
            }
        }

        if (gp.IsConnected)
            foreach (Buttons b in pad)
                if (gp.IsButtonDown(b))
                    return true;
        return false;
    }

    // --- Continuous axes -------------------------------

    private bool KeyDown(GameAction a)
    {
        foreach (Keys k in _bind[a].Keys)
            if (_kb.IsKeyDown(k))
                return true;
        return false;
    }

    /// <summary>Movement in x/y units; magnitude 1 = full speed.</summary>
    public Vector2 Move
    {
        get
        {
            Vector2 v = Vector2.Zero;
            if (KeyDown(GameAction.MoveForward)) v.Y += 1;
            if (KeyDown(GameAction.MoveBack)) v.Y -= 1;
            if (KeyDown(GameAction.MoveRight)) v.X += 1;
            if (KeyDown(GameAction.MoveLeft)) v.X -= 1;

            if (_gp.IsConnected)
            {
                Vector2 stick = _gp.ThumbSticks.Left;
                float len = stick.Length();
                // The stick's magnitude is rescaled so the deadzone edge maps to 0 and full
                // deflection maps to 1. For example, length 0.65 gives (0.65-0.3)/0.7 = 0.5.
                if (len > MoveDeadZone)
                    v += (stick / len) * MathF.Min(1f, (len - MoveDeadZone) / (1 - MoveDeadZone));
            }

            // Clamps to the unit circle, so a diagonal key press (1,1) becomes about (0.707,0.707)
            // and keys plus stick can't exceed full speed. Vectors shorter than 1 keep their
            // analogue length.
            return v.LengthSquared() > 1 ? Vector2.Normalize(v) : v;
        }
    }

    /// <summary>
    /// Right-stick deflection for aiming a shot toward the stick direction
    /// instead of the target (Diablo/Path of Exile style). Zero outside a
    /// deadzone, and only while a controller is connected.
    /// </summary>
    public Vector2 AimStick
    {
        get
        {
            if (!_gp.IsConnected) return Vector2.Zero;
            Vector2 a = _gp.ThumbSticks.Right;
            // 0.09 is 0.3 squared, so this is the same deadzone as MoveDeadZone. Unlike Move, the
            // stick value past the edge is not rescaled.
            return a.LengthSquared() > 0.09f ? a : Vector2.Zero;
        }
    }

    /// <summary>Mouse position in window pixels (look direction / click target).</summary>
    public Point MousePosition => _ms.Position;

    /// <summary>Zoom-wheel steps since last frame (+ = wheel up = zoom in), in whole 120-unit notches.</summary>
    public int ScrollSteps => (_ms.ScrollWheelValue - _pms.ScrollWheelValue) / 120;

    public bool PadZoomIn => false;

    public bool PadZoomOut => _gp.IsConnected && _gp.IsButtonDown(Buttons.LeftStick);

    // Idle gate latch for the release-snap above (see Update).
    private bool _wasSuppressed;
    private bool _padConnected;

    /// <summary>
    /// The glyph the UI should show for an action. Gameplay HUD uses the compact
    /// form and follows the active device. Rebind lists pass a device explicitly so
    /// both options can be displayed at once.
    /// </summary>
    public string Glyph(GameAction a) => GlyphCompact(a);

    /// <summary>
    /// Only the first pad binding is shown. Keyboard and mouse list every binding, joined with " /
    /// ".
    /// </summary>
    public string Glyph(GameAction a, InputDevice device)
    {
        var list = new System.Collections.Generic.List<string>();
        (Keys[] keys, MouseBtn[] mouse, Buttons[] pad) = _bind[a];
        if (device == InputDevice.Gamepad)
        {
            // An empty string means no pad binding. Callers must handle an empty label.
            if (pad.Length == 0)
                return "";
            return pad[0] switch
            {
                Buttons.LeftTrigger => "LT",
                Buttons.RightTrigger => "RT",
                Buttons.LeftShoulder => "LB",
                Buttons.RightShoulder => "RB",
                Buttons.DPadDown => "D-pad down",
                Buttons.DPadLeft => "D-pad left",
                Buttons.DPadRight => "D-pad right",
                Buttons.RightStick => "R3",
                Buttons.Back => "Back",
                _ => pad[0].ToString()
            };
        }

        foreach (Keys k in keys)
            list.Add(KeyName(k));
        foreach (MouseBtn m in mouse)
            list.Add(m switch
            {
                MouseBtn.Left => "Left click",
                MouseBtn.Right => "Right click",
                _ => "Middle click"
            });

        return string.Join(" / ", list);
    }

    private string GlyphCompact(GameAction a)
    {
        (Keys[] keys, MouseBtn[] mouse, Buttons[] pad) = _bind[a];
        // Falls back to keyboard/mouse labels when the action has no pad binding, even in gamepad
        // mode. The mouse label is preferred over the key label.
        if (Device == InputDevice.Gamepad && pad.Length > 0)
        {
            return pad[0] switch
            {
                Buttons.LeftTrigger => "LT",
                Buttons.RightTrigger => "RT",
                Buttons.LeftShoulder => "LB",
                Buttons.RightShoulder => "RB",
                Buttons.DPadDown => "Dn",
                Buttons.DPadLeft => "Lt",
                Buttons.DPadRight => "Rt",
                Buttons.RightStick => "R3",
                Buttons.Back => "Back",
                _ => pad[0].ToString()
            };
        }

        if (mouse.Length > 0)
            return mouse[0] == MouseBtn.Left ? "LMB" : mouse[0] == MouseBtn.Right ? "RMB" : "MMB";
        if (keys.Length > 0)
            return KeyName(keys[0]);

        return "";
    }

    // --- Key rebinding ---

    /// <summary>Actions offered for rebinding. Quit would strand keyboard-only players, so its key is fixed.</summary>
    public bool Rebindable(GameAction a) => DefaultKeys().TryGetValue(a, out Keys[]? k) && k.Length > 0 && a != GameAction.Quit;

    // Snapshot of the authored keys, taken before the first rebind.
    private System.Collections.Generic.Dictionary<GameAction, Keys[]>? _defaultKeys;

    /// <summary>Built on first use, before any key has been changed.</summary>
    private System.Collections.Generic.Dictionary<GameAction, Keys[]> DefaultKeys() =>
        _defaultKeys ??= _bind.ToDictionary(kv => kv.Key, kv => kv.Value.Keys);

    /// <summary>
    /// Binds a key to an action. Any other rebindable action that used the key takes over this action's previous
    /// keys, and a key that a fixed action uses is not taken, so a key is never live in two places. Pad bindings are untouched. Actions left with no key fall back
    /// to their defaults when the overrides are applied.
    /// </summary>
    public void SetKey(GameAction a, Keys key)
    {
        DefaultKeys();
        // A key held by a fixed action (Quit) stays there, so the rebind is refused.
        if (_bind.Any(kv => kv.Key != a && !Rebindable(kv.Key) && Array.IndexOf(kv.Value.Keys, key) >= 0)) return;
        Keys[] prev = _bind[a].Keys;
        // ToList copies the keys first, because _bind is written inside the loop.
        foreach (GameAction other in _bind.Keys.ToList())
            if (other != a && Rebindable(other) && Array.IndexOf(_bind[other].Keys, key) >= 0)
                _bind[other] = (prev, _bind[other].Mouse, _bind[other].Pad);
        // Replaces all of a's keys with exactly one key. Mouse and pad bindings carry over
        // unchanged.
        _bind[a] = (new[] { key }, _bind[a].Mouse, _bind[a].Pad);
    }

    public void ResetKeys()
    {
        foreach ((GameAction act, Keys[] orig) in DefaultKeys())
            _bind[act] = (orig, _bind[act].Mouse, _bind[act].Pad);
    }

    /// <summary>Single current key per action (first occurrence), persisted as "GameAction" -> "KeyName".</summary>
    public System.Collections.Generic.Dictionary<string, string> KeyOverrides()
    {
        var o = new System.Collections.Generic.Dictionary<string, string>();
        foreach ((GameAction act, Keys[] def) in DefaultKeys())
        {
            Keys[] cur = _bind[act].Keys;
            // Only the first key is saved. An action whose current keys are empty is skipped, so
            // on reload it gets its default back.
            if (!cur.SequenceEqual(def) && cur.Length > 0)
                o[act.ToString()] = cur[0].ToString();
        }

        return o;
    }

    /// <summary>Applies saved overrides. Always starts from the authored mapping, so actions missing from the file keep their defaults.</summary>
    public void ApplyKeyOverrides(System.Collections.Generic.IReadOnlyDictionary<string, string>? overrides)
    {
        // Resetting first makes apply idempotent: actions missing from the file fall back to the
        // defaults.
        ResetKeys();
        if (overrides == null)
            return;
        // Unknown action or key names and non-rebindable actions are silently skipped. Apply does
        // not swap keys like SetKey does, so a file can bind one key to two actions.
        foreach ((string name, string keyName) in overrides)
            if (Enum.TryParse(name, out GameAction act) &&
                Rebindable(act) &&
                Enum.TryParse(keyName, out Keys k))
                _bind[act] = (new[] { k }, _bind[act].Mouse, _bind[act].Pad);
    }

    /// <summary>Keyboard key label for prompts ("1" rather than "D1", "Esc" rather than "Escape").</summary>
    public static string KeyName(Keys k) => k switch
    {
        >= Keys.D0 and <= Keys.D9 => ((int)(k - Keys.D0)).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "Num " + (int)(k - Keys.NumPad0),
        Keys.OemTilde => "~",
        Keys.OemMinus => "-",
        Keys.OemPlus => "=",
        Keys.OemComma => ",",
        Keys.OemPeriod => ".",
        Keys.OemQuestion => "/",
        Keys.OemSemicolon => ";",
        Keys.OemQuotes => "'",
        Keys.OemOpenBrackets => "[",
        Keys.OemCloseBrackets => "]",
        Keys.OemPipe => "\\",
        Keys.LeftShift => "Shift",
        Keys.RightShift => "R-Shift",
        Keys.LeftAlt => "Alt",
        Keys.RightAlt => "R-Alt",
        Keys.LeftControl => "Ctrl",
        Keys.RightControl => "R-Ctrl",
        Keys.Escape => "Esc",
        Keys.Space => "Space",
        _ => k.ToString()
    };
}
