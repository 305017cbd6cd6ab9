/*
 * The pause menu shown when the player presses Escape during play. The constructor builds one
 * button for each name in PanelScreen.Names, plus Resume, Settings, Leave and Quit. Leave and Quit
 * each push a ConfirmDialog and hand it the flow's request callback, so nothing happens until the
 * player confirms. Layout puts the panel buttons in a two-column grid and stacks the four action
 * buttons below it. DrawBack calls the same PanelRect as Layout, so the frame and the buttons stay
 * aligned.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

/// <summary>The Escape menu: resume, the in-game panels, settings, and logout.</summary>
public sealed class PauseMenu : MenuScreen
{
    private readonly Button _resume, _settings, _leave, _quit;
    private readonly Button[] _panels = new Button[PanelScreen.Names.Length];

    public PauseMenu(MenuFlow flow) : base(flow)
    {
        for (int i = 0; i < _panels.Length; i++)
        {
            // The copy is needed because a lambda captures the for-loop variable itself. Without
            // it, every button would read i after the loop ends, which is past the last index.
            int index = i;
            _panels[i] = W.Add(new Button(PanelScreen.Names[i], () => flow.OpenPanel(index)));
        }

        // Resume plays its own sound and then closes this screen, which returns control to the
        // game.
        _resume = W.Add(new Button("Resume", () => { flow.Ui.Play("ui_back"); Close(); },
            ButtonStyle.Primary) { ClickSound = "" });
        _settings = W.Add(new Button("Settings", () => flow.PushInGame(new SettingsScreen(flow, SettingsScreen.Tab.Video))));
        _leave = W.Add(new Button("Leave to main menu", () => flow.PushInGame(new ConfirmDialog(flow,
            title: "Leave the world?",
            message: "You will be disconnected and returned to the main menu.",
            confirmText: "Leave", onConfirm: flow.RequestBackToMainMenu))));
        _quit = W.Add(new Button("Quit game", () => flow.PushInGame(new ConfirmDialog(flow,
            title: "Quit game?",
            message: "Close Weather Veins and return to the desktop.",
            confirmText: "Quit", onConfirm: flow.RequestQuit, danger: true)), ButtonStyle.Danger));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        // Resume gets focus first, so confirming right away just closes the menu.
        W.Focus(_resume);
    }

    private Rectangle PanelRect(UiContext ui)
        => ui.Centered(640, 760);

    protected override void Layout(UiContext ui)
    {
        Rectangle panel = PanelRect(ui);
        Rectangle c = ContentArea(ui, panel, subtitle: true);
        int w = c.Width; int h = ui.Px(62); int gap = ui.Px(16);
        int y = c.Y + ui.Px(6);

        // Panel buttons, two per row
        int half = (w - gap) / 2;
        int rowH = ui.Px(52);
        for (int i = 0; i < _panels.Length; i++)
        {
            // With an odd number of panels, the last one is alone in its row and takes the full
            // width. For example, with 5 names, index 4 is last and even, so it spans row 2. With
            // 6 names, index 5 is odd and keeps half width.
            _panels[i].Bounds = (i == _panels.Length - 1 && i % 2 == 0)
                ? new Rectangle(c.X, y + (i / 2) * (rowH + ui.Px(10)), w, rowH)
                : new Rectangle(c.X + (i % 2) * (half + gap), y + (i / 2) * (rowH + ui.Px(10)), half, rowH);
        }

        // Moves y down past the grid. Adding 1 before dividing rounds the row count up, so 5
        // panels give 3 rows.
        y += ((_panels.Length + 1) / 2) * (rowH + ui.Px(10)) + ui.Px(18);
        foreach (Button button in new[] { _resume, _settings, _leave, _quit })
        {
            button.Bounds = new Rectangle(c.X, y, w, h);
            y += h + gap;
            // The extra gap after Leave sets the Quit button apart from the others.
            if (button == _leave) y += ui.Px(8);
        }
    }

    protected override void DrawBack(UiContext ui)
        => DrawTitledPanel(ui, PanelRect(ui), "MENU", "The world does not pause");

    protected override void DrawFront(UiContext ui)
        => Hints(ui, ("Esc", "Resume"));
}
