/*
 * Holds the item catalogue. One static table is built with three helper factories, and `with`
 * copies add each item's stats. Two dictionaries index the table by key and by id for lookups.
 * Archetypes resolves loot item keys through Get(string) and throws when a key is missing, so
 * renaming an item key here breaks the loot tables that name it.
 */
using Cross_platform.Shared.Enums;

namespace Cross_platform.Sim.Content;

/// <summary>What an item is for. Equipment and Armor are Gear under the names other screens use.</summary>
public enum ItemKind : byte
{
    /// <summary>
    /// Value 0, the default, used for every equippable item, weapons included.
    /// </summary>
    Gear,
    Consumable,
    Material,
    Quest,
    /// <summary>
    /// Equipment and Armor share Gear's value 0, so they compare equal to Gear, and Enum.ToString
    /// on that value may return any of the three names.
    /// </summary>
    Equipment = Gear,
    Armor = Gear,
}

/// <summary>The weapon a piece of gear is, which picks the model in hand and the swing.</summary>
public enum WeaponKind : byte
{
    /// <summary>
    /// Members are numbered from 0 in declaration order, so inserting one in the middle renumbers
    /// those after it. None is what the Gear and Stack helpers leave in place.
    /// </summary>
    None,
    SwordOneHand,
    SwordTwoHand,
    AxeTwoHand,
    Dagger,
    BowOneHand,
    Staff,
    Wand,
}

/// <summary>An item's element, shown on its card.</summary>
public enum Element : byte
{
    /// <summary>
    /// None is the default for items that set no element.
    /// </summary>
    None,
    Fire,
    Frost,
    Arcane,
    Nature,
    Shadow,
    Holy,
}

/// <summary>One kind of item. Inventories, quests, shops and recipes name it by Key; snapshots by Id.</summary>
public sealed record ItemDef
{
    /// <summary>
    /// Each id in the table must be unique; Get treats 0 as none.
    /// </summary>
    public ushort Id { get; init; }
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public ItemKind Kind { get; init; }
    public ItemRarity Rarity { get; init; }
    /// <summary>
    /// Weapon always sets Hands, and Stack leaves the enum's default.
    /// </summary>
    public EquipmentSlot Slot { get; init; }
    public Element Element { get; init; }
    /// <summary>
    /// None on everything except entries made by Weapon.
    /// </summary>
    public WeaponKind Weapon { get; init; }
    /// <summary>The weapon's basic attack (an ability id); 0 for none.</summary>
    public ushort BasicAttack { get; init; }
    /// <summary>
    /// Weapons and other items get these stats only through `with` after the helper, so an entry
    /// without one keeps 0.
    /// </summary>
    public float AttackDamage { get; init; }
    public float Armor { get; init; }
    public float MaxHealthBonus { get; init; }
    public float MaxManaBonus { get; init; }
    public float HealthRegen { get; init; }
    public float ManaRegen { get; init; }
    /// <summary>A fraction: 0.05 is 5%.</summary>
    public float CritChance { get; init; }
    /// <summary>A fraction: 0.05 is 5%.</summary>
    public float MoveSpeedBonus { get; init; }
    /// <summary>The fraction of max health a consumable restores.</summary>
    public float HealFraction { get; init; }
    /// <summary>The fraction of max mana a consumable restores.</summary>
    public float ManaFraction { get; init; }
    /// <summary>
    /// Defaults to 1 for Stack items, which take no level argument.
    /// </summary>
    public int RequiredLevel { get; init; } = 1;
    public int GoldValue { get; init; }
    /// <summary>
    /// A MaxStack of 1 means gear never stacks; consumables pass 20 and materials pass 50.
    /// </summary>
    public int MaxStack { get; init; } = 1;
}

