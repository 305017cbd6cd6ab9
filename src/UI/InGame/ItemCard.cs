using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;

namespace Cross_platform.Game.UI.InGame;

/// <summary>
/// Tooltip body for an item def: colored header, kind/slot line, the basic attack,
/// a stat block, the healing line and drink hint for potions, and — for gear — the
/// delta against what is currently worn.
/// </summary>
public static class ItemCard
{
    static readonly Color Better = new(110, 220, 120);
    static readonly Color Worse = new(235, 95, 85);

    /// <summary>
    /// The stat lines an item has, in display order, each with its label, its
    /// value, and whether it is a percentage.
    /// </summary>
    public static System.Collections.Generic.List<(string Label, float Value, bool Pct)> Stats(ItemDef d)
    {
        // Labels are unique within one list; the comparison below finds each stat by its label, so
        // two stats sharing a label would collapse into one.
        var s = new System.Collections.Generic.List<(string, float, bool)>();
        // Zero stats are left out, with a small tolerance so float noise like 0.00001 does not
        // print as "+0".
        void Add(string l, float v, bool pct = false) { if (System.MathF.Abs(v) > 0.0001f) s.Add((l, v, pct)); }
        Add("Attack", d.AttackDamage);
        Add("Armor", d.Armor);
        Add("Max HP", d.MaxHealthBonus);
        Add("Max Mana", d.MaxManaBonus);
        Add("HP regen", d.HealthRegen);
        Add("Mana regen", d.ManaRegen);
        // Stored as a fraction and shown as a percent: 0.05 becomes 5, printed "+5%".
        Add("Crit chance", d.CritChance * 100f, true);
        Add("Move speed", d.MoveSpeedBonus * 100f, true);
        return s;
    }

    /// <summary>
    /// Negative values keep their own minus sign; only positives get "+". Zero prints with no sign,
    /// e.g. 12.34 -&gt; "+12.3", -0.5 -&gt; "-0.5".
    /// </summary>
    static string Num(float v, bool pct) => (v > 0 ? "+" : "") + (pct ? $"{v:0.#}%" : $"{v:0.#}");

    static string KindLine(ItemDef d) => d.Kind switch
    {
        ItemKind.Gear => $"{d.Rarity} {SlotName(d.Slot)}" + (d.Element != Element.None ? $" · {d.Element}" : ""),
        ItemKind.Consumable => "Consumable",
        ItemKind.Material => "Crafting material" + (d.Element != Element.None ? $" · {d.Element}" : ""),
        _ => "Quest item",
    };

    /// <summary>
    /// Rings are labelled "accessory"; every other slot uses its enum name in lower case.
    /// </summary>
    static string SlotName(EquipmentSlot s) => s == EquipmentSlot.Ring ? "accessory" : s.ToString().ToLowerInvariant();

