using System.Collections.Concurrent;
namespace Cross_platform.Sim.World;

/// <summary>
/// The maps, by name. Each is generated once, on first use, and then shared; safe to call from
/// any thread.
/// </summary>
public static class MapRegistry
{
    private static readonly Dictionary<string, Func<WorldDef>> Builders = new()
    {
        ["verdant_vale"] = VerdantVale.Build,
        ["sunken_crypt"] = SunkenCrypt.Build,
        ["proving_grounds"] = ProvingGrounds.Build,
    };

    private static readonly ConcurrentDictionary<string, Lazy<LoadedMap>> Cache = new();

    /// <summary>The map called <paramref name="name"/>; throws <see cref="KeyNotFoundException"/> for an unknown name.</summary>
    public static LoadedMap Load(string name)
    {
        if (!Builders.TryGetValue(name, out var build)) throw new KeyNotFoundException($"Unknown map '{name}'.");
        return Cache.GetOrAdd(name, _ => new Lazy<LoadedMap>(() => new LoadedMap(build()))).Value;
    }

    /// <summary>A generated map: its definition, ground mesh and rule areas.</summary>
    public sealed class LoadedMap
    {
        internal LoadedMap(WorldDef world)
        {
            World = world;
            Zones = new ZoneSet(world.Zones);
        }

        public WorldDef World { get; }
        public TerrainMesh Mesh => World.Terrain;
        public ZoneSet Zones { get; }

        /// <summary>A new collision world of the mesh and the props' colliders.</summary>
        public CollisionWorld CreateCollision() => new(Mesh, World.Props);
    }
}
