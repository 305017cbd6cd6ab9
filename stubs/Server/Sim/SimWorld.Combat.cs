// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

/// <summary>
/// The rules of a tick: the players' inputs (movement, attacks, casts), actions reaching their
/// cast point, projectiles, damage, statuses, deaths, XP and loot, and respawns. No creature
/// acts on its own.
/// </summary>
public sealed partial class SimWorld
{
    private const float TickSeconds = 1f / SimConfig.TickRate;
    /// <summary>Ticks of recovery after a cast point.</summary>
    private const int RecoveryTicks = 6;
    /// <summary>Creatures come back this long after dying.</summary>
    private const int CreatureRespawnTicks = 30 * SimConfig.TickRate;
    /// <summary>A dead unit that does not come back is removed this long after dying.</summary>
    private const int CorpseTicks = 3 * SimConfig.TickRate;
    /// <summary>Range checks forgive this much (metres), for the client's view being a little behind.</summary>
    private const float RangeSlack = 0.5f;
    private static readonly Vector3 Chest = new(0f, 1.1f, 0f);

    private readonly List<Projectile> _projectiles = new();
    private uint _nextProjectileId;

    /// <summary>Who killed whom this tick (the killer is null for the world); the host reads and clears it.</summary>
    public List<(Entity? Killer, Entity Victim)> Kills { get; } = new();

    /// <summary>A shot or delayed area in flight.</summary>
    private sealed class Projectile
    {
        public uint Id;
        public Entity Owner = null!;
        public AbilityDef Def = null!;
        public Vector3 Position, Direction;
        public float Travelled;
        /// <summary>The entity it tracks; 0 flies straight.</summary>
        public uint Target;
        public int DetonateTick;
        public readonly HashSet<uint> Hit = new();
    }

    /// <summary>Sets a player's maxima from its level.</summary>
    public static void SetPlayerStats(Entity e)
    {
        float hp = Archetypes.Get(e.Archetype)?.MaxHp ?? 120;
        e.MaxHp = hp + 12 * (e.Level - 1);
        e.MaxMana = 100 + 6 * (e.Level - 1);
        AddGearStats(e);
    }

    /// <summary>How fast an entity's mover runs now: 0 dead, stunned or rooted; slows and hastes scale it.</summary>
    public float SpeedScale(Entity e)
    {
        if (e.Dead || e.Has(StatusType.Stun, Tick) || e.Has(StatusType.Root, Tick)) return 0f;
        float s = 1f;
        if (e.Has(StatusType.Slow, Tick)) s *= 1f - e.StatusValue[(int)StatusType.Slow];
        if (e.Has(StatusType.Haste, Tick)) s *= 1f + e.StatusValue[(int)StatusType.Haste];
        return s;
    }

    /// <summary>Whether <paramref name="b"/> is an enemy of <paramref name="a"/> (Hostility's rules on this map).</summary>
    public bool Hostile(Entity a, Entity b) => a != b && Hostility.Evaluate(
        a.Faction, a.PartyId, a.Flags.HasFlag(EntityFlags.PrivateInstance), a.Position,
        b.Faction, b.PartyId, b.Flags.HasFlag(EntityFlags.PrivateInstance), b.Position, Map.Zones);

    // ------------------------------------------------------------------ inputs

    /// <summary>Applies one tick of a player's input: movement through the same Mover the client
    /// predicts with, then targets, potions and casts.</summary>
    public void ApplyInput(Entity e, in InputCmd cmd)
    {
        if (e.Dead) return;
        if (cmd.Jump && e.Mover.Grounded) Emit(SimEventType.Jump, e.Id, position: e.Position);
        Mover.Step(ref e.Mover, cmd.Move, cmd.Jump, SpeedScale(e), Collision, Tuning, TickSeconds);
        e.Yaw = cmd.Yaw;
        if (cmd.Stop)
        {
            e.AttackTarget = 0;
            if (e.Action.Phase == ActionPhase.Casting) e.Action = default;
        }
        if (cmd.ReleaseTarget) e.AttackTarget = 0;
        if (cmd.Attack && Get(cmd.AttackTarget) is { Dead: false } t && Hostile(e, t)) e.AttackTarget = t.Id;
        if (cmd.Item is 1 or 2) DrinkPotion(e, mana: cmd.Item == 2);
        if (cmd.CastSlot >= 0) TryCast(e, cmd.CastSlot, cmd.CastAim, cmd.CastTarget, quiet: false);
    }

