using System;
using System.Threading.Tasks;
using Velopack;

namespace Cross_platform.Game.App;

/// <summary>
/// Keeps the installed game current, without the player going elsewhere for a new
/// copy: checks for the newest release, downloads it and restarts into it.
/// </summary>
public sealed class Updater
{
    public enum Phase { Idle, Checking, Downloading, Restarting, UpToDate, Failed }

    private readonly UpdateManager _mgr;

    public Phase State { get; private set; } = Phase.Idle;
    public int Percent { get; private set; }
    public string NewVersion { get; private set; }
    public string Error { get; private set; } = "";

    public Updater()
    {
        // An empty update URL leaves the updater disabled.
        if (ClientDefaults.UpdateUrl.Length == 0) return;
        try
        {
            var m = new UpdateManager(ClientDefaults.UpdateUrl);
            // Only an installed build updates. From a folder that has the
            // update point in it but no Update.exe next to it, Velopack has
            // nothing to replace, so it is simply not offered to the player.
            if (m.IsInstalled) _mgr = m;
        }
        catch (Exception e) { Console.WriteLine("[Update] " + e.Message); }
    }

    /// <summary>True when this copy came from the installer and can update itself.</summary>
    public bool Enabled => _mgr != null;

    /// <summary>The version of the copy in hand.</summary>
    public string CurrentVersion => _mgr?.CurrentVersion?.ToString() ?? "dev";

    /// <summary>Checks for, fetches and applies the newest build. One attempt per click.</summary>
    public void Start()
    {
        // A second click while a check, download or restart is underway is ignored; after UpToDate
        // or Failed it starts over.
        if (_mgr == null || State is Phase.Checking or Phase.Downloading or Phase.Restarting)
            return;
        State = Phase.Checking;
        Percent = 0;
        Error = "";
        // Fire-and-forget: Run catches its own exceptions and reports through State and Error.
        _ = Run(_mgr);
    }

    private async Task Run(UpdateManager mgr)
    {
        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            // A null answer means no newer release.
            if (info == null) { State = Phase.UpToDate; return; }

            NewVersion = info.TargetFullRelease.Version.ToString();
            Console.WriteLine("[Update] " + CurrentVersion + " -> " + NewVersion);

            State = Phase.Downloading;
            // The progress callback writes Percent from the download's context, so readers should
            // poll it, not rely on a change event.
            await mgr.DownloadUpdatesAsync(info, p => Percent = p);

            State = Phase.Restarting;
            // Hands over to Velopack to replace the files and relaunch; this process ends here.
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
        }
        catch (Exception e)
        {
            Console.WriteLine("[Update] failed: " + e.Message);
            Error = e.Message;
            State = Phase.Failed;
        }
    }
}
