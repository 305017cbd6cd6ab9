// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Packets;

namespace Cross_platform.Server;

/// <summary>An invitation waiting for /accept, /trade accept or /guild accept.</summary>
internal sealed record PendingInvite(InviteKind Kind, Session From, string GuildId);

/// <summary>A session's social state: its invitations, party and trade.</summary>
public sealed partial class Session
{
    /// <summary>The latest invitation of each kind.</summary>
    internal Dictionary<InviteKind, PendingInvite> Invites { get; } = new();
    internal Party? Party { get; set; }
    internal Trade? Trade { get; set; }
}