    /// <summary>Ticks between two potions.</summary>
    private const int PotionCooldownTicks = 2 * SimConfig.TickRate;

    /// <summary>Whether an item is a health (or, with <paramref name="mana"/>, a mana) potion.</summary>
    public static bool IsPotion(ItemDef? d, bool mana) => d is { Kind: ItemKind.Consumable } && (mana ? d.ManaFraction : d.HealFraction) > 0;

    /// <summary>Drinks the first health or mana potion in the player's bag.</summary>
    private void DrinkPotion(Entity e, bool mana)
    {
        if (e.Session?.Character?.Inventory.Select(i => Items.Get(i.Key)).FirstOrDefault(d => IsPotion(d, mana)) is { } def)
            Drink(e, def.Key);
    }

    /// <summary>Starts the ability of a kit slot, or says why not (a CastFailed event, unless quiet).</summary>
    private bool TryCast(Entity e, int slot, Vector3 aim, uint targetId, bool quiet)
    {
        if (e.AbilityAt(slot) is not { } def || slot >= e.CooldownReadyTick.Length) return false;
        var reason = CastFailReason.None;
        Entity? target = null;
        bool busy = e.Dead || e.Has(StatusType.Stun, Tick) || e.Action.Phase == ActionPhase.Casting;
        if (busy) { }
        else if (Tick < e.CooldownReadyTick[slot]) reason = CastFailReason.OnCooldown;
        else if (e.Mana < def.ManaCost) reason = CastFailReason.NotEnoughMana;
        else if (def.Targeting == Targeting.SelectedTarget)
        {
            target = Get(targetId);
            if (def.Filter == TargetFilter.Friendly && (target == null || target.Dead || Hostile(e, target))) target = e;
            if (target == null) reason = CastFailReason.NeedsTarget;
            else if (target.Dead || (def.Filter == TargetFilter.Hostile && !Hostile(e, target))) reason = CastFailReason.NoTarget;
            else if (Reach(e, target, def) > def.Range + RangeSlack) reason = CastFailReason.OutOfRange;
        }
        else if (def.Targeting == Targeting.Ground) aim = ClampPointAim(Collision, e.Position, aim, def.Range);
        if (!busy && reason == CastFailReason.None && def.Effect is AbilityEffect.Dash or AbilityEffect.Blink)
        {
            // Onto a target: land just short of it; else at the aimed point.
            var want = target != null ? target.Position - SafeNormal(Flat(target.Position - e.Position)) * 1.2f : aim;
            if (FindBlinkLanding(Collision, Tuning, e.Position, want, out var landing)) aim = landing;
            else reason = CastFailReason.NoLanding;
        }
        if (busy || reason != CastFailReason.None)
        {
            if (!quiet) Emit(SimEventType.CastFailed, e.Id, ability: def.Id, reason: (int)reason, position: e.Position);
            return false;
        }

        e.Mana -= def.ManaCost;
        e.CooldownReadyTick[slot] = Tick + SimConfig.Ticks(def.Cooldown);
        if (target != null && target != e) e.Yaw = MathF.Atan2(target.Position.X - e.Position.X, target.Position.Z - e.Position.Z);
        e.Action = new EntityAction
        {
            Phase = ActionPhase.Casting, Ability = def.Id, Slot = slot, StartTick = Tick, EndTick = Tick + def.CastPointTicks,
            Target = target?.Id ?? 0, Aim = aim,
        };
        Emit(SimEventType.AbilityUsed, e.Id, target?.Id ?? 0, ability: def.Id, position: e.Position);
        if (def.CastPointTicks == 0) Resolve(e);
        return true;
    }

    /// <summary>Distance for a range check: edge to edge for melee, centre to centre otherwise.</summary>
    private static float Reach(Entity a, Entity b, AbilityDef def)
    {
        float d = HorizontalDistance(a.Position, b.Position);
        return def.IsMelee ? d - Archetypes.BodyRadius(a.Archetype) - Archetypes.BodyRadius(b.Archetype) : d;
    }

