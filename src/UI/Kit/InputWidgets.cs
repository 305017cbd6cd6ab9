/*
 * Provides four row controls (a stepped slider, an on/off toggle, a cycling selector and a
 * single-line text entry) that take navigation, activation, mouse and typed input from the
 * surrounding UI framework and draw inside their Bounds or ControlRect. In Slider, Toggle and
 * Selector, each change passes through one routine that updates the value and then calls the
 * optional OnChanged callback. TextBox gathers typed characters in Update only while focused, and
 * hands its text to OnSubmit when activated.
 */
using System;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// The game's native controls. Same family as the menu buttons — a recessed
/// trough and an ornate brass wheel — so the HUD reads as part of the game
/// rather than a debug overlay. Sizes are absolute UI pixels.
/// </summary>
public sealed class Slider : RowWidget
{
    /// <summary>
    /// Set divides by Step and Draw divides by Max - Min, so Step must be non-zero and Max must
    /// exceed Min.
    /// </summary>
    public float Min, Max, Step;
    public float Value;
    public Action<float>? OnChanged;
    /// <summary>
    /// The default format reads the value as a fraction, so 0.75 shows as "75%".
    /// </summary>
    public Func<float, string> Format = v => $"{MathF.Round(v * 100f)}%";

    public override bool ClickActivates => false;

    public Slider(string label, float min, float max, float step, float value, Action<float>? onChanged = null) : base(label)
    {
        Min = min;
        Max = max;
        Step = step;
        Value = value;
        OnChanged = onChanged;
    }

    private Rectangle Track(UiContext ui)
    {
        var r = ControlRect;
        var w = ui.Px(96f);
        // The track spans the control width minus the 96-unit value column and a 16-unit gap, 8
        // units high and centered vertically.
        return new Rectangle(r.X, r.Center.Y - ui.Px(4f), r.Width - w - ui.Px(16f), ui.Px(8f));
    }

    private void Set(UiContext ui, float v)
    {
        // Values snap to the nearest Step counted from Min: with Min 0 and Step 0.1, an input of
        // 0.43 rounds 4.3 to 4 and lands on 0.4, and is then clamped into range.
        v = Math.Clamp(MathF.Round((v - Min) / Step) * Step + Min, Min, Max);
        // This returns early when snapping lands on the current value, as when pressing Left at
        // Min or dragging within one step, so OnChanged fires only on real changes.
        if (MathF.Abs(v - Value) < 0.0001f) return;
        Value = v;
        OnChanged?.Invoke(v);
    }

    public override bool OnNav(UiContext ui, NavDir d)
    {
        if (d == NavDir.Left) { Set(ui, Value - Step); ui.Play("ui_hover"); return true; }
        if (d == NavDir.Right) { Set(ui, Value + Step); ui.Play("ui_hover"); return true; }
        return false;
    }

    public override void OnMouseDown(UiContext ui, Point p) => OnDrag(ui, p);

    public override void OnDrag(UiContext ui, Point p)
    {
        var t = Track(ui);
        // The mouse x becomes a fraction of the track width clamped to 0..1, so a point left of
        // the track gives Min and one past its right end gives Max, before Set snaps it.
        Set(ui, Min + Math.Clamp((p.X - t.X) / (float)t.Width, 0f, 1f) * (Max - Min));
    }

    public override void Draw(UiContext ui, bool focused)
    {
        DrawRowBase(ui, focused);
        var t = Track(ui);
        // This fraction drives both the width of the fill and the position of the handle.
        var f = (Value - Min) / (Max - Min);

        // Recessed trough.
        ui.Fill(new Rectangle(t.X - 1, t.Y - 1, t.Width + 2, t.Height + 2), UiTheme.FrameDim);
        ui.Fill(t, UiTheme.PanelInset);
        ui.Gradient(new Rectangle(t.X, t.Y, (int)(t.Width * f), t.Height), UiTheme.FrameBright, UiTheme.Frame);

        // Handle: a small brass medallion on the track, not a generic knob.
        var hs = ui.Px(focused ? 24f : 20f);
        // The handle is centered on the end of the fill.
        var h = new Rectangle(t.X + (int)(t.Width * f) - hs / 2, t.Center.Y - hs / 2, hs, hs);
        if (focused) ui.Glow(h.Center.ToVector2(), hs * 1.4f, UiTheme.Gold * 0.35f);
        // A dark glow under the handle gives it a shadow before the brass core is drawn on top.
        ui.Sb.Draw(ui.Skin.Glow, h, Color.Black * 0.6f);
        var core = h; core.Inflate(-ui.Px(3f), -ui.Px(3f));
        ui.Fill(core, focused ? UiTheme.FrameBright : UiTheme.Gold);
        ui.Outline(core, UiTheme.ButtonPrimaryBottom, Math.Max(1, ui.Px(2f)));

        var r = ControlRect;
        ui.TextIn(UiFonts.Body, Format(Value), new Rectangle(r.Right - ui.Px(96f), r.Y, ui.Px(96f) - ui.Px(12f), r.Height), UiTheme.Text, Align.Right);
    }
}

