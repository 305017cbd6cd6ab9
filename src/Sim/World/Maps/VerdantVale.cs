using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
/// The "verdant_vale" overworld, the default map: 400 by 300 m of rolling meadow ringed by hills,
/// the town of Vale Crossing in the middle (the Keeper, the blacksmith, the safe spawn plaza), the
/// Hunting Camp to the west, the Bandit Camp in the northern hills, and The Fen to the east with
/// its pools and the gate down to the sunken crypt.
/// </summary>
internal static class VerdantVale
{
    private const float SizeX = 400f, SizeZ = 300f, Cell = 2f;
    private const float WaterLevel = 0f;

    // Flat places: (centre, flat radius, blend radius, height).
    private static readonly Vector2 Town = new(186f, 178f);
    private const float TownHeight = 4.5f;
    private static readonly Vector2 HuntingCamp = new(120f, 110f);
    private static readonly Vector2 BanditCamp = new(205f, 46f);
    private static readonly Vector2 Fen = new(300f, 215f);
    private static readonly Vector2 CryptGate = new(272f, 178f);

    /// <summary>The spawn plaza on the west side of town; open and flat for 20 m and more to +Z.</summary>
    private static readonly Vector2 Spawn = new(168f, 176f);

    /// <summary>Road centre lines, from town out to each place.</summary>
    private static readonly Vector2[][] Roads =
    {
        new[] { new Vector2(170f, 176f), new Vector2(150f, 170f), new Vector2(135f, 140f), HuntingCamp },
        new[] { new Vector2(196f, 160f), new Vector2(200f, 100f), new Vector2(203f, 62f) },
        new[] { new Vector2(200f, 179f), new Vector2(224f, 180f), new Vector2(250f, 176f), CryptGate + new Vector2(-4f, 0f) },
    };

    internal static WorldDef Build()
    {
        var mb = new MeshBuilder();
        mb.HeightField(0f, 0f, Cell, (int)(SizeX / Cell), (int)(SizeZ / Cell), Height, Surface);
        AddTown(mb);
        AddCryptGate(mb);

        var props = new List<PropPlacement>();
        AddCampProps(props);
        ScatterPlants(props);

        return new WorldDef
        {
            DisplayName = "the Verdant Vale",
            Terrain = mb.Build(),
            Props = props,
            WaterLevel = WaterLevel,
            Min = Vector2.Zero,
            Max = new Vector2(SizeX, SizeZ),
            PlayerSpawn = At(Spawn.X, Spawn.Y),
            Landmarks = new Landmark[]
            {
                new("Vale Crossing", At(Town.X, Town.Y), 40f),
                new("Hunting Camp", At(HuntingCamp.X, HuntingCamp.Y), 22f),
                new("Bandit Camp", At(BanditCamp.X, BanditCamp.Y), 22f),
                new("The Fen", At(Fen.X, Fen.Y), 48f),
                new("Crypt Gate", At(CryptGate.X + 4f, CryptGate.Y), 8f),
            },
            // The portal stands on the gate's pad, 0.2 m above the ground.
            DungeonEntrances = new[] { new DungeonEntranceSpawn(At(CryptGate.X, CryptGate.Y) + new Vector3(0f, 0.2f, 0f), "sunken_crypt", 5) },
            Spawns = Spawns(),
            ResourceNodes = new ResourceNodeDef[]
            {
                new("herb_patch", At(148f, 148f)), new("herb_patch", At(232f, 124f)), new("herb_patch", At(108f, 132f)),
                new("herb_patch", At(286f, 242f)), new("herb_patch", At(250f, 214f)),
                new("iron_vein", At(224f, 30f)), new("iron_vein", At(186f, 28f)), new("iron_vein", At(40f, 70f)),
                new("iron_vein", At(360f, 60f)),
                new("spirit_bloom", At(312f, 232f)), new("spirit_bloom", At(290f, 204f)), new("spirit_bloom", At(322f, 204f)),
            },
            Zones = new[] { new ZoneDef(ZoneKind.Safe, At(Town.X, Town.Y), 45f, "Vale Crossing") },
        };
    }

