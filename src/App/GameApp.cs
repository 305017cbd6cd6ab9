using Cross_platform.Game.Audio;
using Cross_platform.Game.Input;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Server;
using Cross_platform.Server.Database;
using Cross_platform.Sim;
using System.Buffers.Binary;
using System.Diagnostics.Tracing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Cross_platform.Game.App;

/// <summary>How this instance was launched.</summary>
public sealed class LaunchOptions
{
    public LaunchMode Mode { get; private set; } = LaunchMode.Menu;
    public int Port { get; private set; } = 9050;
    public string Host { get; private set; } = "127.0.0.1";
    public string Password { get; private set; } = "dev";
    /// <summary>`--ui-shots DIR`: the directory UI screenshots are written to.</summary>
    public string? UiShotsDir { get; private set; }
    public int UiShotsWidth { get; private set; } = 1920;
    public int UiShotsHeight { get; private set; } = 1080;
    /// <summary>The account to log in as, picked by `--user NAME`. Absent = the OS user name;
    /// Connect mode leaves it absent and lets the server name you.</summary>
    public string? User { get; private set; }
    /// <summary>Whether `--user` was passed.</summary>
    public bool UserGiven { get; private set; }
    public bool PasswordGiven { get; private set; }
    /// <summary>`--flow-test`: while connected, drive one menu->character flow and exit.</summary>
    public bool FlowTest { get; private set; }

    /// <summary>`--online-test SERVER USER PASSWORD`: walk the account/character flow against an
    /// actual server.</summary>
    public (string Server, string User, string Password)? OnlineTest { get; private set; }

    /// <summary>`--lag MS`: simulated latency.</summary>
    public int LagMs { get; private set; }
    /// <summary>`--jitter MS`: simulated latency variation.</summary>
    public int JitterMs { get; private set; }
    /// <summary>`--loss PERCENT`: simulated packet loss, stored as a fraction.</summary>
    public float Loss { get; private set; }

    /// <summary>Parses the launch line into a mode. A second instance passes the first one's
    /// address: `--connect 127.0.0.1` is play-together-locally. Name and password default, so a
    /// local sandbox needs neither typed.</summary>
    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        var capture = false;
        // Flags are read left to right and the last mode flag wins, so `--listen --menu` ends in
        // Menu mode.
        for (var i = 0; i < args.Length; i++)
        {
            // The value is optional at every flag that takes one: a missing value, or a next
            // argument that is itself a flag, reads as "not given".
            static string? Next(string[] a, ref int i) =>
                i + 1 < a.Length && !a[i + 1].StartsWith("--")
                    ? a[++i]
                    : null;
            switch (args[i])
            {
                case "--listen":
                    options.Mode = LaunchMode.Listen;
                    if (int.TryParse(Next(args, ref i), out var p))
                    {
                        options.Port = p;
                    }
                    break;
                case "--connect":
                    options.Mode = LaunchMode.Connect;
                    // Both `host` and `host:port` are accepted. A missing or non-numeric port
                    // after the colon keeps the current Port, which is 9050 unless `--listen`
                    // changed it.
                    var parts = (Next(args, ref i) ?? "127.0.0.1").Split(':');
                    options.Host = parts[0];
                    if (parts.Length > 1 && int.TryParse(parts[1], out var cp))
                    {
                        options.Port = cp;
                    }
                    break;
                case "--menu":
                    options.Mode = LaunchMode.Menu;
                    break;
                case "--quickplay":
                    options.Mode = LaunchMode.QuickPlay;
                    break;
                case "--flow-test":
                    options.FlowTest = true;
                    options.Mode = LaunchMode.Menu;  // the flow walks menu widgets, which only exist in Menu mode
                    break;
                case "--online-test":
                    // Next stops at the first argument that starts with `--`. Any missing part
                    // after that becomes an empty string, and the parts that follow are then read
                    // as flags.
                    options.OnlineTest = (Next(args, ref i) ?? "", Next(args, ref i) ?? "", Next(args, ref i) ?? "");
                    options.FlowTest = true;  // it drives the same menu flow, against a real server
                    options.Mode = LaunchMode.Menu;
                    break;
                case "--capture":
                    // Implies QuickPlay when the launch would otherwise open the menu.
                    capture = true;
                    break;
                case "--ui-shots":
                    options.UiShotsDir = Next(args, ref i) ?? "ui-shots";
                    break;
                // The `when` guard consumes the next argument before it validates it. A malformed
                // size such as `800` or `axb` is swallowed and the flag is ignored, so the
                // defaults of 1920 and 1080 stay.
                case "--ui-shots-size" when Next(args, ref i) is { } s && s.Split('x') is [var sw, var sh] &&
                    int.TryParse(sw, out var shotWidth) && int.TryParse(sh, out var shotHeight):
                    options.UiShotsWidth = shotWidth;
                    options.UiShotsHeight = shotHeight;
                    break;
                case "--user":
                    options.User = Next(args, ref i);
                    // A bare `--user` with no value leaves User null, so the default name applies
                    // below, as if the flag were absent.
                    options.UserGiven = options.User is not null;
                    break;
                case "--password":
                    options.Password = Next(args, ref i) ?? "dev";
                    // PasswordGiven is set even when the value is missing, and the password then
                    // falls back to "dev".
                    options.PasswordGiven = true;
                    break;
                // As with `--ui-shots-size`, an unparsable value is still consumed, and LagMs
                // stays 0.
                case "--lag" when int.TryParse(Next(args, ref i), out var lag):
                    options.LagMs = lag;
                    break;
                case "--jitter" when int.TryParse(Next(args, ref i), out var jitter):
                    options.JitterMs = jitter;
                    break;
                // InvariantCulture makes `2.5` parse the same on every OS locale. The percent
                // becomes a fraction, so `--loss 5` stores 0.05.
                case "--loss" when float.TryParse(Next(args, ref i), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var loss):
                    options.Loss = loss / 100f;
                    break;
            }
        }

