namespace Cross_platform.Net;

/// <summary>What a transport reports when polled.</summary>
public enum TransportEventType : byte
{
    /// <summary>The link is up (client), or a new connection arrived (server).</summary>
    Connected,
    /// <summary>A message arrived.</summary>
    Data,
    /// <summary>The link is gone; Reason says why.</summary>
    Disconnected,
}

/// <summary>One thing that happened on a link. ConnectionId is the server's id of the connection
/// (0 on the client side); Data is set for Data; Reason for Disconnected, named as LiteNetLib's
/// DisconnectReason (Timeout, ConnectionFailed, RemoteConnectionClose, ...).</summary>
public readonly record struct TransportEvent(TransportEventType Type, int ConnectionId, byte[]? Data, string? Reason);

/// <summary>The client end of a link to one server: LoopbackClient or LiteNetClient. Polled on
/// the game thread.</summary>
public interface IClientTransport : IDisposable
{
    /// <summary>Sends a message. Reliable ones arrive once and in order; unreliable ones may be
    /// lost or reordered. Messages sent before the link is up are dropped.</summary>
    void Send(byte[] data, bool reliable);

    /// <summary>The next event that has arrived, if any.</summary>
    bool Poll(out TransportEvent e);
}

/// <summary>The server end: many connections, each with an id. LoopbackHub.Server or
/// LiteNetServer. Polled on the server thread.</summary>
public interface IServerTransport : IDisposable
{
    /// <summary>The next connect, disconnect or message, if any.</summary>
    bool Poll(out TransportEvent e);

    /// <summary>Sends a message to one connection; an unknown id is ignored.</summary>
    void Send(int connectionId, byte[] data, bool reliable);

    /// <summary>Closes one connection: its client sees RemoteConnectionClose, and this side
    /// still polls a Disconnected event for it (DisconnectPeerCalled), like any other ending.</summary>
    void Disconnect(int connectionId);
}