public sealed class Toggle : RowWidget
{
    public bool Value;
    public Action<bool>? OnChanged;

    public Toggle(string label, bool value, Action<bool>? onChanged = null) : base(label)
    {
        Value = value;
        OnChanged = onChanged;
    }

    /// <summary>
    /// Activation always flips the value and fires the callback.
    /// </summary>
    public override void OnActivate(UiContext ui) { Value = !Value; ui.Play("ui_click"); OnChanged?.Invoke(Value); }
    public override bool OnNav(UiContext ui, NavDir d)
    {
        // Either direction flips the toggle, rather than Left meaning off and Right meaning on.
        if (d is NavDir.Left or NavDir.Right) { OnActivate(ui); return true; }
        return false;
    }

    public override void Draw(UiContext ui, bool focused)
    {
        DrawRowBase(ui, focused);
        var r = ControlRect;
        var w = ui.Px(76f);
        var h = ui.Px(32f);
        var box = new Rectangle(r.X, r.Center.Y - h / 2, w, h);

        ui.Fill(box, Value ? new Color(70, 54, 26) : UiTheme.PanelInset);
        ui.Outline(box, focused ? UiTheme.FrameBright : UiTheme.Frame, Math.Max(1, ui.Px(2f)));

        var pad = ui.Px(5f);
        var ks = h - ui.Px(10f);
        // The knob sits at the right edge when on and the left edge when off, inset by pad.
        var knob = new Rectangle(Value ? box.Right - ks - pad : box.X + pad, box.Y + pad, ks, ks);
        ui.Fill(knob, Value ? UiTheme.Gold : UiTheme.TextMuted);
        if (Value) ui.Icon(ui.Skin.Icon("checkmark"), new Rectangle(knob.X + ui.Px(3f), knob.Y + ui.Px(3f), knob.Width - ui.Px(6f), knob.Height - ui.Px(6f)), UiTheme.ButtonPrimaryBottom);

        ui.TextIn(UiFonts.Small, Value ? "On" : "Off", new Rectangle(box.Right + ui.Px(16f), r.Y, ui.Px(80f), r.Height), Value ? UiTheme.Text : UiTheme.TextMuted);
    }
}

/// <summary>Cycles a fixed set of choices — resolution, window mode, quality.</summary>
public sealed class Selector : RowWidget
{
    public string[] Options;
    public int Index;
    public Action<int>? OnChanged;
    public override bool ClickActivates => false;

    public Selector(string label, string[] options, int index, Action<int>? onChanged = null) : base(label)
    {
        Options = options;
        // The clamp keeps the index valid, and an empty options array leaves it at 0.
        Index = Math.Clamp(index, 0, Math.Max(0, options.Length - 1));
        OnChanged = onChanged;
    }

    /// <summary>
    /// An empty list yields an empty string, so Draw never indexes into an empty array.
    /// </summary>
    public string Value => Options.Length == 0 ? "" : Options[Index];

    private void Step(UiContext ui, int d)
    {
        if (Options.Length == 0) return;
        // Adding Length before the modulo keeps a step back from 0 in range: with 3 options, (0 -
        // 1 + 3) % 3 = 2.
        Index = (Index + d + Options.Length) % Options.Length;
        ui.Play("ui_hover");
        // The callback fires even when a single option leaves Index unchanged.
        OnChanged?.Invoke(Index);
    }

    private (Rectangle left, Rectangle right) Arrows(UiContext ui)
    {
        var r = ControlRect;
        var s = ui.Px(34f);
        return (new Rectangle(r.X, r.Center.Y - s / 2, s, s), new Rectangle(r.Right - s - ui.Px(12f), r.Center.Y - s / 2, s, s));
    }

    public override bool OnNav(UiContext ui, NavDir d)
    {
        if (d == NavDir.Left) { Step(ui, -1); return true; }
        if (d == NavDir.Right) { Step(ui, 1); return true; }
        return false;
    }
    public override void OnActivate(UiContext ui) => Step(ui, 1);

    public override void OnMouseDown(UiContext ui, Point p)
    {
        var (l, rr) = Arrows(ui);
        if (l.Contains(p)) Step(ui, -1);
        else if (rr.Contains(p) || ControlRect.Contains(p)) Step(ui, 1);
    }

