// Part of the stand-in for the game's server (a plain stand-in, not the real server).
namespace Cross_platform.Server;

/// <summary>How a ServerHost runs: where it keeps its files, which map it opens, and whether
/// characters come back where they logged out.</summary>
public sealed class ServerConfig
{
    /// <summary>The folder that holds the character database.</summary>
    public string DataDirectory { get; set; } = "";
    /// <summary>True: a character enters at its saved zone and position; false: at the map's spawn.</summary>
    public bool ResumeWhereLoggedOut { get; set; }
    /// <summary>The map the host opens (the name MapRegistry.Load takes).</summary>
    public string MapName { get; set; } = "verdant_vale";
}
