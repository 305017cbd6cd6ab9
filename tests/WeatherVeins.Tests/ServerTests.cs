/*
 * Covers the session path from sign-in to play against a LocalServer: password and ticket sign-in,
 * character creation, entering the world, walking, attacking, and resuming after a restart. SignIn
 * connects a client and waits for its first roster, CreateAndEnter makes a Knight and waits for
 * the world, and Walk holds forward input. All of them wait through Pump, which updates a single
 * client in real time. Each test builds its own server after the constructor has emptied the data
 * folder, and the restart test builds two servers in turn over the same folder.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;
using Cross_platform.Accounts;
using Cross_platform.Game.App;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Core;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>The server stand-in as the game runs it: LocalServer on its thread, a GameClient over the loopback hub.</summary>
public class ServerTests
{
    /// <summary>
    /// This folder is deleted before each test, so sign-ins and characters saved by earlier tests
    /// don't carry over. The restart test relies on it being kept between its two servers.
    /// </summary>
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeatherVeins", "local-server");

    public ServerTests()
    {
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, recursive: true);
    }

    /// <summary>Runs the client's Update in real time until <paramref name="until"/> holds.</summary>
    internal static void Pump(GameClient c, Func<bool> until, Func<int, InputCmd>? input = null, int ms = 10000)
    {
        // Runs one client in real time with an optional input function that receives each tick
        // number. Without one, the character stands idle. The timeout message carries the client's
        // phase to show where sign-in stopped.
        var sw = Stopwatch.StartNew();
        double last = 0;
        while (!until())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("client phase " + c.Phase);
            Thread.Sleep(5);
            double now = sw.Elapsed.TotalSeconds;
            c.Update(now - last, input ?? (t => InputCmd.Empty((uint)t)));
            last = now;
        }
    }

    /// <summary>A client of <paramref name="server"/> signed in as <paramref name="account"/>, with its rosters and system messages.</summary>
    private static (GameClient Client, List<List<CharacterSummaryDto>> Rosters, List<string> Notices) SignIn(
        LocalServer server, string account, string password)
    {
        var c = new GameClient(server.Connect());
        var rosters = new List<List<CharacterSummaryDto>>();
        var notices = new List<string>();
        // Each roster the server sends is appended. The first one is the sign-in's answer, and
        // later ones follow character creation.
        c.CharacterList += rosters.Add;
        c.SystemMessage += notices.Add;
        Pump(c, () => c.Phase == ClientPhase.AwaitingLogin);
        c.Login(account, password);
        Pump(c, () => rosters.Count > 0);
        return (c, rosters, notices);
    }

    /// <summary>
    /// Reads the server's position for the local character from the latest snapshot. First throws
    /// if the snapshot lacks it.
    /// </summary>
    private static Vector3 ServerPosition(GameClient c) => c.Latest!.Entities.First(e => e.Id == c.LocalId).Position;

    /// <summary>Creates a character and enters the world with it.</summary>
    private static void CreateAndEnter(GameClient c, List<List<CharacterSummaryDto>> rosters, string name)
    {
        // Counting rosters first lets the wait notice the one sent after creation. The character
        // is then picked by name from that newest roster.
        int before = rosters.Count;
        c.CreateCharacter(name, VocationId.Knight, 3);
        Pump(c, () => rosters.Count > before);
        c.SelectCharacter(rosters[^1].Single(r => r.Name == name).CharacterId);
        Pump(c, () => c.Phase == ClientPhase.InWorld && c.Latest != null);
    }

    /// <summary>Walks towards +Z for about a second and waits for the server to acknowledge it.</summary>
    private static void Walk(GameClient c)
    {
        var until = Stopwatch.StartNew();
        // Holds forward input (Move 0,1 at yaw 0, which the walk test checks as motion towards +Z)
        // for the first second. It then idles until 1.5 s on the same stopwatch so the last
        // positions reach the client.
        Pump(c, () => until.ElapsedMilliseconds > 1000,
            t => InputCmd.Empty((uint)t) with { Move = new Vector2(0f, 1f), Yaw = 0f });
        Pump(c, () => until.ElapsedMilliseconds > 1500);
    }

    [Fact]
    public void SignIn_Create_Enter_AndWalk_TheServerFollowsTheInputs()
    {
        using var server = new LocalServer(null, fixedStart: true);
        var (c, rosters, _) = SignIn(server, "alice", "secret");
        using var _c = c;
        Assert.Empty(rosters[0]);
        CreateAndEnter(c, rosters, "Walker");
        Assert.Equal("verdant_vale", c.MapName);
        var start = ServerPosition(c);
        Walk(c);
        var end = ServerPosition(c);
        // Over about a second of walking, the server's position must advance more than 3 m along
        // Z. The client's prediction must end within 0.5 m of it.
        Assert.True(end.Z - start.Z > 3f, $"the server's position moved from {start} to {end}");
        Assert.True(Vector3.Distance(end, c.Predicted.Position) < 0.5f, "the prediction matches the server");
    }

    [Fact]
    public void AttackingAUnitInRange_DamagesItUntilItDies_AndGivesXp()
    {
        using var server = new LocalServer(null, fixedStart: true);
        var (c, rosters, _) = SignIn(server, "fighter", "pw");
        using var _c = c;
        CreateAndEnter(c, rosters, "Fighter");
        var at = ServerPosition(c) + new Vector3(1.5f, 0f, 0f);
        // Post returns without waiting. The pump that follows waits for a non-player entity within
        // 1 m of the spawn point to appear in a snapshot, and its id becomes the target.
        server.Host.Post(h => h.Zone.SpawnTestUnit("hare", at, 1));
        Pump(c, () => c.Latest!.Entities.Any(e => e.Kind != EntityKind.Player && Vector3.Distance(e.Position, at) < 1f));
        uint hare = c.Latest!.Entities.First(e => e.Kind != EntityKind.Player && Vector3.Distance(e.Position, at) < 1f).Id;
        var events = new List<SimEvent>();
        c.SimEvents += events.AddRange;

        // Attack input aims at the hare every tick until its death event arrives, with a 20 s
        // limit. A damage event from the local character to the hare must be among those recorded,
        // and XP must then show on the owner's state.
        Pump(c, () => events.Any(e => e.Type == SimEventType.Death && e.B == hare),
            t => InputCmd.Empty((uint)t) with { Attack = true, AttackTarget = hare }, ms: 20000);
        Assert.Contains(events, e => e.Type == SimEventType.Damage && e.A == c.LocalId && e.B == hare);
        Pump(c, () => c.Latest!.Owner?.Xp > 0);
    }

    [Fact]
    public void SecondSignIn_WithAnotherPassword_IsRefused_WithAMessage()
    {
        using var server = new LocalServer(null, fixedStart: true);
        var (first, _, _) = SignIn(server, "bob", "right");
        // The first client is closed before the second signs in, so only one connection uses the
        // account when the wrong password arrives. "BOB" is refused for the password, not the
        // name, because it reaches the account created as "bob".
        first.Dispose();
        using var c = new GameClient(server.Connect());
        StcLoginResultPacket? result = null;
        c.LoginResult += r => result = r;
        Pump(c, () => c.Phase == ClientPhase.AwaitingLogin);
        c.Login("BOB", "wrong");
        Pump(c, () => result != null);
        Assert.False(result!.Success);
        Assert.False(string.IsNullOrEmpty(result.Message));
        // A refused login leaves the client waiting for another attempt.
        Assert.Equal(ClientPhase.AwaitingLogin, c.Phase);
    }

    [Fact]
    public async Task TicketSignIn_IsRedeemedAtTheAccountService_AndASpentTicketIsRefused()
    {
        int port = AccountTests.FreePort();
        // An account service runs on a free port with no preset accounts. The login call for Frank
        // still returns a ticket, which the game server redeems through the address in
        // WV_ACCOUNT_SERVICE.
        using var service = new AccountService(port, Array.Empty<(string, string, int)>(), Array.Empty<(string, string)>());
        // The variable is set before the LocalServer is created and cleared in finally, so later
        // tests in the process do not see it.
        Environment.SetEnvironmentVariable("WV_ACCOUNT_SERVICE", $"http://127.0.0.1:{port}");
        try
        {
            using var http = new HttpClient();
            var signIn = await http.PostAsJsonAsync($"http://127.0.0.1:{port}/api/login", new { account = "Frank", password = "pw" });
            var ticket = JsonDocument.Parse(await signIn.Content.ReadAsStringAsync()).RootElement.GetProperty("ticket").GetString()!;
            using var server = new LocalServer(null, fixedStart: true);
            var results = new List<StcLoginResultPacket>();
            using var a = new GameClient(server.Connect());
            using var b = new GameClient(server.Connect());
            a.LoginResult += results.Add;
            b.LoginResult += results.Add;
            Pump(a, () => a.Phase == ClientPhase.AwaitingLogin);
            a.LoginWithTicket(ticket);
            Pump(a, () => results.Count == 1);
            Assert.True(results[0].Success);
            Assert.Equal(ClientPhase.SelectCharacter, a.Phase);

            Pump(b, () => b.Phase == ClientPhase.AwaitingLogin);
            // The second client presents the same ticket after the first has redeemed it, and is
            // refused with a message.
            b.LoginWithTicket(ticket);
            Pump(b, () => results.Count == 2);
            Assert.False(results[1].Success);
            Assert.False(string.IsNullOrEmpty(results[1].Message));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WV_ACCOUNT_SERVICE", null);
        }
    }

    [Fact]
    public void CreatingATakenName_InAnotherCase_IsRefused_AsASystemMessage()
    {
        using var server = new LocalServer(null, fixedStart: true);
        var (a, ra, _) = SignIn(server, "carol", "x");
        using var _a = a;
        a.CreateCharacter("Twin", VocationId.Mage, 0);
        // A count of 2 is the sign-in roster plus the one sent after the character was made.
        Pump(a, () => ra.Count == 2);
        var (b, rb, notices) = SignIn(server, "dave", "y");
        using var _b = b;
        // This name differs from "Twin" only in letter case. The refusal comes as a system message
        // and no second roster is sent, so rb holds just the empty sign-in roster.
        b.CreateCharacter("tWIN", VocationId.Ranger, 0);
        Pump(b, () => notices.Count > 0);
        Assert.Contains("taken", notices[0]);
        Assert.Single(rb);
        Assert.Empty(rb[0]);
    }

    [Fact]
    public void Character_ResumesWhereItLoggedOut_AfterTheHostRestarts()
    {
        Vector3 left;
        // This server is built without fixedStart, like the second one, and both use the same data
        // folder, so the second reads what the first saved.
        using (var server = new LocalServer(null))
        {
            var (c, rosters, _) = SignIn(server, "erin", "pw");
            CreateAndEnter(c, rosters, "Rover");
            Walk(c);
            left = ServerPosition(c);
            c.Dispose();
            // The close reaches the host before it stops, which saves the character.
            Thread.Sleep(200);
        }
        using var again = new LocalServer(null);
        var (c2, rosters2, _) = SignIn(again, "erin", "pw");
        using var _c2 = c2;
        var spawn = Cross_platform.Sim.World.MapRegistry.Load("verdant_vale").World.PlayerSpawn;
        // Checks that the walk left the character well away from the spawn, so a position near the
        // saved one cannot come from a fresh spawn.
        Assert.True(Vector3.Distance(left, spawn) > 3f);
        StcEnterWorldPacket? entered = null;
        c2.EnteredWorld += p => entered = p;
        c2.SelectCharacter(rosters2[0].Single().CharacterId);
        Pump(c2, () => entered != null);
        // The EnterWorld packet's position must be within 0.2 m of where the first server last saw
        // the character.
        Assert.True(Vector3.Distance(left, entered!.Position) < 0.2f, $"left at {left}, back at {entered.Position}");
    }
}
