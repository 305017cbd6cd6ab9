using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;

namespace Cross_platform.Net;

/// <summary>The public state of one entity (player, NPC, monster, dummy) in a world snapshot.</summary>
public struct SnapshotEntity
{
    public uint Id;
    public EntityKind Kind;
    public string Name;
    public int Level;
    /// <summary>Feet.</summary>
    public Vector3 Position;
    public float Yaw;
    public bool Grounded;
    public bool Dead;
    public float Hp, MaxHp, Mana, MaxMana;
    public Faction Faction;
    /// <summary>0 when in no party.</summary>
    public uint PartyId;
    public EntityFlags Flags;
    public bool IsNpc;
    public bool IsBoss;
    public ushort Archetype;
    public byte Appearance;
    /// <summary>The equipped weapon's item id (players).</summary>
    public ushort Weapon;
    public ActionPhase ActionPhase;
    public ushort ActionAbility;
    public int ActionStartTick;
    public uint ActionTarget;
    public Vector3 ActionAim;
}

/// <summary>A projectile or delayed area in flight.</summary>
public struct SnapshotProjectile
{
    /// <summary>Stays the same from one snapshot to the next, for interpolation.</summary>
    public uint Id;
    public Vector3 Position;
    public Vector3 Direction;
    public ushort Ability;
    public ProjectileKind Kind;
    public float Radius;
    /// <summary>The tick a delayed area goes off.</summary>
    public int DetonateTick;
}

/// <summary>The state only the owning client sees: progress, potions, statuses, cooldowns.</summary>
public sealed class OwnerState
{
    public int Level;
    public int Xp;
    /// <summary>0 or less at the level cap.</summary>
    public int XpToNext;
    public int HealthPotions;
    public int ManaPotions;
    public int PotionReadyTick;
    /// <summary>The expiry tick of each status, indexed by (int)StatusType.</summary>
    public int[]? StatusUntil;
    /// <summary>The strength of each status (a shield's amount), indexed by (int)StatusType.</summary>
    public float[]? StatusValue;
    /// <summary>The tick each kit slot is ready again.</summary>
    public int[] CooldownReadyTick = Array.Empty<int>();
    /// <summary>The server's auto-attack target; 0 for none.</summary>
    public uint AttackTarget;
}

/// <summary>One world state from the server, as seen by one client.</summary>
public sealed class WorldSnapshot
{
    /// <summary>The server tick it was taken on.</summary>
    public int Tick;
    public List<SnapshotEntity> Entities = new();
    public List<SnapshotProjectile> Projectiles = new();
    /// <summary>The receiving client's own private state.</summary>
    public OwnerState? Owner;
}
