using System;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Screens;

/// <summary>Shared behaviour for the bordered-panel menus: a titled parchment panel
/// and a hint bar along the bottom.</summary>
public abstract class MenuScreen : UiScreen
{
    /// <summary>
    /// Subclasses push and pop screens and reach the updater through this flow.
    /// </summary>
    protected readonly MenuFlow Flow;
    protected MenuScreen(MenuFlow flow) => Flow = flow;

    /// <summary>Draw the titled parchment panel and return the content area inside it
    /// (below the title and divider).</summary>
    protected Rectangle DrawTitledPanel(UiContext ui, Rectangle panel, string title, string? subtitle = null)
    {
        ui.Panel(panel);
        // These offsets must match ContentArea exactly, or hand-built layouts would drift away
        // from the drawn title and divider.
        int y = panel.Y + ui.Px(34);
        ui.Text(UiFonts.Title, title, new Vector2(panel.Center.X, y), UiTheme.Gold, Align.Center);
        y += (int)UiFonts.Title.LineHeight(ui.Scale) + ui.Px(6);
        // The divider width is capped at 560 px and shrinks on panels narrower than 680 px,
        // keeping a 60 px margin on each side.
        ui.Divider(panel.Center.X, y, Math.Min(panel.Width - ui.Px(120), ui.Px(560)), UiTheme.Frame);
        y += ui.Px(18);
        if (subtitle != null)
        {
            ui.Text(UiFonts.Small, subtitle, new Vector2(panel.Center.X, y), UiTheme.TextMuted, Align.Center);
            y += (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(10);
        }
        // The content inset is 56 px on each side, which is why 112 px is taken from the width.
        return new Rectangle(panel.X + ui.Px(56), y + ui.Px(10), panel.Width - ui.Px(112),
                             panel.Bottom - y - ui.Px(40));
    }

    /// <summary>Content area under the title divider, for layouts computed by hand.</summary>
    protected Rectangle ContentArea(UiContext ui, Rectangle panel, bool subtitle = false)
    {
        // This repeats the steps of DrawTitledPanel without drawing anything, so Layout can
        // compute the same content rectangle before the panel is drawn. Change both places
        // together.
        int y = panel.Y + ui.Px(34) + (int)UiFonts.Title.LineHeight(ui.Scale) + ui.Px(6) + ui.Px(18);
        if (subtitle) y += (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(10);
        return new Rectangle(panel.X + ui.Px(56), y + ui.Px(10), panel.Width - ui.Px(112),
                             panel.Bottom - y - ui.Px(40));
    }

    /// <summary>A small gold section heading, left-aligned, underlined across its column.</summary>
    protected static void Section(UiContext ui, string text, int x, int y, int w)
    {
        ui.Text(UiFonts.Small, text.ToUpperInvariant(), new Vector2(x, y), UiTheme.Gold, Align.Left);
        int line = y + (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(4);
        // The rule is kept at least 1 px tall so it stays visible at small UI scales.
        ui.Fill(new Rectangle(x, line, w, Math.Max(1, ui.Px(2))), UiTheme.FrameDim * 0.8f);
    }

    /// <summary>Bottom hint bar: right-aligned, keycap-styled, like an engraved control guide.</summary>
    protected static void Hints(UiContext ui, params (string key, string action)[] hints)
    {
        float x = ui.Screen.Width - ui.Px(40);
        float y = ui.Screen.Height - ui.Px(48);
        // Pairs are walked backwards, drawing right to left, so the first pair given ends up
        // leftmost and the list reads in the order it was passed.
        for (int i = hints.Length - 1; i >= 0; i--)
        {
            var (key, action) = hints[i];
            // A pad glyph instead of the key name when the controller drove the menu
            // last, matching how the bindings themselves follow the active device.
            if (ui.Input.UsingPad)
                key = key switch { "Enter" => "A", "Esc" => "B", "Q / E" => "LB / RB", _ => key };
            float aw = ui.Measure(UiFonts.Small, action).X;
            ui.Text(UiFonts.Small, action, new Vector2(x - aw, y), UiTheme.TextMuted, Align.Left);
            x -= aw + ui.Px(10);

            float kw = ui.Measure(UiFonts.Small, key).X;
            var cap = new Rectangle((int)(x - kw - ui.Px(16)), (int)y - ui.Px(5),
                                    (int)kw + ui.Px(16), (int)UiFonts.Small.LineHeight(ui.Scale) + ui.Px(6));
            ui.Fill(cap, UiTheme.PanelInset * 0.9f);
            ui.Outline(cap, UiTheme.FrameDim, Math.Max(1, ui.Px(2)));
            ui.TextIn(UiFonts.Small, key, cap, UiTheme.Text, Align.Center);
            // Each keycap leaves a 28 px gap before the next pair's action text.
            x = cap.X - ui.Px(28);
        }
    }
}
