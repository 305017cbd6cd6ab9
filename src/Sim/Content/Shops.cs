namespace Cross_platform.Sim.Content;

/// <summary>A shop an NPC keeps: the wares it sells and how it prices them.</summary>
public sealed class ShopDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The item keys on sale.</summary>
    public string[] Wares { get; init; } = Array.Empty<string>();
    /// <summary>The buy price as a multiple of an item's GoldValue.</summary>
    public float BuyMultiplier { get; init; } = 1f;
    /// <summary>The share of an item's GoldValue the shop pays for it.</summary>
    public float BuyBackRate { get; init; } = 0.4f;
}

/// <summary>Every shop, and its prices.</summary>
public static class Shops
{
    private static readonly ShopDef[] Table =
    {
        new()
        {
            Id = "blacksmith", Name = "The Blacksmith's Forge", BuyMultiplier = 1.2f, BuyBackRate = 0.4f,
            Wares = new[] { "iron_sword", "hunters_bow", "apprentice_staff", "leather_vest", "iron_helm", "travel_boots", "minor_elixir", "mana_draught" },
        },
    };

    private static readonly Dictionary<string, ShopDef> ById = Table.ToDictionary(s => s.Id);

    /// <summary>The shop with that id, or null.</summary>
    public static ShopDef? Get(string shopId) => ById.GetValueOrDefault(shopId);

    /// <summary>What the shop charges for one of the item, at least 1 gold.</summary>
    public static int BuyPrice(ShopDef shop, ItemDef item) => Math.Max(1, (int)MathF.Round(item.GoldValue * shop.BuyMultiplier));

    /// <summary>What the shop pays for one of the item, at least 1 gold.</summary>
    public static int SellPrice(ShopDef shop, ItemDef item) => Math.Max(1, (int)MathF.Round(item.GoldValue * shop.BuyBackRate));
}
