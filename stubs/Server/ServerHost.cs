// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Cross_platform.Net;
using Cross_platform.Server.Database;
using Cross_platform.Shared;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>
/// The game's server as it runs inside the game: transports, sessions, sign-in and characters,
/// zones and their 30 Hz simulation, and the database. Everything but <see cref="Post"/> and
/// <see cref="Dispose"/> runs on the thread that calls <see cref="Run"/>.
/// </summary>
public sealed partial class ServerHost : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ServerConfig _config;
    private readonly List<(IServerTransport Transport, bool SinglePlayer)> _transports = new();
    private readonly Dictionary<(IServerTransport, int), Session> _sessions = new();
    private readonly Dictionary<string, Zone> _zones = new();
    private readonly ConcurrentQueue<Action<ServerHost>> _posted = new();
    /// <summary>Held for each tick and by Dispose, which may run on another thread.</summary>
    private readonly object _gate = new();
    private bool _disposed;
    private bool _dirty;
    private int _tick;

    public ServerHost(ServerConfig config, CharacterDatabase db)
    {
        _config = config;
        Db = db;
        Zone = GetZone(config.MapName);
    }

    /// <summary>Where the host's notices go.</summary>
    public Action<string>? Log { get; set; }
    public CharacterDatabase Db { get; }
    /// <summary>The zone of the configured map, where players enter.</summary>
    public Zone Zone { get; }
    /// <summary>Every connected session.</summary>
    public IEnumerable<Session> Sessions => _sessions.Values;

    /// <summary>Listens on a transport too; sessions from a single-player one are the host's own players.</summary>
    public void AddTransport(IServerTransport transport, bool singlePlayer)
    {
        lock (_gate) _transports.Add((transport, singlePlayer));
    }

    /// <summary>Runs <paramref name="action"/> on the host's thread before the next tick. Safe from any thread.</summary>
    public void Post(Action<ServerHost> action) => _posted.Enqueue(action);

    /// <summary>The zone open on a map, opened on first use.</summary>
    public Zone GetZone(string mapName)
    {
        if (!_zones.TryGetValue(mapName, out var z)) _zones[mapName] = z = new Zone(this, mapName);
        return z;
    }

    /// <summary>The in-world session of a character name (any case), or null.</summary>
    public Session? FindSession(string characterName) => _sessions.Values.FirstOrDefault(s =>
        s.Entity != null && string.Equals(s.Character?.Name, characterName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ticks 30 times a second until <paramref name="ct"/> is cancelled.</summary>
    public void Run(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        long ticks = 0;
        double tickMs = 1000.0 / SimConfig.TickRate;
        lock (_gate) if (!_disposed) Db.Save();
        while (!ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                if (_disposed) return;
                TickOnce();
            }
            ticks++;
            double wait = ticks * tickMs - clock.Elapsed.TotalMilliseconds;
            if (wait < -1000) ticks = (long)(clock.Elapsed.TotalMilliseconds / tickMs);   // far behind: skip ahead
            else if (wait > 0) ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(wait));
        }
    }

    /// <summary>Closes every link and saves every character. Safe to call twice, or while Run returns.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var s in _sessions.Values.ToList()) Close(s);
            foreach (var (t, _) in _transports)
            {
                try { t.Dispose(); }
                catch (Exception e) { Log?.Invoke("closing a transport: " + e.Message); }
            }
            SaveDatabase();
        }
    }

    // ------------------------------------------------------------------ the tick

    private void TickOnce()
    {
        foreach (var (t, single) in _transports)
            while (t.Poll(out var ev)) OnTransport(t, single, ev);
        while (_posted.TryDequeue(out var a))
        {
            try { a(this); }
            catch (Exception e) { Log?.Invoke("a posted action failed: " + e); }
        }
        _tick++;
        var zones = _zones.Values.ToList();
        foreach (var z in zones) z.Tick(_tick);
        foreach (var z in zones) AfterTick(z);
        foreach (var z in zones) z.SendWorld();
        if (_tick % SimConfig.TickRate == 0) RefreshPartyRosters();
        if (_dirty || _tick % AutosaveTicks == 0) SaveDatabase();
    }

    /// <summary>In-world progress is written at least this often.</summary>
    private const int AutosaveTicks = 60 * SimConfig.TickRate;

    private void OnTransport(IServerTransport t, bool singlePlayer, TransportEvent ev)
    {
        var key = (t, ev.ConnectionId);
        switch (ev.Type)
        {
            case TransportEventType.Connected:
                if (_sessions.TryGetValue(key, out var stale)) Close(stale);   // an id used again
                _sessions[key] = new Session(this, t, ev.ConnectionId, singlePlayer);
                break;
            case TransportEventType.Disconnected:
                if (_sessions.TryGetValue(key, out var gone)) Close(gone);
                break;
            case TransportEventType.Data when _sessions.TryGetValue(key, out var s):
                IPacket p;
                try { p = PacketCodec.Decode(ev.Data!); }
                catch (JsonException e)
                {
                    Log?.Invoke($"unreadable packet from {s.ConnectionId}: {e.Message}");
                    return;
                }
                try { Dispatch(s, p); }
                catch (Exception e) { Log?.Invoke($"{p.GetType().Name} from {s.Account} failed: {e}"); }
                break;
        }
    }

    private void Dispatch(Session s, IPacket packet)
    {
        switch (packet)
        {
            case CtsPingPacket p:
                s.Send(new StcPongPacket { ClientTime = p.ClientTime, ServerTick = _tick }, reliable: false);
                break;
            case CtsLoginPacket p:
                if (s.Account.Length > 0 || s.Redeeming) return;
                if (p.Protocol != GameVersion.Protocol) { FailLogin(s, $"This server speaks protocol {GameVersion.Protocol}, the game {p.Protocol}."); return; }
                PasswordLogin(s, p.Account.Trim(), p.PasswordHash);
                break;
            case CtsTicketLoginPacket p:
                if (s.Account.Length > 0 || s.Redeeming) return;
                if (p.Protocol != GameVersion.Protocol) { FailLogin(s, $"This server speaks protocol {GameVersion.Protocol}, the game {p.Protocol}."); return; }
                RedeemTicket(s, p.Ticket);
                break;
            case CtsCreateCharacterPacket p when s.Account.Length > 0 && s.Entity == null:
                CreateCharacter(s, p);
                break;
            case CtsSelectCharacterPacket p when s.Account.Length > 0 && s.Entity == null:
                SelectCharacter(s, p.CharacterId);
                break;
            case CtsInputPacket p when s.Entity != null:
                foreach (var cmd in p.Inputs)
                    if (cmd.Tick > s.AckTick) s.Inputs[cmd.Tick] = cmd;
                break;
            case CtsInputPacket:
                break;
            default:
                if (s.Account.Length > 0 && !HandleRequest(s, packet))
                    Log?.Invoke($"unhandled {packet.GetType().Name} from {s.Account}");
                break;
        }
    }

    // ------------------------------------------------------------------ sign-in

    private void PasswordLogin(Session s, string account, string hash)
    {
        if (account.Length == 0) { FailLogin(s, "Enter an account name."); return; }
        if (hash.Length == 0) { FailLogin(s, "Enter a password."); return; }
        var a = Db.FindAccount(account);
        if (a == null)
        {
            a = Db.AddAccount(account, hash);
            _dirty = true;
            Log?.Invoke($"account {account} created");
        }
        else if (a.PasswordHash != hash)
        {
            FailLogin(s, a.PasswordHash.Length == 0 ? "This account signs in through the account service." : "Wrong password.");
            return;
        }
        SignedIn(s, a.Name);
    }

    /// <summary>Asks the account service (WV_ACCOUNT_SERVICE) whose ticket this is, off the host's thread.</summary>
    private void RedeemTicket(Session s, string ticket)
    {
        var service = Environment.GetEnvironmentVariable("WV_ACCOUNT_SERVICE");
        if (string.IsNullOrWhiteSpace(service)) { FailLogin(s, "This server takes no tickets: it knows no account service."); return; }
        s.Redeeming = true;
        var url = service.TrimEnd('/') + "/api/redeem";
        Task.Run(async () =>
        {
            string? account = null, error = null;
            try
            {
                using var resp = await Http.PostAsJsonAsync(url, new { ticket });
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    if (doc.RootElement.TryGetProperty("account", out var v) && v.ValueKind == JsonValueKind.String) account = v.GetString();
                }
                if (string.IsNullOrWhiteSpace(account)) error = "The ticket was not accepted; sign in again.";
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                error = "The account service could not be reached.";
            }
            Post(h =>
            {
                s.Redeeming = false;
                if (s.Closed) return;
                if (error != null) { h.FailLogin(s, error); return; }
                var a = h.Db.FindAccount(account!) ?? h.Db.AddAccount(account!, "");
                h._dirty = true;
                h.SignedIn(s, a.Name);
            });
        });
    }

    private void FailLogin(Session s, string message) => s.Send(new StcLoginResultPacket { Success = false, Message = message });

    private void SignedIn(Session s, string account)
    {
        // One session per account: an older one (a dead link the client has left) goes.
        foreach (var old in _sessions.Values.Where(o => o != s && string.Equals(o.Account, account, StringComparison.OrdinalIgnoreCase)).ToList())
            Kick(old, "Signed in from somewhere else.");
        s.Account = account;
        Log?.Invoke($"{account} signed in");
        s.Send(new StcLoginResultPacket { Success = true });
        SendRoster(s);
    }

    // ------------------------------------------------------------------ characters

    private void SendRoster(Session s) => s.Send(new StcCharacterListPacket
    {
        Characters = Db.CharactersOf(s.Account).Select(c => new CharacterSummaryDto
        {
            CharacterId = c.Id, Name = c.Name, Vocation = c.Vocation, Level = c.Level, LastLogin = c.LastLogin,
        }).ToList(),
    });

    private void CreateCharacter(Session s, CtsCreateCharacterPacket p)
    {
        var name = p.Name.Trim();
        string? error =
            name.Length is < 2 or > 16 ? "A name has 2 to 16 letters or digits."
            : !name.All(char.IsLetterOrDigit) ? "A name has only letters and digits."
            : p.Vocation is VocationId.None || !Enum.IsDefined(p.Vocation) ? "Choose a class."
            : p.Appearance >= 12 ? "Choose a look."
            : Db.FindByName(name) != null ? $"The name {name} is taken."
            : null;
        if (error != null) { s.SendSystem(error); return; }
        var c = new CharacterRecord
        {
            Id = Guid.NewGuid().ToString("N"), Account = s.Account, Name = name, Vocation = p.Vocation, Appearance = p.Appearance,
            LastLogin = DateTime.MinValue,
        };
        Db.Data.Characters.Add(c);
        _dirty = true;
        Log?.Invoke($"{s.Account} created {name}");
        SendRoster(s);
    }

    private void SelectCharacter(Session s, string id)
    {
        var c = Db.FindCharacter(id);
        if (c == null || !string.Equals(c.Account, s.Account, StringComparison.OrdinalIgnoreCase))
        {
            s.SendSystem("No such character.");
            return;
        }
        c.LastLogin = DateTime.UtcNow;
        s.Character = c;
        var zone = Zone;
        System.Numerics.Vector3? at = null;
        if (_config.ResumeWhereLoggedOut && c.MapName.Length > 0)
        {
            try
            {
                zone = GetZone(c.MapName);
                at = c.Position;
            }
            catch (KeyNotFoundException)
            {
                zone = Zone;
            }
        }
        EnterZone(s, zone, at);
        Log?.Invoke($"{c.Name} entered {zone.MapName}");
    }

    // ------------------------------------------------------------------ leaving

    /// <summary>Sends the kick's reason, then drops the link; the session closes when the transport reports it.</summary>
    public void Kick(Session s, string message)
    {
        s.Send(new StcKickPacket { Message = message });
        s.Transport.Disconnect(s.ConnectionId);
        Close(s);
    }

    /// <summary>Saves and removes a session's character and forgets the session.</summary>
    private void Close(Session s)
    {
        if (s.Closed) return;
        if (s.Entity != null) LeaveZone(s, closing: true);
        s.Closed = true;
        _sessions.Remove((s.Transport, s.ConnectionId));
        if (s.Character != null) Log?.Invoke($"{s.Character.Name} left");
    }

    /// <summary>Copies an in-world character's progress and place into its record.</summary>
    internal void SyncRecord(Session s)
    {
        if (s.Character is not { } c || s.Entity is not { } e || s.Zone is not { } z) return;
        c.MapName = z.MapName;
        c.Position = e.Dead ? z.World.Map.World.PlayerSpawn : e.Position;
        c.Level = e.Level;
        _dirty = true;
    }

    private void SaveDatabase()
    {
        foreach (var s in _sessions.Values) SyncRecord(s);
        try
        {
            Db.Save();
            _dirty = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke("saving the database failed: " + e.Message);
        }
    }
}
