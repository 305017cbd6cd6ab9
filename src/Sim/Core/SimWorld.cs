using System.Numerics;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

/// <summary>
/// The simulation of one map. This part holds the static rules that the client's previews and
/// the server must share: distances, where a ground aim lands, a skillshot's direction, and where
/// a blink ends.
/// </summary>
public sealed partial class SimWorld
{
    /// <summary>How long a dead player waits before respawning (10 s at 30 ticks a second).</summary>
    public const int PlayerRespawnTicks = 300;

    /// <summary>Distance on the ground plane, ignoring height.</summary>
    public static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The ground point a ground-targeted cast at <paramref name="aim"/> really uses: pulled in to
    /// <paramref name="range"/> of <paramref name="from"/> horizontally, then dropped onto the ground.
    /// </summary>
    public static Vector3 ClampPointAim(CollisionWorld world, Vector3 from, Vector3 aim, float range)
    {
        var d = new Vector2(aim.X - from.X, aim.Z - from.Z);
        float len = d.Length();
        if (len > range && len > 0f) d *= range / len;
        float x = from.X + d.X, z = from.Z + d.Y;
        float y = world.GroundBelow(x, z, MathF.Max(aim.Y, from.Y) + 2f, 60f, out float g, out _)
            ? g
            : world.TopHeightAt(x, z, aim.Y);
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Unit direction of a skillshot fired from <paramref name="start"/> (the caster's chest) at
    /// the ground point <paramref name="aim"/>: towards chest height above the aim, so shots stay
    /// level on flat ground and angle down from high ground. Forward (+Z) when there is no offset.
    /// </summary>
    public static Vector3 SkillshotDirection(Vector3 start, Vector3 aim)
    {
        var d = aim + new Vector3(0f, 1.1f, 0f) - start;
        return d.LengthSquared() < 1e-6f ? Vector3.UnitZ : Vector3.Normalize(d);
    }

    /// <summary>
    /// Where a dash or blink from <paramref name="from"/> towards <paramref name="want"/> ends:
    /// the point nearest <paramref name="want"/> along the line that has walkable ground no higher
    /// than a step above the start, room for the body, and no wall in between. False when none.
    /// </summary>
    public static bool FindBlinkLanding(CollisionWorld world, MoveTuning tuning, Vector3 from, Vector3 want, out Vector3 landing)
    {
        landing = from;
        var d = new Vector2(want.X - from.X, want.Z - from.Z);
        float len = d.Length();
        if (len < 1e-4f) return false;
        d /= len;
        float top = MathF.Max(from.Y, want.Y) + tuning.StepHeight;
        for (float t = len; t > 0f; t -= 0.25f)
        {
            float x = from.X + d.X * t, z = from.Z + d.Y * t;
            if (!world.GroundBelow(x, z, top, top - from.Y + 10f, out float y, out var n)) continue;
            if (n.Y < tuning.MinGroundNormalY || y > from.Y + tuning.StepHeight) continue;
            var at = new Vector3(x, y, z);
            if (!world.BodyFits(at, tuning.BodyRadius, y + tuning.StepHeight, y + tuning.BodyHeight, tuning.MinGroundNormalY)) continue;
            float chest = MathF.Max(from.Y, y) + 1.1f;
            if (!world.SegmentClear(new Vector3(from.X, chest, from.Z), new Vector3(x, chest, z), chest + 0.5f)) continue;
            landing = at;
            return true;
        }
        return false;
    }
}
