// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>One side of a trade: who, and what they offer.</summary>
internal sealed class TradeSide(Session who)
{
    public Session Who { get; } = who;
    public List<(string Key, int Count)> Items { get; set; } = new();
    public int Gold { get; set; }
    public bool Locked { get; set; }
    public bool Confirmed { get; set; }
}

/// <summary>An open trade between two players.</summary>
internal sealed class Trade(Session a, Session b)
{
    public TradeSide[] Sides { get; } = { new(a), new(b) };
    public TradeSide Of(Session s) => Sides[0].Who == s ? Sides[0] : Sides[1];
    public TradeSide Other(Session s) => Sides[0].Who == s ? Sides[1] : Sides[0];
}

/// <summary>Trades: the invitation, the offers, lock and accept on both sides, then the swap.</summary>
public sealed partial class ServerHost
{
    /// <summary>How close two players must stand to trade.</summary>
    private const float TradeRange = 10f;
    private const int TradeSlots = 8;

    /// <summary>Why two players cannot trade now; null when they can.</summary>
    private static string? CannotTrade(Session s, Session t) =>
        t == s ? "You cannot trade with yourself."
        : t.Trade != null || s.Trade != null ? "One of you is already trading."
        : t.Zone != s.Zone || SimWorld.HorizontalDistance(t.Entity!.Position, s.Entity!.Position) > TradeRange ? $"{t.Character!.Name} is too far away."
        : null;

    private void InviteToTrade(Session s, string name)
    {
        if (FindSession(name) is not { } t)
        {
            s.SendSystem($"{name} is not online.");
            return;
        }
        if (CannotTrade(s, t) is { } why)
        {
            s.SendSystem(why);
            return;
        }
        t.Invites[InviteKind.Trade] = new PendingInvite(InviteKind.Trade, s, "");
        t.Send(new StcInvitePacket { Kind = InviteKind.Trade, From = s.Character!.Name });
        s.SendSystem($"You asked {t.Character!.Name} to trade.");
    }

    /// <summary>Answers a trade invitation: opens the trade for both, or declines.</summary>
    private void AnswerTradeInvite(Session s, bool accept)
    {
        if (!s.Invites.Remove(InviteKind.Trade, out var inv) || inv.From.Closed || inv.From.Entity == null)
        {
            s.SendSystem("No trade invitation is waiting.");
            return;
        }
        if (!accept)
        {
            inv.From.SendSystem($"{s.Character!.Name} declined to trade.");
            return;
        }
        if (CannotTrade(s, inv.From) is { } why)
        {
            s.SendSystem(why);
            return;
        }
        var trade = new Trade(inv.From, s);
        inv.From.Trade = s.Trade = trade;
        SendTrade(trade);
    }

    private void OnTrade(Session s, CtsTradePacket p)
    {
        if (s.Trade is not { } trade) return;
        var me = trade.Of(s);
        var other = trade.Other(s);
        switch (p.Action)
        {
            case TradeAction.SetOffer when !me.Locked:
                var items = p.Items.GroupBy(i => i.Key).Select(g => (g.Key, Count: g.Sum(i => i.Count))).ToList();
                if (items.Count > TradeSlots || p.Gold < 0 || p.Gold > s.Character!.Gold
                    || items.Any(i => i.Count <= 0 || Items.Get(i.Key) == null || s.Character.CountOf(i.Key) < i.Count))
                {
                    s.SendSystem("You cannot offer that.");
                    break;
                }
                me.Items = items;
                me.Gold = p.Gold;
                me.Confirmed = other.Confirmed = false;
                break;
            case TradeAction.Lock:
                me.Locked = true;
                break;
            case TradeAction.Unlock:
                me.Locked = false;
                me.Confirmed = other.Confirmed = false;
                break;
            case TradeAction.Accept when me.Locked && other.Locked:
                me.Confirmed = true;
                if (other.Confirmed)
                {
                    Complete(trade);
                    return;
                }
                break;
            case TradeAction.Cancel:
                EndTrade(trade, $"{s.Character!.Name} cancelled the trade.");
                return;
        }
        SendTrade(trade);
    }

    /// <summary>Swaps both offers when both sides still hold them and have room for what they get.</summary>
    private void Complete(Trade trade)
    {
        var (a, b) = (trade.Sides[0], trade.Sides[1]);
        var (ca, cb) = (a.Who.Character!, b.Who.Character!);
        bool holds(TradeSide t) => t.Gold <= t.Who.Character!.Gold && t.Items.All(i => t.Who.Character!.CountOf(i.Key) >= i.Count);
        if (!holds(a) || !holds(b))
        {
            EndTrade(trade, "The trade failed: an offer is no longer there.");
            return;
        }
        foreach (var i in a.Items) ca.Remove(i.Key, i.Count);
        foreach (var i in b.Items) cb.Remove(i.Key, i.Count);
        if (!ca.CanAdd(b.Items) || !cb.CanAdd(a.Items))
        {
            foreach (var i in a.Items) ca.Add(i.Key, i.Count);
            foreach (var i in b.Items) cb.Add(i.Key, i.Count);
            EndTrade(trade, "The trade failed: a bag is full.");
            return;
        }
        foreach (var i in a.Items) cb.Add(i.Key, i.Count);
        foreach (var i in b.Items) ca.Add(i.Key, i.Count);
        ca.Gold += b.Gold - a.Gold;
        cb.Gold += a.Gold - b.Gold;
        EndTrade(trade, "Trade completed.");
        PushState(a.Who);
        PushState(b.Who);
    }

    /// <summary>Closes a trade on both sides with a message.</summary>
    private static void EndTrade(Trade trade, string message)
    {
        foreach (var side in trade.Sides)
        {
            side.Who.Trade = null;
            side.Who.Send(new StcTradeStatePacket { Open = false, Partner = trade.Other(side.Who).Who.Character?.Name ?? "", Message = message });
        }
    }

    /// <summary>Sends both sides the trade as each sees it.</summary>
    private static void SendTrade(Trade trade)
    {
        static TradeSideDto Dto(TradeSide t) => new()
        {
            Items = t.Items.Select(i => new TradeItemDto { Key = i.Key, Count = i.Count }).ToList(),
            Gold = t.Gold, Locked = t.Locked, Confirmed = t.Confirmed,
        };
        foreach (var side in trade.Sides)
        {
            var other = trade.Other(side.Who);
            side.Who.Send(new StcTradeStatePacket
            {
                Open = true, Partner = other.Who.Character?.Name ?? "", Mine = Dto(side), Theirs = Dto(other),
            });
        }
    }
}
