/*
 * A trade screen that keeps no trade state of its own: it reads everything from the client's
 * current trade packet, and every edit sends a complete new item list plus the gold amount to the
 * server. Each Update calls Refresh, which rebuilds both offer grids, the bag view, the gold text
 * and the button states from that packet. Bag cells point into _bagView, which is the inventory
 * with the offered counts subtracted, so AddToOffer relies on the view that the last Refresh
 * built. Layout and DrawBack both use Areas and StatusY, which keeps the drawn labels lined up
 * with the widget bounds.
 */
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Game.App;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Button = Cross_platform.Game.UI.Kit.Button;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// Server-authoritative two-pane exchange. Items are offered by double-clicking them in
/// your bag. Eight offer slots; gold is whatever is typed in the box.
/// </summary>
public sealed class TradeScreen : MenuScreen
{
    public override bool IsOverlay => true;

    /// <summary>
    /// The offer grids use 4 columns, so 8 slots make exactly two rows, and StatusY depends on
    /// that.
    /// </summary>
    private const int OfferSlots = 8;

    private readonly GameClient _client;
    private readonly ItemSlot[] _mine = new ItemSlot[OfferSlots];
    private readonly ItemSlot[] _theirs = new ItemSlot[OfferSlots];
    /// <summary>
    /// Only the first 24 entries of _bagView get a cell; any further stacks are not shown.
    /// </summary>
    private readonly ItemSlot[] _bag = new ItemSlot[24];
    /// <summary>
    /// The box accepts up to 7 digits, so the largest amount, 9999999, still fits in an int.
    /// </summary>
    private readonly TextBox _gold = new("0", "")
    {
        Caption = "Gold",
        MaxLength = 7,
        Filter = char.IsDigit,
    };

    // My inventory less what is already offered.
    private List<(string Key, int Count)> _bagView = [];

    private readonly Button _lock;
    private readonly Button _accept;
    private readonly Button _cancel;

    public TradeScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        for (var i = 0; i < OfferSlots; i++)
        {
            // The index is copied before the lambda captures it, so each slot's handler keeps its
            // own index and not the final loop value.
            var n = i;
            _mine[i] = W.Add(new ItemSlot { OnUse = () => RemoveFromOffer(n) });
            _theirs[i] = W.Add(new ItemSlot());
        }
        for (var i = 0; i < _bag.Length; i++)
        {
            var n = i;
            _bag[i] = W.Add(new ItemSlot { OnUse = () => AddToOffer(n) });
        }

        W.Add(_gold);
        // Each edit to the gold resends the server's current item list unchanged, so typing only
        // changes the gold amount.
        _gold.OnChanged = _ => SendOffer(Mine.Items.Select(i => (i.Key, i.Count)).ToList());

