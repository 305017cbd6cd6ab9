// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;

namespace Cross_platform.Server.Database;

/// <summary>A stack in a character's bag, by item key.</summary>
public sealed class BagStack
{
    public string Key { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>A quest in progress: the count reached for each objective, by index. Gather
/// objectives are counted from the bag instead.</summary>
public sealed class QuestProgress
{
    public string QuestId { get; set; } = "";
    public int[] Progress { get; set; } = Array.Empty<int>();
}

/// <summary>A character's belongings and progress: bag, gear, quests, guild, passive points, PvP record.</summary>
public sealed partial class CharacterRecord
{
    /// <summary>How many stacks the bag holds (the inventory grid's cells).</summary>
    public const int BagSlots = 24;

    public List<BagStack> Inventory { get; set; } = new();
    /// <summary>Worn item keys by slot.</summary>
    public Dictionary<EquipmentSlot, string> Equipped { get; set; } = new();
    public List<QuestProgress> ActiveQuests { get; set; } = new();
    public List<string> CompletedQuests { get; set; } = new();
    /// <summary>"" when in no guild.</summary>
    public string GuildId { get; set; } = "";
    /// <summary>Points spent per passive stat, by (int)PassiveStat.</summary>
    public int[] Passives { get; set; } = new int[4];
    public int PvpKills { get; set; }
    public int PvpDeaths { get; set; }
    public int Bounty { get; set; }

    /// <summary>Points earned by levelling and not yet spent.</summary>
    public int PassivePoints => (Level - 1) * Progression.PointsPerLevel - Passives.Sum();

    /// <summary>How many of an item the bag holds.</summary>
    public int CountOf(string key) => Inventory.Where(i => i.Key == key).Sum(i => i.Count);

    /// <summary>The worn items' definitions.</summary>
    public IEnumerable<ItemDef> Worn() => Equipped.Values.Select(k => Items.Get(k)).OfType<ItemDef>();

    /// <summary>Whether the bag has room for all of several stacks at once.</summary>
    public bool CanAdd(IEnumerable<(string Key, int Count)> items)
    {
        int used = Inventory.Count;
        var topUp = Inventory.ToDictionary(i => i, i => i.Count);
        foreach (var (key, count) in items)
        {
            if (Items.Get(key) is not { } def || count < 0) return false;
            int left = count;
            foreach (var st in Inventory.Where(i => i.Key == key))
            {
                int take = Math.Min(left, def.MaxStack - topUp[st]);
                if (take <= 0) continue;
                topUp[st] += take;
                left -= take;
            }
            used += (left + def.MaxStack - 1) / def.MaxStack;
        }
        return used <= BagSlots;
    }

    /// <summary>Adds items, topping up stacks before opening new ones; false (and nothing added)
    /// when the item is unknown or the bag has no room.</summary>
    public bool Add(string key, int count)
    {
        if (!CanAdd(new[] { (key, count) })) return false;
        int max = Items.Get(key)!.MaxStack;
        foreach (var st in Inventory.Where(i => i.Key == key))
        {
            int take = Math.Min(count, max - st.Count);
            if (take <= 0) continue;
            st.Count += take;
            count -= take;
        }
        for (; count > 0; count -= max)
            Inventory.Add(new BagStack { Key = key, Count = Math.Min(count, max) });
        return true;
    }

    /// <summary>Takes items out of the bag, last stacks first; false (and nothing taken) when it holds fewer.</summary>
    public bool Remove(string key, int count)
    {
        if (count <= 0 || CountOf(key) < count) return false;
        for (int i = Inventory.Count - 1; i >= 0 && count > 0; i--)
        {
            if (Inventory[i].Key != key) continue;
            int take = Math.Min(count, Inventory[i].Count);
            Inventory[i].Count -= take;
            count -= take;
            if (Inventory[i].Count == 0) Inventory.RemoveAt(i);
        }
        return true;
    }
}
