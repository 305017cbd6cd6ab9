namespace Cross_platform.Sim.Content;

/// <summary>A count of one item, by key: a quest reward or a recipe ingredient.</summary>
public sealed record ItemStack(string ItemId, int Count);

/// <summary>What an objective asks for.</summary>
public enum QuestObjectiveType : byte
{
    /// <summary>Kill Count creatures of the archetype Target.</summary>
    Kill,
    /// <summary>Carry Count of the item Target.</summary>
    Gather,
    /// <summary>Speak with the NPC archetype Target.</summary>
    Talk,
}

/// <summary>One step of a quest. Label names the target in the text ("bandits", "the Blacksmith").</summary>
public sealed class QuestObjective
{
    public QuestObjectiveType Type { get; init; }
    /// <summary>An archetype key (Kill, Talk) or an item key (Gather).</summary>
    public string Target { get; init; } = "";
    public int Count { get; init; } = 1;
    public string Label { get; init; } = "";

    /// <summary>The objective as an order, e.g. "Slay 3 bandits".</summary>
    public string Describe() => Type switch
    {
        QuestObjectiveType.Kill => Count > 1 ? $"Slay {Count} {Label}" : $"Slay {Label}",
        QuestObjectiveType.Gather => $"Collect {Count} {Label}",
        _ => $"Speak with {Label}",
    };

    /// <summary>The tracker line with progress, e.g. "Bandits slain 2/3".</summary>
    public string Track(int progress)
    {
        int p = Math.Clamp(progress, 0, Count);
        string label = Label.Length > 0 ? char.ToUpperInvariant(Label[0]) + Label[1..] : Label;
        return Type switch
        {
            QuestObjectiveType.Kill => $"{label} slain {p}/{Count}",
            QuestObjectiveType.Gather => $"{label} {p}/{Count}",
            _ => $"Speak with {Label} {p}/{Count}",
        };
    }
}

/// <summary>One quest: who gives it, when, what it asks and what it pays.</summary>
public sealed class QuestDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The archetype key of the NPC who gives it and takes it back.</summary>
    public string GiverNpcKey { get; init; } = "";
    public int RequiredLevel { get; init; } = 1;
    /// <summary>A quest to finish first; "" for none.</summary>
    public string RequiresQuestId { get; init; } = "";
    public string Description { get; init; } = "";
    public string ProgressText { get; init; } = "";
    public string CompleteText { get; init; } = "";
    /// <summary>In order: progress is kept by objective index.</summary>
    public QuestObjective[] Objectives { get; init; } = Array.Empty<QuestObjective>();
    public int XpReward { get; init; }
    public int GoldReward { get; init; }
    public ItemStack[] ItemRewards { get; init; } = Array.Empty<ItemStack>();
}

/// <summary>Every quest.</summary>
public static class Quests
{
    private static readonly QuestDef[] Table =
    {
        new()
        {
            Id = "meet_the_merchant", Name = "Meet the Merchant", GiverNpcKey = "keeper",
            Description = "Every traveller needs a good blade and a better armourer. Go and introduce yourself to the blacksmith by the plaza.",
            ProgressText = "The blacksmith's forge is just across the plaza.",
            CompleteText = "Good. Now you know where to mend your gear.",
            Objectives = new[] { new QuestObjective { Type = QuestObjectiveType.Talk, Target = "blacksmith", Label = "the Blacksmith" } },
            XpReward = 50, GoldReward = 10, ItemRewards = new[] { new ItemStack("minor_elixir", 2) },
        },
        new()
        {
            Id = "bandit_cleanup", Name = "Bandit Cleanup", GiverNpcKey = "huntmaster", RequiredLevel = 2,
            Description = "Bandits have been raiding the trappers' lines. Drive them off before they get bolder.",
            ProgressText = "They're still out there. I can hear them laughing at night.",
            CompleteText = "The lines are quiet again. Take this, you earned it.",
            Objectives = new[] { new QuestObjective { Type = QuestObjectiveType.Kill, Target = "bandit", Count = 3, Label = "bandits" } },
            XpReward = 150, GoldReward = 25, ItemRewards = new[] { new ItemStack("worked_iron_dagger", 1) },
        },
        new()
        {
            Id = "gather_pelts", Name = "Pelts for the Camp", GiverNpcKey = "huntmaster",
            Description = "Winter's coming and the camp needs furs. The wolves in the woods have the best ones.",
            ProgressText = "Five good pelts. No scraps.",
            CompleteText = "Fine pelts. The camp thanks you.",
            Objectives = new[] { new QuestObjective { Type = QuestObjectiveType.Gather, Target = "wolf_pelt", Count = 5, Label = "wolf pelts" } },
            XpReward = 120, GoldReward = 20, ItemRewards = new[] { new ItemStack("leather_vest", 1) },
        },
        new()
        {
            Id = "restless_spirits", Name = "Restless Spirits", GiverNpcKey = "fen_hermit", RequiredLevel = 3,
            Description = "The dead will not lie still in the fen. Put the spirits to rest and bring me what they leave behind.",
            ProgressText = "The fen still moans. Keep at it.",
            CompleteText = "Quiet at last. Wear this; they will not trouble you.",
            Objectives = new[]
            {
                new QuestObjective { Type = QuestObjectiveType.Kill, Target = "restless_spirit", Count = 4, Label = "restless spirits" },
                new QuestObjective { Type = QuestObjectiveType.Gather, Target = "spirit_dust", Count = 3, Label = "spirit dust" },
            },
            XpReward = 220, GoldReward = 30, ItemRewards = new[] { new ItemStack("spirit_ward_charm", 1) },
        },
        new()
        {
            Id = "the_warden_below", Name = "The Warden Below", GiverNpcKey = "keeper", RequiredLevel = 5, RequiresQuestId = "restless_spirits",
            Description = "The spirits came up from the Sunken Crypt. Something down there keeps them from rest: its Warden. End it.",
            ProgressText = "The Warden still walks the crypt.",
            CompleteText = "The crypt is silent. The vale owes you.",
            Objectives = new[] { new QuestObjective { Type = QuestObjectiveType.Kill, Target = "crypt_warden", Label = "the Warden" } },
            XpReward = 500, GoldReward = 100, ItemRewards = new[] { new ItemStack("greater_elixir", 3) },
        },
    };

    private static readonly Dictionary<string, QuestDef> ById = Table.ToDictionary(q => q.Id);

    /// <summary>Every quest.</summary>
    public static IEnumerable<QuestDef> All => Table;

    /// <summary>The quest with that id, or null.</summary>
    public static QuestDef? Get(string id) => ById.GetValueOrDefault(id);

    /// <summary>The quests an NPC (by archetype key) gives.</summary>
    public static IEnumerable<QuestDef> OfferedBy(string npcKey) => Table.Where(q => q.GiverNpcKey == npcKey);
}
