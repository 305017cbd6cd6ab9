// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Server;

/// <summary>Players entering and leaving zones.</summary>
public sealed partial class ServerHost
{
    /// <summary>Puts a session's character into <paramref name="zone"/> at <paramref name="at"/>
    /// (the map's spawn when null) and tells the client: full state, then the world.</summary>
    internal void EnterZone(Session s, Zone zone, Vector3? at)
    {
        var c = s.Character!;
        var arch = Archetypes.Get(Archetypes.ForVocation(c.Vocation))!;
        var feet = at ?? zone.World.Map.World.PlayerSpawn;
        var e = new Entity
        {
            Kind = EntityKind.Player, Archetype = arch.Id, Name = c.Name, Level = c.Level, Faction = Faction.Player, PartyId = s.Party?.Id ?? 0,
            Appearance = c.Appearance, Session = s, Mover = MoverState.At(feet), Home = feet, OnPortal = true,
            Kit = zone.MapName == "proving_grounds" ? AbilityDefs.ProvingGroundsKit : arch.Kit,
        };
        SimWorld.SetPlayerStats(e);
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
        zone.World.Add(e);
        s.Entity = e;
        s.Zone = zone;
        s.Inputs.Clear();
        s.AckTick = 0;
        PushState(s);
        s.Send(new StcEnterWorldPacket { MapName = zone.MapName, LocalId = e.Id, Kit = e.Kit, ServerTick = _tick, Position = feet });
        foreach (var d in zone.World.Loot) s.Send(SimWorld.LootPacket(d));
    }

    /// <summary>Sends the client its character's whole state (after any change to it).</summary>
    internal void PushState(Session s) => s.Send(new StcCharacterStatePacket { Character = BuildFullState(s) });

    /// <summary>Takes a session's character out of its zone, saving where it was; <paramref name="closing"/> when the session ends.</summary>
    internal void LeaveZone(Session s, bool closing)
    {
        SyncRecord(s);
        if (closing) OnSessionClosed(s);
        s.Zone!.World.Remove(s.Entity!.Id);
        s.Entity = null;
        s.Zone = null;
    }

    /// <summary>What a zone's tick leads to at the host: kills reported, new levels' full state,
    /// and players stepping onto portals.</summary>
    private void AfterTick(Zone zone)
    {
        var w = zone.World;
        foreach (var (killer, victim) in w.Kills) OnKilled(killer?.Session, victim);
        w.Kills.Clear();
        foreach (var ev in w.Events)
            if (ev.Type == SimEventType.LevelUp && w.Get(ev.A)?.Session is { } up)
                PushState(up);

        foreach (var s in zone.Sessions.ToList())
        {
            if (s.Entity is not { Dead: false } e) continue;
            var portal = w.Map.World.DungeonEntrances.FirstOrDefault(p =>
                SimWorld.HorizontalDistance(p.Position, e.Position) < PortalRadius && MathF.Abs(p.Position.Y - e.Position.Y) < 3f);
            if (portal == null) { e.OnPortal = false; continue; }
            if (e.OnPortal) continue;
            e.OnPortal = true;
            if (e.Level < portal.MinLevel) { s.SendSystem($"You need level {portal.MinLevel} to enter."); continue; }
            w.Emit(SimEventType.PortalUsed, e.Id, reason: 1, position: e.Position);
            var to = GetZone(portal.TargetZoneId);
            float hp = e.Hp, mana = e.Mana;
            LeaveZone(s, closing: false);
            EnterZone(s, to, Arrival(to, zone.MapName));
            s.Entity!.Hp = MathF.Min(hp, s.Entity.MaxHp);
            s.Entity.Mana = MathF.Min(mana, s.Entity.MaxMana);
        }
    }

    private const float PortalRadius = 1.6f;

    /// <summary>Where one arrives in <paramref name="to"/> from <paramref name="fromMap"/>: beside the
    /// portal that leads back, towards the map's spawn; at the spawn when there is none.</summary>
    private static Vector3 Arrival(Zone to, string fromMap)
    {
        var world = to.World.Map.World;
        if (world.DungeonEntrances.FirstOrDefault(p => p.TargetZoneId == fromMap) is not { } back) return world.PlayerSpawn;
        var d = new Vector3(world.PlayerSpawn.X - back.Position.X, 0f, world.PlayerSpawn.Z - back.Position.Z);
        d = d.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(d);
        var at = back.Position + d * (PortalRadius + 2f);
        return to.World.GroundAt(at);
    }
}
