using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Protocol;

namespace Cross_platform.Shared.Packets;

// What the client sends (Cts = client to server), one packet per GameClient request method.
// CtsInputPacket, which carries the Sim's InputCmd, is in WorldPackets.cs.

/// <summary>Sign in with an account and a password hash (GameClient.HashPassword of the
/// password); the first sign-in on a server creates the account. Answered by StcLoginResultPacket.</summary>
public sealed class CtsLoginPacket : IPacket
{
    public int Protocol { get; set; } = GameVersion.Protocol;
    public string Account { get; set; } = "";
    public string PasswordHash { get; set; } = "";
}

/// <summary>Sign in with a one-time ticket from the account service. Answered by StcLoginResultPacket.</summary>
public sealed class CtsTicketLoginPacket : IPacket
{
    public int Protocol { get; set; } = GameVersion.Protocol;
    public string Ticket { get; set; } = "";
}

/// <summary>Create a character. Answered by a new StcCharacterListPacket, or a
/// StcSystemMessagePacket on error.</summary>
public sealed class CtsCreateCharacterPacket : IPacket
{
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public byte Appearance { get; set; }
}

/// <summary>Enter the world with a character. Answered by StcCharacterStatePacket then StcEnterWorldPacket.</summary>
public sealed class CtsSelectCharacterPacket : IPacket
{
    public string CharacterId { get; set; } = "";
}

/// <summary>Asks for a StcPongPacket, to measure the round trip.</summary>
public sealed class CtsPingPacket : IPacket
{
    /// <summary>The client's clock in seconds, echoed back.</summary>
    public double ClientTime { get; set; }
}

/// <summary>A chat line, or a slash command the server interprets (/pvp, /invite NAME, /leave,
/// /accept, /decline, /trade NAME|accept|decline, /guild create|invite NAME, /guild
/// leave|accept|decline, /quest accept|abandon ID, /craft RECIPE N, /stat STAT N, /give ITEM N,
/// /w NAME text).</summary>
public sealed class CtsChatPacket : IPacket
{
    public string Text { get; set; } = "";
}

/// <summary>Talk to an NPC. Answered by StcNpcDialogPacket.</summary>
public sealed class CtsInteractNpcPacket : IPacket
{
    public uint NpcId { get; set; }
}

/// <summary>Open an NPC's shop. Answered by StcShopOpenPacket.</summary>
public sealed class CtsOpenShopPacket : IPacket
{
    public uint NpcId { get; set; }
}

/// <summary>Accept a quest from an NPC. Answered by StcCharacterStatePacket and a refreshed StcNpcDialogPacket.</summary>
public sealed class CtsAcceptQuestPacket : IPacket
{
    public uint NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

/// <summary>Turn a quest in at an NPC. Answered by StcCharacterStatePacket and a refreshed StcNpcDialogPacket.</summary>
public sealed class CtsTurnInQuestPacket : IPacket
{
    public uint NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

/// <summary>Buy from a shop. Answered by StcCharacterStatePacket.</summary>
public sealed class CtsShopBuyPacket : IPacket
{
    public string ShopId { get; set; } = "";
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Sell a bag item (its ItemDto.Id) to a shop. Answered by StcCharacterStatePacket.</summary>
public sealed class CtsShopSellPacket : IPacket
{
    public string ShopId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Wear a bag item. Answered by StcCharacterStatePacket.</summary>
public sealed class CtsEquipItemPacket : IPacket
{
    public string ItemId { get; set; } = "";
}

/// <summary>Take off what a slot holds. Answered by StcCharacterStatePacket.</summary>
public sealed class CtsUnequipItemPacket : IPacket
{
    public EquipmentSlot Slot { get; set; }
}

/// <summary>Use a consumable from the bag. Answered by StcCharacterStatePacket (and a sim event).</summary>
public sealed class CtsUseItemPacket : IPacket
{
    public string ItemId { get; set; } = "";
}

/// <summary>Drop items on the ground. Answered by StcCharacterStatePacket and StcLootSpawnedPacket.</summary>
public sealed class CtsDropItemPacket : IPacket
{
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Pick up a ground drop. Answered by StcLootRemovedPacket and StcCharacterStatePacket.</summary>
public sealed class CtsPickupLootPacket : IPacket
{
    public int DropId { get; set; }
}

/// <summary>Change your side of the open trade. Answered by StcTradeStatePacket (to both sides).</summary>
public sealed class CtsTradePacket : IPacket
{
    public TradeAction Action { get; set; }
    /// <summary>Your whole offer, for SetOffer; empty otherwise.</summary>
    public List<TradeItemDto> Items { get; set; } = new();
    public int Gold { get; set; }
}

/// <summary>Ask for your guild's roster. Answered by StcGuildRosterPacket.</summary>
public sealed class CtsGuildRosterRequestPacket : IPacket
{
}

/// <summary>Ask for the PvP leaderboard. Answered by StcTopResultPacket.</summary>
public sealed class CtsTopRequestPacket : IPacket
{
}
