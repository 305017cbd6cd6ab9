/*
 * Builds the landing menu. The constructor adds six buttons to the widget list; each one pushes
 * another screen onto the menu flow or asks the flow to play or quit. Layout stacks the visible
 * buttons in a centred column. DrawBack paints a breathing glow, the shadowed title, a divider and
 * a tagline. DrawFront adds a version footer and the key hints. A back press goes through the Quit
 * button, so Esc leads to the same confirm dialog instead of quitting outright.
 */
using System;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net.Client;
using Cross_platform.Shared;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.Screens;

/// <summary>The landing menu: title, the menu entries, version footer. Driven entirely by
/// buttons and NAV keys.</summary>
public sealed class MainMenuScreen : MenuScreen
{
    private readonly Button _online;
    readonly Button _play, _multi, _settings, _credits, _quit;

    public MainMenuScreen(MenuFlow flow) : base(flow)
    {
        _online = W.Add(new Button("Play online", () => flow.Push(new OnlineScreen(flow)), ButtonStyle.Primary)
            { Tooltip = "Sign in with your account and pick a world." });
        // Solo play and address-based multiplayer are hidden when ClientDefaults.Official is set.
        // Layout gives hidden buttons no slot, so the column closes up around them.
        _play = W.Add(new Button("Play solo", flow.RequestPlay)
            { Tooltip = "Developer build: a local world, the real server in-process.",
              Visible = !ClientDefaults.Official });
        _multi = W.Add(new Button("Host / join by address", () => flow.Push(new MultiplayerScreen(flow)))
            { Tooltip = "Developer build: host a LAN game or join by IP.",
              Visible = !ClientDefaults.Official });
        _settings = W.Add(new Button("Settings", () => flow.Push(new SettingsScreen(flow, SettingsScreen.Tab.Video))));
        _credits = W.Add(new Button("Credits", () => flow.Push(new CreditsScreen(flow))));
        _quit = W.Add(new Button("Quit", () => flow.Push(new ConfirmDialog(flow, "Quit game?",
            "Leave Weather Veins and return to the desktop.", "Quit", flow.RequestQuit, danger: true))));
    }

    protected override void Layout(UiContext ui)
    {
        // All sizes go through ui.Px so they follow the UI scale, and x centres the 440-unit-wide
        // column horizontally.
        int w = ui.Px(440), h = ui.Px(66), gap = ui.Px(16);
        int x = ui.Screen.Width / 2 - w / 2;
        // Sit it a touch above centre so the page has weight at the bottom too.
        int y = (int)(ui.Screen.Height * 0.5f) - ui.Px(20);
        // The array order is the top-to-bottom order on screen. With all six buttons visible at
        // scale 1, they start at half height minus 20 and step 82 each, plus 10 more after the
        // first.
        foreach (var b in new[] { _online, _play, _multi, _settings, _credits, _quit })
            if (b.Visible)
            {
                b.Bounds = new Rectangle(x, y, w, h);
                y += h + gap;
                if (b == _online) y += ui.Px(10); // a little break under the headline action
            }
    }

    protected override void DrawBack(UiContext ui)
    {
        Vector2 c = new(ui.Screen.Width / 2f, ui.Screen.Height * 0.27f);

        // Ambient glow behind the title, breathing.
        float breathe = 0.85f + 0.15f * MathF.Sin((float)ui.Time * 0.9f);
        // breathe swings between 0.7 and 1.0, so the glow alpha pulses between 0.07 and 0.10 of
        // FadeIn.
        ui.Glow(c, ui.Px(560), new Color(0xC8, 0x8C, 0x3C) * (0.10f * breathe * FadeIn));

        // Shadowed title: a soft drop behind keeps it readable on busy scenery.
        Vector2 size = ui.Measure(UiFonts.Huge, "WEATHER VEINS");
        Vector2 at = new(c.X - size.X / 2, c.Y - size.Y / 2);
        // Eight copies are offset 3 units at 45-degree steps around the title, forming a soft
        // outline. They are drawn before the main title so that it lands on top.
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI * 2 / 8f;
            Vector2 o = new Vector2(MathF.Cos(a), MathF.Sin(a)) * ui.Px(3);
            UiFonts.Huge.Draw(ui.Sb, "WEATHER VEINS", at + o, new Color(0x78, 0x46, 0x14) * (0.35f * FadeIn), ui.Scale, false);
        }
        UiFonts.Huge.Draw(ui.Sb, "WEATHER VEINS", at, Color.Lerp(UiTheme.Gold, UiTheme.FrameBright, 0.3f) * FadeIn, ui.Scale, true);

        // The divider sits 14 units under the title's measured bottom, and the tagline is centred
        // 22 units below it.
        float y = at.Y + size.Y + ui.Px(14);
        ui.Divider((int)c.X, (int)y, ui.Px(620), UiTheme.Frame * FadeIn);
        ui.Text(UiFonts.Body, "STORMS RUN THROUGH THE LAND LIKE VEINS", new Vector2(c.X, y + ui.Px(22)),
            UiTheme.Accent * (0.9f * FadeIn), Align.Center);
    }

    /// <summary>
    /// The version shown is the updater's current version when the updater is enabled, and
    /// GameVersion.Label otherwise.
    /// </summary>
    protected override void DrawFront(UiContext ui)
    {
        // Footer: version + art credits.
        ui.Text(UiFonts.Small, "Pre-alpha " + (Flow.Updater.Enabled ? Flow.Updater.CurrentVersion : GameVersion.Label)
            + "  -  CC0 art by Kenney, KayKit and Quaternius",
            new Vector2(ui.Px(40), ui.Screen.Height - ui.Px(48)), UiTheme.TextMuted * 0.8f, Align.Left);

        Hints(ui, ("Enter", "Select"), ("Esc", "Quit"));
    }

    /// <summary>
    /// Routing back through the Quit button's activation means Esc opens the confirm dialog rather
    /// than closing the screen.
    /// </summary>
    public override void OnBack(UiContext ui) => _quit.OnActivate(ui);
}
