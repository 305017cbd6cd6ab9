/*
 * Starts, wires and tears down game sessions. StartLocal hosts a LocalServer in-process, and
 * ConnectRemote opens a LiteNetClient to a remote host. Both wrap the connection in a GameClient
 * and hand it to Attach, which makes it the current client and subscribes to its world-entry, chat
 * and disconnect events. The disconnect handler chooses between reporting a kick, scheduling a
 * reconnect and failing to the menu. TearDown releases gameplay, client and server, and can keep
 * the reconnect target so the next attempt knows where to go.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Gameplay;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform;

public partial class Game1
{
    /// <summary>
    /// The flow test always uses its fixed account. Otherwise the saved account name is used; if it
    /// is blank, the --user option is used, and if that is null, "player".
    /// </summary>
    private string AccountName()
    {
        if (_opts.FlowTest)
            return FlowSelfTest.Account;
        var saved = SettingsStore.Current.AccountName;
        return string.IsNullOrWhiteSpace(saved) ? _opts.User ?? "player" : saved;
    }

    /// <summary>
    /// The password for the local co-op host, chosen ONCE per install and remembered. An
    /// explicitly given password still wins, and the flow test always uses "dev".
    /// </summary>
    private string LocalPassword()
    {
        if (_opts.PasswordGiven)
            return _opts.Password;   // explicit
        if (_opts.FlowTest)
            return "dev";
        if (SettingsStore.Current.LocalSecret.Length == 0)
        {
            // This is generated only while no secret is stored: a GUID in "N" form, 32 hex digits
            // without hyphens. It is saved immediately so later launches reuse it.
            SettingsStore.Update(v => v.LocalSecret = Guid.NewGuid().ToString("N"), SettingsArea.Other);
            SettingsStore.Save();
        }
        return SettingsStore.Current.LocalSecret;
    }

    private void StartLocal(int? listenPort, bool automatic)
    {
        // Link simulation is enabled only by positive lag or loss; jitter alone does not turn it
        // on. LagMs is a round trip, so the one-way latency is half of it: 200 gives 100, and 201
        // gives 100 by integer division.
        LinkConditions? link = _opts.LagMs <= 0 && _opts.Loss <= 0 ? null : new LinkConditions
        {
            LatencyMs = _opts.LagMs / 2,
            JitterMs = _opts.JitterMs,
            Loss = _opts.Loss,
        };

        var banner = "";
        try
        {
            // If construction throws, the error is shown and the method returns with no client
            // attached and _server left null. fixedStart follows capture mode.
            _server = new LocalServer(listenPort, link, fixedStart: _capture.Enabled);
        }
        catch (Exception e)
        {
            _menu!.Fail("Could not start the server", e.Message);
            return;
        }
        // Only a listening host gets a banner; plain local play passes an empty one.
        if (listenPort is { } hostPort)
            banner = $"Hosting on UDP {hostPort}";

        // Automatic launches pass --user exactly as given, while menu-started play uses
        // AccountName. The local password always comes from LocalPassword.
        Attach(new GameClient(_server.Connect()), automatic,
            automatic ? _opts.User : AccountName(), LocalPassword(), banner);
        if (link != null)
            Console.WriteLine($"[Game] simulating {_opts.LagMs} ms RTT, ±{_opts.JitterMs} ms jitter, {_opts.Loss:P0} loss");
    }

    private void ConnectRemote(string host, int port, bool automatic, string? user,
        string? password = null, string? reconnectCharacterId = null)
    {
        var lite = new LiteNetClient();
        // Attach runs right after Connect is called. Success or failure arrives later through the
        // client's events.
        lite.Connect(host, port);
        // _remote is what the disconnect handler checks before it will try a reconnect.
        _remote = (host, port);
        Attach(new GameClient(lite), automatic, user, password, reconnectCharacterId: reconnectCharacterId);
    }

    /// <summary>
    /// Makes the client the active connection and wires its events. Events from a client
    /// that has since been replaced are ignored.
    /// </summary>
    private void Attach(GameClient client, bool automatic, string? user, string? password,
        string banner = "", string? reconnectCharacterId = null)
    {
        // Each handler below captured this client and compares it with _client. After another
        // client replaces it, or TearDown nulls _client, its late events are ignored.
        _client = client;
        _menu!.Attach(client, automatic, user, password, banner, reconnectCharacterId);

        client.EnteredWorld += _ =>
        {
            if (client != _client)
                return;
            // The character is remembered so a later transient disconnect can resume it directly.
            _lastCharacterId = client.Character?.CharacterId;
            // Arriving in the world ends a pending reconnect, so the next drop starts again at
            // attempt 1.
            if (_reconnect != null)
            {
                _reconnect = null;
                _menu.Chat.AddSystem("Reconnected.");
            }

            // Any earlier screen is disposed before the new one is built for this client.
            _gameplay?.Dispose();
            _gameplay = new GameplayScreen(GraphicsDevice, _font, client, _server, _input, _models)
            {
                CaptureMode = _capture.Enabled,
                ItemIcon = _menu.ItemIcon,
            };
            _menu.WorldMap = _gameplay;
            _menu.OnEnteredWorld();
            Window.Title = "Weather Veins — " + client.MapName;
        };

        client.ChatMessage += (from, text) =>
        {
            if (client == _client)
                _menu.Chat.Add(from, text);
        };

        client.Disconnected += reason =>
        {
            if (client != _client)
                return;
            Console.WriteLine($"[Game] disconnected: {reason}");

            // A kick message takes precedence over the reason: it is shown as given, and no retry
            // is made.
            var kick = client.KickMessage;
            if (kick != null)
            {
                _reconnect = null;
                _menu.Fail("Disconnected", kick);
                return;
            }

            // Only a session that got into the world (or is already retrying) reconnects.
            if (TransientDisconnect(reason) && _remote is { } remote
                && (_reconnect != null || _lastCharacterId != null))
            {
                // ??= keeps an existing state across repeated failures, so its Attempt count keeps
                // rising towards the limit. A new state can only be created here when
                // _lastCharacterId was non-null, which the condition above requires in that case.
                _reconnect ??= new ReconnectState
                {
                    Host = remote.Host,
                    Port = remote.Port,
                    CharacterId = _lastCharacterId!,
                };
                ScheduleReconnect();
                return;
            }

            // Any other reason is final. It clears reconnect state and reports the reason, if
            // there is one.
            _reconnect = null;
            _menu.Fail("Disconnected", string.IsNullOrWhiteSpace(reason)
                ? "The connection to the server was lost."
                : $"The connection to the server was lost ({reason}).");
        };
    }

    /// <summary>
    /// Drops the world, the connection and the local server. A reconnect keeps its own
    /// state so the next attempt knows where to go.
    /// </summary>
    private void TearDown(bool keepReconnect = false)
    {
        // A full teardown forgets where to reconnect. ScheduleReconnect passes true to keep
        // _reconnect, _remote and _lastCharacterId for the next attempt.
        if (!keepReconnect)
        {
            _reconnect = null;
            _remote = null;
            _lastCharacterId = null;
        }

        _menu!.Detach();
        // The fields are nulled before anything is disposed. If a client's Dispose raises
        // Disconnected, the handler then finds it is no longer _client and returns.
        var gameplay = _gameplay;
        var client = _client;
        var server = _server;
        _gameplay = null;
        _client = null;
        _server = null;
        _menu.WorldMap = null;
        gameplay?.Dispose();
        client?.Dispose();
        server?.Dispose();
        // Clears any input suppression the in-game menu left set.
        _input.Suppressed = false;
        Window.Title = "Weather Veins";
    }

    private void LeaveToMainMenu()
    {
        TearDown();
        _menu!.ShowMainMenu();
    }
}