/// <summary>Every item in the game.</summary>
public static class Items
{
    /// <summary>
    /// Entries are grouped in id ranges, with weapons at 1–8, armour at 20–32, consumables at 40–42
    /// and materials at 50–57. Gaps between ranges are harmless because lookups go through ById.
    /// </summary>
    private static readonly ItemDef[] Table =
    {
        // Weapons, worn in the Hands slot.
        Weapon(1, "iron_sword", "Iron Sword", ItemRarity.Common, WeaponKind.SwordOneHand, 9, 1, 40) with { AttackDamage = 6 },
        Weapon(2, "hunters_bow", "Hunter's Bow", ItemRarity.Common, WeaponKind.BowOneHand, 12, 1, 45) with { AttackDamage = 5 },
        Weapon(3, "apprentice_staff", "Apprentice Staff", ItemRarity.Common, WeaponKind.Staff, 8, 1, 40) with { AttackDamage = 4, MaxManaBonus = 20, ManaRegen = 0.5f },
        Weapon(4, "bandit_dagger", "Bandit Dagger", ItemRarity.Common, WeaponKind.Dagger, 11, 1, 25) with { AttackDamage = 5, CritChance = 0.05f },
        Weapon(5, "worked_iron_dagger", "Worked Iron Dagger", ItemRarity.Uncommon, WeaponKind.Dagger, 11, 4, 70) with { AttackDamage = 8, CritChance = 0.08f },
        Weapon(6, "warden_bonecleaver", "Warden's Bonecleaver", ItemRarity.Rare, WeaponKind.AxeTwoHand, 10, 5, 180) with { AttackDamage = 14, MaxHealthBonus = 20 },
        Weapon(7, "tidecaller_staff", "Tidecaller Staff", ItemRarity.Epic, WeaponKind.Staff, 8, 12, 420) with { AttackDamage = 9, MaxManaBonus = 50, ManaRegen = 1.5f, Element = Element.Frost },
        Weapon(8, "cinderforged_blade", "Cinderforged Blade", ItemRarity.Epic, WeaponKind.SwordTwoHand, 10, 14, 480) with { AttackDamage = 20, Element = Element.Fire },

        // Armour and jewellery.
        Gear(20, "leather_vest", "Leather Vest", ItemRarity.Common, EquipmentSlot.Legs, 1, 35) with { Armor = 4, MaxHealthBonus = 10 },
        Gear(21, "orcish_plate", "Orcish Plate", ItemRarity.Uncommon, EquipmentSlot.Legs, 5, 120) with { Armor = 9, MaxHealthBonus = 25, MoveSpeedBonus = -0.03f },
        Gear(22, "iron_helm", "Iron Helm", ItemRarity.Common, EquipmentSlot.Head, 1, 30) with { Armor = 3 },
        Gear(23, "travel_boots", "Travel Boots", ItemRarity.Common, EquipmentSlot.Feet, 1, 30) with { Armor = 1, MoveSpeedBonus = 0.05f },
        Gear(24, "jade_amulet", "Jade Amulet", ItemRarity.Rare, EquipmentSlot.Neck, 3, 150) with { MaxManaBonus = 25, ManaRegen = 1f },
        Gear(25, "spirit_ward_charm", "Spirit Ward Charm", ItemRarity.Uncommon, EquipmentSlot.Trinket, 3, 80) with { Armor = 2, MaxHealthBonus = 15, Element = Element.Holy },
        Gear(26, "warden_ribcage", "Warden's Ribcage", ItemRarity.Rare, EquipmentSlot.Legs, 6, 200) with { Armor = 12, MaxHealthBonus = 40 },
        Gear(27, "vampiric_fang", "Vampiric Fang", ItemRarity.Epic, EquipmentSlot.Trinket, 10, 360) with { AttackDamage = 4, HealthRegen = 1.5f, Element = Element.Shadow },
        Gear(28, "drowned_crown", "Drowned Crown", ItemRarity.Epic, EquipmentSlot.Head, 12, 400) with { Armor = 5, MaxManaBonus = 40, ManaRegen = 1f, Element = Element.Frost },
        Gear(29, "drakescale_boots", "Drakescale Boots", ItemRarity.Epic, EquipmentSlot.Feet, 14, 380) with { Armor = 6, MoveSpeedBonus = 0.08f, Element = Element.Fire },
        Gear(30, "magma_plate", "Magma Plate", ItemRarity.Epic, EquipmentSlot.Legs, 15, 520) with { Armor = 18, MaxHealthBonus = 60, Element = Element.Fire },
        Gear(31, "warlords_helm", "Warlord's Helm", ItemRarity.Legendary, EquipmentSlot.Head, 18, 900) with { Armor = 10, AttackDamage = 5, MaxHealthBonus = 40 },
        Gear(32, "pearl_of_the_deep", "Pearl of the Deep", ItemRarity.Legendary, EquipmentSlot.Ring, 16, 850) with { MaxManaBonus = 60, ManaRegen = 2f, CritChance = 0.05f, Element = Element.Frost },

        // Consumables.
        Stack(40, "minor_elixir", "Minor Elixir", ItemKind.Consumable, ItemRarity.Common, 10, 20) with { HealFraction = 0.35f },
        Stack(41, "greater_elixir", "Greater Elixir", ItemKind.Consumable, ItemRarity.Uncommon, 40, 20) with { HealFraction = 0.7f },
        Stack(42, "mana_draught", "Mana Draught", ItemKind.Consumable, ItemRarity.Common, 12, 20) with { ManaFraction = 0.4f },

        // Crafting materials.
        Stack(50, "iron_ore", "Iron Ore", ItemKind.Material, ItemRarity.Common, 3, 50),
        Stack(51, "spirit_dust", "Spirit Dust", ItemKind.Material, ItemRarity.Common, 4, 50) with { Element = Element.Arcane },
        Stack(52, "herb", "Herb", ItemKind.Material, ItemRarity.Common, 2, 50) with { Element = Element.Nature },
        Stack(53, "wolf_pelt", "Wolf Pelt", ItemKind.Material, ItemRarity.Uncommon, 6, 50),
        Stack(54, "rough_hide", "Rough Hide", ItemKind.Material, ItemRarity.Common, 3, 50),
        Stack(55, "feather", "Feather", ItemKind.Material, ItemRarity.Common, 1, 50),
        Stack(56, "slime_gel", "Slime Gel", ItemKind.Material, ItemRarity.Common, 2, 50),
        Stack(57, "ember_core", "Ember Core", ItemKind.Material, ItemRarity.Rare, 60, 50) with { Element = Element.Fire },
    };

