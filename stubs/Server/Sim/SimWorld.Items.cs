// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;

namespace Cross_platform.Sim.Core;

/// <summary>Items on a player's character, reached through its entity (the capture harness, potions, gear stats).</summary>
public sealed partial class SimWorld
{
    /// <summary>Puts items in the player's bag (as far as it has room) and sends the new state.</summary>
    public void GiveItem(Entity e, ushort itemId, int count)
    {
        if (e.Session is not { Character: { } c } s || Items.Get(itemId) is not { } def) return;
        if (!c.Add(def.Key, count)) s.SendSystem("Your bag is full.");
        s.Host.PushState(s);
    }

    /// <summary>Wears a bag item, as the client's EquipItem request does.</summary>
    public void EquipItem(Entity e, ushort itemId)
    {
        if (e.Session is { } s && Items.Get(itemId) is { } def) s.Host.Equip(s, def.Key);
    }

    /// <summary>Drinks one of a consumable from the player's bag; false when it has none, the
    /// player is dead or the last potion is too recent.</summary>
    public bool Drink(Entity e, string itemKey)
    {
        if (e.Session is not { Character: { } c } s || e.Dead || Tick < e.PotionReadyTick
            || Items.Get(itemKey) is not { Kind: ItemKind.Consumable } def || !c.Remove(itemKey, 1)) return false;
        e.PotionReadyTick = Tick + PotionCooldownTicks;
        e.Hp = MathF.Min(e.MaxHp, e.Hp + e.MaxHp * def.HealFraction);
        e.Mana = MathF.Min(e.MaxMana, e.Mana + e.MaxMana * def.ManaFraction);
        Emit(SimEventType.PotionUsed, e.Id, reason: def.ManaFraction > 0 ? 2 : 1, position: e.Position);
        s.Host.PushState(s);
        return true;
    }

    /// <summary>Adds a player's gear and passive points to the maxima its level gave, and takes
    /// its weapon from the Hands slot. Called at the end of SetPlayerStats.</summary>
    private static void AddGearStats(Entity e)
    {
        if (e.Session?.Character is not { } c) return;
        var worn = c.Worn().ToList();
        e.MaxHp += worn.Sum(i => i.MaxHealthBonus) + c.Passives[(int)PassiveStat.Vitality] * Progression.PerPoint(PassiveStat.Vitality);
        e.MaxMana += worn.Sum(i => i.MaxManaBonus) + c.Passives[(int)PassiveStat.Wisdom] * Progression.PerPoint(PassiveStat.Wisdom);
        e.Weapon = c.Equipped.TryGetValue(EquipmentSlot.Hands, out var w) ? Items.Get(w)?.Id ?? 0 : (ushort)0;
    }

    /// <summary>Sets a player's maxima again after its gear or points changed, keeping its share of health and mana.</summary>
    public static void RefreshStats(Entity e)
    {
        float hp = e.MaxHp > 0 ? e.Hp / e.MaxHp : 1f, mana = e.MaxMana > 0 ? e.Mana / e.MaxMana : 1f;
        SetPlayerStats(e);
        e.Hp = e.Dead ? 0 : hp * e.MaxHp;
        e.Mana = mana * e.MaxMana;
    }
}
