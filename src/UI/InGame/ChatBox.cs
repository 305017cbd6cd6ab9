using System;
using System.Collections.Generic;
using Cross_platform.Game.UI.Kit;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// Chat. Closed, it fades lines out and only watches for Enter.
/// Open — Enter — it takes the typing turn: printable keys append, Enter sends,
/// Escape closes, and the field consumes input so movement and skills freeze behind it.
/// </summary>
public sealed class ChatBox
{
    public const int MaxHistory = 200;
    public int VisibleLines = 8;
    public float FadeAfter = 10f;     // seconds a closed line stays on screen
    public int MaxLength = 120;

    public Action<string>? OnSend;

    /// Where the box lives; the screen may supply this, otherwise a default layout is used.
    public Func<UiContext, Rectangle>? Area;

    private readonly List<Line> _lines = new();
    private string _input = "";
    private int _scroll;                 // lines scrolled back from the newest
    private double _openedAt;
    private double _now;                 // the clock the renderer was last handed

    public bool IsOpen { get; private set; }

    /// True while the player is typing — the screen routes movement input elsewhere.
    public bool CapturesKeyboard => IsOpen;

    public void Add(string from, string text, Microsoft.Xna.Framework.Color? color = null)
    {
        // Stamped with the last clock seen, not a fresh one, so fade age is measured against the
        // same _now Draw uses.
        _lines.Add(new Line(from, text, color ?? UiTheme.Text, _now));
        // History is capped by dropping the oldest line, so _lines never holds more than
        // MaxHistory entries.
        if (_lines.Count > MaxHistory) _lines.RemoveAt(0);
        // Scrolled back, each new line shifts the view one further from the newest so the same
        // messages stay in place; at the bottom (0) the view follows new lines.
        if (_scroll > 0) _scroll++;       // keep reading position as new lines land
    }

    public void AddSystem(string text) => Add("", text, UiTheme.Gold);

    public void Open(UiContext ui)
    {
        if (IsOpen) return;
        IsOpen = true;
        _input = "";
        _scroll = 0;
        _openedAt = ui.Time;
    }

    public void Close()
    {
        IsOpen = false;
        _input = "";
        _scroll = 0;
    }

    /// The unsent text, so the screen can carry it across a reload.
    public string Draft
    {
        get => _input;
        set => _input = value ?? "";
    }

    public void Update(UiContext ui)
    {
        _now = ui.Time;
        var input = ui.Input;

        if (!IsOpen)
        {
            if (input.KeyPressed(Keys.Enter))
            {
                Open(ui);
                input.Consume();
            }
            return;
        }

        // Skip typed text on the frame the box opened, so the opening Enter isn't taken as text.
        if (ui.Time - _openedAt > 0.0001)
        {
            foreach (var ch in input.Typed)
            {
                // Backspace arrives as a typed '\b' character and removes one char; other control
                // characters are dropped, and text beyond MaxLength is ignored.
                if (ch == '\b') { if (_input.Length > 0) _input = _input[..^1]; }
                else if (!char.IsControl(ch) && _input.Length < MaxLength) _input += ch;
            }
        }

        if (input.KeyPressed(Keys.Enter))
        {
            // Whitespace-only input closes the box without sending anything.
            var text = _input.Trim();
            if (text.Length > 0) OnSend?.Invoke(text);
            Close();
        }
        else if (input.KeyPressed(Keys.Escape))
        {
            Close();
        }
        else
        {
            // PageUp/Down and the wheel read back through history.
            int back = Math.Max(0, _lines.Count - VisibleLines);
            // Clamped so scrolling never goes past the newest line (0) or further back than leaves
            // a full page shown: with 30 lines and 8 visible, back is at most 22.
            _scroll = Math.Clamp(_scroll + input.WheelSteps
                + (input.KeyPressed(Keys.PageUp) ? VisibleLines : 0)
                - (input.KeyPressed(Keys.PageDown) ? VisibleLines : 0), 0, back);
        }

        // Runs after every open-frame branch, including the ones that just closed the box, so the
        // closing Enter or Escape is not seen by anything below.
        input.Consume();   // typing while chatting never reaches the skills/app below
    }

    /// Where the lines and the entry box go when no screen supplies its own layout.
    private Rectangle DefaultArea(UiContext ui)
    {
        int width = ui.Px(620);
        // Each line takes 1.25 times the font height, matching lineH in Draw; the extra 70 px
        // leaves room for the entry box and its gap.
        int height = (int)(UiFonts.Small.LineHeight(ui.Scale) * 1.25f * VisibleLines) + ui.Px(70);
        return new Rectangle(ui.Px(24), ui.Screen.Height - ui.Px(260) - height, width, height);
    }

