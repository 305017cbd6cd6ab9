// Part of the stand-in for the game's server (a plain stand-in, not the real server).
namespace Cross_platform.Server.Database;

/// <summary>A guild: its name (unique, any case), its leader and its members, by character id.</summary>
public sealed class GuildRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string LeaderId { get; set; } = "";
    public List<string> MemberIds { get; set; } = new();
}

/// <summary>The guilds kept in the database file.</summary>
public sealed partial class DatabaseFile
{
    public List<GuildRecord> Guilds { get; set; } = new();
}
