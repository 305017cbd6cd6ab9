using System;
using System.Diagnostics;

namespace Cross_platform.Game.App;

/// <summary>
/// The choices a build ships with. This is a developer build: not official, so every launch
/// mode and the account-server box stay open, and it has no update feed or account server of
/// its own (the player types the account server's address).
/// </summary>
public static class ClientDefaults
{
    /// <summary>True only in the shipped build, which opens on the menu and hides the local modes.</summary>
    public const bool Official = false;

    /// <summary>The account website the client signs in to; empty asks the player.</summary>
    public const string AccountServer = "";

    /// <summary>The release feed the updater reads; empty disables the updater.</summary>
    public const string UpdateUrl = "";

    /// <summary>Opens a page in the system browser. A machine with no browser is not an error.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else
                Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url);
        }
        catch (Exception e) { Console.WriteLine($"[UI] cannot open {url}: {e.Message}"); }
    }
}
