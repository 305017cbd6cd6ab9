namespace Cross_platform.Sim.Core;

/// <summary>What an entity is.</summary>
public enum EntityKind : byte
{
    Player,
    Monster,
    Npc,
    Dummy,
    Projectile,
}

/// <summary>The side an entity fights on. Hostile is the monsters' side under its other name.</summary>
public enum Faction : byte
{
    Neutral,
    Player,
    Monster,
    Hostile = Monster,
}

/// <summary>Per-entity switches carried in snapshots.</summary>
[Flags]
public enum EntityFlags : byte
{
    None = 0,
    /// <summary>The player has turned PvP on (/pvp).</summary>
    Pvp = 1,
    /// <summary>The entity lives in a private instance; it only meets others flagged the same.</summary>
    PrivateInstance = 2,
}

/// <summary>
/// Where an entity is in its current action. Casting (also called CastPoint) is the wind-up before
/// the cast point, when warnings show; Recovery follows it.
/// </summary>
public enum ActionPhase : byte
{
    Idle,
    Casting,
    Recovery,
    Channel,
    CastPoint = Casting,
}

/// <summary>
/// A timed status. The value indexes the owner's status arrays, so there are eight (0..7); the
/// participle names (Stunned, Rooted, Slowed) are the same statuses.
/// </summary>
public enum StatusType : byte
{
    None,
    Stun,
    Root,
    Slow,
    Haste,
    Shield,
    Guard,
    Lifesteal,
    Stunned = Stun,
    Rooted = Root,
    Slowed = Slow,
}
