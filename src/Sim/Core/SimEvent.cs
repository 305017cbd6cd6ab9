using System.Numerics;

namespace Cross_platform.Sim.Core;

/// <summary>What happened in the simulation, for the client's feedback (text, sound, effects).</summary>
public enum SimEventType : byte
{
    AbilityUsed,
    Cast,
    CastFailed,
    Hit,
    Damage,
    Death,
    Respawn,
    Revive,
    Dash,
    Blink,
    Jump,
    AreaImpact,
    Detonate,
    Section,
    TerrainGrow,
    Channel,
    StatusApplied,
    PotionUsed,
    Resource,
    XpGained,
    GoldGained,
    LevelUp,
    Deny,
    PortalUsed,
    BossPhase,
}

/// <summary>
/// One thing that happened on a tick, sent to the clients that can see it. Which fields are filled
/// depends on the type: the actor in A, the target or victim in B, and a number in Value
/// (damage, XP or gold gained, an area's radius, the new level).
/// </summary>
public readonly struct SimEvent
{
    public SimEventType Type { get; init; }

    /// <summary>The actor: caster, attacker, killer (0 = the world), gainer.</summary>
    public uint A { get; init; }

    /// <summary>The target or victim; 0 for none.</summary>
    public uint B { get; init; }

    /// <summary>The ability involved; 0 for none.</summary>
    public ushort Ability { get; init; }

    /// <summary>
    /// A variant code: the CastFailReason of CastFailed, the StatusType of StatusApplied,
    /// 1 = metal for Hit, 2 = mana for PotionUsed, the phase of BossPhase, 1 = show for PortalUsed and Channel.
    /// </summary>
    public int Reason { get; init; }

    /// <summary>The amount: damage, XP (negative for a loss), gold, resource, the new level, or a radius.</summary>
    public float Value { get; init; }

    /// <summary>The server tick it happened on.</summary>
    public int Tick { get; init; }

    /// <summary>Where it happened.</summary>
    public Vector3 Position { get; init; }
}
