/*
 * Builds a two-column quest panel from the client's current Character: active quests with their
 * objective progress on the left, and quests the character could pick up on the right. The rows
 * are rebuilt when the screen is entered. After an InventoryChanged notification they are rebuilt
 * at the start of the next Layout pass, before any bounds are assigned. Abandoning sends a chat
 * command and leaves local state alone, so the list only changes when a later notification marks
 * it dirty. The Abandon button is enabled only while an active row is selected.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

/// <summary>Quests: what you're carrying around and what's on offer. Read-only beyond abandoning — turning one in is talking to the quest giver, which is where the dialogue and the
/// choice of reward live.</summary>
public sealed class QuestLogScreen : PanelScreen
{
    public override int PanelIndex => 2;

    private readonly GameClient _client;
    private readonly ScrollList<ActiveRow> _active = new() { EmptyText = "No active quests." };
    private readonly ScrollList<AvailableRow> _available = new() { EmptyText = "Nothing new to pick up." };
    private readonly Button _abandon, _close;
    /// <summary>
    /// Starts true, so the first Layout pass rebuilds as well. OnInventoryChanged sets it, and only
    /// Layout clears it, after it calls Rebuild.
    /// </summary>
    private bool _dirty = true;

    public QuestLogScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        client.InventoryChanged += OnInventoryChanged;   // accepting one arrives as an inventory/level update

        _active.DrawItem = DrawActiveRow;
        _active.OnSelect = _ => UpdateButtons();
        W.Add(_active);
        _available.DrawItem = DrawAvailableRow;
        _available.OnSelect = _ => UpdateButtons();
        W.Add(_available);

        _abandon = W.Add(new Button("Abandon", () =>
        {
            // Nothing is removed locally. The quest id goes out as a chat command, and the row
            // stays until a later inventory notification triggers a rebuild.
            if (_active.Current is { } q) _client.Chat("/quest abandon " + q.QuestId);
        }, ButtonStyle.Danger));
        _close = W.Add(new Button("Close", Close));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        // Rebuilding on entry means the lists are current as soon as the screen opens, without
        // waiting for a notification.
        Rebuild();
        W.Focus(_close);
    }

    /// <summary>
    /// Accepting or turning in rewrites <c>Character</c> wholesale, so the rows are rebuilt in <see cref="Layout"/> rather than in the notification (which would poke the widgets
    /// from off the draw thread). Rebuilding keeps the player's place, clamped.
    /// </summary>
    private void OnInventoryChanged(CharacterFullStateDto _) => _dirty = true;

    private void Rebuild()
    {
        var ch = _client.Character;

        var active = new List<ActiveRow>();
        if (ch is not null)
        {
            foreach (var q in ch.ActiveQuests)
            {
                var def = Quests.Get(q.QuestId);
                // Quests missing from local content are skipped, so the header's active count can
                // exceed the number of rows shown.
                if (def == null) continue;

                // Ready only if every objective reaches its count. A quest with no objectives is
                // ready at once.
                var ready = true;
                var objectives = new List<string>();
                for (var i = 0; i < def.Objectives.Length; i++)
                {
                    // Progress is keyed by the objective's index as a string, and a missing key
                    // counts as 0. For example, if objective 0 needs 5 and "0" maps to 3, the row
                    // shows "(3/5)" and ready becomes false.
                    var progress = q.ObjectiveProgress.TryGetValue(i.ToString(), out var p) ? p : 0;
                    var need = def.Objectives[i].Count;
                    if (progress < need) ready = false;
                    objectives.Add($"{def.Objectives[i].Describe()} ({progress}/{need})");
                }

                // "Return to the <Archetype.DisplayName>" is the only place a player hears the giver's name spoken — they never read the quests.json key.
                var status = ready ? "Return to the " + GiverName(def) : string.Join(", ", objectives);
                active.Add(new ActiveRow(def.Id, def.Name, status, ready));
            }
        }
        // The previous selection index is handed back, so the highlight stays on the same position
        // after a rebuild.
        _active.SetItems(active, _active.Selected);

        var available = new List<AvailableRow>();
        if (ch is not null)
        {
            foreach (var def in Quests.All)
            {
                // An offer is hidden if it is completed, already active, above the character's
                // level, or has an uncompleted prerequisite. An empty RequiresQuestId means there
                // is no prerequisite. For example, a quest with RequiredLevel 5 stays hidden at
                // level 4.
                if (ch.CompletedQuestIds.Contains(def.Id)) continue;
                if (ch.ActiveQuests.Any(a => a.QuestId == def.Id)) continue;
                if (def.RequiredLevel > ch.Level) continue;
                if (def.RequiresQuestId.Length > 0 && !ch.CompletedQuestIds.Contains(def.RequiresQuestId)) continue;

                var bits = new List<string>();
                // Zero XP or gold rewards are left out. For example, 50 XP, 0 gold and two of one
                // item gives "50 XP, <name> x2", and an item id unknown to Items shows as "item".
                if (def.XpReward > 0) bits.Add($"{def.XpReward} XP");
                if (def.GoldReward > 0) bits.Add($"{def.GoldReward}g");
                foreach (var item in def.ItemRewards) bits.Add($"{Items.Get(item.ItemId)?.DisplayName ?? "item"} x{item.Count}");

                available.Add(new AvailableRow(def.Id, def.Name, string.Join(", ", bits), GiverName(def)));
            }
        }
        _available.SetItems(available, _available.Selected);
        // Runs after both lists are reset, because the active selection may have moved or gone.
        UpdateButtons();
    }

    /// <summary>Matches <c>DialogueScreen.NpcName</c> — the Archetype's display name, else a generic. Local so neither screen reaches into the other.</summary>
    private static string GiverName(QuestDef d) => Archetypes.Get(d.GiverNpcKey)?.DisplayName ?? "quest giver";

    private void UpdateButtons() => _abandon.Enabled = _active.Current != null;

    private static void DrawActiveRow(UiContext ui, ActiveRow q, Rectangle row, bool selected, bool hovered)
    {
        // The selected highlight takes precedence over hover, so a row that is both shows only the
        // gold tint.
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);

        var pad = ui.Px(12);
        // The title fills the top half of the row and the objectives the bottom half. Each is
        // inset 12 scaled pixels on both sides and clipped rather than wrapped.
        ui.TextIn(UiFonts.Body, q.Ready ? q.Title + " [ready]" : q.Title,
            new Rectangle(row.X + pad, row.Y, row.Width - ui.Px(24), row.Height / 2),
            q.Ready ? UiTheme.Gold : UiTheme.Text, Align.Left, clip: true);
        ui.TextIn(UiFonts.Small, q.Objectives,
            new Rectangle(row.X + pad, row.Y + row.Height / 2, row.Width - ui.Px(24), row.Height / 2),
            UiTheme.TextMuted, Align.Left, clip: true);
    }

    private static void DrawAvailableRow(UiContext ui, AvailableRow q, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);

        var pad = ui.Px(12);
        ui.TextIn(UiFonts.Body, q.Title, new Rectangle(row.X + pad, row.Y, row.Width - ui.Px(24), row.Height / 2), UiTheme.Text, Align.Left, clip: true);
        // The second line joins the giver's name and the reward summary with a middle dot.
        ui.TextIn(UiFonts.Small, $"Talk to the {q.Giver}  ·  {q.Reward}",
            new Rectangle(row.X + pad, row.Y + row.Height / 2, row.Width - ui.Px(24), row.Height / 2), UiTheme.TextMuted, Align.Left, clip: true);
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1000, 640);

    protected override void Layout(UiContext ui)
    {
        if (_dirty)
        {
            Rebuild();
            _dirty = false;
        }

        var panel = PanelRect(ui);
        var c = ContentArea(ui, panel);

        // Two equal columns split by a 24-pixel gutter. For example, a content width of 900 at a
        // scale where Px(24) is 24 gives columns of 438.
        var colW = (c.Width - ui.Px(24)) / 2;
        var heading = ui.Px(30);
        var listTop = c.Y + heading;
        var listH = c.Height - heading - ui.Px(64);   // leave room for the row of global buttons

        var left = new Rectangle(c.X, listTop, colW, listH);
        var right = new Rectangle(c.X + colW + ui.Px(24), listTop, colW, listH);

        _active.Bounds = left;
        _available.Bounds = right;

        // Buttons sit 12 pixels below the lists. Each is as wide as the column above it, with
        // Abandon on the left and Close on the right.
        var rowY = left.Bottom + ui.Px(12);
        var rowH = ui.Px(52);
        _abandon.Bounds = new Rectangle(left.X, rowY, left.Width, rowH);
        _close.Bounds = new Rectangle(right.X, rowY, right.Width, rowH);
    }

    protected override void DrawBack(UiContext ui)
    {
        // Counts the character's quests directly rather than the rows, so quests skipped for lack
        // of a definition are still included.
        var count = _client.Character?.ActiveQuests.Count ?? 0;
        DrawTitledPanel(ui, PanelRect(ui), "QUEST LOG", $"{count} active");

        var panel = PanelRect(ui);
        // Repeats Layout's column geometry so the section headings line up with the lists. Change
        // the two together.
        var c = ContentArea(ui, panel);
        var colW = (c.Width - ui.Px(24)) / 2;
        MenuScreen.Section(ui, "Active", c.X, c.Y, colW);
        MenuScreen.Section(ui, "Available", c.X + colW + ui.Px(24), c.Y, colW);
    }

    protected override void DrawHints(UiContext ui) => MenuScreen.Hints(ui, ("Esc", "Close"));

    /// <summary>
    /// Rows hold preformatted display text, so drawing does no lookups in quest or item content.
    /// </summary>
    private sealed record ActiveRow(string QuestId, string Title, string Objectives, bool Ready);
    private sealed record AvailableRow(string QuestId, string Title, string Reward, string Giver);
}