    private static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);

    // ------------------------------------------------------------------ the tick's rules

    private void StepRules()
    {
        foreach (var e in _entities.Values.ToList())
        {
            if (e.Dead)
            {
                if (Tick >= e.RespawnTick) Respawn(e);
                continue;
            }
            if (e.Action.Phase != ActionPhase.Idle && e.Has(StatusType.Stun, Tick)) e.Action = default;
            if (e.Action.Phase == ActionPhase.Casting && Tick >= e.Action.EndTick) Resolve(e);
            else if (e.Action.Phase == ActionPhase.Recovery && Tick >= e.Action.EndTick) e.Action = default;
            if (e.AttackTarget != 0) AutoAttack(e);
            if (e.Kind == EntityKind.Player && Tick % SimConfig.TickRate == 0)
            {
                e.Hp = MathF.Min(e.MaxHp, e.Hp + e.MaxHp * 0.01f);
                e.Mana = MathF.Min(e.MaxMana, e.Mana + e.MaxMana * 0.03f);
            }
        }
        StepProjectiles();
    }

    /// <summary>Swings at the attack target whenever the basic attack is ready and in reach.</summary>
    private void AutoAttack(Entity e)
    {
        if (Get(e.AttackTarget) is not { Dead: false } t || !Hostile(e, t))
        {
            e.AttackTarget = 0;
            return;
        }
        if (e.Action.Phase == ActionPhase.Idle && e.AbilityAt(0) is { } def && Tick >= e.CooldownReadyTick[0]
            && Reach(e, t, def) <= def.Range + RangeSlack)
            TryCast(e, 0, t.Position, t.Id, quiet: true);
    }

    /// <summary>The cast point: what the ability does happens now.</summary>
    private void Resolve(Entity e)
    {
        var a = e.Action;
        e.Action.Phase = ActionPhase.Recovery;
        e.Action.EndTick = Tick + RecoveryTicks;
        if (AbilityDefs.Get(a.Ability) is not { } def) return;
        var target = Get(a.Target);
        Emit(SimEventType.Cast, e.Id, a.Target, ability: def.Id, position: e.Position + Chest);
        switch (def.Effect)
        {
            case AbilityEffect.Damage when def.Projectile is { } p:
                var from = e.Position + Chest;
                var dir = def.Targeting == Targeting.Skillshot ? SkillshotDirection(from, a.Aim)
                    : target != null ? SafeNormal(target.Position + Chest - from) : Vector3.UnitZ;
                _projectiles.Add(new Projectile
                {
                    Id = ++_nextProjectileId, Owner = e, Def = def, Direction = dir, Target = target?.Id ?? 0,
                    Position = p.Kind == ProjectileKind.Delayed ? a.Aim : from,
                    DetonateTick = p.Kind == ProjectileKind.Delayed ? Tick + SimConfig.Ticks(def.Delay) : 0,
                });
                break;
            case AbilityEffect.Damage when def.Targeting == Targeting.SelectedTarget:
                if (target is { Dead: false }) Hit(e, target, def);
                break;
            case AbilityEffect.Damage:
                Area(e, def, def.Targeting == Targeting.Ground ? a.Aim : e.Position);
                break;
            case AbilityEffect.Heal when target is { Dead: false }:
                float healed = MathF.Min(def.Heal, target.MaxHp - target.Hp);
                target.Hp += healed;
                Emit(SimEventType.Resource, e.Id, target.Id, healed, def.Id, position: target.Position + Chest);
                break;
            case AbilityEffect.Buff:
                ApplyStatus(e, target ?? e, def);
                break;
            case AbilityEffect.Cleanse when target != null:
                foreach (var s in new[] { StatusType.Stun, StatusType.Root, StatusType.Slow }) target.StatusUntil[(int)s] = 0;
                break;
            case AbilityEffect.Dash or AbilityEffect.GraceDash or AbilityEffect.Blink:
                var start = e.Position;
                e.Mover = MoverState.At(a.Aim);
                e.Mover.Grounded = true;
                Emit(def.Effect == AbilityEffect.Blink ? SimEventType.Blink : SimEventType.Dash, e.Id, ability: def.Id, value: 1.2f, position: start);
                if (target is { Dead: false } && target != e && def.Filter == TargetFilter.Hostile) Hit(e, target, def);
                break;
        }
    }

    private static Vector3 SafeNormal(Vector3 v) => v.LengthSquared() < 1e-8f ? Vector3.UnitZ : Vector3.Normalize(v);

    /// <summary>Damages and applies the status to every enemy of the caster within the ability's radius of <paramref name="center"/>.</summary>
    private void Area(Entity caster, AbilityDef def, Vector3 center)
    {
        Emit(def.Projectile?.Kind == ProjectileKind.Delayed ? SimEventType.Detonate : SimEventType.AreaImpact,
            caster.Id, ability: def.Id, value: def.Radius, position: center);
        foreach (var v in _entities.Values.ToList())
            if (!v.Dead && Hostile(caster, v) && HorizontalDistance(v.Position, center) <= def.Radius + Archetypes.BodyRadius(v.Archetype))
                Hit(caster, v, def);
    }

    private void StepProjectiles()
    {
        for (int i = _projectiles.Count - 1; i >= 0; i--)
        {
            var p = _projectiles[i];
            var kind = p.Def.Projectile!;
            bool done;
            if (kind.Kind == ProjectileKind.Delayed)
            {
                done = Tick >= p.DetonateTick;
                if (done) Area(p.Owner, p.Def, p.Position);
            }
            else
            {
                if (p.Target != 0)
                {
                    if (Get(p.Target) is { Dead: false } t) p.Direction = SafeNormal(t.Position + Chest - p.Position);
                    else p.Target = 0;
                }
                float step = kind.Speed * TickSeconds;
                var from = p.Position;
                p.Position += p.Direction * step;
                p.Travelled += step;
                done = p.Travelled >= kind.MaxRange;
                foreach (var v in _entities.Values.ToList())
                {
                    if (v.Dead || p.Hit.Contains(v.Id) || (p.Target != 0 ? v.Id != p.Target : !Hostile(p.Owner, v))) continue;
                    var a = from; var b = p.Position; var c0 = v.Position + new Vector3(0, 0.3f, 0); var c1 = v.Position + new Vector3(0, 1.6f, 0);
                    float r = kind.Radius + Archetypes.BodyRadius(v.Archetype);
                    if (Geometry.ClosestPointsSegmentSegment(ref a, ref b, ref c0, ref c1, out _, out _) > r * r) continue;
                    p.Hit.Add(v.Id);
                    Hit(p.Owner, v, p.Def);
                    if (kind.Kind != ProjectileKind.Wall) { done = true; break; }
                }
            }
            if (done) _projectiles.RemoveAt(i);
        }
    }

    /// <summary>The projectiles for a snapshot.</summary>
    public IEnumerable<SnapshotProjectile> SnapshotProjectiles() => _projectiles.Select(p => new SnapshotProjectile
    {
        Id = p.Id, Position = p.Position, Direction = p.Direction, Ability = p.Def.Id, Kind = p.Def.Projectile!.Kind,
        Radius = p.Def.Projectile.Radius, DetonateTick = p.DetonateTick,
    });

    // ------------------------------------------------------------------ damage and death

    /// <summary>One hit of an ability: its damage (with the weapon's for a basic attack), through
    /// guard and shield, and its status.</summary>
    private void Hit(Entity attacker, Entity victim, AbilityDef def)
    {
        float dmg = def.Damage;
        if (def.IsAttack && attacker.Weapon != 0) dmg += Items.Get(attacker.Weapon)?.AttackDamage ?? 0;
        if (victim.Has(StatusType.Guard, Tick)) dmg *= 1f - victim.StatusValue[(int)StatusType.Guard];
        if (victim.Has(StatusType.Shield, Tick))
        {
            ref float shield = ref victim.StatusValue[(int)StatusType.Shield];
            float absorbed = MathF.Min(shield, dmg);
            shield -= absorbed;
            dmg -= absorbed;
        }
        Emit(SimEventType.Hit, attacker.Id, victim.Id, dmg, def.Id, position: victim.Position + Chest);
        if (dmg > 0)
        {
            victim.Hp -= dmg;
            Emit(SimEventType.Damage, attacker.Id, victim.Id, dmg, def.Id, position: victim.Position + new Vector3(0f, 2f, 0f));
        }
        if (def.Status != StatusType.None) ApplyStatus(attacker, victim, def);
        if (victim.Hp <= 0) Kill(attacker, victim);
    }

    private void ApplyStatus(Entity by, Entity to, AbilityDef def)
    {
        if (def.Status == StatusType.None) return;
        to.StatusUntil[(int)def.Status] = Tick + SimConfig.Ticks(def.StatusSeconds);
        to.StatusValue[(int)def.Status] = def.StatusValue;
        Emit(SimEventType.StatusApplied, by.Id, to.Id, def.StatusValue, def.Id, (int)def.Status, to.Position);
    }

    /// <summary>Kills <paramref name="victim"/>: the death event, the killer's XP and the victim's loot, and when it comes back.</summary>
    public void Kill(Entity? killer, Entity victim)
    {
        if (victim.Dead) return;
        victim.Hp = 0;
        victim.Dead = true;
        victim.Action = default;
        victim.AttackTarget = 0;
        Array.Clear(victim.StatusUntil);
        victim.RespawnTick = Tick + (victim.Kind == EntityKind.Player ? PlayerRespawnTicks : victim.Respawns ? CreatureRespawnTicks : CorpseTicks);
        Emit(SimEventType.Death, killer?.Id ?? 0, victim.Id, position: victim.Position);
        foreach (var e in _entities.Values.Where(x => x.AttackTarget == victim.Id)) e.AttackTarget = 0;
        Kills.Add((killer, victim));
        if (killer?.Session == null || victim.Kind == EntityKind.Player || Archetypes.Get(victim.Archetype) is not { } arch) return;
        GiveXp(killer, arch.XpReward);
        int n = 0;
        foreach (var l in arch.LootTable)
            if (Random.Shared.NextDouble() < l.Chance)
            {
                float ang = n++ * 2.1f;
                SpawnLootDrop(victim.Position + new Vector3(MathF.Cos(ang) * 0.6f, 0.1f, MathF.Sin(ang) * 0.6f), l.ItemId, l.Count, killer.Id, 0);
            }
    }

    /// <summary>Adds XP to a player's character, raising its level as far as it reaches.</summary>
    public void GiveXp(Entity e, int xp)
    {
        if (e.Session?.Character is not { } c || xp <= 0) return;
        Emit(SimEventType.XpGained, e.Id, value: xp, position: e.Position);
        c.Xp += xp;
        while (Progression.XpToNext(c.Level) is > 0 and var need && c.Xp >= need)
        {
            c.Xp -= need;
            c.Level++;
            e.Level = c.Level;
            SetPlayerStats(e);
            e.Hp = e.MaxHp;
            e.Mana = e.MaxMana;
            Emit(SimEventType.LevelUp, e.Id, value: c.Level, position: e.Position);
        }
        if (Progression.XpToNext(c.Level) == 0) c.Xp = 0;
    }

    /// <summary>Brings a dead entity back: players in the safe zone, creatures where they were
    /// placed; units that do not come back are removed.</summary>
    private void Respawn(Entity e)
    {
        if (e.Kind != EntityKind.Player && !e.Respawns)
        {
            Remove(e.Id);
            return;
        }
        var at = e.Kind == EntityKind.Player ? SafeSpawn() : e.Home;
        e.Dead = false;
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
        e.Mover = MoverState.At(at);
        e.Mover.Grounded = e.Kind != EntityKind.Player;
        Emit(SimEventType.Respawn, e.Id, position: at);
    }

    /// <summary><paramref name="p"/> dropped onto the ground below it (from a little above).</summary>
    public Vector3 GroundAt(Vector3 p) => Collision.GroundBelow(p.X, p.Z, p.Y + 2f, 30f, out float g, out _) ? p with { Y = g } : p;

    /// <summary>Where players come back: the map's spawn when it lies in a safe zone (or there is none), else the first safe zone's centre.</summary>
    public Vector3 SafeSpawn()
    {
        var w = Map.World;
        if (Map.Zones.IsIn(w.PlayerSpawn, ZoneKind.Safe) || w.Zones.FirstOrDefault(z => z.Kind == ZoneKind.Safe) is not { } safe)
            return w.PlayerSpawn;
        return GroundAt(safe.Center);
    }
}
