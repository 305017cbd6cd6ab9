/*
 * Defines every ability as one fixed array of AbilityDef and serves them by id through Get, which
 * looks them up in a dictionary built from that array. The array and the dictionary are static
 * readonly and built once, so all callers share the same AbilityDef objects, whose init-only
 * properties cannot be reassigned afterwards. ProvingGroundsKit lists six ids in kit slot order: 8
 * (Arcane Missile) as the attack, 2 to 5 as the abilities, and 6 (Tumble, a Dash) as the movement
 * move.
 */
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Abilities;

/// <summary>
/// Every ability in the game, by id. A kit is six ids: slot 0 the basic attack, slots 1-4 the
/// abilities, slot 5 the movement move; the player kits sit on their archetypes.
/// </summary>
public static class AbilityDefs
{
    /// <summary>The proving grounds' test bench kit, one of each aim shape.</summary>
    public static readonly ushort[] ProvingGroundsKit = { 8, 2, 3, 4, 5, 6 };

    /// <summary>
    /// Entries are not in id order. The ids run from 1 to 23, and each is used once. A property
    /// left out keeps its default, and for the enums that is the first member: Targeting Self,
    /// Filter Hostile, Effect Damage. A missing CastPointTicks means no wind-up, as for Tumble,
    /// Charge and Battle Cry. A projectile's MaxRange can exceed the cast Range. Arrow Shot is cast
    /// from up to 18 m, but its tracer flies to 22 m; at 30 m/s, crossing 18 m takes 0.6 s. Earth
    /// Wave's wall is 2 × 1.4 = 2.8 m wide and covers its 14 m in 1.4 s. Meteor's Delayed shot sets
    /// no Speed and detonates after its 1.2 s Delay.
    /// </summary>
    private static readonly AbilityDef[] Table =
    {
        // Basic attacks, one per weapon (Strike is bare hands).
        new() { Id = 1, Key = "strike", Name = "Strike", IsAttack = true, IsMelee = true, Targeting = Targeting.SelectedTarget,
            Range = 1.5f, Damage = 6, Cooldown = 1.0f, CastPointTicks = 6 },
        new() { Id = 9, Key = "slash", Name = "Slash", IsAttack = true, IsMelee = true, Targeting = Targeting.SelectedTarget,
            Range = 1.8f, Damage = 12, Cooldown = 1.1f, CastPointTicks = 7 },
        new() { Id = 10, Key = "chop", Name = "Chop", IsAttack = true, IsMelee = true, Targeting = Targeting.SelectedTarget,
            Range = 2.2f, Damage = 22, Cooldown = 1.8f, CastPointTicks = 12 },
        new() { Id = 11, Key = "stab", Name = "Stab", IsAttack = true, IsMelee = true, Targeting = Targeting.SelectedTarget,
            Range = 1.5f, Damage = 9, Cooldown = 0.8f, CastPointTicks = 5 },
        new() { Id = 12, Key = "arrow_shot", Name = "Arrow Shot", IsAttack = true, Targeting = Targeting.SelectedTarget,
            Range = 18f, Damage = 11, Cooldown = 1.2f, CastPointTicks = 9,
            Projectile = new() { Kind = ProjectileKind.Tracer, Radius = 0.2f, MaxRange = 22f, Speed = 30f } },
        new() { Id = 8, Key = "arcane_missile", Name = "Arcane Missile", IsAttack = true, Targeting = Targeting.SelectedTarget,
            Range = 16f, Damage = 13, Cooldown = 1.4f, CastPointTicks = 9,
            Projectile = new() { Kind = ProjectileKind.Bolt, Radius = 0.25f, MaxRange = 20f, Speed = 20f } },

        // Spells and moves.
        new() { Id = 2, Key = "arcane_bolt", Name = "Arcane Bolt", Targeting = Targeting.Skillshot,
            Range = 20f, Damage = 32, ManaCost = 12, Cooldown = 2.5f, CastPointTicks = 9,
            Projectile = new() { Kind = ProjectileKind.Volley, Radius = 0.35f, MaxRange = 20f, Speed = 28f } },
        new() { Id = 3, Key = "earth_wave", Name = "Earth Wave", Targeting = Targeting.Skillshot,
            Range = 14f, Damage = 28, ManaCost = 18, Cooldown = 8f, CastPointTicks = 12,
            Status = StatusType.Slow, StatusSeconds = 2f, StatusValue = 0.3f,
            Projectile = new() { Kind = ProjectileKind.Wall, Radius = 1.4f, MaxRange = 14f, Speed = 10f } },
        new() { Id = 4, Key = "meteor", Name = "Meteor", Targeting = Targeting.Ground,
            Range = 22f, Radius = 3.5f, Damage = 70, ManaCost = 30, Cooldown = 12f, CastPointTicks = 15, Delay = 1.2f,
            Projectile = new() { Kind = ProjectileKind.Delayed, Radius = 3.5f } },
        new() { Id = 5, Key = "thunder_clap", Name = "Thunder Clap", Targeting = Targeting.SelfAoE,
            Radius = 4f, Damage = 24, ManaCost = 20, Cooldown = 10f, CastPointTicks = 9,
            Status = StatusType.Stun, StatusSeconds = 1f },
        new() { Id = 6, Key = "tumble", Name = "Tumble", Targeting = Targeting.Ground, Effect = AbilityEffect.Dash,
            Range = 6f, Cooldown = 6f },

        // Fighter.
        new() { Id = 13, Key = "cleave", Name = "Cleave", Targeting = Targeting.SelfAoE,
            Radius = 3f, Damage = 22, ManaCost = 10, Cooldown = 5f, CastPointTicks = 8 },
        new() { Id = 14, Key = "charge", Name = "Charge", Targeting = Targeting.SelectedTarget, Effect = AbilityEffect.Dash,
            Range = 12f, Damage = 10, ManaCost = 10, Cooldown = 12f,
            Status = StatusType.Stun, StatusSeconds = 1f },
        new() { Id = 15, Key = "battle_cry", Name = "Battle Cry", Targeting = Targeting.Self, Filter = TargetFilter.Friendly,
            Effect = AbilityEffect.Buff, ManaCost = 15, Cooldown = 20f,
            Status = StatusType.Guard, StatusSeconds = 5f, StatusValue = 0.4f },

        // Ranger.
        new() { Id = 16, Key = "aimed_shot", Name = "Aimed Shot", Targeting = Targeting.Skillshot,
            Range = 26f, Damage = 45, ManaCost = 15, Cooldown = 6f, CastPointTicks = 18,
            Projectile = new() { Kind = ProjectileKind.Volley, Radius = 0.3f, MaxRange = 26f, Speed = 40f } },
        new() { Id = 17, Key = "volley", Name = "Volley", Targeting = Targeting.Ground,
            Range = 18f, Radius = 3.5f, Damage = 26, ManaCost = 20, Cooldown = 9f, CastPointTicks = 12 },
        new() { Id = 18, Key = "snare_trap", Name = "Snare Trap", Targeting = Targeting.Ground,
            Range = 10f, Radius = 1.5f, ManaCost = 12, Cooldown = 12f, CastPointTicks = 6,
            Status = StatusType.Root, StatusSeconds = 2f },
        new() { Id = 19, Key = "quickstep", Name = "Quickstep", Targeting = Targeting.Self, Filter = TargetFilter.Friendly,
            Effect = AbilityEffect.Buff, ManaCost = 10, Cooldown = 15f,
            Status = StatusType.Haste, StatusSeconds = 4f, StatusValue = 0.3f },

        // Mage.
        new() { Id = 7, Key = "frost_nova", Name = "Frost Nova", Targeting = Targeting.SelfAoE,
            Radius = 5f, Damage = 18, ManaCost = 22, Cooldown = 14f, CastPointTicks = 6,
            Status = StatusType.Root, StatusSeconds = 2f },

        // Cleric and Mystic.
        new() { Id = 20, Key = "mending", Name = "Mending", Targeting = Targeting.SelectedTarget, Filter = TargetFilter.Friendly,
            Effect = AbilityEffect.Heal, Range = 16f, Heal = 60, ManaCost = 20, Cooldown = 4f, CastPointTicks = 15 },
        new() { Id = 21, Key = "ward", Name = "Ward", Targeting = Targeting.SelectedTarget, Filter = TargetFilter.Friendly,
            Effect = AbilityEffect.Buff, Range = 16f, ManaCost = 18, Cooldown = 12f,
            Status = StatusType.Shield, StatusSeconds = 6f, StatusValue = 50f },
        new() { Id = 22, Key = "cleanse", Name = "Cleanse", Targeting = Targeting.SelectedTarget, Filter = TargetFilter.Friendly,
            Effect = AbilityEffect.Cleanse, Range = 16f, ManaCost = 10, Cooldown = 10f },
        new() { Id = 23, Key = "chill", Name = "Chill", Targeting = Targeting.Skillshot,
            Range = 16f, Damage = 12, ManaCost = 10, Cooldown = 5f, CastPointTicks = 9,
            Status = StatusType.Slow, StatusSeconds = 3f, StatusValue = 0.4f,
            Projectile = new() { Kind = ProjectileKind.Volley, Radius = 0.4f, MaxRange = 16f, Speed = 22f } },
    };

    /// <summary>
    /// This must stay declared after Table, because static field initializers run in text order. If
    /// Table were still null here, ToDictionary would throw. ToDictionary also throws on a repeated
    /// Id, which would fail the class's type initializer. No entry has Id 0, so Get(0) returns
    /// null, and so does any unknown id. Callers must check the result for null.
    /// </summary>
    private static readonly Dictionary<ushort, AbilityDef> ById = Table.ToDictionary(a => a.Id);

    /// <summary>The ability with that id, or null (0 is none).</summary>
    public static AbilityDef? Get(ushort id) => ById.GetValueOrDefault(id);
}
