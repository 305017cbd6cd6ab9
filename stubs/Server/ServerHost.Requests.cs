// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Server.Database;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>The answers to the client's requests once in the world, and the character state they change.</summary>
public sealed partial class ServerHost
{
    /// <summary>How far from an NPC a player may talk, shop or hand in (the client talks from 3.5 m).</summary>
    private const float NpcRange = 6f;
    /// <summary>How far from a ground drop a player may pick it up (the client reaches 2.1 m).</summary>
    private const float PickupRange = 4f;

    /// <summary>Answers a request other than sign-in, character select, ping and input; true when handled.</summary>
    private bool HandleRequest(Session s, object packet)
    {
        if (s.Character is not { } c || s.Entity is not { } e || s.Zone is not { } z) return false;
        switch (packet)
        {
            case CtsChatPacket p: OnChat(s, p.Text.Trim()); break;
            case CtsInteractNpcPacket p: TalkTo(s, p.NpcId); break;
            case CtsOpenShopPacket p: OpenShop(s, p.NpcId); break;
            case CtsShopBuyPacket p: Buy(s, p.ShopId, p.ItemKey, p.Count); break;
            case CtsShopSellPacket p: Sell(s, p.ShopId, p.ItemId, p.Count); break;
            case CtsAcceptQuestPacket p: AcceptQuestAt(s, p.NpcId, p.QuestId); break;
            case CtsTurnInQuestPacket p: TurnInQuest(s, p.NpcId, p.QuestId); break;
            case CtsEquipItemPacket p: Equip(s, p.ItemId); break;
            case CtsUnequipItemPacket p: Unequip(s, p.Slot); break;
            case CtsUseItemPacket p:
                if (!z.World.Drink(e, p.ItemId)) s.SendSystem("You cannot use that now.");
                break;
            case CtsDropItemPacket p:
                if (p.Count <= 0 || !c.Remove(p.ItemId, p.Count) || Items.Get(p.ItemId) is not { } dropped)
                {
                    s.SendSystem("You do not have that many.");
                    break;
                }
                z.World.SpawnLootDrop(e.Position, dropped.Id, p.Count, 0, e.Id);
                PushState(s);
                break;
            case CtsPickupLootPacket p: Pickup(s, p.DropId); break;
            case CtsTradePacket p: OnTrade(s, p); break;
            case CtsGuildRosterRequestPacket: s.Send(GuildRoster(c.GuildId)); break;
            case CtsTopRequestPacket: s.Send(TopList()); break;
            default: return false;
        }
        _dirty = true;
        return true;
    }

    /// <summary>The whole state of a session's character, as the client shows it.</summary>
    private CharacterFullStateDto BuildFullState(Session s)
    {
        var c = s.Character!;
        return new CharacterFullStateDto
        {
            CharacterId = c.Id, Name = c.Name, Vocation = c.Vocation, Appearance = c.Appearance,
            Level = c.Level, CurrentXP = c.Xp, Gold = c.Gold,
            Inventory = c.Inventory.Select(i => ItemDto(i.Key, i.Count)).ToList(),
            EquippedItems = c.Equipped.ToDictionary(w => (int)w.Key, w => ItemDto(w.Value, 1)),
            ActiveQuests = c.ActiveQuests.Select(q => new ActiveQuestDto
            {
                QuestId = q.QuestId,
                ObjectiveProgress = Progress(c, q).Select((n, i) => (n, i)).ToDictionary(x => x.i.ToString(), x => x.n),
            }).ToList(),
            CompletedQuestIds = c.CompletedQuests.ToList(),
            GuildId = c.GuildId, PassivePoints = c.PassivePoints, AllocatedPassiveNodes = c.Passives.ToList(),
            PvpKills = c.PvpKills, PvpDeaths = c.PvpDeaths, Bounty = c.Bounty,
        };
    }

    /// <summary>Quest kill progress, and the PvP record when a player kills a player.</summary>
    private void OnKilled(Session? killer, Entity victim)
    {
        if (killer?.Character is not { } k) return;
        if (victim.Session is { Character: { } v } vs && vs != killer)
        {
            // The killer collects the victim's bounty and gets a price on their own head.
            k.PvpKills++;
            v.PvpDeaths++;
            k.Gold += v.Bounty;
            v.Bounty = 0;
            k.Bounty += 10;
            PushState(vs);
        }
        else if (Archetypes.Get(victim.Archetype) is { } a)
        {
            foreach (var q in k.ActiveQuests)
            {
                var def = Quests.Get(q.QuestId);
                for (int i = 0; def != null && i < def.Objectives.Length && i < q.Progress.Length; i++)
                    if (def.Objectives[i] is { Type: QuestObjectiveType.Kill } o && o.Target == a.Key && q.Progress[i] < o.Count)
                        q.Progress[i]++;
            }
        }
        PushState(killer);
    }

    /// <summary>A session leaves the world: its trade is called off, it leaves its party and its invitations lapse.</summary>
    private void OnSessionClosed(Session s)
    {
        if (s.Trade != null) EndTrade(s.Trade, $"{s.Character?.Name} left.");
        LeaveParty(s);
        s.Invites.Clear();
    }

