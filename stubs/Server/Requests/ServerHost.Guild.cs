// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Server.Database;
using Cross_platform.Shared.Packets;

namespace Cross_platform.Server;

/// <summary>Guilds (kept in the database file) and the PvP leaderboard.</summary>
public sealed partial class ServerHost
{
    private const int MaxGuildMembers = 50;
    private const int TopEntries = 20;

    private GuildRecord? Guild(string id) => id.Length == 0 ? null : Db.Data.Guilds.FirstOrDefault(g => g.Id == id);

    private void CreateGuild(Session s, string name)
    {
        var c = s.Character!;
        string? error = c.GuildId.Length > 0 ? "Leave your guild first."
            : name.Length is < 3 or > 24 || !name.All(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '_') ? "A guild name has 3 to 24 letters, digits, spaces or dashes."
            : Db.Data.Guilds.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) ? $"The name {name} is taken."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        var guild = new GuildRecord { Id = Guid.NewGuid().ToString("N"), Name = name, LeaderId = c.Id, MemberIds = { c.Id } };
        Db.Data.Guilds.Add(guild);
        c.GuildId = guild.Id;
        s.SendSystem($"You founded {name}.");
        PushState(s);
    }

    private void InviteToGuild(Session s, string name)
    {
        string? error = Guild(s.Character!.GuildId) is not { } guild ? "You are in no guild."
            : FindSession(name) is not { } t ? $"{name} is not online."
            : t.Character!.GuildId.Length > 0 ? $"{t.Character.Name} is already in a guild."
            : guild.MemberIds.Count >= MaxGuildMembers ? "Your guild is full."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        var target = FindSession(name)!;
        var g = Guild(s.Character!.GuildId)!;
        target.Invites[InviteKind.Guild] = new PendingInvite(InviteKind.Guild, s, g.Id);
        target.Send(new StcInvitePacket { Kind = InviteKind.Guild, From = s.Character.Name, GuildName = g.Name });
        s.SendSystem($"You invited {target.Character!.Name} to {g.Name}.");
    }

    private void AnswerGuildInvite(Session s, bool accept)
    {
        var c = s.Character!;
        if (!s.Invites.Remove(InviteKind.Guild, out var inv) || Guild(inv.GuildId) is not { } guild)
        {
            s.SendSystem("No guild invitation is waiting.");
            return;
        }
        if (!accept)
        {
            if (!inv.From.Closed) inv.From.SendSystem($"{c.Name} declined to join {guild.Name}.");
            return;
        }
        if (c.GuildId.Length > 0 || guild.MemberIds.Count >= MaxGuildMembers)
        {
            s.SendSystem(c.GuildId.Length > 0 ? "Leave your guild first." : "That guild is full.");
            return;
        }
        guild.MemberIds.Add(c.Id);
        c.GuildId = guild.Id;
        PushState(s);
        SendGuildRoster(guild);
    }

    /// <summary>Leaves the guild; a leader leaving disbands it for everyone.</summary>
    private void LeaveGuild(Session s)
    {
        var c = s.Character!;
        if (Guild(c.GuildId) is not { } guild)
        {
            s.SendSystem("You are in no guild.");
            return;
        }
        var gone = guild.LeaderId == c.Id ? guild.MemberIds.ToList() : new List<string> { c.Id };
        foreach (var id in gone)
        {
            guild.MemberIds.Remove(id);
            if (Db.FindCharacter(id) is { } m) m.GuildId = "";
            if (Sessions.FirstOrDefault(o => o.Character?.Id == id) is { } online) PushState(online);
        }
        if (guild.MemberIds.Count == 0) Db.Data.Guilds.Remove(guild);
        else SendGuildRoster(guild);
        s.SendSystem(gone.Count > 1 ? $"{guild.Name} is disbanded." : $"You left {guild.Name}.");
    }

    /// <summary>A guild's roster; an empty one for no guild.</summary>
    private StcGuildRosterPacket GuildRoster(string guildId)
    {
        if (Guild(guildId) is not { } g) return new StcGuildRosterPacket();
        return new StcGuildRosterPacket
        {
            GuildName = g.Name, MaxMembers = MaxGuildMembers,
            Members = g.MemberIds.Select(Db.FindCharacter).OfType<CharacterRecord>().Select(m => new GuildMemberDto
            {
                Name = m.Name, IsLeader = m.Id == g.LeaderId, Online = Sessions.Any(o => o.Character == m && o.Entity != null),
            }).ToList(),
        };
    }

    private void SendGuildRoster(GuildRecord g)
    {
        var roster = GuildRoster(g.Id);
        foreach (var s in Sessions.Where(o => o.Character?.GuildId == g.Id)) s.Send(roster);
    }

    /// <summary>The PvP leaderboard: every character that has fought another, most kills first.</summary>
    private StcTopResultPacket TopList() => new()
    {
        Entries = Db.Data.Characters.Where(c => c.PvpKills + c.PvpDeaths > 0)
            .OrderByDescending(c => c.PvpKills).ThenBy(c => c.PvpDeaths).Take(TopEntries)
            .Select(c => new TopEntryDto { Name = c.Name, Kills = c.PvpKills, Deaths = c.PvpDeaths, Bounty = c.Bounty }).ToList(),
    };
}
