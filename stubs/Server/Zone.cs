// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Server;

/// <summary>One open map of the host, with its simulation and the units its spawns place.</summary>
public sealed partial class Zone
{
    internal Zone(ServerHost host, string mapName)
    {
        Host = host;
        MapName = mapName;
        World = new SimWorld(this, MapRegistry.Load(mapName));
        foreach (var s in World.Map.World.Spawns)
            for (int i = 0; i < s.Count; i++)
            {
                float a = i * 2.39996f, r = s.Count > 1 ? s.Radius * MathF.Sqrt((i + 0.5f) / s.Count) : 0f;
                SpawnUnit(s.Kind, s.Position + new Vector3(MathF.Cos(a) * r, 0f, MathF.Sin(a) * r), respawns: true);
            }
    }

    public ServerHost Host { get; }
    /// <summary>The name MapRegistry.Load takes.</summary>
    public string MapName { get; }
    public SimWorld World { get; }

    /// <summary>The sessions whose characters are in this zone.</summary>
    public IEnumerable<Session> Sessions => Host.Sessions.Where(s => s.Zone == this);

    /// <summary>Sends a packet to every session in this zone, reliably.</summary>
    public void Broadcast(IPacket packet)
    {
        foreach (var s in Sessions) s.Send(packet);
    }

    /// <summary>Places <paramref name="n"/> units of an archetype key ("dummy", "hare", ...) at
    /// <paramref name="feet"/>; they are not brought back after death.</summary>
    public void SpawnTestUnit(string kind, Vector3 feet, int n)
    {
        for (int i = 0; i < n; i++)
            SpawnUnit(kind, feet + new Vector3(i * 1.2f, 0f, 0f), respawns: false);
    }

    /// <summary>Removes every unit that is not a player within <paramref name="radius"/> of <paramref name="center"/>.</summary>
    public void ClearUnitsNear(Vector3 center, float radius)
    {
        foreach (var e in World.Entities.Where(e => e.Kind != EntityKind.Player && e.Session == null
                     && SimWorld.HorizontalDistance(e.Position, center) <= radius).ToList())
            World.Remove(e.Id);
    }

    /// <summary>Adds a unit of an archetype key on the ground at <paramref name="at"/>; null for an unknown key.</summary>
    private Entity? SpawnUnit(string kind, Vector3 at, bool respawns)
    {
        if (Archetypes.Get(kind) is not { } a) return null;
        var feet = World.GroundAt(at);
        var e = new Entity
        {
            Kind = a.Kind, Archetype = a.Id, Name = a.DisplayName, Level = a.Level, Hp = a.MaxHp, MaxHp = a.MaxHp,
            Faction = a.Faction, Kit = a.Kit, IsBoss = a.XpReward >= 400, Respawns = respawns,
            Mover = Sim.Movement.MoverState.At(feet), Home = feet,
        };
        e.Mover.Grounded = true;
        e.Yaw = (float)(Random.Shared.NextDouble() * MathF.Tau);
        return World.Add(e);
    }

    /// <summary>One tick: the deferred work, one input per player (more when a client has run
    /// ahead), the world's rules.</summary>
    internal void Tick(int tick)
    {
        World.BeginTick(tick);
        foreach (var s in Sessions)
        {
            if (s.Entity is not { } e) continue;
            // One input a tick; a backlog beyond a few ticks is caught up at once.
            for (int n = 0; s.Inputs.Count > 0 && (n == 0 || s.Inputs.Count > MaxInputBacklog); n++)
            {
                var cmd = s.Inputs.Values[0];
                s.Inputs.RemoveAt(0);
                World.ApplyInput(e, cmd);
                s.AckTick = cmd.Tick;
                s.AckMover = e.Mover;
            }
        }
        World.EndTick();
    }

    private const int MaxInputBacklog = 6;
    /// <summary>Entities farther than this from a player are left out of its snapshots (metres).</summary>
    private const float ViewRadius = 100f;

    /// <summary>Sends each session its snapshot of this tick, and the tick's events.</summary>
    internal void SendWorld()
    {
        var all = World.Entities.Select(ToSnapshot).ToList();
        var projectiles = World.SnapshotProjectiles().ToList();
        var events = World.Events.Count > 0 ? new StcSimEventsPacket { Events = World.Events.ToList() } : null;
        foreach (var s in Sessions)
        {
            if (s.Entity is not { } e) continue;
            if (events != null) s.Send(events);
            var entities = all.Where(x => Vector3.DistanceSquared(x.Position, e.Position) < ViewRadius * ViewRadius).ToList();
            var owner = new OwnerState
            {
                Level = e.Level, Xp = s.Character?.Xp ?? 0, XpToNext = Progression.XpToNext(e.Level),
                StatusUntil = e.StatusUntil, StatusValue = e.StatusValue, CooldownReadyTick = e.CooldownReadyTick,
                AttackTarget = e.AttackTarget, PotionReadyTick = e.PotionReadyTick,
                HealthPotions = Potions(s, mana: false), ManaPotions = Potions(s, mana: true),
            };
            s.Send(new StcSnapshotPacket
            {
                Snapshot = new WorldSnapshot { Tick = World.Tick, Entities = entities, Projectiles = projectiles, Owner = owner },
                AckTick = s.AckTick, Mover = s.AckMover, SpeedScale = World.SpeedScale(e),
            }, reliable: false);
        }
        World.Events.Clear();
    }

    private static int Potions(Session s, bool mana) =>
        s.Character?.Inventory.Where(i => SimWorld.IsPotion(Items.Get(i.Key), mana)).Sum(i => i.Count) ?? 0;

    private static SnapshotEntity ToSnapshot(Entity e) => new()
    {
        Id = e.Id, Kind = e.Kind, Name = e.Name, Level = e.Level, Position = e.Position, Yaw = e.Yaw, Grounded = e.Mover.Grounded,
        Dead = e.Dead, Hp = e.Hp, MaxHp = e.MaxHp, Mana = e.Mana, MaxMana = e.MaxMana, Faction = e.Faction, PartyId = e.PartyId,
        Flags = e.Flags, IsNpc = e.Kind == EntityKind.Npc, IsBoss = e.IsBoss, Archetype = e.Archetype, Appearance = e.Appearance,
        Weapon = e.Weapon, ActionPhase = e.Action.Phase, ActionAbility = e.Action.Ability, ActionStartTick = e.Action.StartTick,
        ActionTarget = e.Action.Target, ActionAim = e.Action.Aim,
    };
}
