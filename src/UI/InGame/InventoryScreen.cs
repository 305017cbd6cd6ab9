using Cross_platform.Game.App;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// The worn gear and the bag, side by side with the live figure between them.
/// </summary>
public sealed class InventoryScreen : PanelScreen
{
    /// <summary>
    /// Position of this panel among the in-game panels, which LB / RB cycle between.
    /// </summary>
    public override int PanelIndex => 0;

    private const int BagColumns = 6;
    private static readonly EquipmentSlot[] LeftSlots = { EquipmentSlot.Head, EquipmentSlot.Neck, EquipmentSlot.Gloves, EquipmentSlot.Legs };
    private static readonly EquipmentSlot[] RightSlots = { EquipmentSlot.Hands, EquipmentSlot.OffHand, EquipmentSlot.Ring, EquipmentSlot.Trinket };

    private readonly GameClient _client;
    /// <summary>
    /// Indexed by the EquipmentSlot value, so slot i is (EquipmentSlot)i. This needs exactly eight
    /// slot values numbered 0 to 7, the eight listed in LeftSlots and RightSlots.
    /// </summary>
    private readonly ItemSlot[] _equip = new ItemSlot[8];
    /// <summary>
    /// Twenty-four cells, four rows of BagColumns. Its length is also the bag limit that taking
    /// gear off checks.
    /// </summary>
    private readonly ItemSlot[] _bag = new ItemSlot[24];
    private readonly Button _primary, _drop, _close;
    private Texture2D _portrait;
    /// <summary>
    /// Starts true so the first Layout fills the cells. After that it is only set by the inventory
    /// event and cleared once Layout has rebuilt.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// The last focused cell. Moving onto a button or pressing it gives the button the focus, so
    /// the buttons and the card act on this cell while a button (or nothing) has it.
    /// </summary>
    private ItemSlot _lastSlot;
    private ItemSlot Selected => W.Focused as ItemSlot ?? _lastSlot;

    public InventoryScreen(MenuFlow flow, GameClient client) : base(flow)
    {
        _client = client;
        // The handler only marks the screen dirty. The real rebuild waits for the next Layout, so
        // several snapshots arriving in one frame cost a single rebuild.
        client.InventoryChanged += OnInventoryChanged;

        for (int i = 0; i < _equip.Length; i++)
        {
            // Copied into a local so each lambda captures its own slot rather than the shared loop
            // variable.
            var slot = (EquipmentSlot)i;
            _equip[i] = W.Add(new ItemSlot
            {
                EmptyLabel = SlotLabel(slot),
                EmptyIcon = flow.ItemIcon("slot:" + slot),
                Tooltip = SlotLabel(slot),
                OnUse = () => Unequip(slot),
            });
        }
        for (int i = 0; i < _bag.Length; i++)
        {
            // Same capture rule: without the copy, every OnUse would see the final value of i,
            // which is 24.
            int cell = i;
            _bag[i] = W.Add(new ItemSlot { OnUse = () => UseBag(cell) });
        }

        _primary = W.Add(new Button("Equip", () =>
        {
            // The primary button just reruns the selected cell's own action, so a click, a
            // right-click and Enter all go through Unequip or UseBag.
            Selected?.OnUse?.Invoke();
        }, ButtonStyle.Primary));
        _drop = W.Add(new Button("Drop", AskDrop, ButtonStyle.Danger));
        _close = W.Add(new Button("Close", Close));
    }

    private static string SlotLabel(EquipmentSlot s) => s switch
    {
        EquipmentSlot.OffHand => "Off-hand",
        EquipmentSlot.Trinket => "Trinket",
        _ => s.ToString(),
    };

    public override void OnEnter(UiContext ui)
    {
        ui.Play("ui_open");
        Rebuild();
        // Focus starts on the first bag cell even when it is empty, so the detail card shows "A
        // free bag slot."
        W.Focus(_bag[0]);
    }

    private void OnInventoryChanged(CharacterFullStateDto _) => _dirty = true;

    // ---- reading the snapshot -------------------------------------------

    private System.Collections.Generic.List<ItemDto> Carried =>
        _client.Character?.Inventory ?? new System.Collections.Generic.List<ItemDto>();

