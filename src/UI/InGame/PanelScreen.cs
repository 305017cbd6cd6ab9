using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Buttons = Microsoft.Xna.Framework.Input.Buttons;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// Base for the in-game card panels (Inventory / Character / Quests). Besides the panel body it
/// draws a tab strip — the same sections are only a key-press away.
/// </summary>
public abstract class PanelScreen : MenuScreen
{
    /// <summary>The display names, in tab order.</summary>
    public static readonly string[] Names =
    {
        "Inventory", "Character", "Quests", "Crafting", "Guild", "PvP", "Map",
    };

    // The hotkey of each tab, in tab order.
    private static readonly Keys[] PanelKeys =
    {
        Keys.I, Keys.C, Keys.J, Keys.K, Keys.G, Keys.L, Keys.M,
    };

    /// <summary>Which tab this screen is — override in each panel.</summary>
    public abstract int PanelIndex { get; }

    protected PanelScreen(MenuFlow flow) : base(flow) { }

    public override void Update(UiContext ui)
    {
        // The gamepad Back button closes the panel directly, before tab hotkeys are checked.
        if (ui.Input.PadPressed(Buttons.Back))
        {
            ui.Input.Consume();
            ui.Play("ui_back");
            Close();
            return;
        }

        // The panel hotkeys jump tabs (or close on the current one); the previous/next tab inputs
        // flip. Typing into a text box is left alone.
        if (W.Focused is not Kit.TextBox)
        {
            for (int i = 0; i < PanelKeys.Length; i++)
            {
                if (ui.Input.KeyPressed(PanelKeys[i]))
                {
                    ui.Input.Consume();
                    // Pressing the hotkey of the open tab acts as a toggle and closes it.
                    if (i == PanelIndex) { ui.Play("ui_back"); Close(); }
                    else Flow.OpenPanel(i);
                    return;
                }
            }
        }
        // Previous wins if both are pressed in the same frame.
        int dir = ui.Input.PrevTab ? -1 : (ui.Input.NextTab ? 1 : 0);
        if (dir != 0)
        {
            ui.Input.Consume();
            ui.Play("ui_hover");
            // Adding Names.Length before the modulo keeps the index non-negative: from tab 0 going
            // back gives (0 - 1 + 7) % 7 = 6.
            Flow.OpenPanel((PanelIndex + dir + Names.Length) % Names.Length);
            return;
        }
        base.Update(ui);
    }

    /// <summary>
    /// Sealed so every panel draws the tab strip; panels change only the hints.
    /// </summary>
    protected sealed override void DrawFront(UiContext ui)
    {
        DrawTabStrip(ui);
        DrawHints(ui);
    }

    protected virtual void DrawHints(UiContext ui)
        => Hints(ui, ("Esc", "Close"));

    private void DrawTabStrip(UiContext ui)
    {
        var font = UiFonts.Small;
        int gap = ui.Px(26);
        float totalW = 0;
        // Each name carries one trailing gap, so the strip is centred including the gap after the
        // last tab.
        foreach (var n in Names) totalW += ui.Measure(font, n.ToUpperInvariant()).X + gap;

        // The shoulder-button labels only appear while a gamepad is in use.
        string prev = ui.Input.UsingPad ? "LB" : "";
        string next = ui.Input.UsingPad ? "RB" : "";
        float x = ui.Screen.Width / 2f - totalW / 2f;
        float y = ui.Screen.Height / 2f - ui.Px(390);   // just above the panel's top edge
        if (prev.Length > 0)
            ui.Text(font, prev, new Vector2(x - ui.Measure(font, prev).X - gap, y),
                    UiTheme.TextMuted);

        for (int i = 0; i < Names.Length; i++)
        {
            string t = Names[i].ToUpperInvariant();
            var m = ui.Measure(font, t);
            bool cur = i == PanelIndex;
            if (cur)
            {
                // A gold underline under the current tab.
                ui.Fill(new Rectangle((int)x - ui.Px(8), (int)(y + m.Y + ui.Px(3)),
                                      (int)m.X + ui.Px(16), ui.Px(3)),
                        UiTheme.Gold);
            }
            ui.Text(font, t, new Vector2(x, y), cur ? UiTheme.Gold : UiTheme.TextMuted);
            x += m.X + gap;
        }
        if (next.Length > 0)
            ui.Text(font, next, new Vector2(x, y), UiTheme.TextMuted);
    }
}
