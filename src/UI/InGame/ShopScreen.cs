/*
 * Runs a shop menu with two lists side by side, the shop's stock from the open packet and the
 * player's inventory, plus an item card in a right-hand column. Activating a row or pressing
 * Buy/Sell sends a one-unit request through the client, and no list is edited locally. The
 * client's inventory-changed event only sets a dirty flag, and the next Layout consumes it by
 * rebuilding the sell list. The buy list is filled once, in the constructor. Layout and DrawBack
 * each compute the same panel geometry, so width changes must be made in both.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using System.Linq;

namespace Cross_platform.Game.UI.InGame;

public sealed class ShopScreen : MenuScreen
{
    private readonly GameClient _client;
    private readonly StcShopOpenPacket _shop;
    private readonly ScrollList<ShopItemDto> _buyList = new() { EmptyText = "Nothing for sale." };  // price = BuyPrice
    private readonly ScrollList<ItemDto> _sellList = new() { EmptyText = "Nothing to sell." };    // price = ~GoldValue
    private readonly Button _buyBtn, _sellBtn, _close;
    /// <summary>
    /// Starts true, and OnEnter's Rebuild does not clear it, so the first Layout rebuilds the sell
    /// list a second time.
    /// </summary>
    private bool _dirty = true;

    public ShopScreen(MenuFlow flow, GameClient client, StcShopOpenPacket shop) : base(flow)
    {
        _client = client;
        _shop = shop;
        // The handler only marks the screen dirty, so the rebuild happens on the UI's own Layout
        // pass rather than inside the network callback.
        client.InventoryChanged += OnInventoryChanged;
        _buyList.DrawItem = DrawBuyRow;
        _buyList.OnSelect = _ => UpdateButtons();
        // Buying is keyed by the shop item's ItemKey, while selling (below) is keyed by the
        // inventory item's Id.
        _buyList.OnActivateItem = i => _client.ShopBuy(_shop.ShopId, i.ItemKey, 1);
        _buyList.SetItems(shop.Items);
        W.Add(_buyList);
        _sellList.DrawItem = DrawSellRow;
        _sellList.OnSelect = _ => UpdateButtons();
        _sellList.OnActivateItem = i => _client.ShopSell(_shop.ShopId, i.Id, 1);
        W.Add(_sellList);

        // The buttons repeat the row-activation requests, with a null check because the list may
        // be empty.
        _buyBtn = W.Add(new Button("Buy", () =>
        {
            var i = _buyList.Current;
            if (i != null) _client.ShopBuy(_shop.ShopId, i.ItemKey, 1);
        }, ButtonStyle.Primary));
        _sellBtn = W.Add(new Button("Sell", () =>
        {
            var i = _sellList.Current;
            if (i != null) _client.ShopSell(_shop.ShopId, i.Id, 1);
        }, ButtonStyle.Normal));
        _close = W.Add(new Button("Close", Close, ButtonStyle.Normal));
    }

    /// <summary>
    /// Fills the sell list before the first draw and starts focus on Close rather than on either
    /// list.
    /// </summary>
    public override void OnEnter(UiContext ui) { ui.Play("ui_open"); Rebuild(); W.Focus(_close); }

    private void OnInventoryChanged(Shared.DTOs.CharacterFullStateDto s) => _dirty = true;

    private void Rebuild()
    {
        // With no character, the sell list gets an empty sequence. The current selection is passed
        // back in along with the new items.
        _sellList.SetItems(_client.Character?.Inventory ?? System.Linq.Enumerable.Empty<ItemDto>(), _sellList.Selected);
        UpdateButtons();
    }

    /// <summary>
    /// Each button is enabled only while its own list has a current item.
    /// </summary>
    private void UpdateButtons()
    {
        _buyBtn.Enabled = _buyList.Current != null;
        _sellBtn.Enabled = _sellList.Current != null;
    }

    private void DrawBuyRow(UiContext ui, ShopItemDto item, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);
        var color = ItemColors.For(item.EquipData?.Rarity ?? ItemRarity.Common);

        int iconW = ItemColors.RowIcon(ui, Flow.ItemIcon(item.ItemKey), row);
        // A scaled 100 is reserved for the right-aligned price. For example, a 400-wide row at
        // scale 1 with a 40-wide icon leaves 260 for the name.
        int nameW = row.Width - ui.Px(100f) - iconW;
        ui.TextIn(UiFonts.Body, UiFonts.Body.Fit(item.Name, nameW, ui.Scale),
            new Rectangle(row.X + ui.Px(12f) + iconW, row.Y, nameW, row.Height), color, Align.Left);
        ui.TextIn(UiFonts.Small, $"{item.BuyPrice}g", row, UiTheme.Gold, Align.Right, ui.Px(14f));
    }

    private void DrawSellRow(UiContext ui, ItemDto item, Rectangle row, bool selected, bool hovered)
    {
        if (selected) ui.Fill(row, UiTheme.Gold * 0.12f);
        else if (hovered) ui.Fill(row, UiTheme.Frame * 0.08f);
        var color = ItemColors.For(item.EquipData?.Rarity ?? ItemRarity.Common);

        // The count suffix appears only for stacks of more than one, so a single item shows just
        // its name.
        string label = item.Count > 1 ? $"{item.Name} x{item.Count}" : item.Name;
        int iconW = ItemColors.RowIcon(ui, Flow.ItemIcon(item.Id), row);
        int nameW = row.Width - ui.Px(100f) - iconW;
        ui.TextIn(UiFonts.Body, UiFonts.Body.Fit(label, nameW, ui.Scale),
            new Rectangle(row.X + ui.Px(12f) + iconW, row.Y, nameW, row.Height), color, Align.Left);
        // The row shows GoldValue with "~" in muted text, while the card beside the lists shows
        // the shop's own sell price.
        ui.TextIn(UiFonts.Small, $"~{item.GoldValue}g", row, UiTheme.TextMuted, Align.Right, ui.Px(14f));
    }

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1400f, 660f);
    private int CardWidth(UiContext ui) => ui.Px(330f);

    // The definition of whatever's highlighted in whichever half has the focus — the shop side
    // or the player's — so the card beside the two lists follows the user around the screen.
    private (ItemDef Def, string Price)? CurrentCard()
    {
        var shop = Shops.Get(_shop.ShopId);
        // The card switches to the sell side only when the sell list or Sell button has focus. Any
        // other focus, including Close, shows the buy side.
        if (W.Focused == _sellList || W.Focused == _sellBtn)
        {
            var s = _sellList.Current;
            var d = s != null ? Items.Get(s.Id) : null;
            if (d == null) return null;
            // If the shop id has no definition, the card falls back to the item's plain GoldValue.
            return (d, shop != null
                ? $"Sells for {Shops.SellPrice(shop, d)} gold"
                : $"Worth {d.GoldValue} gold");
        }
        var b = _buyList.Current;
        var def = b != null ? Items.Get(b.ItemKey) : null;
        // def is non-null only when b was non-null, which is what the null-forgiving operator
        // relies on.
        return def == null ? null : (def, $"Costs {b!.BuyPrice} gold");
    }

    /// <summary>
    /// Only gear is compared against the equipped item in the same slot. Every other kind, an
    /// empty slot, or no character gives null, so the card shows no comparison.
    /// </summary>
    private ItemDef? EquippedIn(ItemDef d) => d.Kind == ItemKind.Gear
        && _client.Character?.EquippedItems.TryGetValue((int)d.Slot, out var inst) == true
        ? Items.Get(inst.Id) : null;

    protected override void Layout(UiContext ui)
    {
        // The dirty flag is consumed here, once per layout, however many inventory events arrived.
        if (_dirty) { Rebuild(); _dirty = false; }

        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel);
        // Takes off the card column and a 24 gap, leaving the two lists the remaining width.
        content.Width -= CardWidth(ui) + ui.Px(24f);

        const float headerH = 30f;                          // Section() headers
        const float buyBtnH = 52f;                          // button heights when own row below list
        // Two lists share the width around one 24 gap. For example, 1000 wide gives (1000 - 24) /
        // 2 = 488 each.
        int listW = (content.Width - ui.Px(24f)) / 2;
        // The height drops the section header and a row of button height plus a 12 gap beneath the
        // list.
        var buyList = new Rectangle(content.X, content.Y + ui.Px(headerH), listW, content.Height - ui.Px(headerH) - ui.Px(buyBtnH + 12f));
        var sellList = new Rectangle(content.X + listW + ui.Px(24f), content.Y + ui.Px(headerH), listW, content.Height - ui.Px(headerH) - ui.Px(buyBtnH + 12f));
        _buyList.Bounds = buyList;
        _sellList.Bounds = sellList;

        // Buttons sit UNDER their own list, not across the panel bottom — otherwise they land
        // behind the card that runs the column on the right.
        int btnTop = buyList.Bottom + ui.Px(12f);
        int btnH = ui.Px(buyBtnH);
        _buyBtn.Bounds = new Rectangle(buyList.X, btnTop, buyList.Width, btnH);
        _sellBtn.Bounds = new Rectangle(sellList.X, btnTop, sellList.Width, btnH);

        // Close sits under the card column, on the same row as Buy and Sell.
        _close.Bounds = new Rectangle(content.Right + ui.Px(24f), btnTop, CardWidth(ui), btnH);
    }

    protected override void DrawBack(UiContext ui)
    {
        // With no character loaded, the title shows 0 gold.
        int gold = _client.Character?.Gold ?? 0;
        DrawTitledPanel(ui, PanelRect(ui), _shop.ShopName.ToUpperInvariant(), $"{gold} gold");
        var panel = PanelRect(ui);
        var content = ContentArea(ui, panel);
        // The card is 64 shorter than the content, which is the 52 button row plus its 12 gap, so
        // Close fits below it.
        var detail = new Rectangle(content.Right - CardWidth(ui), content.Y, CardWidth(ui), content.Height - ui.Px(64f));
        content.Width -= CardWidth(ui) + ui.Px(24f);
        int listW = (content.Width - ui.Px(24f)) / 2;
        Section(ui, "Buy", content.X, content.Y, listW);
        Section(ui, "Sell", content.X + listW + ui.Px(24f), content.Y, listW);

        // Nothing is drawn when neither side has a resolvable item. The level defaults to 1
        // without a character.
        if (CurrentCard() is var (def, price))
            ItemCard.Draw(ui, detail, def, EquippedIn(def), _client.Character?.Level ?? 1, price);
    }

    protected override void DrawFront(UiContext ui)
        => Hints(ui, ("Esc", "Close"), ("Enter", "Buy / Sell"));
}