    /// <summary>
    /// Bag cells map one to one onto the carried list by index. A cell past the end of the list, or
    /// index -1 when the focus is not a bag cell, reads as empty.
    /// </summary>
    private ItemDto BagItem(int cell) => cell >= 0 && cell < Carried.Count ? Carried[cell] : null;

    /// <summary>
    /// Gives null when there is no character, the slot is empty, or Items.Get finds no definition
    /// for the id.
    /// </summary>
    private ItemDef Worn(EquipmentSlot slot) =>
        _client.Character?.EquippedItems.TryGetValue((int)slot, out var i) == true ? Items.Get(i.Id) : null;

    // ---- actions --------------------------------------------------------

    private void Unequip(EquipmentSlot slot)
    {
        if (Worn(slot) == null) return;
        // Taking an item off needs a free bag cell. With 24 items carried, the request is never
        // sent and only an error sound plays.
        if (Carried.Count >= _bag.Length) { Flow.Ui.Play("ui_error"); return; }
        Flow.Ui.Play("ui_click");
        _client.UnequipItem(slot);
    }

    private void UseBag(int cell)
    {
        ItemDto it = BagItem(cell);
        ItemDef d;
        // Items whose definition is unknown are ignored without any sound.
        if (it == null || (d = Items.Get(it.Id)) == null) return;
        if (d.Kind == ItemKind.Gear)
        {
            // With no character loaded, the player counts as level 1, the same fallback used when
            // building and drawing.
            if (d.RequiredLevel > (_client.Character?.Level ?? 1)) { Flow.Ui.Play("ui_error"); return; }
            _client.EquipItem(it.Id);
        }
        else if (d.Kind == ItemKind.Consumable)
            _client.UseItem(it.Id);
        else
            return;
        // Reached only when a request was sent. The error and no-op paths have already returned.
        Flow.Ui.Play("ui_click");
    }

    /// <summary>Uses the first carried stack with that item key; false if none is carried.</summary>
    public bool UseItem(string itemKey)
    {
        // Picks the first matching stack. Later stacks of the same key can only be reached through
        // their own cells.
        int cell = Carried.FindIndex(i => i.Id == itemKey);
        if (cell < 0) return false;
        UseBag(cell);
        return true;
    }

    /// <summary>Takes off whatever is worn in that slot.</summary>
    public void UnequipSlot(EquipmentSlot slot) => Unequip(slot);

    /// <summary>Asks before dropping the whole selected bag stack on the ground.</summary>
    private void AskDrop()
    {
        // This is -1 when a gear cell is selected, and BagItem then returns null, so nothing is
        // asked.
        ItemSlot back = Selected;
        int cell = System.Array.IndexOf(_bag, back);
        ItemDto it = BagItem(cell);
        if (it == null) return;
        string what = it.Count > 1 ? $"all {it.Count} {it.Name}" : it.Name;
        // Focus is put back on the cell after the dialog is pushed, so closing the dialog returns
        // to it.
        Flow.PushInGame(new ConfirmDialog(Flow, "Drop item?",
            $"Drop {what} on the ground? Anyone nearby can pick it up; click it to take it back.",
            "Drop", () => _client.DropItem(it.Id, it.Count), true));
        W.Focus(back);
    }

    // ---- layout ---------------------------------------------------------

    private Rectangle PanelRect(UiContext ui) => ui.Centered(1440, 760);

    /// <summary>
    /// All three columns share one content area.
    /// </summary>
    private (Rectangle Gear, Rectangle Bag, Rectangle Detail) Columns(UiContext ui)
    {
        Rectangle panel = ContentArea(ui, PanelRect(ui));
        int gap = ui.Px(28), gearW = ui.Px(440), guideW = ui.Px(340);
        var gear = new Rectangle(panel.X, panel.Y, gearW, panel.Height);
        var guide = new Rectangle(panel.Right - guideW, panel.Y, guideW, panel.Height);
        // Whatever width is left after the gear and guide columns plus two gaps. For example, an
        // unscaled 1440 wide content area gives 1440 - 440 - 340 - 56 = 604.
        var mid = new Rectangle(gear.Right + gap, panel.Y, guide.X - gap - gear.Right - gap, panel.Height);
        return (gear, mid, guide);
    }

