// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Packets;

namespace Cross_platform.Server;

/// <summary>A party: its members, the leader first. Kept only while its members are online.</summary>
internal sealed class Party
{
    private static uint _nextId;
    public uint Id { get; } = ++_nextId;
    public List<Session> Members { get; } = new();
}

/// <summary>Parties: invitations, joining and leaving, and the roster with vitals.</summary>
public sealed partial class ServerHost
{
    private const int MaxPartySize = 5;

    private void InviteToParty(Session s, string name)
    {
        string? error = FindSession(name) is not { } t ? $"{name} is not online."
            : t == s ? "You cannot invite yourself."
            : t.Party != null ? $"{t.Character!.Name} is already in a party."
            : s.Party?.Members.Count >= MaxPartySize ? "Your party is full."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        var target = FindSession(name)!;
        target.Invites[InviteKind.Party] = new PendingInvite(InviteKind.Party, s, "");
        target.Send(new StcInvitePacket { Kind = InviteKind.Party, From = s.Character!.Name });
        s.SendSystem($"You invited {target.Character!.Name} to your party.");
    }

    /// <summary>Answers the party invitation: joins the inviter's party (made now if it has none), or declines.</summary>
    private void AnswerPartyInvite(Session s, bool accept)
    {
        if (!s.Invites.Remove(InviteKind.Party, out var inv) || inv.From.Closed || inv.From.Entity == null)
        {
            s.SendSystem("No party invitation is waiting.");
            return;
        }
        if (!accept)
        {
            inv.From.SendSystem($"{s.Character!.Name} declined your invitation.");
            return;
        }
        var party = inv.From.Party;
        if (party == null)
        {
            party = new Party();
            Join(inv.From, party);
        }
        if (party.Members.Count >= MaxPartySize)
        {
            s.SendSystem("That party is full.");
            return;
        }
        LeaveParty(s);
        Join(s, party);
        SendPartyRoster(party);
    }

    private static void Join(Session s, Party party)
    {
        party.Members.Add(s);
        s.Party = party;
        if (s.Entity != null) s.Entity.PartyId = party.Id;
    }

    /// <summary>Takes a session out of its party; a party left with one member ends.</summary>
    private void LeaveParty(Session s)
    {
        if (s.Party is not { } party) return;
        party.Members.Remove(s);
        s.Party = null;
        if (s.Entity != null) s.Entity.PartyId = 0;
        s.Send(new StcPartyRosterPacket());
        if (party.Members.Count == 1) LeaveParty(party.Members[0]);
        else SendPartyRoster(party);
    }

    /// <summary>Sends each member the roster with everyone's vitals.</summary>
    private static void SendPartyRoster(Party party)
    {
        var roster = new StcPartyRosterPacket();
        foreach (var m in party.Members)
        {
            var e = m.Entity;
            roster.Members.Add(new PartyMemberDto
            {
                EntityId = e?.Id ?? 0, Name = m.Character?.Name ?? "", Level = e?.Level ?? 1,
                Hp = e?.Hp ?? 0, MaxHp = e?.MaxHp ?? 0, Mana = e?.Mana ?? 0, MaxMana = e?.MaxMana ?? 0,
                Dead = e?.Dead ?? false, IsLeader = m == party.Members[0], Offline = e == null,
            });
        }
        foreach (var m in party.Members) m.Send(roster);
    }

    /// <summary>Sends every party its roster again, for the vitals (once a second from the host's loop).</summary>
    internal void RefreshPartyRosters()
    {
        foreach (var party in Sessions.Select(s => s.Party).OfType<Party>().Distinct().ToList()) SendPartyRoster(party);
    }
}
