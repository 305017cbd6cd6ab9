/*
 * Owners position widgets by setting Bounds, and a WidgetGroup routes one frame of UiInput to
 * them. It finds the topmost hovered widget and tracks one pressed widget from mouse down to
 * release. It moves focus by mouse, arrows, Tab or shoulder-free pad navigation, and fires
 * OnActivate on a completed click or Confirm. Afterwards it updates each visible widget and
 * requests a tooltip. Draw paints in list order, so later items sit on top, which matches hover
 * hit-testing that scans from the end. Label and Button are concrete widgets.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.Kit
{
    public abstract class Widget
    {
        public Rectangle Bounds;
        public bool Visible = true;
        public bool Enabled = true;
        public string? Tooltip;

        public bool Hovered { get; internal set; }
        public bool Pressed { get; internal set; }

        public abstract void Draw(UiContext ui, bool focused);
        public virtual bool Focusable => Enabled && Visible;

        // Whether releasing the mouse over the pressed widget activates it.
        public virtual bool ClickActivates => true;

        public virtual void Update(UiContext ui, bool focused) { }
        public virtual bool OnNav(UiContext ui, NavDir d) => false;
        public virtual void OnActivate(UiContext ui) { }
        public virtual void OnMouseDown(UiContext ui, Point p) { }
        public virtual void OnDrag(UiContext ui, Point p) { } // left button still held on this widget
    }

    public sealed class WidgetGroup
    {
        public readonly List<Widget> Items = new();
        public Widget? Focused { get; private set; }
        /// <summary>
        /// Holds the widget that took the mouse down. It keeps receiving OnDrag while the button is
        /// held, even if the pointer leaves it, and hover does not move focus during that time.
        /// </summary>
        private Widget? _pressed;

        public T Add<T>(T w) where T : Widget { Items.Add(w); return w; }

        /// <summary>
        /// The hover sound plays only when a context is passed and the target is non-null.
        /// FocusFirst sets focus silently, which is how OnEnter picks an initial focus without a
        /// sound.
        /// </summary>
        public void Focus(Widget? w, UiContext? ui = null)
        {
            if (ReferenceEquals(w, Focused)) return;
            Focused = w;
            if (ui != null && w != null) ui.Play("ui_hover");
        }

        public void FocusFirst()
        {
            foreach (var w in Items) if (w.Focusable) { Focused = w; return; }
        }

        public void Update(UiContext ui)
        {
            var input = ui.Input;
            // Focus is dropped from a widget that became hidden or disabled, so the next
            // navigation press restarts from the first focusable item.
            if (Focused is { Focusable: false }) Focused = null;

            Widget? hovered = null;
            // Scanning from the end picks the last-added widget under the pointer, which is the
            // one drawn on top. A disabled widget is never marked Hovered, but it still blocks
            // widgets beneath it.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                var w = Items[i];
                if (w.Visible && w.Bounds.Contains(input.Mouse)) { hovered = w; break; }
            }
            foreach (var w in Items) w.Hovered = ReferenceEquals(w, hovered) && w.Enabled;

            if (input.MouseMoved && hovered != null && hovered.Focusable && !ReferenceEquals(hovered, Focused) && _pressed == null)
                Focus(hovered, ui);

            if (input.LeftPressed && hovered != null && hovered.Focusable)
            {
                Focus(hovered, ui);
                _pressed = hovered;
                hovered.OnMouseDown(ui, input.Mouse);
            }

            if (_pressed != null)
            {
                if (input.LeftDown) _pressed.OnDrag(ui, input.Mouse);
                else
                {
                    // A click activates only if the button is released over the same widget that
                    // was pressed. Releasing anywhere else cancels the click.
                    if (ReferenceEquals(hovered, _pressed) && _pressed.ClickActivates && _pressed.Enabled) _pressed.OnActivate(ui);
                    _pressed = null;
                }
            }
            // Pressed stays true only while the pointer remains over the pressed widget, so
            // dragging off drops the button's pushed-down look.
            foreach (var w in Items) w.Pressed = ReferenceEquals(w, _pressed) && ReferenceEquals(hovered, w);

            if (input.Nav != NavDir.None)
            {
                // With nothing focused, the first nav step only selects the first focusable
                // widget. Otherwise the focused widget gets first claim through OnNav, and focus
                // moves only when it returns false.
                if (Focused == null) FocusFirstAndPlay(ui);
                else if (!Focused.OnNav(ui, input.Nav)) MoveFocus(ui, input.Nav);
            }
            if (input.Tab) Cycle(ui, +1);
            if (input.ShiftTab) Cycle(ui, -1);

            // Runs after navigation, so a nav step and Confirm in the same frame act on the newly
            // focused widget.
            if (input.Confirm && Focused != null && Focused.Enabled) Focused.OnActivate(ui);

            foreach (var w in Items)
                if (w.Visible) w.Update(ui, ReferenceEquals(w, Focused));

            // Centralised tooltip query: hovered widget wins on mouse, focused widget on gamepad.
            var tip = hovered?.Tooltip;
            // Mouse hover takes precedence. The focused widget's tooltip is used only in pad mode
            // and when the hovered widget has none.
            if (tip != null && hovered!.Visible) ui.RequestTooltip(tip, hovered.Bounds);
            else if (input.UsingPad && Focused?.Tooltip is { } ft) ui.RequestTooltip(ft, Focused.Bounds);
        }

        private void FocusFirstAndPlay(UiContext ui)
        {
            foreach (var w in Items) if (w.Focusable) { Focus(w, ui); return; }
        }

        private void Cycle(UiContext ui, int step)
        {
            var list = Items.FindAll(w => w.Focusable);
            if (list.Count == 0) return;
            // With nothing focused, Tab lands on the first item and Shift-Tab on the last.
            int i = Focused == null ? (step > 0 ? -1 : list.Count) : list.IndexOf(Focused);
            // C# % keeps the dividend's sign, hence the added count and the second modulo. With 4
            // focusable items, Shift-Tab from index 0 gives ((0-1)%4+4)%4 = 3. With nothing
            // focused, i starts at 4 (Shift-Tab lands on 3) or at -1 (Tab lands on 0).
            i = ((i + step) % list.Count + list.Count) % list.Count;
            Focus(list[i], ui);
        }

        // Directional focus by nearest candidate in the requested direction; ties favour aligned rows.
        private void MoveFocus(UiContext ui, NavDir d)
        {
            // Each candidate scores its distance along the direction plus its sideways offset,
            // weighted 0.5 when the bounds overlap on the cross axis and 3 otherwise. Moving Down,
            // an overlapping widget 100 px below scores 100, while a non-overlapping one 60 px
            // below and 40 px aside scores 60+120=180. Centers less than 2 px ahead are skipped.
            var from = Focused!.Bounds.Center.ToVector2();
            var dir = d switch { NavDir.Up => -Vector2.UnitY, NavDir.Down => Vector2.UnitY, NavDir.Left => -Vector2.UnitX, _ => Vector2.UnitX };
            Widget? best = null;
            float bestScore = float.MaxValue;
            foreach (var w in Items)
            {
                if (ReferenceEquals(w, Focused) || !w.Focusable) continue;
                var to = w.Bounds.Center.ToVector2() - from;
                float along = Vector2.Dot(to, dir);
                if (along <= 2f) continue;
                float lateral = MathF.Abs(dir.X != 0 ? to.Y : to.X);
                bool aligned = dir.X != 0
                    ? w.Bounds.Bottom > Focused.Bounds.Top && w.Bounds.Top < Focused.Bounds.Bottom
                    : w.Bounds.Right > Focused.Bounds.Left && w.Bounds.Left < Focused.Bounds.Right;
                float score = along + lateral * (aligned ? 0.5f : 3f);
                if (score < bestScore) { bestScore = score; best = w; }
            }
            if (best != null) { Focus(best, ui); return; }
            // When nothing lies in the requested direction, Up and Down fall back to Tab order
            // with wrap-around. Left and Right leave focus where it is.
            if (d is NavDir.Up or NavDir.Down) Cycle(ui, d == NavDir.Down ? 1 : -1);
        }

        public void Draw(UiContext ui)
        {
            foreach (var w in Items)
                if (w.Visible) w.Draw(ui, ReferenceEquals(w, Focused));
        }
    }

    public sealed class Label : Widget
    {
        public string Text;
        public UiFont? Font;
        public Color Color = UiTheme.Text;
        public Align Align;
        /// <summary>
        /// A Label is never focusable, even when enabled, so navigation, Tab and clicks pass over
        /// it.
        /// </summary>
        public override bool Focusable => false;

        public Label(string text, UiFont? font = null, Align align = Align.Left) { Text = text; Font = font; Align = align; }

        public override void Draw(UiContext ui, bool focused)
            => ui.TextIn(Font ?? UiFonts.Body, Text, Bounds, Color, Align);
    }

    public class Button : Widget
    {
        public string? Text;
        public Texture2D? Icon;
        public ButtonStyle Style;
        public bool Selected;
        public UiFont? Font;
        public Action? OnClick;
        public string ClickSound = "ui_click";

        /// <summary>
        /// _hoverT eases toward 1 while focused at 8 per second, reaching full in 0.125 s. _flash
        /// starts at 1 on activation and decays at 5 per second.
        /// </summary>
        private float _hoverT;
        private float _flash;

        public Button(string? text, Action? onClick = null, ButtonStyle style = ButtonStyle.Normal)
        { Text = text; OnClick = onClick; Style = style; }

        public override void OnActivate(UiContext ui)
        {
            if (ClickSound.Length > 0) ui.Play(ClickSound);
            _flash = 1f;
            OnClick?.Invoke();
        }

        public override void Update(UiContext ui, bool focused)
        {
            _hoverT = MathHelper.Clamp(_hoverT + (focused ? 1 : -1) * ui.Dt * 8f, 0f, 1f);
            _flash = MathF.Max(0f, _flash - ui.Dt * 5f);
        }

        public override void Draw(UiContext ui, bool focused)
        {
            var r = Bounds;
            // The face drops 2 scaled px while pressed and during the first 0.08 s of the flash,
            // while _flash is still above 0.6.
            if (Pressed || _flash > 0.6f) r.Offset(0, ui.Px(2f));
            float hot = Enabled ? _hoverT : 0f;

            Color tl, br;
            switch (Style)
            {
                case ButtonStyle.Primary:
                    (tl, br) = (UiTheme.ButtonPrimaryTop, UiTheme.ButtonPrimaryBottom);
                    break;
                case ButtonStyle.Danger:
                    (tl, br) = (UiTheme.ButtonDangerTop, UiTheme.ButtonDangerBottom);
                    break;
                case ButtonStyle.Tab when Selected:
                    (tl, br) = (UiTheme.ButtonPrimaryTop, UiTheme.ButtonPrimaryBottom);
                    break;
                default:
                    (tl, br) = (UiTheme.ButtonTop, UiTheme.ButtonBottom);
                    break;
            }
            // At full hover, Normal and Tab buttons blend 90% toward the hover color, but Primary
            // and Danger blend only 45%, so they keep their own hue.
            tl = Color.Lerp(tl, UiTheme.ButtonHoverTop, hot * (Style is ButtonStyle.Normal or ButtonStyle.Tab ? 0.9f : 0.45f));
            br = Color.Lerp(br, UiTheme.ButtonHoverBottom, hot * 0.6f);
            if (!Enabled) { tl = Color.Lerp(tl, Color.Black, 0.35f); br = Color.Lerp(br, Color.Black, 0.35f); }

            if (hot > 0.01f) ui.Glow(r.Center.ToVector2(), r.Width * 0.62f, UiTheme.Gold * (0.10f * hot));

            // Main fill + top sheen, one border, brightening when hot.
            int k = ui.FrameK;
            // The base fill takes the bottom color. The top color is then laid as a vertical
            // gradient over the upper three quarters of the area, inset by twice the frame
            // thickness.
            ui.Skin.DrawNine(ui.Sb, ui.Skin.Fill(FrameStyle.Button), r, Skin.FrameMargin, k, br);
            var inner = r;
            inner.Inflate(-2 * k, -2 * k);
            ui.Sb.Draw(ui.Skin.GradientV, new Rectangle(inner.X, inner.Y, inner.Width, inner.Height * 3 / 4), tl);

            // An unselected Tab gets the dim frame and muted text, so the selected tab stands out
            // even without hover.
            var frameCol = (Style == ButtonStyle.Tab && !Selected) ? UiTheme.FrameDim : UiTheme.Frame;
            frameCol = Color.Lerp(frameCol, UiTheme.FrameBright, hot);
            if (!Enabled) frameCol = UiTheme.FrameDim * 0.7f;
            ui.Frame(r, FrameStyle.Button, frameCol);

            var font = Font ?? UiFonts.Body;
            var col = Enabled ? Color.Lerp(Style == ButtonStyle.Tab && !Selected ? UiTheme.TextMuted : UiTheme.Text, UiTheme.FrameBright, hot * 0.7f) : UiTheme.TextDisabled;
            if (Icon != null)
            {
                // The icon is a square half the button's height.
                int s = (int)(r.Height * 0.5f);
                if (string.IsNullOrEmpty(Text))
                {
                    ui.Icon(Icon, new Rectangle(r.Center.X - s / 2, r.Center.Y - s / 2, s, s), col);
                }
                else
                {
                    // Measure the actual text so short labels ("X") don't open a huge icon↔text gap, and
                    // center the icon+text pair as a group.
                    float tw = ui.Measure(font, Text!).X;
                    int gap = ui.Px(12f);
                    // The icon, gap and text are centered as one group. For example, with an icon
                    // of 20, a gap of 12 and text 50 wide, the group is 82 wide and starts 41 px
                    // left of the center.
                    int startX = (int)(r.Center.X - (s + gap + tw) / 2f);
                    ui.Icon(Icon, new Rectangle(startX, r.Center.Y - s / 2, s, s), col);
                    ui.TextIn(font, Text!, new Rectangle(startX + s + gap, r.Y, (int)tw + 2, r.Height), col, Align.Left);
                }
            }
            else
            {
                // Text is fitted to the width minus a 24 px scaled margin, then centered.
                ui.TextIn(font, font.Fit(Text!, r.Width - ui.Px(24f), ui.Scale), r, col, Align.Center);
            }
        }
    }

    public sealed class IconButton : Button
    {
        /// <summary>
        /// The empty text sends Draw down the icon-only branch, which centers the icon alone.
        /// </summary>
        public IconButton(Texture2D icon, Action? onClick = null, string? tooltip = null) : base("", onClick)
        { Icon = icon; Tooltip = tooltip; }
    }
}
