/*
 * Shows a centered character panel with four passive stats, the points banked in each and the
 * bonus those points give, plus a "+1" button per stat that sends a chat command for the server to
 * resolve. The constructor subscribes to the client's inventory event, which only raises a dirty
 * flag. Layout consumes that flag on its next pass and re-enables or disables the buttons, while
 * OnEnter rebuilds immediately. Layout and DrawBack each compute the same row geometry, so the
 * buttons line up with the rows drawn behind them. Every number is read from _client.Character,
 * with defaults when it is null.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// The character sheet panel: the four passive stats, the points banked for
/// each, and a button to spend level-up points.
///
/// Why: spending a point is a one-way door the server resolves, and the
/// numbers have to be readable before it is pulled.
/// </summary>
public sealed class CharacterSheetScreen : PanelScreen
{
    // (stat, label, command, value per point, what the value is in)
    private static readonly (PassiveStat stat, string Label, string Id, float PerPoint, string Unit)[] Stats =
    {
        (PassiveStat.Vitality,   "Vitality",   "vitality",   8f,    "Max HP"),
        (PassiveStat.Wisdom,     "Wisdom",     "wisdom",     6f,    "Max Mana"),
        (PassiveStat.Might,      "Might",      "might",      0.8f,  "Attack"),
        (PassiveStat.Fortitude,  "Fortitude",  "fortitude",  1f,    "Armor"),
    };

    private readonly GameClient _client;
    private readonly Button[] _allocate = new Button[Stats.Length];
    private readonly Button _close;

    public override int PanelIndex => 1;

    // Rebuilt only when the inventory changes, never per frame.
    private bool _dirty = true;

    public CharacterSheetScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        // The handler only marks the screen dirty, so the work of rebuilding happens later in
        // Layout, not inside the event.
        client.InventoryChanged += OnInventoryChanged;

        for (int i = 0; i < Stats.Length; i++)
        {
            // Copying the id into a local gives each lambda its own stat; capturing the shared
            // loop variable i would leave every button reading i == Stats.Length when clicked.
            var id = Stats[i].Id;
            // For example, Vitality sends "/stat vitality 1"; nothing changes locally, and the
            // displayed values only follow _client.Character.
            _allocate[i] = W.Add(new Button("+1", () => _client.Chat($"/stat {id} 1"), ButtonStyle.Primary));
        }
        _close = W.Add(new Button("Close", Close));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        // Rebuilding here gives the buttons the right enabled state before the first Layout pass.
        Rebuild();
        W.Focus(_close);
    }

    private void OnInventoryChanged(CharacterFullStateDto _) => _dirty = true;

    private void Rebuild()
    {
        // A missing character counts as zero points, which disables every button.
        int points = _client.Character?.PassivePoints ?? 0;
        for (int i = 0; i < Stats.Length; i++)
            _allocate[i].Enabled = points > 0;
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(760f, 560f);

    protected override void Layout(UiContext ui)
    {
        // The flag is cleared only after a rebuild, so several inventory events between frames
        // cost one rebuild.
        if (_dirty) { Rebuild(); _dirty = false; }

        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel, subtitle: true);
        // This geometry has to match DrawBack's copy, or the buttons drift away from their rows.
        var rowH = ui.Px(72f);
        int gap = ui.Px(14f);
        int y = content.Y + ui.Px(10f);
        var btnW = ui.Px(80f);

        for (int i = 0; i < Stats.Length; i++)
        {
            // The 52-unit button is centered in the 72-unit row, offset (72 - 52) / 2 = 10 units
            // down, with both sizes passed through ui.Px.
            _allocate[i].Bounds = new Rectangle(content.Right - btnW, y + (rowH - ui.Px(52f)) / 2, btnW, ui.Px(52f));
            y += rowH + gap;
        }

        int w = ui.Px(200f);
        _close.Bounds = new Rectangle(content.X + (content.Width - w) / 2, content.Bottom - ui.Px(52f), w, ui.Px(52f));
    }

    protected override void DrawBack(UiContext ui)
    {
        var s = _client.Character;
        int level = s?.Level ?? 1;
        int xp = s?.CurrentXP ?? 0;
        // Level falls back to 1 when there is no character, so the XP target is still defined.
        int need = Progression.XpToNext(level);
        int points = s?.PassivePoints ?? 0;

        DrawTitledPanel(ui, PanelRect(ui), "CHARACTER", $"Level {level}  —  {xp}/{need} XP  —  {s?.Gold ?? 0} gold  —  {points} point(s) to spend");

        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel, subtitle: true);
        var rowH = ui.Px(72f);
        int gap = ui.Px(14f);
        int y = content.Y + ui.Px(10f);
        var btnW = ui.Px(80f);
        var nodes = s?.AllocatedPassiveNodes;

        for (int i = 0; i < Stats.Length; i++)
        {
            var (stat, label, _, per, unit) = Stats[i];
            // The stat's enum value indexes the allocated list, and a null or too-short list reads
            // as 0 points.
            int n = nodes != null && (int)stat < nodes.Count ? nodes[(int)stat] : 0;

            // The row stops short of the button column by its width plus a 12-unit gap.
            var row = new Rectangle(content.X, y, content.Width - btnW - ui.Px(12f), rowH);
            ui.Fill(row, UiTheme.PanelInset * 0.6f);
            ui.Outline(row, UiTheme.FrameDim, System.Math.Max(1, ui.Px(1f)));

            ui.TextIn(UiFonts.Body, $"{label}: {n}", new Rectangle(row.X + ui.Px(14f), row.Y + ui.Px(8f), row.Width - ui.Px(28f), row.Height / 2), UiTheme.Text);
            // The bonus is points times PerPoint, shown with "0.#": 3 Might gives 2.4 as "+2.4
            // Attack", and 5 Vitality gives 40 as "+40 Max HP".
            ui.TextIn(UiFonts.Small, $"+{n * per:0.#} {unit}", new Rectangle(row.X + ui.Px(14f), row.Y + row.Height / 2, row.Width - ui.Px(28f), row.Height / 2 - ui.Px(8f)), UiTheme.TextMuted);

            y += rowH + gap;
        }
    }

    protected override void DrawHints(UiContext ui) => MenuScreen.Hints(ui, ("Esc", "Close"));
}
