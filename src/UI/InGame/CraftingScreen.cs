/*
 * Lists each recipe in the content tables with whether the current character can craft it, and
 * crafts by sending a chat slash command for one item to the server. Inventory-change events only
 * set a dirty flag. Layout rebuilds the rows when that flag is set, and OnEnter always rebuilds.
 * The current row decides whether the Craft button is enabled, and pressing Craft or activating a
 * row sends the same command.
 */
using System.Collections.Generic;
using System.Linq;
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.UI.InGame;

public sealed class CraftingScreen : PanelScreen
{
    private readonly GameClient _client;
    private readonly ScrollList<RecipeRow> _list = new() { EmptyText = "No recipes known." };
    private readonly Button _craft;
    private readonly Button _close;
    private bool _dirty = true;

    public override int PanelIndex => 3;

    public CraftingScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        client.InventoryChanged += OnInventoryChanged;

        _list.DrawItem = DrawRow;
        _list.OnSelect = _ => UpdateButtons();
        // Activating a row sends the same command as the Craft button, but only for a row that was
        // computed as craftable.
        _list.OnActivateItem = row => { if (row.CanCraft) _client.Chat($"/craft {row.RecipeId} 1"); };
        W.Add(_list);

        // Crafting commits on the server through a slash command.
        _craft = W.Add(new Button("Craft", () =>
        {
            if (_list.Current is { CanCraft: true } row) _client.Chat($"/craft {row.RecipeId} 1");
        }, ButtonStyle.Primary));
        _close = W.Add(new Button("Close", Close, ButtonStyle.Normal));
    }

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        Rebuild();
        W.Focus(_close);
    }

    /// <summary>
    /// This only marks the rows stale, so several inventory events before the next Layout still
    /// cost a single rebuild.
    /// </summary>
    private void OnInventoryChanged(CharacterFullStateDto _) => _dirty = true;

    private void Rebuild()
    {
        var state = _client.Character;
        var rows = new List<RecipeRow>();
        if (state is not null)
        {
            foreach (var recipe in Recipes.All)
            {
                // A recipe stays craftable only if the level requirement is met and every
                // ingredient is covered. A shortfall clears the flag, but the loop keeps going so
                // each ingredient still gets its have/need text.
                bool can = recipe.RequiredLevel <= state.Level;
                var ingredients = new List<string>();
                foreach (var need in recipe.Ingredients)
                {
                    var item = Items.Get(need.ItemId);
                    // Counts are summed over all matching inventory stacks. For example, stacks of
                    // 3 and 4 against a need of 5 show "7/5" and keep the recipe craftable.
                    int have = state.Inventory.Where(i => i.Id == item?.Key).Sum(i => i.Count);
                    if (have < need.Count) can = false;
                    ingredients.Add($"{item?.DisplayName ?? "?"} {have}/{need.Count}");
                }
                var result = Items.Get(recipe.ResultItemId);
                rows.Add(new RecipeRow(recipe.Id, recipe.Name,
                    string.Join(", ", ingredients),
                    $"{result?.DisplayName ?? "?"} x{recipe.ResultCount}" +
                        (recipe.RequiredLevel > 1 ? $"  (lvl {recipe.RequiredLevel})" : ""),
                    can));
            }
        }
        // The previous selection goes back in with the fresh rows, and the Craft button is then
        // recomputed from whichever row is current.
        _list.SetItems(rows, _list.Selected);
        UpdateButtons();
    }

    private void UpdateButtons() => _craft.Enabled = _list.Current is { CanCraft: true };

    private void DrawRow(UiContext ui, RecipeRow r, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);
        var color = r.CanCraft ? UiTheme.Gold : UiTheme.TextMuted;
        var recipeDef = Recipes.Get(r.RecipeId);
        var resultDef = recipeDef is not null ? Items.Get(recipeDef.ResultItemId) : null;
        // The returned icon width shifts both text lines to the right. Rows the character cannot
        // craft draw their icon at 0.45 opacity.
        int icon = ItemColors.RowIcon(
            ui, resultDef is not null ? Flow.ItemIcon(resultDef.Key) : null, row, r.CanCraft ? 1f : 0.45f);
        ui.TextIn(UiFonts.Body, r.Title + " -> " + r.Result,
            new Rectangle(row.X + ui.Px(12) + icon, row.Y, row.Width - ui.Px(24) - icon, row.Height / 2), color);
        ui.TextIn(UiFonts.Small, r.Ingredients,
            new Rectangle(row.X + ui.Px(12) + icon, row.Y + row.Height / 2, row.Width - ui.Px(24) - icon, row.Height / 2),
            UiTheme.TextMuted);
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(820, 600);

    protected override void Layout(UiContext ui)
    {
        // The rebuild is deferred to here so rows reflect the inventory before bounds are set and
        // drawing happens.
        if (_dirty) { Rebuild(); _dirty = false; }
        var panel = PanelRect(ui);
        var inner = ContentArea(ui, panel);
        int rowH = ui.Px(52), gap = ui.Px(10);
        _list.Bounds = new Rectangle(inner.X, inner.Y, inner.Width, inner.Height - rowH - gap);
        // The buttons split the width below the list. For example, an inner width of 800 with a
        // gap of 10 gives two buttons 395 wide, 10 apart.
        int bw = (inner.Width - gap) / 2;
        int y2 = _list.Bounds.Bottom + gap;
        _craft.Bounds = new Rectangle(inner.X, y2, bw, rowH);
        _close.Bounds = new Rectangle(inner.X + bw + gap, y2, bw, rowH);
    }

    protected override void DrawBack(UiContext ui)
    {
        DrawTitledPanel(ui, PanelRect(ui), "CRAFTING", $"{Recipes.All.Count()} known recipe(s)");
    }

    protected override void DrawHints(UiContext ui)
        => MenuScreen.Hints(ui, ("Esc", "Close"), ("Enter", "Craft"));

    private sealed record RecipeRow(string RecipeId, string Title, string Ingredients, string Result, bool CanCraft);
}