    /// <summary>
    /// Worn and carried cells are the same size. The grid below works out its own width from this.
    /// </summary>
    private int Cell(UiContext ui) => ui.Px(78);
    private int CellGap(UiContext ui) => ui.Px(8);
    private int HeaderH(UiContext ui) => ui.Px(34);

    protected override void Layout(UiContext ui)
    {
        if (_dirty) { Rebuild(); _dirty = false; }
        UpdateActions();

        var (gear, mid, guide) = Columns(ui);
        int cell = Cell(ui), gap = CellGap(ui);

        int top = gear.Y + HeaderH(ui);
        int pitch = cell + ui.Px(14);
        // Four rows on each side, matching the four entries in LeftSlots and RightSlots.
        for (int i = 0; i < 4; i++)
        {
            int y = top + i * pitch;
            _equip[(int)LeftSlots[i]].Bounds = new Rectangle(gear.X, y, cell, cell);
            _equip[(int)RightSlots[i]].Bounds = new Rectangle(gear.Right - cell, y, cell, cell);
        }

        // Unscaled: 6 * 78 + 5 * 8 = 508, centred inside the middle column.
        int gridW = BagColumns * cell + (BagColumns - 1) * gap;
        int gridX = mid.X + (mid.Width - gridW) / 2;
        int gridY = mid.Y + HeaderH(ui);
        for (int i = 0; i < _bag.Length; i++)
            _bag[i].Bounds = new Rectangle(gridX + (i % BagColumns) * (cell + gap),
                                           gridY + (i / BagColumns) * (cell + gap), cell, cell);

        int btnH = ui.Px(52), btnGap = ui.Px(10);
        // The two lower buttons split the guide width less one gap. The Close button spans the
        // full width under them.
        int half = (guide.Width - btnGap) / 2;
        _close.Bounds = new Rectangle(guide.X, guide.Bottom - btnH, guide.Width, btnH);
        _primary.Bounds = new Rectangle(guide.X, _close.Bounds.Y - btnGap - btnH, half, btnH);
        _drop.Bounds = new Rectangle(guide.X + half + btnGap, _primary.Bounds.Y, half, btnH);
    }

    private void UpdateActions()
    {
        // Two buttons everywhere, so the guide's column never changes width under the cursor:
        // Equip/Drop in the bag, Unequip/Drop on the gear, Use/inert otherwise.
        _primary.Visible = _drop.Visible = true;
        if (W.Focused is ItemSlot f) _lastSlot = f;

        int gearIdx = System.Array.IndexOf(_equip, Selected);
        int bagIdx = System.Array.IndexOf(_bag, Selected);

        if (gearIdx >= 0)
        {
            _primary.Text = "Unequip";
            // Uses the same conditions as Unequip, so an enabled button always sends a request.
            _primary.Enabled = Worn((EquipmentSlot)gearIdx) != null && Carried.Count < _bag.Length;
            _drop.Enabled = false;   // it is worn, not carried - nothing on the ground to drop
            return;
        }
        if (bagIdx >= 0)
        {
            ItemDto it = BagItem(bagIdx);
            ItemDef d = it == null ? null : Items.Get(it.Id);
            if (d != null)
            {
                _primary.Text = d.Kind switch { ItemKind.Gear => "Equip", ItemKind.Consumable => "Use", _ => "-" };
                _primary.Enabled = d.Kind == ItemKind.Consumable || d.Kind == ItemKind.Gear && d.RequiredLevel <= (_client.Character?.Level ?? 1);
                _drop.Enabled = true;   // anything carried can go on the ground
                return;
            }
        }
        // This also covers empty bag cells and items without a definition, since those fall
        // through from above. With nothing selected, the previous labels are left as they were.
        if (Selected != null) { _primary.Enabled = _drop.Enabled = false; _primary.Text = "-"; }
    }

    // ---- drawing --------------------------------------------------------

    /// <summary>
    /// A rough worth of an item, used to mark bag items that beat what is worn; nothing worn is worth 0.
    /// </summary>
    private static float Score(ItemDef d) => d == null ? 0f
        : d.AttackDamage + d.Armor + d.MaxHealthBonus * .1f + d.MaxManaBonus * .1f +
          d.HealthRegen * 2 + d.ManaRegen * 2 + d.CritChance * 100 + d.MoveSpeedBonus * 100;

