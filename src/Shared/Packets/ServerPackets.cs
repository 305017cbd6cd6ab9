using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Protocol;

namespace Cross_platform.Shared.Packets;

// What the server sends (Stc = server to client). Every packet is plain data with non-null
// defaults, because the UI also builds empty ones. The snapshot and sim-event packets, which carry
// Sim types, are in WorldPackets.cs.

/// <summary>The answer to a login (password hash or ticket). A roster follows a success.</summary>
public sealed class StcLoginResultPacket : IPacket
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>The account's characters; sent after login, after each create, and whole every time.</summary>
public sealed class StcCharacterListPacket : IPacket
{
    public List<CharacterSummaryDto> Characters { get; set; } = new();
}

/// <summary>You are in the world (or changed zone): the map to load, your entity and its kit.
/// A StcCharacterStatePacket is sent just before it.</summary>
public sealed class StcEnterWorldPacket : IPacket
{
    /// <summary>The name MapRegistry.Load takes.</summary>
    public string MapName { get; set; } = "";
    public uint LocalId { get; set; }
    /// <summary>Ability ids per action slot as the kit has them: 0 the bare-handed attack (a worn
    /// weapon's BasicAttack takes its place), 1-4 abilities, 5 blink.</summary>
    public ushort[] Kit { get; set; } = Array.Empty<ushort>();
    /// <summary>The server tick when this was sent.</summary>
    public int ServerTick { get; set; }
    /// <summary>Where your entity stands (feet).</summary>
    public System.Numerics.Vector3 Position { get; set; }
}

/// <summary>The whole state of your own character, after any change to it.</summary>
public sealed class StcCharacterStatePacket : IPacket
{
    public CharacterFullStateDto Character { get; set; } = new();
}

/// <summary>The answer to a ping, for the round trip and the server clock.</summary>
public sealed class StcPongPacket : IPacket
{
    /// <summary>The ping's ClientTime, echoed.</summary>
    public double ClientTime { get; set; }
    /// <summary>The server tick when it answered.</summary>
    public int ServerTick { get; set; }
}

