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
    /// <summary>Coarse wall clock for the reconnect timers.</summary>
    private static double Now => Environment.TickCount64 / 1000.0;

    /// <summary>
    /// Disconnect reasons that are worth retrying rather than reporting: the server went away
    /// (PeerNotFound: it restarted and no longer knows this connection)
    /// or never answered. Everything else is final and is reported as it is, so it must NOT
    /// loop silently.
    /// </summary>
    private static bool TransientDisconnect(string? reason) =>
        reason is "Timeout" or "ConnectionFailed" or "HostUnreachable"
            or "NetworkUnreachable" or "UnknownHost" or "Reconnect" or "PeerNotFound";

    /// <summary>
    /// Tears the dead connection down and schedules the next attempt. Backs off a little:
    /// the first retry is immediate-ish so a blip heals fast, then it settles into polling.
    /// Gives up with a plain message after <see cref="MaxReconnectAttempts"/> rather than
    /// sitting on "reconnecting" forever.
    /// </summary>
    private void ScheduleReconnect()
    {
        // Only called after the caller has made sure _reconnect exists.
        var rc = _reconnect!;
        rc.Attempt++;
        if (rc.Attempt > MaxReconnectAttempts)
        {
            // Cleared before Fail so a later disconnect starts a fresh count.
            _reconnect = null;
            _menu!.Fail("Disconnected", "The connection to the server was lost and couldn't be restored.");
            return;
        }

        // keepReconnect preserves rc, _remote and _lastCharacterId for the next attempt.
        TearDown(keepReconnect: true);
        rc.NextAt = Now + (rc.Attempt == 1 ? 0.5 : 3.0);
        _menu!.ShowLoading(
            rc.Attempt == 1 ? "Connection lost. Reconnecting..."
                            : $"Connection lost. Reconnecting (attempt {rc.Attempt})...",
            cancellable: true);
    }

    /// <summary>
    /// Called every frame while reconnecting; opens a fresh connection once the back-off
    /// timer is due. Attaches with the active character so the server can put us straight
    /// back in the world instead of sending us through character select again.
    /// </summary>
    private void UpdateReconnect()
    {
        var rc = _reconnect;
        // Waits while a connection attempt is still alive; a new try starts only after the
        // previous client is torn down.
        if (rc == null || _client != null || Now < rc.NextAt)
            return;

        Console.WriteLine($"[Game] reconnect attempt {rc.Attempt} to {rc.Host}:{rc.Port}");
        // No user or password: the character id carries the resume.
        ConnectRemote(rc.Host, rc.Port, automatic: false, user: null, reconnectCharacterId: rc.CharacterId);
    }
}
