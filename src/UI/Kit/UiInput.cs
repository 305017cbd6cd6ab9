/*
 * Reads keyboard, mouse and gamepad once per frame in Update. It answers edge queries, such as
 * pressed or released this frame, by comparing the new snapshot with the previous one. Update must
 * run once per frame before anything reads input. A reader that handles an event calls Consume,
 * and the guarded queries then report nothing for the rest of that frame. Characters from the
 * window's text callback collect in a locked pending list and move into the per-frame list on
 * Update. Nav turns a held direction into one immediate step followed by timed auto-repeat.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.UI.Kit
{
    // Frame-based input for the UI toolkit. Keyboard+mouse and gamepad produce the same vocabulary:
    // NavDir (dpad / left stick with auto-repeat), Confirm, Back, and LB/RB tab switching. UsingPad flips
    // automatically the moment the player touches a gamepad or the keyboard/mouse.
    public sealed class UiInput
    {
        public bool Enabled { get; set; } = true;

        private KeyboardState _kb, _pkb;
        private MouseState _ms, _pms;
        private GamePadState _gp, _pgp;
        public bool UsingPad { get; private set; }

        /// <summary>
        /// When input is disabled, the mouse reports a point far off screen, so no widget bounds
        /// contain it and nothing is hovered.
        /// </summary>
        public Point Mouse => Enabled ? _ms.Position : new Point(-10000, -10000);
        public bool MouseMoved => Enabled && _ms.Position != _pms.Position;
        public bool LeftDown => Enabled && !_consumed && _ms.LeftButton == ButtonState.Pressed;
        public bool LeftPressed => Enabled && !_consumed && _ms.LeftButton == ButtonState.Pressed && _pms.LeftButton == ButtonState.Released;
        public bool LeftReleased => Enabled && !_consumed && _ms.LeftButton == ButtonState.Released && _pms.LeftButton == ButtonState.Pressed;
        public Vector2 RightStick => Enabled && !_consumed && _gp.IsConnected ? _gp.ThumbSticks.Right : Vector2.Zero;
        public float LeftTrigger => Enabled && !_consumed && _gp.IsConnected ? _gp.Triggers.Left : 0f;
        public float RightTrigger => Enabled && !_consumed && _gp.IsConnected ? _gp.Triggers.Right : 0f;
        /// <summary>
        /// One wheel notch is 120 units, and integer division truncates toward zero. A delta of 240
        /// gives 2 steps, while a partial delta of 60 gives 0.
        /// </summary>
        public int WheelSteps => Enabled && !_consumed ? (_ms.ScrollWheelValue - _pms.ScrollWheelValue) / 120 : 0;
        public bool RightPressed => Enabled && !_consumed && _ms.RightButton == ButtonState.Pressed && _pms.RightButton == ButtonState.Released;

        public NavDir Nav { get; private set; }
        public bool Confirm => !_consumed && (KeyPressed(Keys.Enter) || PadPressed(Buttons.A));
        public bool Back => !_consumed && (KeyPressed(Keys.Escape) || PadPressed(Buttons.B));
        public bool Tab => !_consumed && KeyPressed(Keys.Tab) && !Shift;
        public bool ShiftTab => !_consumed && KeyPressed(Keys.Tab) && Shift;
        /// <summary>
        /// Escape counts for both Back and PausePressed. Once a reader consumes after Back,
        /// PausePressed reads false for everyone else that frame.
        /// </summary>
        public bool PausePressed => !_consumed && (KeyPressed(Keys.Escape) || PadPressed(Buttons.Start));
        public bool Shift => _kb.IsKeyDown(Keys.LeftShift) || _kb.IsKeyDown(Keys.RightShift);

        // Tab navigation — LB/RB on the pad.
        public bool PrevTab => !_consumed && PadPressed(Buttons.LeftShoulder);
        public bool NextTab => !_consumed && PadPressed(Buttons.RightShoulder);

        // Characters typed this frame.
        private readonly System.Collections.Generic.List<char> _typed = new();
        /// <summary>
        /// Touched only under its own lock, since both OnTextInput and Update use it.
        /// </summary>
        private readonly System.Collections.Generic.List<char> _pendingTyped = new(); // filled by OnTextInput
        public System.Collections.Generic.IReadOnlyList<char> Typed => _consumed ? System.Array.Empty<char>() : _typed;

        public bool KeyPressed(Keys k) => Enabled && !_consumed && _kb.IsKeyDown(k) && !_pkb.IsKeyDown(k);
        public bool PadPressed(Buttons b) => Enabled && !_consumed && _gp.IsConnected && _gp.IsButtonDown(b) && !_pgp.IsButtonDown(b);

        // Fed from the window's text input; picked up on the next Update.
        public void OnTextInput(char c) { lock (_pendingTyped) _pendingTyped.Add(c); }

        // Claims this frame's input so later readers ignore it.
        private bool _consumed;
        /// <summary>
        /// Nav is a stored value rather than a guarded query, so Consume has to clear it
        /// explicitly.
        /// </summary>
        public void Consume() { _consumed = true; Nav = NavDir.None; }

        private NavDir _heldDir;
        private float _repeatTimer;

        public void Update(bool windowActive, float dt)
        {
            _consumed = false;
            // The current states become the previous ones before fresh reads. Without this step,
            // every edge query would compare a state with itself and never fire.
            _pkb = _kb; _pms = _ms; _pgp = _gp;
            // The keyboard reads as empty while the window is inactive. When disabled, the mouse
            // keeps its last state instead of jumping, and the pad reads as disconnected.
            _kb = Enabled && windowActive ? Keyboard.GetState() : default;
            _ms = Enabled ? Microsoft.Xna.Framework.Input.Mouse.GetState() : _pms;
            _gp = Enabled ? GamePad.GetState(PlayerIndex.One) : default;
            _typed.Clear();
            // Pending characters are always drained. They are kept only when the window is active
            // and input is enabled, so text typed while unfocused is dropped rather than delivered
            // later.
            lock (_pendingTyped) { if (windowActive && Enabled) _typed.AddRange(_pendingTyped); _pendingTyped.Clear(); }

            // Pad activity turns UsingPad on: A, B, dpad up/down, or the left stick past magnitude
            // 0.5 (0.25 is the squared length). Mouse movement or any key held turns it off. With
            // neither, it keeps its previous value.
            if (_gp.IsConnected && (_gp.Buttons.A == ButtonState.Pressed || _gp.Buttons.B == ButtonState.Pressed ||
                _gp.DPad.Up == ButtonState.Pressed || _gp.DPad.Down == ButtonState.Pressed || _gp.ThumbSticks.Left.LengthSquared() > 0.25f))
                UsingPad = true;
            else if (_ms.Position != _pms.Position || _kb.GetPressedKeyCount() > 0)
                UsingPad = false;

            var dir = HeldDir();
            Nav = NavDir.None;
            // A new direction fires at once and arms a 0.38 s delay, after which repeats fire
            // every 0.075 s. At 60 fps (dt about 0.0167), the second step lands about 23 frames
            // later and further steps every 5 frames. Releasing changes the direction to None,
            // which resets the cycle.
            if (dir != _heldDir) { _heldDir = dir; _repeatTimer = 0.38f; Nav = dir; }
            else if (dir != NavDir.None)
            {
                _repeatTimer -= dt;
                if (_repeatTimer <= 0f) { _repeatTimer = 0.075f; Nav = dir; }
            }
        }

        /// <summary>
        /// Priority runs arrow keys, then dpad, then left stick, so the keyboard wins over the pad.
        /// Within each source, Up beats Down, which beats Left, then Right.
        /// </summary>
        private NavDir HeldDir()
        {
            if (!Enabled) return NavDir.None;
            if (_kb.IsKeyDown(Keys.Up)) return NavDir.Up;
            if (_kb.IsKeyDown(Keys.Down)) return NavDir.Down;
            if (_kb.IsKeyDown(Keys.Left)) return NavDir.Left;
            if (_kb.IsKeyDown(Keys.Right)) return NavDir.Right;
            if (!_gp.IsConnected) return NavDir.None;
            if (_gp.DPad.Up == ButtonState.Pressed) return NavDir.Up;
            if (_gp.DPad.Down == ButtonState.Pressed) return NavDir.Down;
            if (_gp.DPad.Left == ButtonState.Pressed) return NavDir.Left;
            if (_gp.DPad.Right == ButtonState.Pressed) return NavDir.Right;
            var s = _gp.ThumbSticks.Left;
            // The stick is ignored below a magnitude of about 0.63 (0.4 squared). Above that, the
            // larger axis decides, and positive Y counts as up.
            if (s.LengthSquared() < 0.4f) return NavDir.None;
            if (MathF.Abs(s.X) > MathF.Abs(s.Y)) return s.X > 0 ? NavDir.Right : NavDir.Left;
            return s.Y > 0 ? NavDir.Up : NavDir.Down;
        }
    }
}
