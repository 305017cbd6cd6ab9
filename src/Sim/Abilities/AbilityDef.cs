using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Abilities;

/// <summary>How an ability is aimed. Ground and GroundTarget name one shape, as do SelfAoE and SelfCentered.</summary>
public enum Targeting : byte
{
    /// <summary>Goes off on the caster at once.</summary>
    Self,
    /// <summary>Needs a target entity.</summary>
    SelectedTarget,
    /// <summary>Aimed at a point on the ground.</summary>
    GroundTarget,
    /// <summary>An area around the caster.</summary>
    SelfAoE,
    /// <summary>Fired in a direction.</summary>
    Skillshot,
    Ground = GroundTarget,
    SelfCentered = SelfAoE,
}

/// <summary>Aim shapes by what they ask of the player.</summary>
public static class TargetingShape
{
    /// <summary>The shape that goes at a chosen entity.</summary>
    public const Targeting Directed = Targeting.SelectedTarget;
}

/// <summary>Whom an ability may affect.</summary>
public enum TargetFilter : byte
{
    Hostile,
    Friendly,
}

/// <summary>What an ability does when it goes off.</summary>
public enum AbilityEffect : byte
{
    /// <summary>Damages (and applies its status to) what it hits.</summary>
    Damage,
    /// <summary>Restores health to the target.</summary>
    Heal,
    /// <summary>Applies its status to the target, as a buff.</summary>
    Buff,
    /// <summary>Removes stun, root and slow from the target.</summary>
    Cleanse,
    /// <summary>Moves the caster to the aimed point (or onto the target).</summary>
    Dash,
    /// <summary>A throw that lands at full range ahead of the caster.</summary>
    HeavyThrow,
    /// <summary>A dash anchored on the caster, always at full range.</summary>
    GraceDash,
    /// <summary>Teleports the caster to the aimed point, through whatever is between.</summary>
    Blink,
    /// <summary>Empowers the caster's next hit.</summary>
    OnHit,
}

/// <summary>
/// How a projectile flies and is drawn. Each of the two draw passes knows one name of each pair:
/// Bolt is a Volley (a straight line shot), Tracer a Skillshot (a tracking shot), Slam a Wall
/// (a wave along the ground), Orb a Delayed (a fall from the sky that detonates).
/// </summary>
public enum ProjectileKind : byte
{
    Volley,
    Skillshot,
    Wall,
    Delayed,
    Bolt = Volley,
    Tracer = Skillshot,
    Slam = Wall,
    Orb = Delayed,
}

/// <summary>Why a cast was refused; sent as the Reason of a CastFailed event.</summary>
public enum CastFailReason : byte
{
    None,
    OutOfRange,
    NoLineOfSight,
    OnCooldown,
    NotEnoughMana,
    NoTarget,
    NeedsTarget,
    /// <summary>A dash found no ground to land on.</summary>
    NoLanding,
}

/// <summary>The projectile an ability fires.</summary>
public sealed class ProjectileDef
{
    public ProjectileKind Kind { get; init; }
    /// <summary>Hit radius, or half the width of a wall, in metres.</summary>
    public float Radius { get; init; }
    /// <summary>How far it flies before it expires.</summary>
    public float MaxRange { get; init; }
    /// <summary>Metres a second.</summary>
    public float Speed { get; init; }
}

/// <summary>One ability: how it is aimed, what it costs and what it does.</summary>
public sealed class AbilityDef
{
    public ushort Id { get; init; }
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public Targeting Targeting { get; init; }
    public TargetFilter Filter { get; init; }
    public AbilityEffect Effect { get; init; }
    /// <summary>A weapon's basic attack (kit slot 0).</summary>
    public bool IsAttack { get; init; }
    /// <summary>Reach is measured edge to edge, between the two bodies.</summary>
    public bool IsMelee { get; init; }
    /// <summary>Metres.</summary>
    public float Range { get; init; }
    /// <summary>Area radius in metres; 0 for a single target.</summary>
    public float Radius { get; init; }
    public float Damage { get; init; }
    public float Heal { get; init; }
    public float ManaCost { get; init; }
    /// <summary>Seconds.</summary>
    public float Cooldown { get; init; }
    /// <summary>Wind-up before the cast point, in ticks.</summary>
    public int CastPointTicks { get; init; }
    /// <summary>Seconds from the cast to the detonation, for delayed shots.</summary>
    public float Delay { get; init; }
    public ProjectileDef? Projectile { get; init; }
    /// <summary>The status it applies, with its length in seconds and its strength (a fraction, or a shield's amount).</summary>
    public StatusType Status { get; init; }
    public float StatusSeconds { get; init; }
    public float StatusValue { get; init; }
}
