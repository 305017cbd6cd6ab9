using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cross_platform.Shared;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Net.Client;

/// <summary>
/// The game's connection to its server, over any IClientTransport (loopback or UDP): the login
/// and character select, the world's snapshots (buffered and interpolated), your own movement
/// predicted with the Sim mover and reconciled with the server's, and one method per request.
/// Everything happens inside <see cref="Update"/>, on the game thread: the events are raised there.
/// </summary>
public sealed class GameClient : IDisposable
{
    private const double TickSeconds = 1.0 / SimConfig.TickRate;
    /// <summary>How far behind the newest snapshot other entities are drawn, in ticks.</summary>
    private const double InterpolationDelayTicks = 3;
    /// <summary>Ticks of input that should wait at the server, beyond the one-way delay.</summary>
    private const double InputBufferTicks = 2;
    /// <summary>Each input packet repeats this many of the latest unacknowledged inputs.</summary>
    private const int InputRedundancy = 4;
    /// <summary>A predicted position this close to the server's needs no correction (metres).</summary>
    private const float CorrectionEpsilon = 0.05f;
    /// <summary>A prediction this far off is dropped instead of replayed (metres).</summary>
    private const float ResyncDistance = 4f;
    private const int MaxTicksPerUpdate = 5;

    private readonly IClientTransport _transport;
    private bool _disposed;

    // Clocks, in ticks. _localTicks is the game's own time (the sum of Update's dt); the
    // snapshot offset maps it to the server tick of the newest snapshot stream.
    private double _localTicks;
    private double _snapshotOffset;
    private bool _haveOffset;
    private double _lastPing = double.NegativeInfinity;
    private double _rtt;
    private double _tickAccumulator;

    // Snapshots, oldest first, and the interpolated view built from them once per Update.
    private readonly List<WorldSnapshot> _snapshots = new();
    private readonly List<SnapshotEntity> _entities = new();
    private readonly Dictionary<uint, int> _entityIndex = new();
    private readonly List<SnapshotProjectile> _projectiles = new();
    private bool _viewBuilt;

    // Prediction: the inputs not yet acknowledged, each with the state it led to.
    private readonly List<(InputCmd Cmd, MoverState After)> _history = new();
    private MoverState _previous;
    private float _speedScale = 1f;
    private uint _lastAck;
    private Vector3 _renderError;

    /// <summary>Takes ownership of the transport; starts in Connecting.</summary>
    public GameClient(IClientTransport transport)
    {
        _transport = transport;
    }

    // ------------------------------------------------------------------ events

    /// <summary>The account's characters, whole, after login and after each create.</summary>
    public event Action<List<CharacterSummaryDto>>? CharacterList;
    /// <summary>A server notice (an error in character select, a line for the HUD).</summary>
    public event Action<string>? SystemMessage;
    public event Action<StcLoginResultPacket>? LoginResult;
    public event Action<StcInvitePacket>? InviteReceived;
    /// <summary>Every trade state, the closing one (Open=false) included.</summary>
    public event Action<StcTradeStatePacket>? TradeChanged;
    /// <summary>You entered the world or changed zone; Map, Collision, Predicted, LocalId,
    /// LocalKit and MapName are set when it fires.</summary>
    public event Action<StcEnterWorldPacket>? EnteredWorld;
    /// <summary>(from, text)</summary>
    public event Action<string, string>? ChatMessage;
    /// <summary>The link is gone, with LiteNetLib's reason name (Timeout, RemoteConnectionClose, ...).</summary>
    public event Action<string>? Disconnected;
    /// <summary>Combat and world events, in batches as they arrive.</summary>
    public event Action<IReadOnlyList<SimEvent>>? SimEvents;
    public event Action<StcLootSpawnedPacket>? LootSpawned;
    /// <summary>(dropId) a drop was taken or despawned.</summary>
    public event Action<int>? LootRemoved;
    public event Action<StcShopOpenPacket>? ShopOpened;
    public event Action<StcNpcDialogPacket>? NpcDialogOpened;
    /// <summary>A new <see cref="Character"/> arrived.</summary>
    public event Action<CharacterFullStateDto>? InventoryChanged;
    public event Action<StcGuildRosterPacket>? GuildRosterReceived;
    public event Action<StcTopResultPacket>? TopResultReceived;

    // ------------------------------------------------------------------ state

