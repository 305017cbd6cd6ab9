using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>
/// The "proving_grounds" test map: a walled 96 m field with a movement bench (step and ledge
/// rows, a ramp row, a bridge, a plateau), LOS pillars, a bumpy strip and a PvP arena.
/// </summary>
public static class ProvingGrounds
{
    private const float Size = 96f;
    private static readonly float[] StepHeights = { 0.20f, 0.35f, 0.45f, 0.60f };
    private static readonly float[] LedgeHeights = { 0.55f, 0.8f, 1.0f, 1.2f };
    private static readonly float[] RampDegrees = { 20f, 35f, 45f, 50f };
    private const float RampPlatform = 1.5f;

    /// <summary>The spawn pad; training dummies stand just north of it.</summary>
    public static Vector3 Spawn { get; } = new(26f, 0f, 24f);

    /// <summary>Centre of the PvP arena (an Arena zone), where the sparring bot waits.</summary>
    public static Vector3 ArenaCenter { get; } = new(20f, 0f, 84f);

    /// <summary>X of the i-th block of the step row (z 8.5-11.5: 0.20/0.35/0.45/0.60 m) and the ledge row behind it.</summary>
    public static float StepX(int i) => 56f + 5f * i;

    /// <summary>X of the i-th ramp of the ramp row (20/35/45/50 degrees), whose foot is at z = 28.</summary>
    public static float RampX(int i) => 58f + 7f * i;

    /// <summary>Centre of the LOS pillar in column <paramref name="ix"/>, row <paramref name="iz"/> (0-2 each).</summary>
    public static Vector3 PillarCenter(int ix, int iz) => new(78f + 6f * ix, 0f, 48f + 6f * iz);

