namespace Cross_platform.Sim.Content;

/// <summary>The passive stats a level's points go into; the value indexes CharacterFullStateDto.AllocatedPassiveNodes.</summary>
public enum PassiveStat : byte
{
    Vitality,
    Wisdom,
    Might,
    Fortitude,
}

/// <summary>Levels, the XP they take, and what a passive point is worth.</summary>
public static class Progression
{
    public const int MaxLevel = 20;

    /// <summary>Passive points gained per level.</summary>
    public const int PointsPerLevel = 1;

    /// <summary>The XP from level to level + 1: 100, 250, 450, ... rising by 50 more each level; 0 at the cap (and below level 1).</summary>
    public static int XpToNext(int level)
        => level < 1 || level >= MaxLevel ? 0 : 100 * level + 25 * level * (level - 1);

    /// <summary>What one point adds: Max HP, Max Mana, Attack or Armor.</summary>
    public static float PerPoint(PassiveStat stat) => stat switch
    {
        PassiveStat.Vitality => 8f,
        PassiveStat.Wisdom => 6f,
        PassiveStat.Might => 0.8f,
        _ => 1f,
    };
}
