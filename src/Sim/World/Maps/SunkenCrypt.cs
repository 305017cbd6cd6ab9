using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
/// The "sunken_crypt" dungeon below the vale: an entry hall with the way back out, the hall of
/// bones, a mage's side chamber, the Warden's hall and, past it, the Vampire Lord's sanctum.
/// Roofless stone rooms on a 2 m grid, walled wherever a room meets solid rock.
/// </summary>
internal static class SunkenCrypt
{
    private const float Cell = 2f, WallHeight = 4f, WallThickness = 0.6f;
    private const int Nx = 32, Nz = 48;

    /// <summary>Open floor, as cell rectangles (x0, z0, x1, z1) in metres, all multiples of the cell.</summary>
    private static readonly (float X0, float Z0, float X1, float Z1)[] Rooms =
    {
        (0f, 0f, 20f, 20f),     // entry hall
        (8f, 20f, 12f, 34f),    // corridor north
        (0f, 34f, 24f, 54f),    // hall of bones
        (24f, 42f, 36f, 46f),   // corridor east
        (36f, 36f, 52f, 52f),   // mage's chamber
        (10f, 54f, 14f, 66f),   // corridor north
        (0f, 66f, 28f, 90f),    // the Warden's hall
        (28f, 80f, 40f, 84f),   // corridor east
        (40f, 70f, 60f, 94f),   // the sanctum
    };

    private static readonly Vector3 Spawn = new(10f, 0f, 7f);

    internal static WorldDef Build()
    {
        var open = new bool[Nx, Nz];
        foreach (var (x0, z0, x1, z1) in Rooms)
            for (int i = (int)(x0 / Cell); i < (int)(x1 / Cell); i++)
                for (int j = (int)(z0 / Cell); j < (int)(z1 / Cell); j++)
                    open[i, j] = true;
        bool Open(int i, int j) => i >= 0 && j >= 0 && i < Nx && j < Nz && open[i, j];

        var mb = new MeshBuilder();
        for (int i = 0; i < Nx; i++)
            for (int j = 0; j < Nz; j++)
            {
                if (!open[i, j]) continue;
                float x = i * Cell, z = j * Cell;
                // Worn flagstones, with mud where the water got in (the Warden's hall and beyond).
                var floor = z >= 66f && MathF.Sin(i * 1.3f) * MathF.Cos(j * 0.9f) > 0.3f ? SurfaceType.Mud : SurfaceType.Stone;
                mb.Quad(new Vector3(x, 0f, z), new Vector3(x + Cell, 0f, z), new Vector3(x + Cell, 0f, z + Cell), new Vector3(x, 0f, z + Cell),
                    Vector3.UnitY, floor);
                // A wall slab on every side that meets rock, standing just outside the cell. It runs
                // on past the cell's corners to close the room's outer corners, but not into a
                // doorway (where the cell beside it and the one beyond are both open).
                foreach (var (dx, dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                {
                    if (Open(i + dx, j + dz)) continue;
                    int tx = dz, tz = dx; // along the wall
                    float lo = Open(i - tx, j - tz) && Open(i - tx + dx, j - tz + dz) ? 0f : WallThickness;
                    float hi = Open(i + tx, j + tz) && Open(i + tx + dx, j + tz + dz) ? 0f : WallThickness;
                    if (dx != 0)
                    {
                        float wx = dx < 0 ? x - WallThickness : x + Cell;
                        Wall(mb, wx, z - lo, wx + WallThickness, z + Cell + hi, WallHeight);
                    }
                    else
                    {
                        float wz = dz < 0 ? z - WallThickness : z + Cell;
                        Wall(mb, x - lo, wz, x + Cell + hi, wz + WallThickness, WallHeight);
                    }
                }
            }
        // Pillars in the hall of bones and the Warden's hall.
        foreach (var (x, z) in new[] { (6f, 40f), (18f, 40f), (6f, 48f), (18f, 48f), (6f, 72f), (22f, 72f), (6f, 84f), (22f, 84f) })
            Wall(mb, x - 0.7f, z - 0.7f, x + 0.7f, z + 0.7f, WallHeight);
        // The Warden's dais.
        mb.Box(new Vector3(10f, 0f, 80f), new Vector3(18f, 0.4f, 86f), SurfaceType.Stone, SurfaceType.Stone);

        var props = new List<PropPlacement>();
        foreach (var (x, z) in new[] { (2f, 2f), (18f, 2f), (2f, 18f), (18f, 18f), (1.5f, 44f), (22.5f, 44f), (44f, 37.5f),
                     (1.5f, 78f), (26.5f, 78f), (50f, 71.5f), (50f, 92.5f) })
            props.Add(new PropPlacement("fantasy-town-kit/lantern", new Vector3(x, 0f, z), 0f, 1.5f, ColliderShape.Cylinder));
        foreach (var (x, z, s) in new[] { (3f, 52f, 1.2f), (21f, 36f, 1f), (50f, 38f, 1.4f), (2f, 88f, 1.3f), (58f, 72f, 1.1f) })
            props.Add(new PropPlacement("nature/Rock_Medium", new Vector3(x, 0f, z), x * 0.7f, s, ColliderShape.Cylinder));

        return new WorldDef
        {
            DisplayName = "the sunken crypt",
            Terrain = mb.Build(),
            Props = props,
            Min = Vector2.Zero,
            Max = new Vector2(Nx * Cell, Nz * Cell),
            PlayerSpawn = Spawn,
            Indoor = true,
            Landmarks = new Landmark[]
            {
                new("Crypt Entrance", new Vector3(10f, 0f, 10f), 10f),
                new("Hall of Bones", new Vector3(12f, 0f, 44f), 12f),
                new("Mage's Chamber", new Vector3(44f, 0f, 44f), 9f),
                new("The Warden's Hall", new Vector3(14f, 0f, 78f), 14f),
                new("The Sanctum", new Vector3(50f, 0f, 82f), 12f),
            },
            // The way back out, behind the spawn; it leads to the vale (MinLevel 0 reads "Exit to").
            DungeonEntrances = new[] { new DungeonEntranceSpawn(new Vector3(10f, 0f, 3f), "verdant_vale", 0) },
            Spawns = new SpawnDef[]
            {
                new("skeleton_warrior", new Vector3(12f, 0f, 44f), 6f, 3),
                new("skeleton_rogue", new Vector3(10f, 0f, 38f), 4f, 2),
                new("skeleton_mage", new Vector3(44f, 0f, 44f), 5f, 3),
                new("skeleton_warrior", new Vector3(14f, 0f, 72f), 4f, 2),
                new("crypt_warden", new Vector3(14f, 0.4f, 83f), 2f, 1, MathF.PI),
                new("vampire_lord", new Vector3(52f, 0f, 82f), 3f, 1, -MathF.PI / 2f),
            },
            ResourceNodes = new[] { new ResourceNodeDef("spirit_bloom", new Vector3(48f, 0f, 48f)) },
        };
    }

    private static void Wall(MeshBuilder mb, float x0, float z0, float x1, float z1, float h)
        => mb.Box(new Vector3(x0, 0f, z0), new Vector3(x1, h, z1), SurfaceType.Stone, SurfaceType.Stone);
}
