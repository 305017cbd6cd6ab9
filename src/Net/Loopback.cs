using System.Diagnostics;

namespace Cross_platform.Net;

/// <summary>
/// The in-process link between the local server thread and one or more GameClients. Messages are
/// byte arrays queued with a due time, so LinkConditions' latency, jitter and loss apply to each
/// direction. The server registers <see cref="Server"/>; each <see cref="CreateClient"/> adds a
/// client to the same hub.
/// </summary>
public sealed class LoopbackHub
{
    private readonly object _lock = new();
    private readonly int _interval;
    private readonly Dictionary<int, LoopbackClient> _clients = new();
    private int _nextId;
    private long _seq;

    /// <param name="interval">the delivery step in milliseconds: a message lands on the first
    /// step after it falls due.</param>
    public LoopbackHub(int interval)
    {
        _interval = Math.Max(1, interval);
        Server = new LoopbackServer(this);
    }

    /// <summary>The simulated link; the default has no lag and no loss.</summary>
    public LinkConditions Conditions { get; set; } = new();

    /// <summary>The server's end, for ServerHost.AddTransport.</summary>
    public LoopbackServer Server { get; }

    /// <summary>A new client on this hub; it reaches the server once Connect is called.</summary>
    public LoopbackClient CreateClient() => new(this);

    internal double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>Queues an event for an inbox: lost (unreliable only), delayed by latency and jitter,
    /// and kept in order after earlier reliable ones.</summary>
    internal void Deliver(Inbox to, TransportEvent e, bool reliable)
    {
        var c = Conditions;
        var rnd = Random.Shared;
        double delay = c.LatencyMs + (c.JitterMs > 0 ? rnd.NextDouble() * c.JitterMs : 0);
        if (c.Loss > 0)
        {
            if (!reliable && rnd.NextDouble() < c.Loss) return;
            // A lost reliable message is resent after a round trip, up to a few times.
            for (int i = 0; reliable && i < 5 && rnd.NextDouble() < c.Loss; i++)
                delay += 2 * c.LatencyMs + 10;
        }
        double due = Math.Ceiling((NowMs + delay) / _interval) * _interval;
        lock (_lock)
        {
            if (reliable)
            {
                due = Math.Max(due, to.LastReliableDue);
                to.LastReliableDue = due;
            }
            to.Items.Add(new Pending(due, _seq++, e));
        }
    }

    /// <summary>The earliest message of an inbox that is due.</summary>
    internal bool Take(Inbox from, out TransportEvent e)
    {
        double now = NowMs;
        lock (_lock)
        {
            int best = -1;
            for (int i = 0; i < from.Items.Count; i++)
            {
                var p = from.Items[i];
                if (p.Due > now) continue;
                if (best < 0 || p.Due < from.Items[best].Due
                    || (p.Due == from.Items[best].Due && p.Seq < from.Items[best].Seq))
                    best = i;
            }
            if (best < 0) { e = default; return false; }
            e = from.Items[best].Event;
            from.Items.RemoveAt(best);
            return true;
        }
    }

    internal int Register(LoopbackClient c)
    {
        lock (_lock)
        {
            int id = ++_nextId;
            _clients[id] = c;
            return id;
        }
    }

    internal LoopbackClient? Find(int id)
    {
        lock (_lock) return _clients.GetValueOrDefault(id);
    }

    internal List<int> ConnectionIds()
    {
        lock (_lock) return _clients.Keys.ToList();
    }

    internal bool Unregister(int id)
    {
        lock (_lock) return _clients.Remove(id);
    }

    internal readonly record struct Pending(double Due, long Seq, TransportEvent Event);

    /// <summary>Messages in flight to one endpoint.</summary>
    internal sealed class Inbox
    {
        public readonly List<Pending> Items = new();
        public double LastReliableDue;
    }
}

/// <summary>The server's end of a LoopbackHub: one connection per connected LoopbackClient.</summary>
public sealed class LoopbackServer : IServerTransport
{
    private readonly LoopbackHub _hub;
    internal readonly LoopbackHub.Inbox Inbox = new();

    internal LoopbackServer(LoopbackHub hub) => _hub = hub;

    public bool Poll(out TransportEvent e) => _hub.Take(Inbox, out e);

    public void Send(int connectionId, byte[] data, bool reliable)
    {
        if (_hub.Find(connectionId) is { } c)
            _hub.Deliver(c.Inbox, new TransportEvent(TransportEventType.Data, 0, data, null), reliable);
    }

    public void Disconnect(int connectionId)
    {
        if (_hub.Find(connectionId) is not { } c || !_hub.Unregister(connectionId)) return;
        _hub.Deliver(c.Inbox, new TransportEvent(TransportEventType.Disconnected, 0, null, "RemoteConnectionClose"), true);
        _hub.Deliver(Inbox, new TransportEvent(TransportEventType.Disconnected, connectionId, null, "DisconnectPeerCalled"), true);
    }

    /// <summary>Drops every connection, as a server shutting down does.</summary>
    public void Dispose()
    {
        foreach (var id in _hub.ConnectionIds()) Disconnect(id);
    }
}

/// <summary>A client's end of a LoopbackHub.</summary>
public sealed class LoopbackClient : IClientTransport
{
    private readonly LoopbackHub _hub;
    internal readonly LoopbackHub.Inbox Inbox = new();
    private int _id;

    internal LoopbackClient(LoopbackHub hub) => _hub = hub;

    /// <summary>Joins the hub: the server sees a new connection and this side a Connected event,
    /// each after the link's delay.</summary>
    public void Connect()
    {
        if (_id != 0) return;
        _id = _hub.Register(this);
        _hub.Deliver(_hub.Server.Inbox, new TransportEvent(TransportEventType.Connected, _id, null, null), true);
        _hub.Deliver(Inbox, new TransportEvent(TransportEventType.Connected, 0, null, null), true);
    }

    public void Send(byte[] data, bool reliable)
    {
        if (_id != 0 && _hub.Find(_id) == this)
            _hub.Deliver(_hub.Server.Inbox, new TransportEvent(TransportEventType.Data, _id, data, null), reliable);
    }

    public bool Poll(out TransportEvent e) => _hub.Take(Inbox, out e);

    /// <summary>Closes the link; the server sees RemoteConnectionClose.</summary>
    public void Dispose()
    {
        if (_id == 0 || !_hub.Unregister(_id)) return;
        _hub.Deliver(_hub.Server.Inbox, new TransportEvent(TransportEventType.Disconnected, _id, null, "RemoteConnectionClose"), true);
    }
}
