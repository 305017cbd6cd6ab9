namespace Cross_platform.Game.App;

/// <summary>
/// Which screens the process starts on when no command-line flag overrides it.
/// </summary>
public enum LaunchMode
{
    /// <summary>Go straight to the world.</summary>
    QuickPlay,
    /// <summary>Host a world and go straight to that.</summary>
    Listen,
    /// <summary>Stop at the title menu and join from Multiplayer: the player-facing default.</summary>
    Connect,
    /// <summary>Stop at the title menu and go nowhere else.</summary>
    Menu,
}