    private static ItemDto ItemDto(string key, int count)
    {
        var def = Items.Get(key);
        return new ItemDto
        {
            Id = key, Name = def?.DisplayName ?? key, Count = count,
            GoldValue = def == null ? 0 : Shops.SellPrice(new ShopDef(), def),
            EquipData = def is { Kind: ItemKind.Gear } ? new EquipDataDto { Slot = def.Slot, Rarity = def.Rarity } : null,
        };
    }

    // ------------------------------------------------------------------ bag and gear

    /// <summary>Wears a bag item; what the slot held goes back to the bag.</summary>
    internal void Equip(Session s, string key)
    {
        var c = s.Character!;
        string? error = Items.Get(key) is not { Kind: ItemKind.Gear } def ? "That cannot be worn."
            : c.CountOf(key) == 0 ? "You do not have that."
            : def.RequiredLevel > c.Level ? $"You need level {def.RequiredLevel} for that."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        var slot = Items.Get(key)!.Slot;
        c.Remove(key, 1);
        if (c.Equipped.TryGetValue(slot, out var old)) c.Add(old, 1);
        c.Equipped[slot] = key;
        SimWorld.RefreshStats(s.Entity!);
        PushState(s);
    }

    private void Unequip(Session s, EquipmentSlot slot)
    {
        var c = s.Character!;
        if (!c.Equipped.TryGetValue(slot, out var key)) return;
        if (!c.Add(key, 1))
        {
            s.SendSystem("Your bag is full.");
            return;
        }
        c.Equipped.Remove(slot);
        SimWorld.RefreshStats(s.Entity!);
        PushState(s);
    }

    private void Pickup(Session s, int dropId)
    {
        var (c, e, world) = (s.Character!, s.Entity!, s.Zone!.World);
        if (e.Dead || world.GetLoot(dropId) is not { } d || SimWorld.HorizontalDistance(d.Position, e.Position) > PickupRange) return;
        if (d.ProtectedFor != 0 && d.ProtectedFor != e.Id && world.Tick < d.ProtectedUntilTick)
        {
            s.SendSystem("That is someone else's.");
            return;
        }
        if (Items.Get(d.ItemId) is not { } def || !c.CanAdd(new[] { (def.Key, d.Count) }))
        {
            s.SendSystem("Your bag is full.");
            return;
        }
        if (!world.TakeLoot(dropId, out _, out _)) return;
        c.Add(def.Key, d.Count);
        PushState(s);
    }

    // ------------------------------------------------------------------ NPCs and shops

    /// <summary>The NPC with that id beside the session's character, with its archetype; null when none.</summary>
    private static (Entity Npc, ArchetypeDef Def)? NpcNear(Session s, uint npcId)
    {
        if (s.Zone!.World.Get(npcId) is not { Kind: EntityKind.Npc } npc || Archetypes.Get(npc.Archetype) is not { } def
            || SimWorld.HorizontalDistance(npc.Position, s.Entity!.Position) > NpcRange) return null;
        return (npc, def);
    }

    private void OpenShop(Session s, uint npcId)
    {
        if (NpcNear(s, npcId) is not { } n || Shops.Get(n.Def.ShopId) is not { } shop) return;
        s.Send(new StcShopOpenPacket
        {
            ShopId = shop.Id, ShopName = shop.Name,
            Items = shop.Wares.Select(Items.Get).OfType<ItemDef>().Select(i => new ShopItemDto
            {
                ItemKey = i.Key, Name = i.DisplayName, BuyPrice = Shops.BuyPrice(shop, i),
                EquipData = i.Kind == ItemKind.Gear ? new EquipDataDto { Slot = i.Slot, Rarity = i.Rarity } : null,
            }).ToList(),
        });
    }

    /// <summary>The shop with that id if one of its keepers stands beside the session's character.</summary>
    private static ShopDef? ShopNear(Session s, string shopId)
    {
        var shop = Shops.Get(shopId);
        bool near = shop != null && s.Zone!.World.Entities.Any(n => n.Kind == EntityKind.Npc
            && Archetypes.Get(n.Archetype)?.ShopId == shopId
            && SimWorld.HorizontalDistance(n.Position, s.Entity!.Position) <= NpcRange);
        return near ? shop : null;
    }

    private void Buy(Session s, string shopId, string key, int count)
    {
        var c = s.Character!;
        if (ShopNear(s, shopId) is not { } shop || !shop.Wares.Contains(key) || Items.Get(key) is not { } def || count <= 0) return;
        int price = Shops.BuyPrice(shop, def) * count;
        string? error = price > c.Gold ? "You cannot afford that."
            : !c.Add(key, count) ? "Your bag is full."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        c.Gold -= price;
        PushState(s);
    }

    private void Sell(Session s, string shopId, string key, int count)
    {
        var c = s.Character!;
        if (ShopNear(s, shopId) is not { } shop || Items.Get(key) is not { } def || count <= 0) return;
        if (!c.Remove(key, count))
        {
            s.SendSystem("You do not have that many.");
            return;
        }
        c.Gold += Shops.SellPrice(shop, def) * count;
        PushState(s);
    }
}