        // Capture promotes only Menu to QuickPlay. Listen and Connect launches keep their mode.
        if (capture && options.Mode is LaunchMode.Menu or LaunchMode.QuickPlay)
        {
            options.Mode = LaunchMode.QuickPlay;
        }
        // This runs after the capture rule, so it overrides Listen, Connect and QuickPlay as well.
        if (ClientDefaults.Official && !capture && !options.FlowTest)
        {
            // The official build always opens on the menu; only a capture or a flow test
            // launch is exempt.
            options.Mode = LaunchMode.Menu;
        }
        // A fresh sandbox defaults to an account named for the machine's user.
        // Connect mode leaves it to the server (it answers with whoever you are).
        if (options.User is null)
        {
            // This is reached only when `--user` was absent or had no value.
            options.User = options.Mode == LaunchMode.Connect ? null : SafeUserName();
        }

        return options;
    }

    /// <summary>The OS user name, or the literal "player" when it is blank.</summary>
    private static string SafeUserName()
    {
        var name = Environment.UserName;
        return string.IsNullOrWhiteSpace(name) ? "player" : name;
    }
}

/// <summary>
/// The multiplayer host inside the game process: a server on a thread of this process, its
/// LoopbackHub wired to our own client. Single player is this exact path with nobody else able to
/// reach it.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly Thread _thread;
    public ServerHost Host { get; }
    public LoopbackHub Hub { get; } = new(interval: 1);
    private readonly CancellationTokenSource _cts = new();

    /// <param name="listenPort">also accept real players on LAN when set</param>
    /// <param name="fixedStart">start fresh instead of resuming where the character logged
    /// out.</param>
    public LocalServer(int? listenPort, LinkConditions? link = null, bool fixedStart = false)
    {
        // The directory is per OS user and shared by every launch. A fresh start still reuses the
        // same character database.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "WeatherVeins", "local-server");
        // ResumeWhereLoggedOut is the inverse of fixedStart, so the default launch resumes.
        ServerConfig config = new() { DataDirectory = dataDir, ResumeWhereLoggedOut = !fixedStart };
        // WV_MAP overrides which map the host opens.
        var mapOverride = Environment.GetEnvironmentVariable("WV_MAP");
        if (!string.IsNullOrEmpty(mapOverride)) config.MapName = mapOverride;
        Host = new ServerHost(config, new CharacterDatabase(dataDir))
        {
            Log = m => Console.WriteLine($"  {m}"),
        };

        // Take it while it is still clean, before the host starts writing into it.
        DataBackup.Snapshot(dataDir, keep: 14, log: m => Console.WriteLine($"  {m}"));

        // Our own client's loopback transport is registered before any LAN transport and is the
        // only one flagged single-player.
        Host.AddTransport(Hub.Server, singlePlayer: true);

        // When no link conditions are passed, the hub keeps its own defaults and no lag or loss is
        // simulated.
        if (link is not null)
        {
            Hub.Conditions = link;
        }
        if (listenPort is { } port)
        {
            Host.AddTransport(new LiteNetServer(port, 200), singlePlayer: false);
            Console.WriteLine($"[LocalServer] accepting LAN players on UDP {port}");
        }

        _thread = new Thread(() =>
        {
            // The catch only logs. A server crash ends this thread without taking down the game,
            // and the client is left connected to a host that no longer ticks.
            try { Host.Run(_cts.Token); }
            catch (Exception e) { Console.WriteLine($"[LocalServer] crashed: {e}"); }
        })
        { IsBackground = true, Name = "LocalServer" };
        _thread.Start();
    }

    public LoopbackClient Connect()
    {
        // Each call creates a new loopback client, so calling it twice joins two clients to the
        // same hub.
        var c = Hub.CreateClient();
        c.Connect();
        return c;
    }

    public void Dispose()
    {
        // Cancel first so that Run can return on its own.
        _cts.Cancel();
        // The wait is capped at two seconds. If Run has not returned by then, the host is disposed
        // while its thread may still be running.
        _thread.Join(2000);
        Host.Dispose();
    }
}

/// <summary>One row of the bindings reference card. Action is null with a Pad string for a
/// display-only stick row, and null with both strings empty for a blank spacer row.</summary>
public sealed record BindingRow(string Label, string Keys, string Pad, GameAction? Action);
