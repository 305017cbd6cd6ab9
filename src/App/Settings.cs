using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cross_platform.Game.App;

/// <summary>
/// Which areas of the settings a change touched. Being flags, one change can
/// cover several areas.
/// </summary>
[Flags]
public enum SettingsArea
{
    None = 0,
    Video = 1,
    Audio = 2,
    Gameplay = 4,
    Other = 8,
    All = Video | Audio | Gameplay | Other,
}

/// <summary>
/// Player preferences: video, audio, gameplay and key bindings. Loaded from disk at
/// start-up, handed to the renderer/audio/input systems that need them, and written
/// back when the player saves from the settings screen. A missing or unreadable
/// file simply yields the defaults, so the game always has a complete settings
/// object to work with.
/// </summary>
public sealed class GameSettings
{
    /// <summary>Borderless-fullscreen at the desktop's own size.</summary>
    public bool Fullscreen { get; set; } = false;

    /// <summary>A copy for the screen to edit while it is open.</summary>
    public GameSettings Clone()
    {
        // MemberwiseClone copies every value field, and the strings are immutable, so only the
        // dictionaries could end up shared.
        var c = (GameSettings)MemberwiseClone();
        // The dictionaries are the parts MemberwiseClone shallow-copies.
        c.KeyBindings = new Dictionary<string, string>(KeyBindings);
        c.SavedLogins = new Dictionary<string, string>(SavedLogins);
        return c;
    }

    // Video
    public int ResolutionWidth { get; set; } = 1600;
    public int ResolutionHeight { get; set; } = 900;
    public bool VSync { get; set; } = true;
    public float UiScale { get; set; } = 1.0f;

    // Audio
    public float MasterVolume { get; set; } = 0.8f;
    public float MusicVolume { get; set; } = 0.6f;
    public float SfxVolume { get; set; } = 0.9f;
    public float UiVolume { get; set; } = 0.7f;

    // Gameplay
    public bool ShowDamageNumbers { get; set; } = true;
    public bool ShowHelpOnStart { get; set; } = true;
    public float CameraZoomDefault { get; set; } = 0.50f;

    // Launcher
    /// <summary>The address the launcher's text box offers first.</summary>
    public string LastJoinAddress { get; set; } = "127.0.0.1";

    /// <summary>The account name last used.</summary>
    public string AccountName { get; set; } = "";

    /// <summary>
    /// Logins known on this machine, account@host:port to password hash, so the server list and
    /// the password box are ready for the account that just played rather than
    /// carrying whatever the last one was.
    /// </summary>
    public Dictionary<string, string> SavedLogins { get; set; } = new();

    /// <summary>
    /// The client's half of the shared secret, hex-encoded: the server and every
    /// client must hold the same value. Empty means "unset".
    /// </summary>
    public string LocalSecret { get; set; } = "";

    /// <summary>
    /// "dev", "local", an address, or empty for the value shipped with the client.
    /// See <see cref="ClientDefaults.AccountServer"/>.
    /// </summary>
    public string AccountServer { get; set; } = "";

    /// <summary>The online account the client last signed in as.</summary>
    public string OnlineAccount { get; set; } = "";

    /// <summary>The refresh token for that account.</summary>
    public string OnlineRefreshToken { get; set; } = "";

    // Controls: GameAction name -> key name. Empty falls back to defaults.
    public Dictionary<string, string> KeyBindings { get; set; } = new();
}

/// <summary>
/// Reads and writes the settings file. The process holds one authoritative copy and
/// every settings window edits that copy, so two open screens cannot disagree about
/// what a value is.
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// Indented output keeps the file readable for hand edits.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The live copy. Reassigned by <see cref="Load"/>; a subscriber to
    /// <see cref="Changed"/> gets the new object as its argument.
    /// </summary>
    public static GameSettings Current { get; private set; } = new();

    /// <summary>A window has adopted a new copy of the settings.</summary>
    public static event Action<GameSettings, SettingsArea> Changed;

    /// <summary>Set by <see cref="Update"/>; cleared once <see cref="Save"/> has written the file.</summary>
    private static bool _dirty;

    /// <summary>Where the settings live. Per-user, outside the install directory.</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "WeatherVeins", "settings.json");

    public static void Load()
    {
        try
        {
            // With no file, the current object is kept; on first start-up that is the default one.
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<GameSettings>(
                              File.ReadAllText(FilePath), Json) ?? new GameSettings();
        }
        catch (Exception e)
        {
            // A bad file (hand-edited, partially written) should not stop the game.
            Console.WriteLine($"[Settings] could not read {FilePath}: {e.Message}; using defaults");
            Current = new GameSettings();
        }
        // Runs on every load path, including defaults, so a subscriber never sees values outside
        // the slider ranges.
        Sanitize(Current);
        // All areas, because a load may have changed anything.
        Changed?.Invoke(Current, SettingsArea.All);
    }

    /// <summary>
    /// Edit the copy and tell everyone, so every window that is open shows the change
    /// now rather than when it happens to be left and reopened.
    ///
    /// The write to disk is deferred to <see cref="Save"/>.
    /// </summary>
    public static void Update(Action<GameSettings> mutate, SettingsArea area)
    {
        // The edit is made in place on the shared copy, so every holder of Current sees it before
        // Changed is raised.
        mutate(Current);
        Sanitize(Current);
        _dirty = true;
        Changed?.Invoke(Current, area);
    }

    public static void Save(bool force = false)
    {
        // force lets a caller write the file even when nothing changed since the last save.
        if (!_dirty && !force) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
            // Only a successful write clears the flag, so a failed save is retried by the next
            // Save.
            _dirty = false;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Settings] could not save {FilePath}: {e.Message}");
        }
    }

    private static void Sanitize(GameSettings s)
    {
        // A hand-edited file can carry anything. Clamp to the same ranges the
        // sliders expose so the game and the settings screen agree.
        s.ResolutionWidth = Math.Clamp(s.ResolutionWidth, 640, 7680);
        s.ResolutionHeight = Math.Clamp(s.ResolutionHeight, 360, 4320);
        s.UiScale = Math.Clamp(s.UiScale, 0.75f, 1.50f);
        s.MasterVolume = Math.Clamp(s.MasterVolume, 0f, 1f);
        s.MusicVolume = Math.Clamp(s.MusicVolume, 0f, 1f);
        s.SfxVolume = Math.Clamp(s.SfxVolume, 0f, 1f);
        s.UiVolume = Math.Clamp(s.UiVolume, 0f, 1f);
        // The zoom is stored as a 0 to 1 fraction, like the volumes.
        s.CameraZoomDefault = Math.Clamp(s.CameraZoomDefault, 0f, 1f);
        // A null in the file overrides the property initialiser, so put the defaults back.
        s.LastJoinAddress ??= "127.0.0.1";
        s.AccountName ??= "";
        // An empty server means "the destination shipped with this client".
        s.AccountServer = string.IsNullOrWhiteSpace(s.AccountServer)
                          ? ClientDefaults.AccountServer : s.AccountServer.Trim().TrimEnd('/');
        s.OnlineAccount ??= "";
        s.OnlineRefreshToken ??= "";
        s.KeyBindings ??= new();
        s.SavedLogins ??= new();
    }
}
