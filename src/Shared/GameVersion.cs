namespace Cross_platform.Shared;

/// <summary>The client's version text and the wire protocol version it speaks.</summary>
public static class GameVersion
{
    /// <summary>Shown in the main-menu footer when the updater is off.</summary>
    public const string Label = "0.9";

    /// <summary>The wire protocol version; servers and world lists announce the same number.</summary>
    public const int Protocol = 9;
}