    private void Rebuild()
    {
        int level = _client.Character?.Level ?? 1;
        for (int i = 0; i < _equip.Length; i++)
        {
            ItemDef d = Worn((EquipmentSlot)i);
            ItemSlot s = _equip[i];
            s.ItemKey = d?.Key ?? "";
            s.Rarity = d?.Rarity ?? ItemRarity.Common;
            s.Icon = d != null ? Flow.ItemIcon(d.Key) : null;
            s.Count = 0;
        }
        for (int i = 0; i < _bag.Length; i++)
        {
            ItemSlot s = _bag[i];
            ItemDto it = BagItem(i);
            ItemDef d = it != null ? Items.Get(it.Id) : null;
            s.ItemKey = it?.Id ?? "";
            s.Count = it?.Count ?? 0;
            s.Rarity = d?.Rarity ?? ItemRarity.Common;
            s.Icon = d != null ? Flow.ItemIcon(d.Key) : null;
            s.Locked = d != null && d.Kind == ItemKind.Gear && d.RequiredLevel > level;
            // The 0.01 margin stops a tie, or a float rounding difference, from marking an item as
            // an upgrade. A slot with nothing worn scores 0, so any equipment with a positive
            // score counts as an upgrade there.
            s.Upgrade = d != null && d.Kind == ItemKind.Gear && !s.Locked && Score(d) > Score(Worn(d.Slot)) + 0.01f;
        }
    }

    public override void Update(UiContext ui)
    {
        // The portrait is rendered again every frame from the current character.
        CharacterFullStateDto ch = _client.Character;
        if (ch != null)
        {
            ushort model = Archetypes.ForVocation(ch.Vocation);
            (byte r, byte g, byte b) = Archetypes.AppearanceTint(ch.Appearance);
            _portrait = Flow.Preview?.RenderModel(Archetypes.PlayerModel(model, ch.Appearance), new Color(r, g, b), ui.Dt);
        }
        // A right-click on a cell focuses it and uses it.
        if (ui.Input.RightPressed)
            foreach (var w in W.Items)
                if (w is ItemSlot s && w.Visible && s.Bounds.Contains(ui.Input.Mouse))
                {
                    // Focus moves before the action runs, so the buttons and detail card match the
                    // cell that was right-clicked.
                    W.Focus(s, ui);
                    s.OnUse?.Invoke();
                    // Consuming the input and returning skips base.Update, so the same press is
                    // not handled twice.
                    ui.Input.Consume();
                    return;
                }

        // Y drops only when the Drop button would be enabled, so the gamepad follows the same
        // rules as the mouse.
        if (ui.Input.PadPressed(Buttons.Y) && _drop.Enabled) { ui.Input.Consume(); AskDrop(); return; }
        base.Update(ui);
    }