/// <summary>A chat line (said, whispered, party or guild).</summary>
public sealed class StcChatPacket : IPacket
{
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>A server notice: an error in character select ("Name taken."), or a line for the
/// HUD's message feed.</summary>
public sealed class StcSystemMessagePacket : IPacket
{
    public string Text { get; set; } = "";
}

/// <summary>The server is about to drop you, and why; a kick is never retried.</summary>
public sealed class StcKickPacket : IPacket
{
    public string Message { get; set; } = "";
}

/// <summary>What an invite is for.</summary>
public enum InviteKind : byte
{
    Party,
    Trade,
    Guild,
}

/// <summary>Someone invited you. The answer goes back as a chat command: /accept or /decline for
/// a party, /trade accept|decline, /guild accept|decline.</summary>
public sealed class StcInvitePacket : IPacket
{
    public InviteKind Kind { get; set; }
    public string From { get; set; } = "";
    /// <summary>Set for guild invites.</summary>
    public string GuildName { get; set; } = "";
}

/// <summary>One row of the party frame, with vitals, since the member may be in another zone.</summary>
public sealed class PartyMemberDto
{
    public uint EntityId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public bool Dead { get; set; }
    public bool IsLeader { get; set; }
    public bool Offline { get; set; }
}

/// <summary>Your party, yourself included; empty once you leave.</summary>
public sealed class StcPartyRosterPacket : IPacket
{
    public List<PartyMemberDto> Members { get; set; } = new();
}

/// <summary>An NPC's dialog: the answer to InteractNpc, and the refresh after a quest is accepted
/// or turned in (the same NpcId refreshes the open dialog).</summary>
public sealed class StcNpcDialogPacket : IPacket
{
    public uint NpcId { get; set; }
    /// <summary>The NPC's archetype key (Archetypes.Get takes it).</summary>
    public string ArchetypeKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Greeting { get; set; } = "";
    /// <summary>Quest ids ready to turn in here.</summary>
    public List<string> Ready { get; set; } = new();
    /// <summary>Quest ids this NPC offers.</summary>
    public List<string> Available { get; set; } = new();
    /// <summary>Quest ids from this NPC still in progress.</summary>
    public List<string> InProgress { get; set; } = new();
    public bool HasShop { get; set; }
}

/// <summary>One offer of a shop.</summary>
public sealed class ShopItemDto
{
    public string ItemKey { get; set; } = "";
    public string Name { get; set; } = "";
    public int BuyPrice { get; set; }
    public EquipDataDto? EquipData { get; set; }
}

/// <summary>The answer to OpenShop: the shop and its offers.</summary>
public sealed class StcShopOpenPacket : IPacket
{
    /// <summary>The key Shops.Get takes.</summary>
    public string ShopId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public List<ShopItemDto> Items { get; set; } = new();
}

/// <summary>What a trade request does. SetItems is SetOffer and Confirm is Accept.</summary>
public enum TradeAction : byte
{
    /// <summary>Replace your offer with the items and gold sent.</summary>
    SetOffer,
    SetItems = SetOffer,
    Lock,
    Unlock,
    /// <summary>Accept once both sides are locked; the trade completes when both accept.</summary>
    Accept,
    Confirm = Accept,
    Cancel,
}

/// <summary>A stack offered in a trade.</summary>
public sealed class TradeItemDto
{
    /// <summary>The item key.</summary>
    public string Key { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>One side of a trade.</summary>
public sealed class TradeSideDto
{
    public List<TradeItemDto> Items { get; set; } = new();
    public int Gold { get; set; }
    public bool Locked { get; set; }
    public bool Confirmed { get; set; }
}

/// <summary>The full state of your trade after each change; Open=false (with an optional
/// Message) ends it.</summary>
public sealed class StcTradeStatePacket : IPacket
{
    public bool Open { get; set; }
    public string Partner { get; set; } = "";
    public TradeSideDto Mine { get; set; } = new();
    public TradeSideDto Theirs { get; set; } = new();
    public string Message { get; set; } = "";
}

/// <summary>One guild member.</summary>
public sealed class GuildMemberDto
{
    public string Name { get; set; } = "";
    public bool IsLeader { get; set; }
    public bool Online { get; set; }
}

/// <summary>The answer to RequestGuildRoster; GuildName "" means you are in no guild.</summary>
public sealed class StcGuildRosterPacket : IPacket
{
    public string GuildName { get; set; } = "";
    public List<GuildMemberDto> Members { get; set; } = new();
    public int MaxMembers { get; set; }
}

/// <summary>One row of the PvP leaderboard.</summary>
public sealed class TopEntryDto
{
    public string Name { get; set; } = "";
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Bounty { get; set; }
}

/// <summary>The answer to RequestTop: the PvP leaderboard, best first.</summary>
public sealed class StcTopResultPacket : IPacket
{
    public List<TopEntryDto> Entries { get; set; } = new();
}

/// <summary>A ground drop near you (also sent for the drops already there when you arrive).</summary>
public sealed class StcLootSpawnedPacket : IPacket
{
    public int DropId { get; set; }
    public string ItemKey { get; set; } = "";
    public string ItemName { get; set; } = "";
    public int Count { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    public ItemRarity Rarity { get; set; }
    /// <summary>The only entity that may take it until ProtectedUntilTick; 0 means anyone.</summary>
    public uint ProtectedFor { get; set; }
    public int ProtectedUntilTick { get; set; }
    /// <summary>The entity that dropped it (0 for monster loot).</summary>
    public uint DroppedBy { get; set; }
}

/// <summary>A drop was taken or despawned.</summary>
public sealed class StcLootRemovedPacket : IPacket
{
    public int DropId { get; set; }
}
