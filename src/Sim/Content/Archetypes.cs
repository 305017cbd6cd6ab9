using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Content;

/// <summary>An item a creature may drop: the chance per kill and how many.</summary>
public sealed record LootEntry(ushort ItemId, float Chance, int Count);

/// <summary>One kind of entity: a player class, an NPC, a dummy or a creature.</summary>
public sealed record ArchetypeDef
{
    public ushort Id { get; init; }
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public EntityKind Kind { get; init; }
    public Faction Faction { get; init; }
    public int Level { get; init; } = 1;
    public float MaxHp { get; init; }
    /// <summary>XP for the kill.</summary>
    public int XpReward { get; init; }
    /// <summary>Model key; for player classes the even looks' model.</summary>
    public string Model { get; init; } = "";
    /// <summary>Player classes: the odd looks' model, "" for the same one.</summary>
    public string AltModel { get; init; } = "";
    public byte TintR { get; init; } = 255;
    public byte TintG { get; init; } = 255;
    public byte TintB { get; init; } = 255;
    public float Scale { get; init; } = 1f;
    /// <summary>Metres; melee reach is measured from its edge.</summary>
    public float BodyRadius { get; init; } = 0.4f;
    /// <summary>The shop this NPC keeps; "" for none.</summary>
    public string ShopId { get; init; } = "";
    public LootEntry[] LootTable { get; init; } = Array.Empty<LootEntry>();
    /// <summary>Player classes: the six ability ids of the kit (slot 0 is the bare-handed attack, replaced by a weapon's).</summary>
    public ushort[] Kit { get; init; } = Array.Empty<ushort>();
}

/// <summary>Every archetype, and the player looks.</summary>
public static class Archetypes
{
    private static readonly ArchetypeDef[] Table =
    {
        // Player classes (one per vocation; the vocations' other names share them).
        Player(1, "fighter", "Fighter", "adventurers/Knight", "adventurers/Barbarian", 1, 13, 14, 5, 15, 6),
        Player(2, "ranger", "Ranger", "adventurers/Rogue", "adventurers/Rogue_Hooded", 1, 16, 17, 18, 19, 6),
        Player(3, "mage", "Mage", "adventurers/Mage", "", 1, 2, 3, 4, 7, 6),
        Player(4, "cleric", "Cleric", "adventurers/Mage@mystic", "", 1, 20, 21, 22, 23, 6),
        Player(5, "mystic", "Mystic", "adventurers/Mage@mystic", "adventurers/Mage", 1, 3, 20, 18, 21, 6),
        // The proving grounds' sparring partner: a player-side fighter, hostile only inside the arena.
        new() { Id = 6, Key = "sparring_bot", DisplayName = "Sparring Bot", Kind = EntityKind.Player, Faction = Faction.Player,
                Level = 5, MaxHp = 400, Model = "adventurers/Knight", TintR = 170, TintG = 170, TintB = 190, Kit = new ushort[] { 9, 13, 14, 5, 15, 6 } },

        // Townsfolk.
        Npc(10, "keeper", "Keeper", "graveyard-kit/character-keeper"),
        Npc(11, "blacksmith", "Blacksmith", "adventurers/Barbarian") with { ShopId = "blacksmith" },
        Npc(12, "huntmaster", "Huntmaster", "adventurers/Rogue_Hooded"),
        Npc(13, "fen_hermit", "Fen Hermit", "adventurers/Mage@mystic"),

        // Training dummies: the plain one never fights back and cannot be locked; the hostile one can.
        new() { Id = 20, Key = "dummy", DisplayName = "Training Dummy", Kind = EntityKind.Dummy, Faction = Faction.Neutral, MaxHp = 1000 },
        new() { Id = 21, Key = "dummy-hostile", DisplayName = "Hostile Dummy", Kind = EntityKind.Dummy, Faction = Faction.Monster, MaxHp = 1000,
                TintR = 230, TintG = 150, TintB = 140 },

        // Verdant Vale fauna.
        Creature(30, "hare", "Hare", 1, 30, "monsters/Hare", 0.6f, Loot("rough_hide", 0.5f)),
        Creature(31, "fowl", "Fowl", 1, 30, "monsters/Fowl", 0.6f, Loot("feather", 0.7f, 2)),
        Creature(32, "slime", "Slime", 2, 45, "monsters/Slime", 0.8f, Loot("slime_gel", 0.7f)),
        Creature(33, "bog_frog", "Bog Frog", 2, 50, "monsters/Bog_Frog", 0.8f, Loot("slime_gel", 0.4f), Loot("herb", 0.3f)),
        Creature(34, "mushnub", "Mushnub", 3, 60, "monsters/Mushnub", 0.9f, Loot("herb", 0.6f)),
        Creature(35, "armabee", "Armabee", 3, 55, "monsters/Armabee", 0.8f, Loot("spirit_dust", 0.2f)),
        Creature(36, "wolf", "Wolf", 3, 70, "monsters/Wolf", 1f, Loot("wolf_pelt", 0.6f), Loot("rough_hide", 0.3f)),

        // Bandits in the hills, spirits in the fen.
        Creature(40, "bandit", "Bandit", 4, 110, "adventurers/Rogue_Hooded", 1f, Loot("bandit_dagger", 0.15f), Loot("minor_elixir", 0.3f))
            with { TintR = 180, TintG = 150, TintB = 130 },
        Creature(41, "bandit_brute", "Bandit Brute", 5, 160, "adventurers/Barbarian", 1.1f, Loot("iron_ore", 0.5f, 2), Loot("orcish_plate", 0.05f))
            with { TintR = 170, TintG = 140, TintB = 120 },
        Creature(42, "restless_spirit", "Restless Spirit", 4, 90, "skeletons/Skeleton_Minion", 1f, Loot("spirit_dust", 0.6f), Loot("jade_amulet", 0.03f))
            with { TintR = 150, TintG = 190, TintB = 255 },

        // The Sunken Crypt.
        Creature(50, "skeleton_warrior", "Skeleton Warrior", 6, 180, "skeletons/Skeleton_Warrior", 1f, Loot("iron_ore", 0.4f)),
        Creature(51, "skeleton_rogue", "Skeleton Rogue", 6, 150, "skeletons/Skeleton_Rogue", 1f, Loot("feather", 0.5f, 2)),
        Creature(52, "skeleton_mage", "Skeleton Mage", 7, 140, "skeletons/Skeleton_Mage", 1f, Loot("spirit_dust", 0.5f), Loot("mana_draught", 0.3f)),
        Creature(53, "crypt_warden", "The Warden", 8, 900, "skeletons/Skeleton_Warrior", 1.6f,
                Loot("warden_bonecleaver", 0.5f), Loot("warden_ribcage", 0.5f), Loot("greater_elixir", 1f, 2))
            with { TintR = 220, TintG = 210, TintB = 180, XpReward = 400 },
        Creature(54, "vampire_lord", "Vampire Lord", 12, 2400, "skeletons/Skeleton_Mage", 1.5f,
                Loot("vampiric_fang", 0.4f), Loot("ember_core", 1f), Loot("drowned_crown", 0.2f))
            with { TintR = 200, TintG = 60, TintB = 70, XpReward = 1200 },
    };

