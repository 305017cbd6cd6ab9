namespace Cross_platform.Sim.Content;

/// <summary>A kind of gatherable node: what it yields and how soon it grows back.</summary>
public sealed class ResourceDef
{
    public string Key { get; init; } = "";
    /// <summary>The map pin label.</summary>
    public string DisplayName { get; init; } = "";
    public ushort YieldItemId { get; init; }
    public int YieldCount { get; init; } = 1;
    public float RespawnSeconds { get; init; } = 60f;
}

/// <summary>Every resource node kind.</summary>
public static class Resources
{
    private static readonly ResourceDef[] Table =
    {
        Node("herb_patch", "Herb Patch", "herb", 2, 45f),
        Node("iron_vein", "Iron Vein", "iron_ore", 2, 90f),
        Node("spirit_bloom", "Spirit Bloom", "spirit_dust", 1, 60f),
    };

    private static readonly Dictionary<string, ResourceDef> ByKey = Table.ToDictionary(r => r.Key);

    /// <summary>Every resource node kind.</summary>
    public static IEnumerable<ResourceDef> All => Table;

    /// <summary>The node kind with that key, or null.</summary>
    public static ResourceDef? Get(string key) => ByKey.GetValueOrDefault(key);

    private static ResourceDef Node(string key, string name, string itemKey, int count, float respawn)
        => new() { Key = key, DisplayName = name, YieldCount = count, RespawnSeconds = respawn,
                   YieldItemId = Items.Get(itemKey)?.Id ?? throw new InvalidOperationException($"node yields unknown item {itemKey}") };
}