    public static void Draw(UiContext ui, Rectangle r, ItemDef d, ItemDef equipped, int playerLevel, string priceLabel = null)
    {
        ui.Panel(r, 0.95f, FrameStyle.Thin, ItemColors.For(d.Rarity) * 0.9f);
        int pad = ui.Px(16);
        float x = r.X + pad, y = r.Y + pad, w = r.Width - pad * 2;
        float lh = UiFonts.Body.LineHeight(ui.Scale), sl = UiFonts.Small.LineHeight(ui.Scale);

        y += ui.Paragraph(UiFonts.Body, d.DisplayName, new Vector2(x, y), w, ItemColors.For(d.Rarity), 1.15f);
        y += ui.Paragraph(UiFonts.Small, KindLine(d), new Vector2(x, y), w, UiTheme.TextMuted, 1.15f) + ui.Px(10);

        // Gear and consumables both *do* things: their attack. Say what it uses,
        // how far, how fast, the way every RPG tooltip does — so a staff reads
        // as the ranged option it is before the player has to equip it.
        var basic = AbilityDefs.Get(d.BasicAttack);
        if (basic != null)
        {
            var how = basic.Projectile != null ? "ranged" : "melee";
            y += ui.Paragraph(UiFonts.Small,
                $"Attack: {basic.Name} - {how}, {basic.Range:0.#} m, every {basic.Cooldown:0.##} s",
                new Vector2(x, y), w, UiTheme.Accent, 1.15f) + ui.Px(6);
        }

        foreach (var (label, value, pct) in Stats(d))
        {
            ui.Text(UiFonts.Body, Num(value, pct) + " " + label, new Vector2(x, y), UiTheme.Text);
            y += lh;
        }
        if (d.HealFraction > 0)
        {
            ui.Text(UiFonts.Body, $"Restores {d.HealFraction:P0} of max HP", new Vector2(x, y), Better);
            y += lh;
        }
        if (d.ManaFraction > 0)
        {
            ui.Text(UiFonts.Body, $"Restores {d.ManaFraction:P0} of max mana", new Vector2(x, y), new Color(120, 170, 255));
            y += lh;
        }
        if (d.Kind == ItemKind.Consumable && (d.HealFraction > 0 || d.ManaFraction > 0))
        {
            y += ui.Px(6);
            // Healing takes priority: a potion restoring both HP and mana is shown on the "1" key.
            var key = d.HealFraction > 0 ? "1" : "2";
            y += ui.Paragraph(UiFonts.Small, $"Drink: double-click, or press {key} (after your built-in potions). Shares the potion cooldown.",
                new Vector2(x, y), w, UiTheme.TextMuted, 1.15f);
        }

        // Level 1 is the floor, so a requirement of 1 or less is not shown. It turns red when
        // above the player's level.
        if (d.Kind == ItemKind.Gear && d.RequiredLevel > 1)
        {
            y += ui.Px(4);
            ui.Text(UiFonts.Small, $"Requires level {d.RequiredLevel}", new Vector2(x, y), d.RequiredLevel > playerLevel ? Worse : UiTheme.TextMuted);
            y += sl;
        }

        // Gear shows the change versus what is already worn — the number that
        // settles the equip-or-not decision without opening the character sheet.
        if (d.Kind == ItemKind.Gear && equipped != null && equipped.Id != d.Id)
        {
            y += ui.Px(10);
            ui.Fill(new Rectangle((int)x, (int)y, (int)w, System.Math.Max(1, ui.Px(1))), UiTheme.FrameDim);
            y += ui.Px(8);
            y += ui.Paragraph(UiFonts.Small, "vs. " + equipped.DisplayName, new Vector2(x, y), w, UiTheme.TextMuted, 1.15f) + ui.Px(2);
            // Stats() leaves out zero values, so a stat only one item has still needs a row; the
            // key list joins both sides, this item's order first.
            var mine = Stats(d); var theirs = Stats(equipped);
            var keys = new System.Collections.Generic.List<string>();
            foreach (var i in mine) if (!keys.Contains(i.Label)) keys.Add(i.Label);
            foreach (var i in theirs) if (!keys.Contains(i.Label)) keys.Add(i.Label);
            bool any = false;
            foreach (var k in keys)
            {
                // Find returns a default tuple with a null Label and a Value of 0 when the stat is
                // missing, so a stat only the worn item has shows as a loss of its full value.
                var a = mine.Find(s => s.Label == k); var b = theirs.Find(s => s.Label == k);
                float delta = a.Value - b.Value;
                // A difference under 0.001 counts as equal, so near-identical floats are not shown
                // as a change.
                if (System.MathF.Abs(delta) < 0.001f) continue;
                any = true;
                // Takes the percent flag from whichever side actually has the stat, because a
                // missing entry's default flag is false.
                bool pct = a.Label != null ? a.Pct : b.Pct;
                ui.Text(UiFonts.Body, Num(delta, pct) + " " + k, new Vector2(x, y), delta > 0 ? Better : Worse);
                y += lh;
            }
            // Shown when every stat difference cancels out, so the comparison block is never left
            // empty.
            if (!any) { ui.Text(UiFonts.Body, "Same stats", new Vector2(x, y), UiTheme.TextMuted); y += lh; }
        }
        else if (d.Kind == ItemKind.Gear && equipped == null)
        {
            y += ui.Px(10);
            y += ui.Paragraph(UiFonts.Small, "Nothing equipped in this slot", new Vector2(x, y), w, Better, 1.15f);
        }

        // The price line replaces the plain worth line while a shop or stash is on
        // screen, so the number the gold bar will go down by is already on the card.
        var line = priceLabel ?? $"Worth {d.GoldValue} gold";
        // Anchored to the bottom of the card rather than the running y, so the card rectangle must
        // be tall enough for the content above it.
        ui.Text(UiFonts.Small, line, new Vector2(x, r.Bottom - pad - sl), UiTheme.Gold);
    }
}