    internal static WorldDef Build()
    {
        var mb = new MeshBuilder();
        // The field, flat but for the bumpy strip.
        mb.HeightField(0f, 0f, 1f, (int)Size, (int)Size, Height, (c, n) =>
        {
            if (HorizontalDistance(c, Spawn) < 4f) return SurfaceType.Stone;
            if (HorizontalDistance(c, ArenaCenter) < 10f) return SurfaceType.Sand;
            if (InStrip(c.X, c.Z)) return SurfaceType.Dirt;
            return SurfaceType.Grass;
        });

        // Walls round the edge.
        mb.Box(new Vector3(-1f, 0f, -1f), new Vector3(0f, 3f, Size + 1f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(Size, 0f, -1f), new Vector3(Size + 1f, 3f, Size + 1f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(0f, 0f, -1f), new Vector3(Size, 3f, 0f), SurfaceType.Stone, SurfaceType.Stone);
        mb.Box(new Vector3(0f, 0f, Size), new Vector3(Size, 3f, Size + 1f), SurfaceType.Stone, SurfaceType.Stone);

        // Step row and ledge row.
        for (int i = 0; i < 4; i++)
        {
            float x = StepX(i);
            mb.Box(new Vector3(x - 1.2f, 0f, 8.5f), new Vector3(x + 1.2f, StepHeights[i], 11.5f), SurfaceType.Concrete, SurfaceType.Concrete);
            mb.Box(new Vector3(x - 1.2f, 0f, 13.5f), new Vector3(x + 1.2f, LedgeHeights[i], 16.5f), SurfaceType.Stone, SurfaceType.Stone);
        }

        // Bridge: a 2.6 m deck over (72, 22) with a ramp at each end; open underneath.
        mb.Box(new Vector3(66f, 2.4f, 20f), new Vector3(78f, 2.6f, 24f), SurfaceType.Concrete, SurfaceType.Concrete);
        mb.Quad(new Vector3(66f, 2.4f, 20f), new Vector3(78f, 2.4f, 20f), new Vector3(78f, 2.4f, 24f), new Vector3(66f, 2.4f, 24f),
            -Vector3.UnitY, SurfaceType.Concrete);
        mb.Ramp(56f, 20f, 66f, 24f, 0f, 2.6f, alongX: true, ascending: true, SurfaceType.Concrete, SurfaceType.Concrete);
        mb.Ramp(78f, 20f, 88f, 24f, 0f, 2.6f, alongX: true, ascending: false, SurfaceType.Concrete, SurfaceType.Concrete);

        // Ramp row: each ramp climbs +Z from z = 28 to a 1.5 m platform.
        for (int i = 0; i < 4; i++)
        {
            float x = RampX(i), len = RampPlatform / MathF.Tan(RampDegrees[i] * MathF.PI / 180f);
            mb.Ramp(x - 1.5f, 28f, x + 1.5f, 28f + len, 0f, RampPlatform, alongX: false, ascending: true, SurfaceType.Stone, SurfaceType.Stone);
            mb.Box(new Vector3(x - 1.5f, 0f, 28f + len), new Vector3(x + 1.5f, RampPlatform, 31f + len), SurfaceType.Stone, SurfaceType.Stone);
        }

        // Plateau: 3 m high ground, reached by a ramp whose foot is at x = 52.
        mb.Box(new Vector3(60f, 0f, 59f), new Vector3(73f, 3f, 73f), SurfaceType.Grass, SurfaceType.Stone);
        mb.Ramp(52f, 62.5f, 60f, 67.5f, 0f, 3f, alongX: true, ascending: true, SurfaceType.Dirt, SurfaceType.Stone);

        // LOS pillars among the ruins.
        for (int ix = 0; ix < 3; ix++)
            for (int iz = 0; iz < 3; iz++)
            {
                var c = PillarCenter(ix, iz);
                mb.Box(new Vector3(c.X - 0.8f, 0f, c.Z - 0.8f), new Vector3(c.X + 0.8f, 4f, c.Z + 0.8f), SurfaceType.Stone, SurfaceType.Stone);
            }

        // Arena posts.
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.PI / 4f;
            var c = ArenaCenter + new Vector3(MathF.Sin(a), 0f, MathF.Cos(a)) * 10.5f;
            mb.Box(new Vector3(c.X - 0.2f, 0f, c.Z - 0.2f), new Vector3(c.X + 0.2f, 1.2f, c.Z + 0.2f), SurfaceType.Stone, SurfaceType.Stone);
        }

        var spawns = new List<SpawnDef>
        {
            new("dummy", Spawn + new Vector3(-4f, 0f, 10f), 0f),
            new("dummy", Spawn + new Vector3(0f, 0f, 10f), 0f),
            new("dummy", Spawn + new Vector3(4f, 0f, 10f), 0f),
            new("sparring_bot", ArenaCenter + new Vector3(3f, 0f, 0f), 0f),
        };
        for (int k = 0; k < 5; k++)
            spawns.Add(new SpawnDef(k % 2 == 0 ? "dummy-hostile" : "dummy", new Vector3(50f + 6f * k, 0f, 78f), 0f));

        return new WorldDef
        {
            DisplayName = "the Proving Grounds",
            Terrain = mb.Build(),
            Min = Vector2.Zero,
            Max = new Vector2(Size, Size),
            PlayerSpawn = Spawn,
            Spawns = spawns,
            Landmarks = new Landmark[]
            {
                new("Spawn Pad", Spawn, 8f),
                new("Movement Lab", new Vector3(64f, 0f, 13f), 10f),
                new("Bridge", new Vector3(72f, 0f, 22f), 6f),
                new("Ramp Row", new Vector3(68f, 0f, 31f), 9f),
                new("High Ground", new Vector3(66.5f, 3f, 66f), 9f),
                new("Ruins", PillarCenter(1, 1), 11f),
                new("Bumpy Strip", new Vector3(82f, 0f, 86f), 6f),
                new("Sparring Arena", ArenaCenter, 11f),
            },
            Zones = new[] { new ZoneDef(ZoneKind.Arena, ArenaCenter, 10f, "Sparring Arena") },
        };
    }

    /// <summary>The bumpy strip (x 74-90, z 82-90): 0.3 m bumps every 3 m along X.</summary>
    private static bool InStrip(float x, float z) => x >= 74f && x <= 90f && z >= 82f && z <= 90f;

    private static float Height(float x, float z)
    {
        if (!InStrip(x, z)) return 0f;
        float along = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * (x - 74f) / 3f);
        return 0.3f * along * MathF.Sin(MathF.PI * (z - 82f) / 8f);
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();
}
