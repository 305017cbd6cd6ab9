using System.Net;
using System.Net.Sockets;
using Cross_platform.Accounts;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>Network play between game processes on this machine: a host on UDP, a joiner, the account stand-in.</summary>
public class NetworkPlayTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free UDP port; the socket is closed on return so the host process
    /// can bind that port itself.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    /// <summary>A game hosting with `--listen port`, once its server takes players.</summary>
    private static GameRun Host(int port, string? dataHome = null, IDictionary<string, string>? env = null)
    {
        var host = new GameRun(["--listen", port.ToString()], dataHome, env);
        // The host is ready only once it prints this line; it gets up to 60 seconds.
        if (host.WaitFor($"accepting LAN players on UDP {port}", 60)) return host;
        host.Dispose();
        // The host's output goes into the failure message, since that is the only account of why
        // it did not start.
        throw new TimeoutException("the host did not start:\n" + host.Output);
    }

    [Fact]
    public void HostedGame_TakesAGameClientOverUdp_ThroughSignInCreateAndIntoTheWorld()
    {
        int port = FreeUdpPort();
        using var host = Host(port);
        var lite = new LiteNetClient();
        lite.Connect("127.0.0.1", port);
        using var c = new GameClient(lite);
        var rosters = new List<List<CharacterSummaryDto>>();
        c.CharacterList += rosters.Add;
        ServerTests.Pump(c, () => c.Phase == ClientPhase.AwaitingLogin, ms: 15000);
        c.Login("ann", "pw");
        ServerTests.Pump(c, () => rosters.Count > 0, ms: 15000);
        Assert.Empty(rosters[0]);

        c.CreateCharacter("Ann", VocationId.Ranger, 2);
        ServerTests.Pump(c, () => rosters.Count > 1, ms: 15000);
        c.SelectCharacter(rosters[^1].Single().CharacterId);
        ServerTests.Pump(c, () => c.Latest?.Entities.Any(e => e.Id == c.LocalId) == true, ms: 15000);
        Assert.Equal((ClientPhase.InWorld, "verdant_vale"), (c.Phase, c.MapName));
        Assert.True(host.WaitFor("Ann entered verdant_vale", 10), host.Output);
    }

    [Fact]
    public void JoinedGame_WhoseHostIsKilledAndRestarted_ReconnectsIntoTheWorldWithTheSameCharacter()
    {
        int port = FreeUdpPort();
        var first = Host(port);
        using var joiner = new GameRun(["--connect", $"127.0.0.1:{port}", "--user", "ann", "--password", "pw"]);
        // Leaving this using block disposes the first host as soon as the joiner is in the world.
        using (first) Assert.True(first.WaitFor("Ann entered verdant_vale", 60), first.Output + joiner.Output);
        // Killed without a word to the joiner, the host comes back on the same data folder and port at once.
        using var again = Host(port, first.DataHome);
        Assert.True(again.WaitFor("Ann entered verdant_vale", 60), again.Output + joiner.Output);
        // The joiner must have noticed the loss and reconnected on its own, with no new command.
        Assert.Contains("[Game] reconnect attempt", joiner.Output);
        Assert.Contains("ann signed in", again.Output);
        // The restarted host reads the saved account and character from the same data folder, so
        // it signs ann in and never creates a second Ann.
        Assert.DoesNotContain("created Ann", again.Output);
    }

    [Fact]
    public void OnlineTest_AgainstTheAccountStandIn_AndAHostingGame_Passes()
    {
        int port = FreeUdpPort();
        // The account service lists one server, "Dev", at the host's port, so the online test
        // finds this host through it.
        using var service = new AccountService(AccountTests.FreePort(), [("Dev", "127.0.0.1", port)], []);
        using var host = Host(port, env: new Dictionary<string, string> { ["WV_ACCOUNT_SERVICE"] = service.BaseUrl });
        var (exit, output) = GameRun.Run(["--online-test", service.BaseUrl, "ann", "pw"], 120);
        Assert.True(exit == 0, output);
        Assert.Contains("[OnlineTest] PASS", output);
        Assert.Contains("ann created Onliner", host.Output);
    }
}
