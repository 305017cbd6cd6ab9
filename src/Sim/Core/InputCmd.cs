using System.Numerics;

namespace Cross_platform.Sim.Core;

/// <summary>
/// One tick of player input: what the client sends to the server and replays for prediction.
/// </summary>
public struct InputCmd
{
    /// <summary>The client tick this input belongs to.</summary>
    public uint Tick;
    /// <summary>Movement intent in world XZ (X = X, Y = Z), length at most 1.</summary>
    public Vector2 Move;
    /// <summary>Facing in radians about +Y; 0 faces +Z.</summary>
    public float Yaw;
    public bool Jump;
    /// <summary>Cancel the current action and stand still.</summary>
    public bool Stop;
    /// <summary>Start attacking <see cref="AttackTarget"/>.</summary>
    public bool Attack;
    /// <summary>Drop the current attack target.</summary>
    public bool ReleaseTarget;
    public uint AttackTarget;
    /// <summary>Potion to drink: 0 none, 1 health, 2 mana.</summary>
    public byte Item;
    /// <summary>Kit slot to cast, -1 for none.</summary>
    public sbyte CastSlot;
    /// <summary>The cast's aim point (ground point or skillshot target).</summary>
    public Vector3 CastAim;
    /// <summary>The cast's target entity, 0 for none.</summary>
    public uint CastTarget;

    /// <summary>An input that does nothing for <paramref name="tick"/>.</summary>
    public static InputCmd Empty(uint tick) => new() { Tick = tick, CastSlot = -1 };
}