    public void Draw(UiContext ui)
    {
        _now = ui.Time;
        var box = Area?.Invoke(ui) ?? DefaultArea(ui);
        float lineH = UiFonts.Small.LineHeight(ui.Scale) * 1.25f;
        int pad = ui.Px(14);
        int entryH = ui.Px(48);

        var log = new Rectangle(box.X, box.Y, box.Width, box.Height - entryH - ui.Px(8));
        if (IsOpen)
        {
            ui.Fill(log, UiTheme.PanelBottom * 0.78f);
            ui.Outline(log, UiTheme.FrameDim * 0.8f, Math.Max(1, ui.Px(2)));
        }

        // Newest at the bottom, growing upward. Closed = fading; open = scrollable.
        float bottom = log.Bottom - pad;
        int skipped = 0, shown = 0;
        float wrapWidth = log.Width - pad * 2;

        for (int i = _lines.Count - 1; i >= 0 && shown < VisibleLines; i--)
        {
            // Only the open box honours _scroll; closed, it always shows the newest messages.
            if (IsOpen && skipped < _scroll) { skipped++; continue; }

            var line = _lines[i];
            float alpha = 1f;
            if (!IsOpen)
            {
                float age = (float)(_now - line.Time);
                // Full opacity until 1.5 s before FadeAfter, then linear to zero: with FadeAfter
                // 10, a 9.25 s old line draws at alpha 0.5.
                alpha = Math.Clamp((FadeAfter - age) / 1.5f, 0f, 1f);
                // Lines are visited newest first, so once one has fully faded every older one has
                // too.
                if (alpha <= 0f) break;
            }

            string prefix = line.From.Length > 0 ? line.From + ": " : "";
            var lines = UiFonts.Small.Wrap(prefix + line.Text, wrapWidth, ui.Scale);

            // Draw this message's wrapped lines bottom-up, its sender name in the accent color.
            for (int l = lines.Count - 1; l >= 0 && shown < VisibleLines; shown++, l--)
            {
                bottom -= lineH;
                var position = new Microsoft.Xna.Framework.Vector2(log.X + pad, bottom);
                if (l == 0 && prefix.Length > 0)
                {
                    var head = lines[0];
                    // If wrapping split the sender prefix itself, only the part on the first row
                    // is coloured as the sender.
                    var sender = head.Length >= prefix.Length ? prefix : head;
                    ui.Text(UiFonts.Small, sender, position, UiTheme.Accent * alpha);
                    ui.Text(UiFonts.Small, head[sender.Length..], position
                        + new Microsoft.Xna.Framework.Vector2(
                            ui.Measure(UiFonts.Small, sender).X, 0), line.Color * alpha);
                }
                else
                {
                    ui.Text(UiFonts.Small, lines[l], position, line.Color * alpha);
                }
            }
        }

        if (!IsOpen) return;

        // --- the entry box ------------------------------------------------------
        var entry = new Rectangle(box.X, box.Bottom - entryH, box.Width, entryH);
        ui.Inset(entry, UiTheme.Frame);
        const string tag = "SAY";
        ui.TextIn(UiFonts.Small, tag, new Rectangle(entry.X, entry.Y, ui.Px(64), entry.Height),
            UiTheme.Gold, Align.Center);
        var text = new Rectangle(entry.X + ui.Px(64), entry.Y, entry.Width - ui.Px(76), entry.Height);
        var shownInput = _input;
        // Drops characters from the front until the text fits, so the end being typed stays
        // visible.
        while (shownInput.Length > 0
            && ui.Measure(UiFonts.Small, shownInput).X > text.Width - ui.Px(12))
            shownInput = shownInput[1..];
        ui.TextIn(UiFonts.Small, shownInput, text, UiTheme.Text, Align.Left);

        // A caret, so the player can see the box is live.
        if ((int)(ui.Time * 2.2) % 2 == 0)
        {
            float caretX = text.X + (shownInput.Length > 0
                ? ui.Measure(UiFonts.Small, shownInput).X : 0) + ui.Px(3);
            int caretH = (int)(UiFonts.Small.LineHeight(ui.Scale) * 0.8f);
            ui.Fill(new Rectangle((int)caretX, entry.Center.Y - caretH / 2,
                Math.Max(2, ui.Px(2)), caretH), UiTheme.Gold);
        }

        if (_scroll > 0)
        {
            ui.Text(UiFonts.Small, $"+{_scroll} newer", new Microsoft.Xna.Framework.Vector2(
                    log.Right - pad, log.Y + pad / 2), UiTheme.TextMuted, Align.Right);
        }
    }

    private sealed record Line(string From, string Text, Microsoft.Xna.Framework.Color Color, double Time);
}