    private static SpawnDef[] Spawns() => new SpawnDef[]
    {
        // Townsfolk stand still, facing the spots players talk to them from.
        new("keeper", At(185f, 170.2f), 0f, 1, MathF.PI),
        new("blacksmith", At(203.5f, 184f), 0f, 1, MathF.PI),
        new("huntmaster", At(117f, 107f), 0f, 1, MathF.PI * 0.25f),
        new("fen_hermit", At(274f, 192f), 0f, 1, MathF.PI * 0.5f),

        // Around the Hunting Camp: hares in the clearing, wolves in the woods west of it.
        new("hare", At(134f, 96f), 10f, 4),
        new("wolf", At(96f, 88f), 12f, 5),
        new("wolf", At(82f, 128f), 10f, 3),
        // Meadows and woods.
        new("fowl", At(240f, 150f), 10f, 4),
        new("hare", At(150f, 215f), 12f, 3),
        new("mushnub", At(150f, 58f), 12f, 4),
        new("armabee", At(250f, 118f), 12f, 4),
        new("slime", At(110f, 230f), 10f, 3),
        // The Bandit Camp.
        new("bandit", At(198f, 40f), 10f, 4),
        new("bandit", At(222f, 38f), 8f, 2),
        new("bandit_brute", At(206f, 36f), 4f, 1),
        // The Fen: frogs and slimes at the pools, the restless dead among them.
        new("bog_frog", At(318f, 200f), 12f, 4),
        new("slime", At(282f, 232f), 10f, 3),
        new("restless_spirit", At(306f, 222f), 14f, 5),
        new("restless_spirit", At(326f, 244f), 10f, 3),
    };

    // ------------------------------------------------------------------ shape

    /// <summary>The ground height at (x, z).</summary>
    internal static float Height(float x, float z)
    {
        float h = 4.5f + 2.2f * MathF.Sin(x * 0.023f + 0.4f) * MathF.Cos(z * 0.019f)
                  + 1.1f * MathF.Sin(x * 0.061f + z * 0.043f) + 0.5f * MathF.Cos(x * 0.11f - z * 0.09f);
        // Hills round the edge.
        float edge = MathF.Min(MathF.Min(x, SizeX - x), MathF.Min(z, SizeZ - z));
        if (edge < 35f) h += (35f - edge) * (35f - edge) / (35f * 35f) * 12f;
        // The fen: hummocks and pools about the water line.
        float fenH = -0.2f + 0.7f * MathF.Sin(x * 0.21f) * MathF.Cos(z * 0.17f);
        h = Blend(h, fenH, Dist(x, z, Fen), 30f, 55f);
        // The flat places.
        h = Blend(h, TownHeight, Dist(x, z, Town), 40f, 55f);
        h = Blend(h, 5f, Dist(x, z, HuntingCamp), 12f, 24f);
        h = Blend(h, 6f, Dist(x, z, BanditCamp), 14f, 26f);
        h = Blend(h, 1.5f, Dist(x, z, CryptGate), 7f, 14f);
        return h;
    }

    private static SurfaceType Surface(Vector3 c, Vector3 n)
    {
        if (n.Y < 0.85f) return SurfaceType.Stone;
        if (c.Y < WaterLevel + 0.25f) return Dist(c.X, c.Z, Fen) < 60f ? SurfaceType.Mud : SurfaceType.Sand;
        if (Dist(c.X, c.Z, Town) < 16f || Dist(c.X, c.Z, Spawn) < 6f) return SurfaceType.Stone;
        if (NearRoad(c.X, c.Z, 2.2f)) return SurfaceType.Road;
        if (Dist(c.X, c.Z, HuntingCamp) < 12f || Dist(c.X, c.Z, BanditCamp) < 14f || Dist(c.X, c.Z, CryptGate) < 6f)
            return SurfaceType.Dirt;
        if (Dist(c.X, c.Z, Fen) < 40f) return SurfaceType.Mud;
        return SurfaceType.Grass;
    }

