// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Server;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Core;

/// <summary>A ground drop in a zone.</summary>
public sealed record LootDrop(int Id, ushort ItemId, int Count, Vector3 Position, uint ProtectedFor, int ProtectedUntilTick, uint DroppedBy, int DespawnTick);

/// <summary>
/// The server's side of a zone's simulation: its entities, the clock, ground drops and the
/// events of the current tick. Runs on the host's thread only.
/// </summary>
public sealed partial class SimWorld
{
    private static int _nextEntityId;
    private static int _nextDropId;
    private readonly Dictionary<uint, Entity> _entities = new();
    private readonly List<Action> _deferred = new();
    private readonly Dictionary<int, LootDrop> _loot = new();

    /// <summary>Loot lies this long before it goes.</summary>
    private const int LootLifeTicks = 180 * SimConfig.TickRate;
    /// <summary>A killer's loot is only theirs for this long.</summary>
    private const int LootProtectTicks = 30 * SimConfig.TickRate;

    /// <summary>A world on <paramref name="map"/>, for <paramref name="zone"/>.</summary>
    public SimWorld(Zone zone, MapRegistry.LoadedMap map)
    {
        Zone = zone;
        Map = map;
        Collision = map.CreateCollision();
    }

    /// <summary>The zone this world runs in.</summary>
    public Zone Zone { get; }
    public MapRegistry.LoadedMap Map { get; }
    public CollisionWorld Collision { get; }
    public MoveTuning Tuning { get; } = MoveTuning.Default;
    /// <summary>The current server tick.</summary>
    public int Tick { get; private set; }
    /// <summary>What happened this tick; sent and cleared after it.</summary>
    public List<SimEvent> Events { get; } = new();
    public IEnumerable<Entity> Entities => _entities.Values;
    public IEnumerable<LootDrop> Loot => _loot.Values;

    /// <summary>The entity with that id, or null.</summary>
    public Entity? Get(uint id) => _entities.GetValueOrDefault(id);

    /// <summary>Runs <paramref name="action"/> at the start of the next tick, outside any update pass.</summary>
    public void Defer(Action action) => _deferred.Add(action);

    /// <summary>Gives <paramref name="e"/> a fresh id and adds it.</summary>
    public Entity Add(Entity e)
    {
        e.Id = (uint)Interlocked.Increment(ref _nextEntityId);
        _entities[e.Id] = e;
        return e;
    }

    public void Remove(uint id) => _entities.Remove(id);

    /// <summary>Records an event of this tick.</summary>
    public void Emit(SimEventType type, uint a, uint b = 0, float value = 0, ushort ability = 0, int reason = 0, Vector3 position = default)
        => Events.Add(new SimEvent { Type = type, A = a, B = b, Value = value, Ability = ability, Reason = reason, Tick = Tick, Position = position });

    /// <summary>Drops <paramref name="count"/> of an item at <paramref name="at"/> for anyone, and tells the zone.</summary>
    public int SpawnLootDrop(Vector3 at, ushort itemId, int count) => SpawnLootDrop(at, itemId, count, 0, 0);

    /// <summary>Drops items, kept for <paramref name="protectedFor"/> a while when set, and tells the zone.</summary>
    public int SpawnLootDrop(Vector3 at, ushort itemId, int count, uint protectedFor, uint droppedBy)
    {
        var drop = new LootDrop(Interlocked.Increment(ref _nextDropId), itemId, count, at, protectedFor,
            protectedFor != 0 ? Tick + LootProtectTicks : 0, droppedBy, Tick + LootLifeTicks);
        _loot[drop.Id] = drop;
        Zone.Broadcast(LootPacket(drop));
        return drop.Id;
    }

    /// <summary>The drop with that id, or null.</summary>
    public LootDrop? GetLoot(int dropId) => _loot.GetValueOrDefault(dropId);

    /// <summary>Takes a drop off the ground (and tells the zone); false when it is gone.</summary>
    public bool TakeLoot(int dropId, out ushort itemId, out int count)
    {
        itemId = 0;
        count = 0;
        if (!_loot.Remove(dropId, out var d)) return false;
        itemId = d.ItemId;
        count = d.Count;
        Zone.Broadcast(new StcLootRemovedPacket { DropId = d.Id });
        return true;
    }

    /// <summary>The packet that shows a drop.</summary>
    public static StcLootSpawnedPacket LootPacket(LootDrop d)
    {
        var def = Items.Get(d.ItemId);
        return new StcLootSpawnedPacket
        {
            DropId = d.Id, ItemKey = def?.Key ?? "", ItemName = def?.DisplayName ?? "", Count = d.Count,
            PosX = d.Position.X, PosY = d.Position.Y, PosZ = d.Position.Z, Rarity = def?.Rarity ?? default,
            ProtectedFor = d.ProtectedFor, ProtectedUntilTick = d.ProtectedUntilTick, DroppedBy = d.DroppedBy,
        };
    }

    /// <summary>Starts tick <paramref name="tick"/>: the deferred work runs first.</summary>
    public void BeginTick(int tick)
    {
        Tick = tick;
        var deferred = _deferred.ToArray();
        _deferred.Clear();
        foreach (var a in deferred) a();
    }

    /// <summary>Ends the tick, after the inputs: actions, projectiles, deaths, respawns, loot going.</summary>
    public void EndTick()
    {
        StepRules();
        foreach (var d in _loot.Values.Where(d => d.DespawnTick <= Tick).ToList())
            TakeLoot(d.Id, out _, out _);
    }
}
