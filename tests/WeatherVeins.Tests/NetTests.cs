using System.Diagnostics;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Core;
using Xunit;

namespace Cross_platform.Tests;

public class NetTests
{
    /// <summary>Polls until <paramref name="poll"/> yields an event or the time runs out.</summary>
    private static TransportEvent Wait(Func<(bool, TransportEvent)> poll, int ms = 3000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            var (ok, e) = poll();
            if (ok) return e;
            Thread.Sleep(1);
        }
        throw new TimeoutException("no transport event");
    }

    private static (bool, TransportEvent) Poll(IServerTransport s) => (s.Poll(out var e), e);
    private static (bool, TransportEvent) Poll(IClientTransport c) => (c.Poll(out var e), e);

    [Fact]
    public void Codec_RoundTripsEveryPacketKind_WithTheFieldsOfItsStructs()
    {
        Assert.True(PacketCodec.PacketTypes.Count >= 25);
        foreach (var type in PacketCodec.PacketTypes)
        {
            var bytes = PacketCodec.Encode((IPacket)Activator.CreateInstance(type)!);
            var back = PacketCodec.Decode(bytes);
            Assert.IsType(type, back);
            Assert.Equal(bytes, PacketCodec.Encode(back));
        }

        var input = new CtsInputPacket { Inputs = { new InputCmd { Tick = 7, Move = new(0.5f, -1f), CastSlot = 2, CastTarget = 9 } } };
        var cmd = Assert.IsType<CtsInputPacket>(PacketCodec.Decode(PacketCodec.Encode(input))).Inputs.Single();
        Assert.Equal((7u, new System.Numerics.Vector2(0.5f, -1f), (sbyte)2, 9u), (cmd.Tick, cmd.Move, cmd.CastSlot, cmd.CastTarget));
        var snap = new StcSnapshotPacket { Snapshot = { Tick = 3, Entities = { new SnapshotEntity { Id = 4, Name = "Keeper", Position = new(1, 2, 3), IsNpc = true } } } };
        var e = Assert.IsType<StcSnapshotPacket>(PacketCodec.Decode(PacketCodec.Encode(snap))).Snapshot.Entities.Single();
        Assert.Equal((4u, "Keeper", new System.Numerics.Vector3(1, 2, 3), true), (e.Id, e.Name, e.Position, e.IsNpc));
    }

    [Fact]
    public void Loopback_TwoClientsConnect_AndMessagesArriveInOrderBothWays()
    {
        var hub = new LoopbackHub(interval: 1);
        var a = hub.CreateClient();
        var b = hub.CreateClient();
        a.Connect();
        b.Connect();
        var ca = Wait(() => Poll(hub.Server));
        var cb = Wait(() => Poll(hub.Server));
        Assert.Equal((TransportEventType.Connected, TransportEventType.Connected), (ca.Type, cb.Type));
        Assert.NotEqual(ca.ConnectionId, cb.ConnectionId);
        Assert.Equal(TransportEventType.Connected, Wait(() => Poll(a)).Type);

        for (byte i = 0; i < 50; i++) a.Send(new[] { i }, reliable: i % 2 == 0);
        for (byte i = 0; i < 50; i++)
        {
            var e = Wait(() => Poll(hub.Server));
            Assert.Equal((TransportEventType.Data, ca.ConnectionId, i), (e.Type, e.ConnectionId, e.Data![0]));
        }
        hub.Server.Send(cb.ConnectionId, new byte[] { 7 }, reliable: true);
        Assert.Equal(TransportEventType.Connected, Wait(() => Poll(b)).Type);
        Assert.Equal(7, Wait(() => Poll(b)).Data![0]);
        Assert.False(a.Poll(out _));

        // A server-side close reaches the client as RemoteConnectionClose; a client's close
        // reaches the server the same way.
        hub.Server.Disconnect(cb.ConnectionId);
        Assert.Equal("RemoteConnectionClose", Wait(() => Poll(b)).Reason);
        var closed = Wait(() => Poll(hub.Server));
        Assert.Equal((TransportEventType.Disconnected, cb.ConnectionId), (closed.Type, closed.ConnectionId));
        a.Dispose();
        Assert.Equal("RemoteConnectionClose", Wait(() => Poll(hub.Server)).Reason);
    }

    [Fact]
    public void Loopback_Loss_DropsAboutThatShareOfUnreliableMessages_ButNoReliableOnes()
    {
        var hub = new LoopbackHub(interval: 1) { Conditions = new LinkConditions { Loss = 0.3f } };
        var c = hub.CreateClient();
        c.Connect();
        Wait(() => Poll(hub.Server));
        for (int i = 0; i < 2000; i++) c.Send(new byte[] { 0 }, reliable: false);
        for (int i = 0; i < 100; i++) c.Send(new byte[] { 1 }, reliable: true);
        int unreliable = 0, reliable = 0;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 500)
            if (hub.Server.Poll(out var e)) { if (e.Data![0] == 0) unreliable++; else reliable++; }
        Assert.InRange(unreliable, 1200, 1600);
        Assert.Equal(100, reliable);
    }

    [Fact]
    public void Loopback_Latency_HoldsEachMessageBackThatLong()
    {
        var hub = new LoopbackHub(interval: 1) { Conditions = new LinkConditions { LatencyMs = 80 } };
        var c = hub.CreateClient();
        var sw = Stopwatch.StartNew();
        c.Connect();
        Wait(() => Poll(hub.Server));
        Assert.InRange(sw.ElapsedMilliseconds, 75, 1000);
        sw.Restart();
        c.Send(new byte[] { 1 }, reliable: false);
        Thread.Sleep(40);
        Assert.False(hub.Server.Poll(out _));
        Wait(() => Poll(hub.Server));
        Assert.InRange(sw.ElapsedMilliseconds, 75, 1000);
    }

    [Fact]
    public void LiteNet_ExchangesAMessage_AndTheClientSeesTheServerGo()
    {
        int port = 29000 + Random.Shared.Next(1000);
        var server = new LiteNetServer(port, 4);
        using var client = new LiteNetClient();
        client.Connect("127.0.0.1", port);
        var conn = Wait(() => Poll(server));
        Assert.Equal(TransportEventType.Connected, conn.Type);
        Assert.Equal(TransportEventType.Connected, Wait(() => Poll(client)).Type);

        client.Send(new byte[] { 1, 2, 3 }, reliable: true);
        var got = Wait(() => Poll(server));
        Assert.Equal(conn.ConnectionId, got.ConnectionId);
        Assert.Equal(new byte[] { 1, 2, 3 }, got.Data);
        server.Send(conn.ConnectionId, new byte[] { 9 }, reliable: false);
        Assert.Equal(new byte[] { 9 }, Wait(() => Poll(client)).Data);

        server.Dispose();
        var gone = Wait(() => Poll(client));
        Assert.Equal((TransportEventType.Disconnected, "RemoteConnectionClose"), (gone.Type, gone.Reason));
    }

    [Fact]
    public void FakeCharacterService_RefusesANameTakenIgnoringCase()
    {
        var svc = new FakeCharacterService();
        var errors = new List<string>();
        int changes = 0;
        svc.Error += errors.Add;
        svc.CharactersChanged += () => changes++;
        svc.Create("Ana", VocationId.Mage, 0);
        svc.Create("aNA", VocationId.Ranger, 1);
        Assert.Equal(("Ana", VocationId.Mage, 1), (svc.Characters.Single().Name, svc.Characters[0].Vocation, changes));
        Assert.Equal(new[] { "Name taken." }, errors);
        Assert.Matches("^[0-9a-f]{32}$", svc.Characters[0].CharacterId);
    }
}