    /// <summary>
    /// Static initialisers run in textual order, so these must stay below Table or ToDictionary
    /// receives null. ToDictionary throws on a duplicate key or id, which makes a repeated entry
    /// fail type initialisation.
    /// </summary>
    private static readonly Dictionary<string, ItemDef> ByKey = Table.ToDictionary(i => i.Key);
    private static readonly Dictionary<ushort, ItemDef> ById = Table.ToDictionary(i => i.Id);

    /// <summary>Every item.</summary>
    public static IEnumerable<ItemDef> All => Table;

    /// <summary>The item with that key, or null.</summary>
    public static ItemDef? Get(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>The item with that id, or null (0 is none).</summary>
    public static ItemDef? Get(ushort id) => ById.GetValueOrDefault(id);

    /// <summary>
    /// Fixes Kind to Gear and Slot to Hands. The attack argument becomes BasicAttack, an ability
    /// id, so Iron Sword has basic attack 9, level 1 and 40 gold, and the caller then adds
    /// AttackDamage 6.
    /// </summary>
    private static ItemDef Weapon(ushort id, string key, string name, ItemRarity rarity, WeaponKind weapon, ushort attack, int level, int gold)
        => new() { Id = id, Key = key, DisplayName = name, Kind = ItemKind.Gear, Rarity = rarity, Slot = EquipmentSlot.Hands,
                   Weapon = weapon, BasicAttack = attack, RequiredLevel = level, GoldValue = gold };

    /// <summary>
    /// Leaves Weapon at None and BasicAttack at 0, so the item gives no basic attack.
    /// </summary>
    private static ItemDef Gear(ushort id, string key, string name, ItemRarity rarity, EquipmentSlot slot, int level, int gold)
        => new() { Id = id, Key = key, DisplayName = name, Kind = ItemKind.Gear, Rarity = rarity, Slot = slot, RequiredLevel = level, GoldValue = gold };

    /// <summary>
    /// Leaves Slot, Weapon and RequiredLevel at their defaults; only the kind, gold value and stack
    /// size vary.
    /// </summary>
    private static ItemDef Stack(ushort id, string key, string name, ItemKind kind, ItemRarity rarity, int gold, int maxStack)
        => new() { Id = id, Key = key, DisplayName = name, Kind = kind, Rarity = rarity, GoldValue = gold, MaxStack = maxStack };
}