    public override void Draw(UiContext ui, bool focused)
    {
        DrawRowBase(ui, focused);
        var (l, r) = Arrows(ui);
        var c = focused ? UiTheme.FrameBright : UiTheme.Frame;
        var lh = l.Contains(ui.Input.Mouse);
        var rh = r.Contains(ui.Input.Mouse);
        ui.Icon(ui.Skin.Load("UI/ui-pack/Grey/Default/arrow_basic_w_small.png"), l, lh ? UiTheme.FrameBright : c);
        ui.Icon(ui.Skin.Load("UI/ui-pack/Grey/Default/arrow_basic_e_small.png"), r, rh ? UiTheme.FrameBright : c);

        var mid = new Rectangle(l.Right, Bounds.Y, r.X - l.Right, Bounds.Height);
        // The text is fitted to the space between the arrows, less 12 units of margin.
        ui.TextIn(UiFonts.Body, UiFonts.Body.Fit(Value, mid.Width - ui.Px(12f), ui.Scale), mid, UiTheme.Text, Align.Center);
    }
}

/// <summary>An inline text entry — join code, character name, seed.</summary>
public sealed class TextBox : Widget
{
    public string Text = "";
    public string Placeholder = "";
    public string? Caption;
    public int MaxLength = 24;
    public bool Masked;

    /// <summary>Characters allowed through.</summary>
    public Func<char, bool> Filter = c => c >= 32 && c < 127;
    public Action<string>? OnSubmit;
    public Action<string>? OnChanged;
    public bool Invalid;
    public override bool ClickActivates => false;

    public TextBox(string placeholder = "", string text = "")
    {
        Placeholder = placeholder;
        Text = text;
    }

    /// <summary>
    /// Activation submits the current text without clearing it.
    /// </summary>
    public override void OnActivate(UiContext ui) => OnSubmit?.Invoke(Text);

    public override void Update(UiContext ui, bool focused)
    {
        if (!focused) return;
        bool changed = false;
        foreach (var ch in ui.Input.Typed)
        {
            // Backspace removes the last character, and does nothing when the text is empty.
            if (ch == '\b')
            {
                if (Text.Length > 0)
                {
                    Text = Text[..^1];
                    changed = true;
                }
            }
            else if (ch != 127 && !char.IsControl(ch) && Text.Length < MaxLength && Filter(ch))
            {
                Text += ch;
                changed = true;
            }
        }
        if (changed)
        {
            // Any edit clears the Invalid flag, so the error frame disappears as soon as the user
            // types.
            Invalid = false;
            ui.Play("ui_type");
            OnChanged?.Invoke(Text);
        }
    }

    public override void Draw(UiContext ui, bool focused)
    {
        var box = Bounds;
        var captionH = 0;
        if (Caption != null)
        {
            // The caption takes a strip at the top, and the input box shrinks by that height.
            captionH = (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(6f);
            ui.Text(UiFonts.Small, Caption.ToUpperInvariant(), new Microsoft.Xna.Framework.Vector2(box.X + ui.Px(2f), box.Y), focused ? UiTheme.Gold : UiTheme.TextMuted);
            box = new Rectangle(box.X, box.Y + captionH, box.Width, box.Height - captionH);
        }

        // Frame color priority runs invalid, then focused, then hovered, then idle.
        var frame = Invalid ? UiTheme.Danger : focused ? UiTheme.FrameBright : Hovered ? UiTheme.Frame : UiTheme.FrameDim;
        if (focused) ui.Glow(box.Center.ToVector2(), box.Width * 0.6f, UiTheme.Gold * 0.06f);
        ui.Inset(box, frame);

        var pad = ui.Px(16f);
        // Masking shows one asterisk per character, so the trimming below measures the asterisks.
        var text = Masked ? new string('*', Text.Length) : Text;
        // Keep the tail of the text visible while editing — the caret lives at
        // the end, so that is where the user is working.
        var font = UiFonts.Body;
        // Leading characters are dropped until the text fits the box, less padding on both sides
        // and 10 units kept for the caret.
        while (text.Length > 0 && ui.Measure(font, text).X > box.Width - pad * 2 - ui.Px(10f))
            text = text[1..];

        // The placeholder shows only when unfocused with nothing left to display.
        if (text.Length == 0 && !focused)
        {
            ui.TextIn(font, Placeholder, box, UiTheme.TextDisabled, Align.Left, pad);
            return;
        }

        ui.TextIn(font, text, box, UiTheme.Text, Align.Left, pad);
        // The caret blinks, switching on or off each time ui.Time advances by 1/2.2, about 0.45.
        if (focused && (int)(ui.Time * 2.2) % 2 == 0)
        {
            // The caret sits just after the visible text, or at the left padding when the text is
            // empty.
            var cx = box.X + pad + (text.Length > 0 ? ui.Measure(font, text).X : 0) + ui.Px(3f);
            var ch = (int)(font.LineHeight(ui.Scale) * 0.8f);
            ui.Fill(new Rectangle((int)cx, box.Center.Y - ch / 2, Math.Max(2, ui.Px(3f)), ch), UiTheme.Gold);
        }
    }
}
