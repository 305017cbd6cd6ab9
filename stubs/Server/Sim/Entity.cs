// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Server;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Sim.Core;

/// <summary>What an entity is doing: a cast or attack from its start to its cast point
/// (Casting), then a short Recovery. default is Idle.</summary>
public struct EntityAction
{
    public ActionPhase Phase;
    public ushort Ability;
    /// <summary>The kit slot it came from (0 the basic attack).</summary>
    public int Slot;
    public int StartTick;
    /// <summary>The tick the current phase ends.</summary>
    public int EndTick;
    public uint Target;
    public Vector3 Aim;
}

/// <summary>One thing in a zone's simulation: a player, an NPC, a creature or a dummy.</summary>
public sealed partial class Entity
{
    public uint Id;
    public EntityKind Kind;
    /// <summary>The archetype id (Archetypes.Get).</summary>
    public ushort Archetype;
    public string Name = "";
    public int Level = 1;
    public float Hp, MaxHp, Mana, MaxMana;
    /// <summary>Position, velocity and footing; a field, so its parts can be set in place.</summary>
    public MoverState Mover;
    public float Yaw;
    public EntityAction Action;
    /// <summary>Whom it auto-attacks; 0 for none.</summary>
    public uint AttackTarget;
    /// <summary>The tick each kit slot is ready again.</summary>
    public int[] CooldownReadyTick = new int[6];
    /// <summary>Ability ids per kit slot: 0 basic attack, 1-4 abilities, 5 the movement move.</summary>
    public ushort[] Kit = Array.Empty<ushort>();
    public Faction Faction;
    public EntityFlags Flags;
    /// <summary>0 when in no party.</summary>
    public uint PartyId;
    public byte Appearance;
    /// <summary>The equipped weapon's item id; 0 bare-handed.</summary>
    public ushort Weapon;
    public bool IsBoss;
    public bool Dead;
    /// <summary>The tick a dead entity comes back.</summary>
    public int RespawnTick;
    /// <summary>Where a creature or NPC was placed, and returns to on respawn.</summary>
    public Vector3 Home;
    /// <summary>Expiry tick and strength of each status, by (int)StatusType.</summary>
    public int[] StatusUntil = new int[8];
    public float[] StatusValue = new float[8];
    /// <summary>Test units and loot-less things are not brought back after death.</summary>
    public bool Respawns = true;
    /// <summary>The tick the next potion may be drunk.</summary>
    public int PotionReadyTick;
    /// <summary>Standing on a portal already (it fires on stepping on, not on standing).</summary>
    public bool OnPortal;
    /// <summary>The player's session; null for everything else.</summary>
    public Session? Session;

    /// <summary>Feet position (the mover's).</summary>
    public Vector3 Position
    {
        get => Mover.Position;
        set => Mover.Position = value;
    }

    /// <summary>Whether a status is on at <paramref name="tick"/>.</summary>
    public bool Has(StatusType s, int tick) => StatusUntil[(int)s] > tick;

    /// <summary>The ability of a kit slot; slot 0 is the weapon's attack when one is worn.</summary>
    public AbilityDef? AbilityAt(int slot)
    {
        if (slot == 0 && Weapon != 0 && Content.Items.Get(Weapon) is { BasicAttack: > 0 } w) return AbilityDefs.Get(w.BasicAttack);
        return slot >= 0 && slot < Kit.Length ? AbilityDefs.Get(Kit[slot]) : null;
    }
}
