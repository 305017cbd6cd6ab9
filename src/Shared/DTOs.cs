using Cross_platform.Shared.Enums;

namespace Cross_platform.Shared.DTOs;

/// <summary>One row of the account's character roster, as the select screen shows it.</summary>
public sealed class CharacterSummaryDto
{
    /// <summary>The id SelectCharacter takes (32 hex digits).</summary>
    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>When the character last entered the world; DateTime.MinValue if never.</summary>
    public DateTime LastLogin { get; set; }
}

/// <summary>The whole server-side state of your own character: bag, gear, gold, quests, guild,
/// points and PvP record. Each new one replaces the previous one wholesale.</summary>
public sealed class CharacterFullStateDto
{
    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public byte Appearance { get; set; }
    public int Level { get; set; } = 1;
    public int CurrentXP { get; set; }
    public int Gold { get; set; }
    /// <summary>The bag, one stack per entry.</summary>
    public List<ItemDto> Inventory { get; set; } = new();
    /// <summary>Worn gear keyed by (int)EquipmentSlot.</summary>
    public Dictionary<int, ItemDto> EquippedItems { get; set; } = new();
    public List<ActiveQuestDto> ActiveQuests { get; set; } = new();
    public List<string> CompletedQuestIds { get; set; } = new();
    /// <summary>"" when not in a guild.</summary>
    public string GuildId { get; set; } = "";
    public int PassivePoints { get; set; }
    /// <summary>Points spent per passive stat, indexed by (int)PassiveStat.</summary>
    public List<int>? AllocatedPassiveNodes { get; set; }
    public int PvpKills { get; set; }
    public int PvpDeaths { get; set; }
    public int Bounty { get; set; }
}

/// <summary>A stack of items in a bag or a gear slot.</summary>
public sealed class ItemDto
{
    /// <summary>The item key (what Items.Get takes), not an instance id.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Count { get; set; } = 1;
    /// <summary>An estimate of what a shop pays for one.</summary>
    public int GoldValue { get; set; }
    /// <summary>Set for equipment only.</summary>
    public EquipDataDto? EquipData { get; set; }
}

/// <summary>The equipment side of an item or a shop offer.</summary>
public sealed class EquipDataDto
{
    public EquipmentSlot Slot { get; set; }
    public ItemRarity Rarity { get; set; }
}

/// <summary>A quest in progress and how far each objective has come.</summary>
public sealed class ActiveQuestDto
{
    public string QuestId { get; set; } = "";
    /// <summary>Progress keyed by the objective index as a string ("0", "1", ...).</summary>
    public Dictionary<string, int> ObjectiveProgress { get; set; } = new();
}