    /// <summary>Town houses and the smithy's hearth: solid boxes standing on the plaza.</summary>
    private static void AddTown(MeshBuilder mb)
    {
        void House(float x0, float z0, float x1, float z1, float h)
            => mb.Box(new Vector3(x0, TownHeight - 0.5f, z0), new Vector3(x1, TownHeight + h, z1), SurfaceType.Concrete, SurfaceType.Stone);
        House(176f, 150f, 184f, 159f, 4f);
        House(190f, 150f, 197f, 158f, 4.5f);
        House(212f, 168f, 220f, 177f, 4f);
        House(186f, 198f, 194f, 206f, 4f);
        House(200f, 188f, 209f, 195f, 3.5f);          // the smithy, behind the blacksmith
        House(206f, 185.5f, 208.5f, 187.5f, 1.1f);    // its hearth
        // A well in the middle of the plaza.
        mb.Box(new Vector3(192f, TownHeight - 0.5f, 174f), new Vector3(194f, TownHeight + 0.9f, 176f), SurfaceType.Stone, SurfaceType.Stone);
    }

    /// <summary>Two pillars and a lintel over the portal down to the crypt, on a low stone pad.</summary>
    private static void AddCryptGate(MeshBuilder mb)
    {
        const float y = 1.5f;
        float x = CryptGate.X, z = CryptGate.Y;
        mb.Box(new Vector3(x - 3f, y - 0.5f, z - 3f), new Vector3(x + 3f, y + 0.2f, z + 3f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(x - 0.6f, y, z - 2.6f), new Vector3(x + 0.6f, y + 4f, z - 1.8f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(x - 0.6f, y, z + 1.8f), new Vector3(x + 0.6f, y + 4f, z + 2.6f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(x - 0.7f, y + 4f, z - 2.7f), new Vector3(x + 0.7f, y + 4.6f, z + 2.7f), SurfaceType.Stone, SurfaceType.Stone);
    }

    // ------------------------------------------------------------------ props

    private static void AddCampProps(List<PropPlacement> props)
    {
        void Put(string model, float x, float z, float yaw, float scale, ColliderShape c = ColliderShape.Cylinder)
            => props.Add(new PropPlacement(model, At(x, z), yaw, scale, c));

        // The Bandit Camp: orc tents round a fire; one stands between the camera and (210, 54.2).
        Put("survival-kit/tent-canvas", 211.8f, 56f, 0.8f, 1.8f);
        Put("survival-kit/tent-canvas", 198f, 52f, -0.6f, 1.8f);
        Put("survival-kit/tent-canvas", 212f, 38f, 2.6f, 1.8f);
        Put("survival-kit/tent-canvas", 196f, 36f, 3.6f, 1.6f);
        Put("nature-kit/campfire_stones", BanditCamp.X, BanditCamp.Y + 3f, 0f, 2.5f);
        // A dense stand of trees whose crowns close over (219, 55).
        Put("nature/Tree", 217.4f, 53.8f, 0.3f, 1.7f);
        Put("nature/Tree_2", 220.6f, 53.5f, 1.9f, 1.6f);
        Put("nature/Tree", 220.4f, 56.7f, 4.1f, 1.8f);
        Put("nature/Tree_2", 217.5f, 56.8f, 2.7f, 1.6f);
        Put("nature/Pine", 219.2f, 52.2f, 0.9f, 1.5f);
        Put("nature/Tree", 222.6f, 55.2f, 5.3f, 1.5f);
        Put("nature/Bush", 218.3f, 58.3f, 0f, 1.2f, ColliderShape.None);

        // The Hunting Camp.
        Put("survival-kit/tent-canvas", 112f, 104f, 0.4f, 1.6f);
        Put("survival-kit/tent-canvas", 126f, 102f, -0.5f, 1.6f);
        Put("nature-kit/campfire_stones", HuntingCamp.X - 2f, HuntingCamp.Y + 2f, 0f, 2.5f);

        // Town lanterns and the crypt gate's.
        foreach (var (x, z) in new[] { (156f, 171f), (156f, 181f), (180f, 166f), (198f, 166f), (200f, 182f), (210f, 180f), (190f, 192f),
                     (CryptGate.X + 3.5f, CryptGate.Y - 3.5f), (CryptGate.X + 3.5f, CryptGate.Y + 3.5f) })
            Put("fantasy-town-kit/lantern", x, z, 0f, 1.5f);
    }

    /// <summary>Trees, rocks and undergrowth: seeded, thicker in the woods, kept off roads, water and the places people stand.</summary>
    private static void ScatterPlants(List<PropPlacement> props)
    {
        string[] trees = { "nature/Tree", "nature/Tree_2", "nature/Pine", "nature/Pine_3", "nature/Twisted_Tree" };
        string[] low = { "nature/Bush", "nature/Grass", "nature/Fern", "nature/Flower_Group", "nature/Plant_Big", "nature/Bush_with_Flowers" };
        (Vector2 At, float R)[] clear =
        {
            (Town, 52f), (HuntingCamp, 16f), (BanditCamp, 18f), (CryptGate, 10f), (new Vector2(219f, 55f), 6f),
            (new Vector2(274f, 192f), 4f), (new Vector2(134f, 96f), 6f), (new Vector2(240f, 150f), 6f),
        };
        var rng = new Random(20240611);
        for (int k = 0; k < 2600; k++)
        {
            float x = 4f + (float)rng.NextDouble() * (SizeX - 8f), z = 4f + (float)rng.NextDouble() * (SizeZ - 8f);
            float roll = (float)rng.NextDouble(), yaw = (float)rng.NextDouble() * MathF.Tau, size = (float)rng.NextDouble();
            float y = Height(x, z);
            if (y < WaterLevel + 0.4f || NearRoad(x, z, 4f) || clear.Any(c => Dist(x, z, c.At) < c.R)) continue;
            // Woods where this is high: west of the camp, north round the mushnubs, along the hills.
            float woods = 0.5f + 0.5f * MathF.Sin(x * 0.037f + 1.3f) * MathF.Cos(z * 0.041f - 0.7f);
            if (roll < 0.12f + 0.5f * woods * woods)
                props.Add(new PropPlacement(trees[rng.Next(trees.Length)], new Vector3(x, y, z), yaw, 1.2f + 0.6f * size, ColliderShape.Cylinder));
            else if (roll > 0.97f)
                props.Add(new PropPlacement("nature/Rock_Medium", new Vector3(x, y, z), yaw, 1f + size, ColliderShape.Cylinder));
            else if (roll > 0.86f)
                props.Add(new PropPlacement(low[rng.Next(low.Length)], new Vector3(x, y, z), yaw, 0.8f + 0.5f * size, ColliderShape.None));
        }
    }

    // ---------------------------------------------------------------- helpers

    private static Vector3 At(float x, float z) => new(x, Height(x, z), z);

    private static float Dist(float x, float z, Vector2 c) => MathF.Sqrt((x - c.X) * (x - c.X) + (z - c.Y) * (z - c.Y));

    /// <summary><paramref name="h"/> pulled to <paramref name="target"/>: fully within r0 of the place, not at all past r1.</summary>
    private static float Blend(float h, float target, float d, float r0, float r1)
    {
        if (d >= r1) return h;
        if (d <= r0) return target;
        float t = (r1 - d) / (r1 - r0);
        t = t * t * (3f - 2f * t);
        return h + (target - h) * t;
    }

    private static bool NearRoad(float x, float z, float width)
    {
        var p = new Vector2(x, z);
        foreach (var road in Roads)
            for (int i = 0; i + 1 < road.Length; i++)
            {
                Vector2 a = road[i], b = road[i + 1], ab = b - a;
                float t = Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f);
                if (Vector2.Distance(p, a + ab * t) < width) return true;
            }
        return false;
    }
}