        _lock = W.Add(new Button("Lock offer", ToggleLock));
        _accept = W.Add(new Button("Accept trade", () => _client.SendTrade(TradeAction.Accept), ButtonStyle.Primary));
        _cancel = W.Add(new Button("Cancel", Cancel, ButtonStyle.Danger));
    }

    /// <summary>
    /// If no trade is active, this falls back to a new default packet; Update closes the screen in
    /// that case.
    /// </summary>
    private StcTradeStatePacket State => _client.Trade ?? new StcTradeStatePacket();
    private TradeSideDto Mine => State.Mine;
    private TradeSideDto Theirs => State.Theirs;

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        W.Focus(_bag[0]);
    }

    /// <summary>
    /// Going back cancels the whole trade for both sides, not just this screen.
    /// </summary>
    public override void OnBack(UiContext ui) => Cancel();

    private void Cancel()
    {
        // The cancel is sent first and the screen closes at once, without waiting for the server
        // to reply.
        _client.SendTrade(TradeAction.Cancel);
        Close();
    }

    // ---------------- actions sent to the server (which is authoritative) ---------------

    private void ToggleLock() => _client.SendTrade(Mine.Locked ? TradeAction.Unlock : TradeAction.Lock);

    /// <summary>
    /// Empty or unparseable text counts as 0 gold.
    /// </summary>
    private int GoldOffered => int.TryParse(_gold.Text, out var g) ? g : 0;

    private void SendOffer(List<(string Key, int Count)> items) => _client.SendTrade(TradeAction.SetOffer, items, GoldOffered);

    /// <summary>
    /// bagCell indexes _bagView and not the raw inventory, and the whole free amount is offered.
    /// Example: if 3 of a key are already offered and 2 more are free, a slot with 5 is sent. A new
    /// key takes a slot only while fewer than 8 are used; otherwise an error sound plays and
    /// nothing is sent.
    /// </summary>
    private void AddToOffer(int bagCell)
    {
        // Clicking an empty bag cell past the end of the view does nothing.
        if (bagCell >= _bagView.Count) return;
        var (key, free) = _bagView[bagCell];
        var offer = Mine.Items.Select(i => (i.Key, i.Count)).ToList();
        var same = offer.FindIndex(i => i.Key == key);
        if (same >= 0)
        {
            offer[same] = (key, offer[same].Count + free);
        }
        else if (offer.Count < OfferSlots)
        {
            offer.Add((key, free));
        }
        else
        {
            Flow.Ui.Play("ui_error");
            return;
        }
        Flow.Ui.Play("ui_click");
        SendOffer(offer);
    }

    /// <summary>
    /// slot follows the server's item order, which is the same order Refresh uses to fill _mine.
    /// </summary>
    private void RemoveFromOffer(int slot)
    {
        var offer = Mine.Items.Select(i => (i.Key, i.Count)).ToList();
        if (slot >= offer.Count) return;
        offer.RemoveAt(slot);
        Flow.Ui.Play("ui_back");
        SendOffer(offer);
    }

    private static void Fill(ItemSlot s, string key, int count, MenuFlow flow)
    {
        // If Items.Get doesn't know a key, the slot keeps its count but gets an empty key, Common
        // rarity and no icon.
        var def = key.Length > 0 ? Items.Get(key) : null;
        s.ItemKey = def?.Key ?? "";
        s.Count = count;
        s.Rarity = def?.Rarity ?? ItemRarity.Common;
        s.Icon = def != null ? flow.ItemIcon(def.Key) : null;
    }

    private void Refresh()
    {
        // My offered stacks leave the bag view, so the same copy can't be offered twice over.
        for (var i = 0; i < OfferSlots; i++)
        {
            var m = i < Mine.Items.Count ? Mine.Items[i] : null;
            Fill(_mine[i], m?.Key ?? "", m?.Count ?? 0, Flow);
            var t = i < Theirs.Items.Count ? Theirs.Items[i] : null;
            Fill(_theirs[i], t?.Key ?? "", t?.Count ?? 0, Flow);
        }

        // Counts are summed per key, in case the server's list has the same key more than once.
        var offered = Mine.Items.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.Sum(i => i.Count));
        _bagView = [];
        foreach (var it in _client.Character?.Inventory ?? [])
        {
            // Offered counts are taken from inventory stacks in order. Example: with 5 offered and
            // stacks of 3 and 4, the first stack has 0 free (2 still owed) and the second has 2
            // free, so the bag shows one stack of 2.
            var free = it.Count;
            if (offered.TryGetValue(it.Id, out var used))
            {
                var take = Math.Min(used, free);
                free -= take;
                offered[it.Id] = used - take;
            }
            if (free > 0) _bagView.Add((it.Id, free));
        }
        for (var i = 0; i < _bag.Length; i++)
            Fill(_bag[i], i < _bagView.Count ? _bagView[i].Key : "", i < _bagView.Count ? _bagView[i].Count : 0, Flow);

        // Don't fight the player's typing.
        if (!ReferenceEquals(W.Focused, _gold) && _gold.Text != (Mine.Gold > 0 ? Mine.Gold.ToString() : ""))
            _gold.Text = Mine.Gold > 0 ? Mine.Gold.ToString() : "";

        _lock.Text = Mine.Locked ? "Unlock" : "Lock offer";
        // Accept works only when both sides are locked and this side has not yet confirmed.
        _accept.Enabled = Mine.Locked && Theirs.Locked && !Mine.Confirmed;
        _accept.Text = Mine.Confirmed ? "Accepted" : "Accept trade";
    }

    public override void Update(UiContext ui)
    {
        if (_client.Trade == null) { Close(); return; }   // the partner left
        Refresh();

        if (ui.Input.RightPressed)
            foreach (var w in W.Items)
                if (w is ItemSlot s && s.OnUse != null && s.Bounds.Contains(ui.Input.Mouse))
                {
                    // Focus moves first so the side card shows this slot. Consuming the input and
                    // returning keeps base.Update from handling the same click again.
                    W.Focus(s, ui);
                    s.OnUse();
                    ui.Input.Consume();
                    return;
                }
        base.Update(ui);
    }

    /// <summary>
    /// The panel is a fixed 1280 by 780 design size, scaled through ui and centered.
    /// </summary>
    private Rectangle PanelRect(UiContext ui) => ui.Centered(1280f, 780f, 0f, 0f);

    /// <summary>
    /// The side column fills the full height on the right. The rest is split into two offer areas
    /// separated by a gap, and the bag sits 16 px below them and fills the remaining height.
    /// </summary>
    private (Rectangle Mine, Rectangle Theirs, Rectangle Bag, Rectangle Side) Areas(UiContext ui)
    {
        var inner = ContentArea(ui, PanelRect(ui), subtitle: true);
        var side = ui.Px(320); var gap = ui.Px(28);
        var mainW = inner.Width - side - gap;
        var halfW = (mainW - gap) / 2;
        var offerH = ui.Px(330);
        var mine = new Rectangle(inner.X, inner.Y, halfW, offerH);
        var theirs = new Rectangle(inner.X + halfW + gap, inner.Y, halfW, offerH);
        var bag = new Rectangle(inner.X, inner.Y + offerH + ui.Px(16), mainW, inner.Height - offerH - ui.Px(16));
        var s = new Rectangle(inner.Right - side, inner.Y, side, inner.Height);
        return (mine, theirs, bag, s);
    }

    private int Cell(UiContext ui) => ui.Px(64);

    // Y of the status line under the two offer grids, in pixels.
    private int StatusY(UiContext ui)
    {
        var (mine, _, _, _) = Areas(ui);
        // The status line sits under a 34 px header and two rows of cell plus gap, with 4 px of
        // padding, matching the two offer rows.
        return mine.Y + ui.Px(34) + 2 * (Cell(ui) + ui.Px(8)) + ui.Px(4);
    }

    protected override void Layout(UiContext ui)
    {
        var (mine, theirs, bagArea, side) = Areas(ui);
        var cell = Cell(ui);
        var gap = ui.Px(8);

        // Slots are placed row by row: i % cols gives the column and i / cols gives the row.
        void Grid(ItemSlot[] slots, Rectangle area, int cols, int top)
        {
            for (var i = 0; i < slots.Length; i++)
                slots[i].Bounds = new Rectangle(area.X + (i % cols) * (cell + gap), top + (i / cols) * (cell + gap), cell, cell);
        }

        Grid(_mine, mine, 4, mine.Y + ui.Px(34));
        Grid(_theirs, theirs, 4, theirs.Y + ui.Px(34));

        var statusY = StatusY(ui);
        // The gold box starts 30 px below the status line; DrawBack uses the same offset for the
        // partner's gold.
        _gold.Bounds = new Rectangle(mine.X, statusY + ui.Px(30), ui.Px(200), ui.Px(76));

        // n cells fit when n*(cell+gap) is at most width+gap, because the last cell needs no gap
        // after it. At least one column is always used.
        var cols = Math.Max(1, (bagArea.Width + gap) / (cell + gap));
        Grid(_bag, bagArea, cols, bagArea.Y + ui.Px(34));

        var h = ui.Px(52);
        var gap2 = ui.Px(10);
        // Buttons stack upward from the bottom of the side column: Cancel, then Accept, then Lock.
        _cancel.Bounds = new Rectangle(side.X, side.Bottom - h, side.Width, h);
        _accept.Bounds = new Rectangle(side.X, side.Bottom - h * 2 - gap2, side.Width, h);
        _lock.Bounds = new Rectangle(side.X, side.Bottom - h * 3 - gap2 * 2, side.Width, h);
    }

    protected override void DrawBack(UiContext ui)
    {
        DrawTitledPanel(ui, PanelRect(ui), "TRADE", "with " + State.Partner);
        var (mine, theirs, bag, side) = Areas(ui);

        // Confirmed is checked before Locked, so a side that has accepted always shows "Accepted".
        string Status(TradeSideDto s) => s.Confirmed ? "Accepted" : s.Locked ? "Locked - ready" : "Choosing...";
        Color StatusColor(TradeSideDto s) => s.Confirmed ? new Color(110, 220, 120) : s.Locked ? UiTheme.Gold : UiTheme.TextMuted;

        Section(ui, "Your offer", mine.X, mine.Y, mine.Width);
        Section(ui, State.Partner + "'s offer", theirs.X, theirs.Y, theirs.Width);
        Section(ui, "Your bag", bag.X, bag.Y, bag.Width);

        var statusY = StatusY(ui);
        ui.Text(UiFonts.Small, Status(Mine), new Vector2(mine.X, statusY), StatusColor(Mine));
        ui.Text(UiFonts.Small, Status(Theirs), new Vector2(theirs.X, statusY), StatusColor(Theirs));
        ui.Text(UiFonts.Body, $"{Theirs.Gold} gold", new Vector2(theirs.X, _gold.Bounds.Y + ui.Px(30)), UiTheme.Gold);

        // Card of whatever slot was last focused.
        var card = new Rectangle(side.X, side.Y, side.Width, _lock.Bounds.Y - ui.Px(12) - side.Y);
        // A focused slot holding a known item shows its card and returns early, so the help text
        // is skipped.
        if (W.Focused is ItemSlot f && !f.IsEmpty)
        {
            var def = Items.Get(f.ItemKey);
            if (def != null)
            {
                // If there is no character, the card uses level 1.
                ItemCard.Draw(ui, card, def, null, _client.Character?.Level ?? 1);
                return;
            }
        }
        ui.Panel(card, alpha: 0.9f, FrameStyle.Thin, UiTheme.FrameDim);
        ui.Paragraph(UiFonts.Small, "Double-click (or right-click) an item in your bag to offer it, or in your offer to take it back. Lock your offer when you're happy; once both are locked, both accept. Any change unlocks both.",
            new Vector2(card.X + ui.Px(16), card.Y + ui.Px(16)), card.Width - ui.Px(32), UiTheme.TextMuted, 1.15f);
    }

    /// <summary>
    /// Hints are drawn in front of all the widgets.
    /// </summary>
    protected override void DrawFront(UiContext ui) =>
        Hints(ui, ("Esc", "Cancel trade"), ("Enter", "Move item"));
}