    public ClientPhase Phase { get; private set; } = ClientPhase.Connecting;
    /// <summary>Your character's latest full state; null before the world.</summary>
    public CharacterFullStateDto? Character { get; private set; }
    /// <summary>Your entity's id; 0 before the world.</summary>
    public uint LocalId { get; private set; }
    /// <summary>Ability ids per action slot: 0 basic attack (the worn weapon's, else the kit's), 1-4 abilities, 5 blink.</summary>
    public ushort[] LocalKit { get; private set; } = Array.Empty<ushort>();
    /// <summary>The kit as the enter-world packet gave it.</summary>
    private ushort[] _kit = Array.Empty<ushort>();
    public string MapName { get; private set; } = "";
    /// <summary>The current zone's map, loaded through MapRegistry.</summary>
    public MapRegistry.LoadedMap? Map { get; private set; }
    /// <summary>The current zone's collision, for prediction and queries.</summary>
    public CollisionWorld? Collision { get; private set; }
    public MoveTuning Tuning { get; } = new();
    /// <summary>Your mover as predicted from your own inputs, at the latest client tick.</summary>
    public MoverState Predicted { get; private set; }
    /// <summary>Your position for drawing: between the last two predicted ticks, with corrections smoothed out.</summary>
    public Vector3 LocalRenderPosition { get; private set; }
    /// <summary>The newest snapshot received.</summary>
    public WorldSnapshot? Latest { get; private set; }
    /// <summary>The server's current tick, estimated (30 a second).</summary>
    public double ServerTimeEstimate { get; private set; }
    /// <summary>The server tick other entities are drawn at, a little behind the newest snapshot.</summary>
    public double RenderServerTime { get; private set; }
    public int RoundTripMs => (int)Math.Round(_rtt * 1000);
    /// <summary>How many ticks the input stream runs ahead of the server.</summary>
    public int InputLead => ClientTick - (int)ServerTimeEstimate;
    /// <summary>Predictions the server's state corrected (replayed).</summary>
    public int Corrections { get; private set; }
    /// <summary>Predictions dropped for the server's state outright.</summary>
    public int Resyncs { get; private set; }
    /// <summary>The tick of the next input.</summary>
    public int ClientTick { get; private set; }
    /// <summary>Your party, yourself included; empty when in none.</summary>
    public List<PartyMemberDto> PartyRoster { get; private set; } = new();
    /// <summary>The open trade, or null.</summary>
    public StcTradeStatePacket? Trade { get; private set; }
    /// <summary>Why the server kicked you; set before Disconnected fires.</summary>
    public string? KickMessage { get; private set; }

    // ------------------------------------------------------------------ account and characters