    /// <summary>The twelve looks' tints, the same tones the character screen shows.</summary>
    private static readonly (byte R, byte G, byte B)[] Tones =
    {
        (214, 170, 130), (176, 128, 92), (122, 84, 60),
        (232, 196, 160), (196, 150, 110), (150, 104, 76),
        (240, 210, 180), (110, 74, 52), (206, 160, 120),
        (168, 118, 84), (226, 184, 146), (134, 92, 66),
    };

    private static readonly Dictionary<string, ArchetypeDef> ByKey = Table.ToDictionary(a => a.Key);
    private static readonly Dictionary<ushort, ArchetypeDef> ById = Table.ToDictionary(a => a.Id);

    /// <summary>Every archetype.</summary>
    public static IEnumerable<ArchetypeDef> All => Table;

    /// <summary>The archetype with that key, or null.</summary>
    public static ArchetypeDef? Get(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>The archetype with that id, or null (0 is none).</summary>
    public static ArchetypeDef? Get(ushort id) => ById.GetValueOrDefault(id);

    /// <summary>The player class of a vocation; every vocation, None included, has one.</summary>
    public static ushort ForVocation(VocationId v) => v switch
    {
        VocationId.Archer => 2,
        VocationId.Mage => 3,
        VocationId.Priest => 4,
        VocationId.Druid => 5,
        _ => 1,
    };

    /// <summary>The model of an archetype in a look; "" when it has none.</summary>
    public static string ModelFor(ushort archetypeId, int appearance)
        => Get(archetypeId) is not { } a ? ""
            : a.Kind == EntityKind.Player ? PlayerModel(archetypeId, appearance) : a.Model;

    /// <summary>The player model of a look, for a player whose class gives none.</summary>
    public static string PlayerModel(int appearance) => PlayerModel(ForVocation(VocationId.None), appearance);

    /// <summary>A player class's model in a look: odd looks wear the class's other model, if it has one.</summary>
    public static string PlayerModel(ushort archetypeId, int appearance)
    {
        var a = Get(archetypeId) ?? Get(ForVocation(VocationId.None))!;
        return appearance % 2 == 1 && a.AltModel.Length > 0 ? a.AltModel : a.Model;
    }

    /// <summary>The tint of a look (0..11; other values wrap).</summary>
    public static (byte R, byte G, byte B) AppearanceTint(int appearance)
        => Tones[((appearance % Tones.Length) + Tones.Length) % Tones.Length];

    /// <summary>The body radius of an archetype in metres; 0.4 for an unknown one.</summary>
    public static float BodyRadius(ushort archetypeId) => Get(archetypeId)?.BodyRadius ?? 0.4f;

    private static ArchetypeDef Player(ushort id, string key, string name, string model, string alt, params ushort[] kit)
        => new() { Id = id, Key = key, DisplayName = name, Kind = EntityKind.Player, Faction = Faction.Player,
                   MaxHp = 120, Model = model, AltModel = alt, Kit = kit };

    private static ArchetypeDef Npc(ushort id, string key, string name, string model)
        => new() { Id = id, Key = key, DisplayName = name, Kind = EntityKind.Npc, Faction = Faction.Neutral, MaxHp = 500, Model = model };

    private static ArchetypeDef Creature(ushort id, string key, string name, int level, float hp, string model, float scale, params LootEntry[] loot)
        => new() { Id = id, Key = key, DisplayName = name, Kind = EntityKind.Monster, Faction = Faction.Monster, Level = level, MaxHp = hp,
                   XpReward = 15 * level, Model = model, Scale = scale, BodyRadius = 0.4f * scale, LootTable = loot };

    private static LootEntry Loot(string itemKey, float chance, int count = 1)
        => new(Items.Get(itemKey)?.Id ?? throw new InvalidOperationException($"loot names unknown item {itemKey}"), chance, count);
}
