using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
/// What a piece of ground is made of, per terrain triangle. The renderer tints by the integer
/// value (Render/SurfaceColors.cs), so the order is fixed.
/// </summary>
public enum SurfaceType : byte
{
    Default = 0,
    Grass = 1,
    Concrete = 2,
    Dirt = 3,
    Road = 4,
    Sand = 5,
    Lava = 6,
    Mud = 7,
    Stone = 8,
}

/// <summary>The collider a scenery prop gets in the collision world.</summary>
public enum ColliderShape : byte
{
    /// <summary>Walk-through (grass, flowers).</summary>
    None,
    /// <summary>An upright cylinder sized from the model and scale.</summary>
    Cylinder,
}

/// <summary>Kinds of rule areas on a map.</summary>
public enum ZoneKind : byte
{
    /// <summary>No player-versus-player; players respawn here.</summary>
    Safe,
    /// <summary>Players may fight each other.</summary>
    Arena,
}

/// <summary>A scenery model standing on the map: feet position, yaw about +Y, uniform scale.</summary>
public sealed record PropPlacement(string Model, Vector3 Position, float Yaw, float Scale, ColliderShape Collider);

/// <summary>A named place; within <see cref="Radius"/> (horizontally) the HUD shows its name.</summary>
public sealed record Landmark(string Name, Vector3 Position, float Radius);

/// <summary>A portal to another map (a dungeon, or the way back out of one).</summary>
public sealed record DungeonEntranceSpawn(Vector3 Position, string TargetZoneId, int MinLevel);

/// <summary>
/// A creature or NPC spawn: <see cref="Count"/> of archetype <see cref="Kind"/> (an archetype
/// key) placed within <see cref="Radius"/> of <see cref="Position"/>, which is also their leash.
/// A radius of 0 stands them exactly there (NPCs, dummies), facing <see cref="Yaw"/> (radians
/// about +Y, 0 facing +Z).
/// </summary>
public sealed record SpawnDef(string Kind, Vector3 Position, float Radius, int Count = 1, float Yaw = 0f);

/// <summary>A gatherable node of resource <see cref="DefKey"/> (a Resources key).</summary>
public sealed record ResourceNodeDef(string DefKey, Vector3 Position);

/// <summary>A circular rule area on a map.</summary>
public sealed record ZoneDef(ZoneKind Kind, Vector3 Center, float Radius, string Name = "");

/// <summary>The rule areas of one map.</summary>
public sealed class ZoneSet
{
    private readonly IReadOnlyList<ZoneDef> _zones;

    public ZoneSet(IReadOnlyList<ZoneDef> zones) => _zones = zones;

    /// <summary>True when <paramref name="position"/> lies (horizontally) inside a zone of that kind.</summary>
    public bool IsIn(Vector3 position, ZoneKind kind)
    {
        foreach (var z in _zones)
        {
            if (z.Kind != kind) continue;
            float dx = position.X - z.Center.X, dz = position.Z - z.Center.Z;
            if (dx * dx + dz * dz <= z.Radius * z.Radius) return true;
        }
        return false;
    }
}

/// <summary>Everything a map is made of: ground mesh, scenery, water, spawns, portals and areas.</summary>
public sealed class WorldDef
{
    /// <summary>Shown to players, "the sunken crypt" style.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>The ground and every static structure, one surface per triangle.</summary>
    public required TerrainMesh Terrain { get; init; }
    public IReadOnlyList<PropPlacement> Props { get; init; } = Array.Empty<PropPlacement>();
    /// <summary>Height of the water plane, or null for none.</summary>
    public float? WaterLevel { get; init; }
    /// <summary>XZ bounds (Y holds Z). An empty rectangle means none.</summary>
    public Vector2 Min { get; init; }
    public Vector2 Max { get; init; }
    /// <summary>Where players enter the map, feet on the ground.</summary>
    public Vector3 PlayerSpawn { get; init; }
    public IReadOnlyList<Landmark> Landmarks { get; init; } = Array.Empty<Landmark>();
    public IReadOnlyList<DungeonEntranceSpawn> DungeonEntrances { get; init; } = Array.Empty<DungeonEntranceSpawn>();
    public IReadOnlyList<SpawnDef> Spawns { get; init; } = Array.Empty<SpawnDef>();
    public IReadOnlyList<ResourceNodeDef> ResourceNodes { get; init; } = Array.Empty<ResourceNodeDef>();
    public IReadOnlyList<ZoneDef> Zones { get; init; } = Array.Empty<ZoneDef>();
    /// <summary>An interior: no sky, near fog, cool light.</summary>
    public bool Indoor { get; init; }
    /// <summary>"ember" for warm light and sky; null for the default.</summary>
    public string? Atmosphere { get; init; }
}
