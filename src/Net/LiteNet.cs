using LiteNetLib;

namespace Cross_platform.Net;

/// <summary>
/// The UDP client to a remote server, on LiteNetLib. Connecting is asynchronous: Poll reports
/// Connected once the server accepts, or Disconnected with LiteNetLib's reason name
/// (ConnectionFailed, Timeout, UnknownHost, ...). LiteNetLib's events are raised inside Poll, on
/// the caller's thread.
/// </summary>
public sealed class LiteNetClient : IClientTransport
{
    /// <summary>The connection key; a server of another protocol version rejects it.</summary>
    internal static string Key => "WeatherVeins/" + Shared.GameVersion.Protocol;

    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _net;
    private readonly Queue<TransportEvent> _events = new();
    private NetPeer? _peer;

    public LiteNetClient()
    {
        _net = new NetManager(_listener) { AutoRecycle = true };
        _listener.PeerConnectedEvent += _ => _events.Enqueue(new TransportEvent(TransportEventType.Connected, 0, null, null));
        _listener.PeerDisconnectedEvent += (_, info) =>
        {
            _peer = null;
            _events.Enqueue(new TransportEvent(TransportEventType.Disconnected, 0, null, info.Reason.ToString()));
        };
        _listener.NetworkReceiveEvent += (_, reader, _, _) =>
            _events.Enqueue(new TransportEvent(TransportEventType.Data, 0, reader.GetRemainingBytes(), null));
    }

    public void Connect(string host, int port)
    {
        _net.Start();
        try
        {
            _peer = _net.Connect(host, port, Key);
        }
        catch (Exception)
        {
            // The host name did not resolve.
            _events.Enqueue(new TransportEvent(TransportEventType.Disconnected, 0, null, nameof(DisconnectReason.UnknownHost)));
        }
    }

    public void Send(byte[] data, bool reliable)
    {
        if (_peer is { ConnectionState: ConnectionState.Connected } p)
            p.Send(data, LiteNetServer.Method(p, data, reliable));
    }

    public bool Poll(out TransportEvent e)
    {
        _net.PollEvents();
        return _events.TryDequeue(out e);
    }

    /// <summary>Closes the link; the server sees RemoteConnectionClose.</summary>
    public void Dispose() => _net.Stop(sendDisconnectMessages: true);
}

/// <summary>
/// Accepts players on UDP (the "Host game" path) with LiteNetLib, up to a number of connections.
/// A connection's id is its LiteNetLib peer id. Events are raised inside Poll, on the server thread.
/// </summary>
public sealed class LiteNetServer : IServerTransport
{
    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _net;
    private readonly Queue<TransportEvent> _events = new();
    private readonly Dictionary<int, NetPeer> _peers = new();

    /// <summary>Starts listening on <paramref name="port"/>; throws when the port is taken.</summary>
    public LiteNetServer(int port, int maxConnections)
    {
        _net = new NetManager(_listener) { AutoRecycle = true };
        _listener.ConnectionRequestEvent += request =>
        {
            if (_net.ConnectedPeersCount < maxConnections) request.AcceptIfKey(LiteNetClient.Key);
            else request.Reject();
        };
        _listener.PeerConnectedEvent += peer =>
        {
            _peers[peer.Id] = peer;
            _events.Enqueue(new TransportEvent(TransportEventType.Connected, peer.Id, null, null));
        };
        _listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (!_peers.Remove(peer.Id)) return;
            _events.Enqueue(new TransportEvent(TransportEventType.Disconnected, peer.Id, null, info.Reason.ToString()));
        };
        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
            _events.Enqueue(new TransportEvent(TransportEventType.Data, peer.Id, reader.GetRemainingBytes(), null));
        if (!_net.Start(port))
            throw new InvalidOperationException($"UDP port {port} is not available.");
    }

    public bool Poll(out TransportEvent e)
    {
        _net.PollEvents();
        return _events.TryDequeue(out e);
    }

    public void Send(int connectionId, byte[] data, bool reliable)
    {
        if (_peers.TryGetValue(connectionId, out var p))
            p.Send(data, Method(p, data, reliable));
    }

    public void Disconnect(int connectionId)
    {
        if (_peers.TryGetValue(connectionId, out var p)) _net.DisconnectPeer(p);
    }

    /// <summary>Closes every connection and the socket.</summary>
    public void Dispose() => _net.Stop(sendDisconnectMessages: true);

    /// <summary>Reliable messages go ordered; unreliable ones go as they are unless too big for one
    /// datagram, which only a reliable channel can split.</summary>
    internal static DeliveryMethod Method(NetPeer peer, byte[] data, bool reliable) =>
        reliable ? DeliveryMethod.ReliableOrdered
        : data.Length <= peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable) ? DeliveryMethod.Unreliable
        : DeliveryMethod.ReliableUnordered;
}