    protected override void DrawBack(UiContext ui)
    {
        CharacterFullStateDto ch = _client.Character;
        Rectangle panel = PanelRect(ui);

        DrawTitledPanel(ui, panel, "INVENTORY", $"Level {ch?.Level ?? 1}  -  {ch?.Gold ?? 0} gold");

        var (gear, mid, detail) = Columns(ui);
        int cell = Cell(ui);
        MenuScreen.Section(ui, "Equipped", gear.X, gear.Y, gear.Width);
        int top = gear.Y + HeaderH(ui);

        // The figure between the two columns of worn items.
        int fig = 4 * cell + 3 * ui.Px(14);
        var figRect = new Rectangle(gear.X + cell + ui.Px(12), top, gear.Width - 2 * (cell + ui.Px(12)), fig);
        ui.Fill(figRect, UiTheme.PanelInset * 0.5f);
        if (_portrait != null)
        {
            // Capped at the rect height and at its width, so the square image stays inside a
            // narrow rect.
            int size = System.Math.Min(figRect.Height, figRect.Width);
            ui.Sb.Draw(_portrait, new Rectangle(figRect.Center.X - size / 2, figRect.Center.Y - size / 2, size, size), Color.White);
        }

        // What the gear adds up to, summed per stat and shown in green.
        int statTop = top + fig + ui.Px(20);
        MenuScreen.Section(ui, "From gear", gear.X, statTop, gear.Width);
        statTop += HeaderH(ui);
        var bonus = new System.Collections.Generic.Dictionary<string, (float Value, bool Pct)>();
        for (int i = 0; i < _equip.Length; i++)
        {
            ItemDef d = Worn((EquipmentSlot)i);
            if (d == null) continue;
            foreach ((string label, float value, bool pct) in ItemCard.Stats(d))
                bonus[label] = ((bonus.TryGetValue(label, out var v) ? v.Value : 0) + value, pct);
        }
        if (bonus.Count == 0)
            ui.Text(UiFonts.Small, "Nothing equipped yet.", new Vector2(gear.X, statTop), UiTheme.TextMuted, Align.Left);
        else
        {
            int line = gear.Width / 2;
            int i = 0;
            foreach ((string label, (float value, bool pct)) in bonus)
            {
                // Two entries per line, filling left then right before moving down a row.
                Vector2 p = new Vector2(gear.X + i % 2 * line, statTop + i / 2 * UiFonts.Small.LineHeight(ui.Scale) * 1.15f);
                ui.Text(UiFonts.Small, ((value > 0 ? "+" : "") + (pct ? $"{value:0.#}%" : $"{value:0.#}")) + " " + label, p, new Color(150, 220, 150), Align.Left);
                i++;
            }
        }

        MenuScreen.Section(ui, $"Bag  {Carried.Count} / {_bag.Length}", mid.X, mid.Y, mid.Width);
        int gap = CellGap(ui);
        // Rounds the row count up: (24 + 5) / 6 = 4 rows.
        int gridBottom = mid.Y + HeaderH(ui) + ((_bag.Length + BagColumns - 1) / BagColumns) * (cell + gap);
        string hint = ui.Input.UsingPad ? "A: equip / use     Y: drop     LB / RB: other panels"
                                        : "Click to select  -  double-click or right-click to equip / use";
        ui.Paragraph(UiFonts.Small, hint, new Vector2(mid.X, gridBottom + ui.Px(10)), mid.Width, UiTheme.TextMuted);

        // Comparison: the focused item against what is already worn in that slot.
        var detailRect = new Rectangle(detail.X, detail.Y, detail.Width, _primary.Bounds.Y - ui.Px(12) - detail.Y);
        int gi = System.Array.IndexOf(_equip, Selected);
        int bi = System.Array.IndexOf(_bag, Selected);
        if (gi >= 0)
        {
            ItemDef d = Worn((EquipmentSlot)gi);
            // A worn item is compared with itself, so its card shows no difference.
            if (d != null) ItemCard.Draw(ui, detailRect, d, d, ch?.Level ?? 1);
            else EmptyCard(ui, detailRect, SlotLabel((EquipmentSlot)gi), $"Nothing worn here. Equip a {SlotLabel((EquipmentSlot)gi).ToLowerInvariant()} item from your bag.");
        }
        else if (bi >= 0)
        {
            ItemDto it = BagItem(bi);
            ItemDef d = it == null ? null : Items.Get(it.Id);
            if (d != null) ItemCard.Draw(ui, detailRect, d, d.Kind == ItemKind.Gear ? Worn(d.Slot) : null, ch?.Level ?? 1);
            else EmptyCard(ui, detailRect, "Empty", "A free bag slot.");
        }
        else
            EmptyCard(ui, detailRect, "", "Select an item to see it here.");
    }

    private static void EmptyCard(UiContext ui, Rectangle r, string title, string text)
    {
        ui.Panel(r, 0.9f, FrameStyle.Thin, UiTheme.FrameDim);
        int pad = ui.Px(16);
        float y = r.Y + pad;
        if (title.Length > 0)
            y += ui.Paragraph(UiFonts.Body, title, new Vector2(r.X + pad, y), r.Width - 2 * pad, UiTheme.TextMuted) + ui.Px(6);
        ui.Paragraph(UiFonts.Small, text, new Vector2(r.X + pad, y), r.Width - 2 * pad, UiTheme.TextMuted);
    }

    protected override void DrawHints(UiContext ui) =>
        MenuScreen.Hints(ui, ("Esc", "Close"), ("Enter", "Equip / Use"));
}
