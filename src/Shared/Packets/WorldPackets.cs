using Cross_platform.Net;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Shared.Packets;

// The packets that carry the world and the player's inputs; they hold Sim and Net types.

/// <summary>
/// The latest inputs, sent unreliably each client tick. Each packet repeats the few latest inputs
/// not yet acknowledged, so one lost packet loses nothing. The server applies each input once,
/// in Tick order, one per server tick (an input whose Tick it has already applied is skipped),
/// and acknowledges the last one applied in StcSnapshotPacket.AckTick.
/// </summary>
public sealed class CtsInputPacket : IPacket
{
    /// <summary>Oldest first.</summary>
    public List<InputCmd> Inputs { get; set; } = new();
}

/// <summary>The world as one client sees it, sent unreliably every server tick, with what the
/// client's prediction needs: the last input applied and the mover state it led to.</summary>
public sealed class StcSnapshotPacket : IPacket
{
    public WorldSnapshot Snapshot { get; set; } = new();
    /// <summary>The Tick of the last InputCmd applied for this client; 0 before the first.</summary>
    public uint AckTick { get; set; }
    /// <summary>The client's mover right after that input.</summary>
    public MoverState Mover { get; set; }
    /// <summary>The speed factor the client's mover runs at now (slows, hastes; 0 when it cannot move).</summary>
    public float SpeedScale { get; set; } = 1f;
}

/// <summary>Combat and world events the client can see, sent reliably as they happen.</summary>
public sealed class StcSimEventsPacket : IPacket
{
    public List<SimEvent> Events { get; set; } = new();
}
