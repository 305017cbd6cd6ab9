using System;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Gameplay;

/// <summary>
/// World and HUD colours: entity tints, target rings, and one accent colour per ability that the
/// ability bar, cast bar, tooltips and effects all share.
/// </summary>
public static class Palette
{
    public static readonly Color LocalPlayer = new(96, 200, 255);
    public static readonly Color FriendlyPlayer = new(120, 220, 140);
    public static readonly Color HostilePlayer = new(235, 90, 80);
    public static readonly Color Monster = new(200, 120, 90);
    public static readonly Color Dummy = new(180, 170, 150);

    public static readonly Color AttackRing = new(255, 170, 60);
    public static readonly Color HostileRing = new(230, 70, 60);
    public static readonly Color NeutralRing = new(235, 205, 110);
    public static readonly Color FriendlyRing = new(110, 215, 130);

    /// <summary>Neutral colour for an empty slot (id 0).</summary>
    private static readonly Color NoAbility = new(150, 144, 130);

    /// <summary>
    /// Stable colour per ability id. Hues step by the golden ratio, so neighbouring ids land far
    /// apart on the colour wheel; id 0 (no ability) is neutral.
    /// </summary>
    public static Color ForAbility(ushort abilityId)
    {
        if (abilityId == 0) return NoAbility;
        float hue = abilityId * 0.618034f % 1f;
        return FromHsv(hue, 0.62f, 0.96f);
    }

    private static Color FromHsv(float h, float s, float v)
    {
        float h6 = h * 6f;
        int sector = (int)h6 % 6;
        float f = h6 - MathF.Floor(h6);
        float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
        return sector switch
        {
            0 => new Color(v, t, p),
            1 => new Color(q, v, p),
            2 => new Color(p, v, t),
            3 => new Color(p, q, v),
            4 => new Color(t, p, v),
            _ => new Color(v, p, q),
        };
    }
}
