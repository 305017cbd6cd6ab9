using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Render;

/// <summary>
/// Per-surface tint colors, indexed by surface type; unknown types fall back to the first entry.
/// </summary>
internal static class SurfaceColors
{
    /// <summary>
    /// Indexed by the SurfaceType integer value, so entry order must follow the enum order.
    /// </summary>
    private static readonly Vector3[] Table =
    {
        new(0.55f, 0.47f, 0.35f),   // Default
        new(0.42f, 0.62f, 0.27f),   // Grass
        new(0.55f, 0.53f, 0.5f),    // Concrete
        new(0.58f, 0.45f, 0.31f),   // Dirt
        new(0.34f, 0.4f, 0.36f),    // Road
        new(0.8f, 0.72f, 0.52f),    // Sand
        new(0.8f, 0.27f, 0.1f),
        new(0.58f, 0.42f, 0.25f),   // Mud
        new(0.45f, 0.48f, 0.53f),   // Stone
    };

    public static Vector3 For(SurfaceType t)
    {
        int i = (int)t;
        // Negative or out-of-range values fall back to entry 0 instead of throwing.
        return i >= 0 && i < Table.Length ? Table[i] : Table[0];
    }

    public static Color ColorFor(SurfaceType t) => new(For(t));
}
