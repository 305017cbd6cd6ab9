// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Net;
using Cross_platform.Server.Database;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Server;

/// <summary>One connection to the host: its account once signed in, its character once selected,
/// its entity and zone once in the world.</summary>
public sealed partial class Session
{
    internal Session(ServerHost host, IServerTransport transport, int connectionId, bool singlePlayer)
    {
        Host = host;
        Transport = transport;
        ConnectionId = connectionId;
        SinglePlayer = singlePlayer;
    }

    public ServerHost Host { get; }
    internal IServerTransport Transport { get; }
    internal int ConnectionId { get; }
    /// <summary>Came in on the host's own (loopback) transport.</summary>
    public bool SinglePlayer { get; }
    /// <summary>The signed-in account's name; "" before sign-in.</summary>
    public string Account { get; internal set; } = "";
    /// <summary>The selected character; null in character select.</summary>
    public CharacterRecord? Character { get; internal set; }
    /// <summary>The character's entity; null outside the world.</summary>
    public Entity? Entity { get; internal set; }
    /// <summary>The zone the character is in; null outside the world.</summary>
    public Zone? Zone { get; internal set; }
    /// <summary>Closed: no more packets go out.</summary>
    internal bool Closed { get; set; }
    /// <summary>Waiting on the account service for a ticket.</summary>
    internal bool Redeeming { get; set; }

    /// <summary>Inputs received and not applied yet, by tick.</summary>
    internal SortedList<uint, InputCmd> Inputs { get; } = new();
    /// <summary>The last input applied, and the mover it led to (the client's prediction checks against them).</summary>
    internal uint AckTick { get; set; }
    internal MoverState AckMover { get; set; }

    /// <summary>Sends a packet to this client.</summary>
    public void Send(IPacket packet, bool reliable = true)
    {
        if (!Closed) Transport.Send(ConnectionId, PacketCodec.Encode(packet), reliable);
    }

    /// <summary>Sends a line for the client's message feed (or the character select's error).</summary>
    public void SendSystem(string text) => Send(new StcSystemMessagePacket { Text = text });
}
