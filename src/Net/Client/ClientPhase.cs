namespace Cross_platform.Net.Client;

/// <summary>Where a GameClient is in its session. AwaitingLogin is Authenticating under its other name.</summary>
public enum ClientPhase : byte
{
    /// <summary>The link is not up yet.</summary>
    Connecting,
    /// <summary>The link is up: send a login (or one is on its way).</summary>
    Authenticating,
    AwaitingLogin = Authenticating,
    /// <summary>Signed in: pick or create a character.</summary>
    SelectCharacter,
    /// <summary>A character was selected; the world is on its way.</summary>
    EnteringWorld,
    InWorld,
    Disconnected,
}
