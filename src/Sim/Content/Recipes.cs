namespace Cross_platform.Sim.Content;

/// <summary>A crafting recipe: ingredients in, a stack of one item out (/craft Id count).</summary>
public sealed class RecipeDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int RequiredLevel { get; init; } = 1;
    public ItemStack[] Ingredients { get; init; } = Array.Empty<ItemStack>();
    /// <summary>The key of the item made.</summary>
    public string ResultItemId { get; init; } = "";
    public int ResultCount { get; init; } = 1;
}

/// <summary>Every recipe.</summary>
public static class Recipes
{
    private static readonly RecipeDef[] Table =
    {
        new() { Id = "craft_elixir_batch", Name = "Elixir Batch", Ingredients = new[] { new ItemStack("spirit_dust", 2) },
                ResultItemId = "minor_elixir", ResultCount = 3 },
        new() { Id = "brew_mana_draught", Name = "Mana Draught", Ingredients = new[] { new ItemStack("herb", 3), new ItemStack("slime_gel", 1) },
                ResultItemId = "mana_draught", ResultCount = 2 },
        new() { Id = "forge_iron_dagger", Name = "Worked Iron Dagger", RequiredLevel = 4,
                Ingredients = new[] { new ItemStack("iron_ore", 4), new ItemStack("rough_hide", 1) },
                ResultItemId = "worked_iron_dagger" },
    };

    private static readonly Dictionary<string, RecipeDef> ById = Table.ToDictionary(r => r.Id);

    /// <summary>Every recipe.</summary>
    public static IEnumerable<RecipeDef> All => Table;

    /// <summary>The recipe with that id, or null.</summary>
    public static RecipeDef? Get(string id) => ById.GetValueOrDefault(id);
}