    /// <summary>The password hash sent at login and saved for later logins: hex SHA-256 of the
    /// password under a fixed application prefix, so the same password always gives the same hash.</summary>
    public static string HashPassword(string password) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("WeatherVeins:" + password)));

    public void Login(string account, string password) => LoginWithHash(account, HashPassword(password));

    public void LoginWithHash(string account, string passwordHash) =>
        Send(new CtsLoginPacket { Account = account, PasswordHash = passwordHash });

    /// <summary>Signs in with a one-time ticket from the account service.</summary>
    public void LoginWithTicket(string ticket) => Send(new CtsTicketLoginPacket { Ticket = ticket });

    public void CreateCharacter(string name, VocationId vocation, byte appearance) =>
        Send(new CtsCreateCharacterPacket { Name = name, Vocation = vocation, Appearance = appearance });

    /// <summary>Enters the world with that character; EnteredWorld follows.</summary>
    public void SelectCharacter(string characterId)
    {
        Send(new CtsSelectCharacterPacket { CharacterId = characterId });
        if (Phase == ClientPhase.SelectCharacter) Phase = ClientPhase.EnteringWorld;
    }

    // ------------------------------------------------------------------ requests

    /// <summary>A chat line, or a slash command the server interprets.</summary>
    public void Chat(string text) => Send(new CtsChatPacket { Text = text });
    public void InteractNpc(uint npcId) => Send(new CtsInteractNpcPacket { NpcId = npcId });
    public void OpenShop(uint npcId) => Send(new CtsOpenShopPacket { NpcId = npcId });
    public void AcceptQuest(uint npcId, string questId) => Send(new CtsAcceptQuestPacket { NpcId = npcId, QuestId = questId });
    public void TurnInQuest(uint npcId, string questId) => Send(new CtsTurnInQuestPacket { NpcId = npcId, QuestId = questId });
    public void ShopBuy(string shopId, string itemKey, int count) =>
        Send(new CtsShopBuyPacket { ShopId = shopId, ItemKey = itemKey, Count = count });
    public void ShopSell(string shopId, string itemId, int count) =>
        Send(new CtsShopSellPacket { ShopId = shopId, ItemId = itemId, Count = count });
    public void EquipItem(string itemId) => Send(new CtsEquipItemPacket { ItemId = itemId });
    public void UnequipItem(EquipmentSlot slot) => Send(new CtsUnequipItemPacket { Slot = slot });
    public void UseItem(string itemId) => Send(new CtsUseItemPacket { ItemId = itemId });
    public void DropItem(string itemId, int count) => Send(new CtsDropItemPacket { ItemId = itemId, Count = count });
    public void PickupLoot(int dropId) => Send(new CtsPickupLootPacket { DropId = dropId });
    public void RequestGuildRoster() => Send(new CtsGuildRosterRequestPacket());
    public void RequestTop() => Send(new CtsTopRequestPacket());

    /// <summary>Changes your side of the open trade; the items and gold are your whole offer (SetOffer).</summary>
    public void SendTrade(TradeAction action, IReadOnlyList<(string Key, int Count)>? items = null, int gold = 0)
    {
        var packet = new CtsTradePacket { Action = action, Gold = gold };
        if (items != null)
            foreach (var (key, count) in items)
                packet.Items.Add(new TradeItemDto { Key = key, Count = count });
        Send(packet);
    }

    /// <summary>Acts as if this trade state had arrived (capture and screenshot modes).</summary>
    public void PreviewTrade(StcTradeStatePacket state) => OnTrade(state);

    // ------------------------------------------------------------------ world view

    /// <summary>Every entity at RenderServerTime, yourself included (at the server's position).</summary>
    public IReadOnlyList<SnapshotEntity> InterpolatedEntities()
    {
        BuildView();
        return _entities;
    }

    public IReadOnlyList<SnapshotProjectile> InterpolatedProjectiles()
    {
        BuildView();
        return _projectiles;
    }

    /// <summary>One entity at RenderServerTime.</summary>
    public bool TryInterpolate(uint id, out SnapshotEntity e)
    {
        BuildView();
        if (_entityIndex.TryGetValue(id, out int i))
        {
            e = _entities[i];
            return true;
        }
        e = default;
        return false;
    }

    /// <summary>Your own entity in that snapshot, standing where your prediction has you.</summary>
    public SnapshotEntity? FindLocal(WorldSnapshot snapshot)
    {
        foreach (var e in snapshot.Entities)
        {
            if (e.Id != LocalId) continue;
            var me = e;
            me.Position = Predicted.Position;
            me.Grounded = Predicted.Grounded;
            return me;
        }
        return null;
    }

    // ------------------------------------------------------------------ the loop

    /// <summary>
    /// Pumps the link and raises the events of what arrived; in the world, runs the client's
    /// fixed ticks, asking <paramref name="buildInput"/> for each tick's input, which is sent and
    /// predicted.
    /// </summary>
    public void Update(double dt, Func<int, InputCmd> buildInput)
    {
        if (_disposed || Phase == ClientPhase.Disconnected) return;
        _localTicks += dt * SimConfig.TickRate;
        UpdateClocks();

        while (!_disposed && Phase != ClientPhase.Disconnected && _transport.Poll(out var ev))
        {
            switch (ev.Type)
            {
                case TransportEventType.Connected:
                    if (Phase == ClientPhase.Connecting) Phase = ClientPhase.Authenticating;
                    break;
                case TransportEventType.Data:
                    Receive(ev.Data!);
                    break;
                case TransportEventType.Disconnected:
                    Phase = ClientPhase.Disconnected;
                    Disconnected?.Invoke(ev.Reason ?? "");
                    return;
            }
        }
        if (_disposed) return;

        if (Phase != ClientPhase.Connecting && _localTicks - _lastPing >= SimConfig.TickRate)
        {
            _lastPing = _localTicks;
            Send(new CtsPingPacket { ClientTime = _localTicks / SimConfig.TickRate }, reliable: false);
        }

        UpdateClocks();
        if (Phase == ClientPhase.InWorld) RunTicks(dt, buildInput);
        _viewBuilt = false;
    }

    /// <summary>Closes the link gracefully; the server saves the character. No event follows.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Phase = ClientPhase.Disconnected;
        _transport.Dispose();
    }

    private void UpdateClocks()
    {
        double oneWay = _rtt / 2 * SimConfig.TickRate;
        RenderServerTime = _localTicks + _snapshotOffset - InterpolationDelayTicks;
        ServerTimeEstimate = _localTicks + _snapshotOffset + oneWay;
    }

    /// <summary>Runs the ticks that are due: as many as dt holds, nudged so that the input for a
    /// tick reaches the server a little before the server gets there.</summary>
    private void RunTicks(double dt, Func<int, InputCmd> buildInput)
    {
        double target = ServerTimeEstimate + _rtt / 2 * SimConfig.TickRate + InputBufferTicks;
        if (Math.Abs(target - ClientTick) > SimConfig.TickRate)
        {
            // Too far from the server's clock to catch up tick by tick.
            ClientTick = (int)target;
            _tickAccumulator = 0;
        }
        _tickAccumulator += dt / TickSeconds;
        // Drift: one tick more or less when the stream has slipped by more than two.
        if (target - ClientTick > 2) _tickAccumulator += 1;
        else if (ClientTick - target > 2) _tickAccumulator -= 1;

        for (int n = 0; _tickAccumulator >= 1 && n < MaxTicksPerUpdate; n++)
        {
            _tickAccumulator -= 1;
            Tick(buildInput(ClientTick));
            ClientTick++;
        }
        _tickAccumulator = Math.Min(_tickAccumulator, 1);

        // Between the last two ticks, with the last correction fading out over about 0.1 s.
        _renderError *= (float)Math.Exp(-dt * 10);
        float alpha = (float)Math.Clamp(_tickAccumulator, 0, 1);
        LocalRenderPosition = Vector3.Lerp(_previous.Position, Predicted.Position, alpha) + _renderError;
    }

    private void Tick(InputCmd cmd)
    {
        cmd.Tick = (uint)ClientTick;
        _previous = Predicted;
        var s = Predicted;
        if (Collision != null)
            Mover.Step(ref s, cmd.Move, cmd.Jump, _speedScale, Collision, Tuning, (float)TickSeconds);
        Predicted = s;
        _history.Add((cmd, s));
        // Three seconds unacknowledged: the server is not applying them; stop remembering.
        if (_history.Count > 3 * SimConfig.TickRate) _history.RemoveAt(0);

        var packet = new CtsInputPacket();
        for (int i = Math.Max(0, _history.Count - InputRedundancy); i < _history.Count; i++)
            packet.Inputs.Add(_history[i].Cmd);
        Send(packet, reliable: false);
    }

    // ------------------------------------------------------------------ receiving

    private void Receive(byte[] data)
    {
        IPacket packet;
        try
        {
            packet = PacketCodec.Decode(data);
        }
        catch (JsonException e)
        {
            Console.WriteLine("[GameClient] unreadable packet: " + e.Message);
            return;
        }

        switch (packet)
        {
            case StcLoginResultPacket p:
                if (p.Success && Phase == ClientPhase.Authenticating) Phase = ClientPhase.SelectCharacter;
                LoginResult?.Invoke(p);
                break;
            case StcCharacterListPacket p:
                CharacterList?.Invoke(p.Characters);
                break;
            case StcCharacterStatePacket p:
                Character = p.Character;
                UpdateKit();
                InventoryChanged?.Invoke(p.Character);
                break;
            case StcEnterWorldPacket p:
                OnEnterWorld(p);
                break;
            case StcSnapshotPacket p:
                OnSnapshot(p);
                break;
            case StcSimEventsPacket p:
                SimEvents?.Invoke(p.Events);
                break;
            case StcPongPacket p:
                double sample = _localTicks / SimConfig.TickRate - p.ClientTime;
                _rtt = _rtt == 0 ? sample : _rtt * 0.8 + sample * 0.2;
                break;
            case StcChatPacket p:
                ChatMessage?.Invoke(p.From, p.Text);
                break;
            case StcSystemMessagePacket p:
                SystemMessage?.Invoke(p.Text);
                break;
            case StcKickPacket p:
                KickMessage = p.Message;
                break;
            case StcInvitePacket p:
                InviteReceived?.Invoke(p);
                break;
            case StcPartyRosterPacket p:
                PartyRoster = p.Members;
                break;
            case StcNpcDialogPacket p:
                NpcDialogOpened?.Invoke(p);
                break;
            case StcShopOpenPacket p:
                ShopOpened?.Invoke(p);
                break;
            case StcTradeStatePacket p:
                OnTrade(p);
                break;
            case StcGuildRosterPacket p:
                GuildRosterReceived?.Invoke(p);
                break;
            case StcTopResultPacket p:
                TopResultReceived?.Invoke(p);
                break;
            case StcLootSpawnedPacket p:
                LootSpawned?.Invoke(p);
                break;
            case StcLootRemovedPacket p:
                LootRemoved?.Invoke(p.DropId);
                break;
        }
    }

    private void OnTrade(StcTradeStatePacket p)
    {
        Trade = p.Open ? p : null;
        TradeChanged?.Invoke(p);
    }

    private void OnEnterWorld(StcEnterWorldPacket p)
    {
        if (Map == null || MapName != p.MapName)
        {
            Map = MapRegistry.Load(p.MapName);
            Collision = Map.CreateCollision();
            MapName = p.MapName;
        }
        LocalId = p.LocalId;
        _kit = p.Kit;
        UpdateKit();
        Predicted = _previous = MoverState.At(p.Position);
        LocalRenderPosition = p.Position;
        _renderError = Vector3.Zero;
        _history.Clear();
        _snapshots.Clear();
        Latest = null;
        _lastAck = 0;
        _speedScale = 1f;
        _snapshotOffset = p.ServerTick - _localTicks;
        _haveOffset = true;
        UpdateClocks();
        ClientTick = (int)(ServerTimeEstimate + _rtt / 2 * SimConfig.TickRate + InputBufferTicks);
        _tickAccumulator = 0;
        Phase = ClientPhase.InWorld;
        EnteredWorld?.Invoke(p);
    }

    /// <summary>Slot 0 follows the server's rule: the worn weapon's BasicAttack, else the kit's own.</summary>
    private void UpdateKit()
    {
        var kit = (ushort[])_kit.Clone();
        if (kit.Length > 0 && Character?.EquippedItems.TryGetValue((int)EquipmentSlot.Hands, out var w) == true
            && Items.Get(w.Id) is { BasicAttack: > 0 } weapon)
            kit[0] = weapon.BasicAttack;
        LocalKit = kit;
    }

    private void OnSnapshot(StcSnapshotPacket p)
    {
        if (Phase != ClientPhase.InWorld) return;
        var snap = p.Snapshot;
        if (Latest != null && snap.Tick <= Latest.Tick) return;   // late and out of order

        // The snapshot stream's clock: where the server was when this one arrived, smoothed.
        double sample = snap.Tick - _localTicks;
        if (!_haveOffset || Math.Abs(sample - _snapshotOffset) > SimConfig.TickRate)
            _snapshotOffset = sample;
        else
            _snapshotOffset += (sample - _snapshotOffset) * 0.1;
        _haveOffset = true;

        Latest = snap;
        _snapshots.Add(snap);
        while (_snapshots.Count > 2 && _snapshots[1].Tick < snap.Tick - SimConfig.TickRate)
            _snapshots.RemoveAt(0);

        _speedScale = p.SpeedScale;
        if (p.AckTick != 0) Reconcile(p.AckTick, p.Mover);
        UpdateClocks();
    }

    /// <summary>
    /// Compares the state the server reached after input <paramref name="ack"/> with what was
    /// predicted for it. A small gap replays the later inputs from the server's state
    /// (a correction); a large one, or an unknown input, takes the server's state as it is (a resync).
    /// </summary>
    private void Reconcile(uint ack, MoverState server)
    {
        if (ack <= _lastAck || Collision is not { } world) return;
        _lastAck = ack;
        int i = _history.FindIndex(h => h.Cmd.Tick == ack);
        if (i < 0)
        {
            // Older than every input remembered: a stale answer, the next one will do.
            if (_history.Count > 0 && ack < _history[0].Cmd.Tick) return;
            // Every input remembered is applied: the server's state is the state now.
            _history.Clear();
            float gap = Vector3.Distance(server.Position, Predicted.Position);
            if (gap > ResyncDistance) Resync(server);
            else if (gap > CorrectionEpsilon) Correct(server);
            return;
        }
        _history.RemoveRange(0, i);
        float error = Vector3.Distance(_history[0].After.Position, server.Position);
        if (error <= CorrectionEpsilon) return;
        if (error > ResyncDistance)
        {
            Resync(server);
            return;
        }

        var s = server;
        _history[0] = (_history[0].Cmd, s);
        for (int k = 1; k < _history.Count; k++)
        {
            var cmd = _history[k].Cmd;
            Mover.Step(ref s, cmd.Move, cmd.Jump, _speedScale, world, Tuning, (float)TickSeconds);
            _history[k] = (cmd, s);
        }
        Correct(s);
    }

    /// <summary>Takes a corrected prediction, keeping the drawn position where it was; the gap
    /// fades out over the next frames.</summary>
    private void Correct(MoverState corrected)
    {
        Corrections++;
        var before = Predicted.Position;
        _previous.Position += corrected.Position - before;
        Predicted = corrected;
        _renderError += before - corrected.Position;
    }

    private void Resync(MoverState server)
    {
        Resyncs++;
        _history.Clear();
        Predicted = _previous = server;
        _renderError = Vector3.Zero;
    }

    // ------------------------------------------------------------------ interpolation

    /// <summary>Builds the entities and projectiles at RenderServerTime, once per Update.</summary>
    private void BuildView()
    {
        if (_viewBuilt) return;
        _viewBuilt = true;
        _entities.Clear();
        _entityIndex.Clear();
        _projectiles.Clear();
        if (_snapshots.Count == 0) return;

        double t = RenderServerTime;
        WorldSnapshot a = _snapshots[0], b = _snapshots[^1];
        for (int i = 0; i < _snapshots.Count - 1; i++)
        {
            if (_snapshots[i + 1].Tick >= t)
            {
                a = _snapshots[i];
                b = _snapshots[i + 1];
                break;
            }
        }
        float alpha = b.Tick == a.Tick ? 1f : (float)Math.Clamp((t - a.Tick) / (b.Tick - a.Tick), 0, 1);

        var from = new Dictionary<uint, SnapshotEntity>(a.Entities.Count);
        foreach (var e in a.Entities) from[e.Id] = e;
        foreach (var e1 in b.Entities)
        {
            var e = e1;
            if (from.TryGetValue(e1.Id, out var e0))
            {
                if (alpha < 0.5f) e = e0;
                e.Position = Vector3.Lerp(e0.Position, e1.Position, alpha);
                e.Yaw = LerpAngle(e0.Yaw, e1.Yaw, alpha);
            }
            else if (alpha < 1f && a != b)
            {
                continue;   // not there yet at the render time
            }
            _entityIndex[e.Id] = _entities.Count;
            _entities.Add(e);
        }

        var fromP = new Dictionary<uint, SnapshotProjectile>(a.Projectiles.Count);
        foreach (var p in a.Projectiles) fromP[p.Id] = p;
        foreach (var p1 in b.Projectiles)
        {
            var p = p1;
            if (fromP.TryGetValue(p1.Id, out var p0))
                p.Position = Vector3.Lerp(p0.Position, p1.Position, alpha);
            else if (alpha < 1f && a != b)
                continue;
            _projectiles.Add(p);
        }
    }

    private static float LerpAngle(float a, float b, float t)
    {
        float d = MathF.IEEERemainder(b - a, MathF.Tau);
        return a + d * t;
    }

    // ------------------------------------------------------------------ sending

    private void Send(IPacket packet, bool reliable = true)
    {
        if (_disposed) return;
        _transport.Send(PacketCodec.Encode(packet), reliable);
    }
}

/// <summary>The <c>ref</c> form of GameClient.TryInterpolate, which C# cannot overload beside the
/// <c>out</c> form.</summary>
public static class GameClientExtensions
{
    /// <summary>Sets <paramref name="e"/> to the entity at RenderServerTime; leaves it as it was
    /// when the entity is not in view.</summary>
    public static bool TryInterpolate(this GameClient client, uint id, ref SnapshotEntity e)
    {
        if (!client.TryInterpolate(id, out var found)) return false;
        e = found;
        return true;
    }
}
