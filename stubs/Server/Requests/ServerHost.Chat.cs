// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>Chat: the slash commands, whispers, and plain lines said to everyone in the world.</summary>
public sealed partial class ServerHost
{
    private const int MaxBatch = 100;

    private void OnChat(Session s, string text)
    {
        if (text.Length == 0) return;
        var c = s.Character!;
        if (!text.StartsWith('/'))
        {
            foreach (var o in Sessions.Where(o => o.Entity != null)) o.Send(new StcChatPacket { From = c.Name, Text = text });
            return;
        }
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < words.Length ? words[i] : "";
        string Rest(int i) => string.Join(' ', words.Skip(i));
        int Count(int i) => i >= words.Length ? 1 : int.TryParse(words[i], out var n) && n is > 0 and <= MaxBatch ? n : 0;

        switch (words[0].ToLowerInvariant(), Arg(1).ToLowerInvariant())
        {
            case ("/give", _) when s.SinglePlayer:
                if (Items.Get(Arg(1)) is null || Count(2) == 0) s.SendSystem("Usage: /give ITEM [COUNT]");
                else if (!c.Add(Arg(1), Count(2))) s.SendSystem("Your bag is full.");
                else PushState(s);
                break;
            case ("/craft", _): Craft(s, Arg(1), Count(2)); break;
            case ("/quest", "accept"): AcceptQuest(s, Arg(2)); break;
            case ("/quest", "abandon"): AbandonQuest(s, Arg(2)); break;
            case ("/guild", "create"): CreateGuild(s, Rest(2)); break;
            case ("/guild", "invite"): InviteToGuild(s, Rest(2)); break;
            case ("/guild", "leave"): LeaveGuild(s); break;
            case ("/guild", "accept" or "decline"): AnswerGuildInvite(s, Arg(1).Equals("accept", StringComparison.OrdinalIgnoreCase)); break;
            case ("/invite", _): InviteToParty(s, Arg(1)); break;
            case ("/accept" or "/decline", _): AnswerPartyInvite(s, words[0].Equals("/accept", StringComparison.OrdinalIgnoreCase)); break;
            case ("/leave", _):
                if (s.Party == null) s.SendSystem("You are in no party.");
                else LeaveParty(s);
                break;
            case ("/trade", "accept" or "decline"): AnswerTradeInvite(s, Arg(1).Equals("accept", StringComparison.OrdinalIgnoreCase)); break;
            case ("/trade", _): InviteToTrade(s, Arg(1)); break;
            case ("/stat", _): SpendPoints(s, Arg(1), Count(2)); break;
            case ("/pvp", _):
                s.Entity!.Flags ^= EntityFlags.Pvp;
                s.SendSystem((s.Entity.Flags & EntityFlags.Pvp) != 0 ? "PvP is on." : "PvP is off.");
                break;
            case ("/w", _) when FindSession(Arg(1)) is { } to && words.Length > 2:
                to.Send(new StcChatPacket { From = c.Name + " whispers", Text = Rest(2) });
                s.Send(new StcChatPacket { From = "to " + to.Character!.Name, Text = Rest(2) });
                break;
            case ("/w", _):
                s.SendSystem($"{Arg(1)} is not online.");
                break;
            default:
                s.SendSystem($"Unknown command {words[0]}.");
                break;
        }
    }

    /// <summary>Makes a recipe <paramref name="times"/> times from the bag's ingredients.</summary>
    private void Craft(Session s, string recipeId, int times)
    {
        var c = s.Character!;
        string? error = Recipes.Get(recipeId) is not { } r || times == 0 ? "Usage: /craft RECIPE [COUNT]"
            : c.Level < r.RequiredLevel ? $"You need level {r.RequiredLevel} for that."
            : r.Ingredients.Any(i => c.CountOf(i.ItemId) < i.Count * times) ? "You lack the ingredients."
            : null;
        if (error != null)
        {
            s.SendSystem(error);
            return;
        }
        var recipe = Recipes.Get(recipeId)!;
        foreach (var i in recipe.Ingredients) c.Remove(i.ItemId, i.Count * times);
        if (!c.Add(recipe.ResultItemId, recipe.ResultCount * times))
        {
            foreach (var i in recipe.Ingredients) c.Add(i.ItemId, i.Count * times);
            s.SendSystem("Your bag is full.");
            return;
        }
        s.SendSystem($"You made {recipe.ResultCount * times} {Items.Get(recipe.ResultItemId)?.DisplayName}.");
        PushState(s);
    }

    /// <summary>Spends unspent passive points on a stat (by name or number).</summary>
    private void SpendPoints(Session s, string stat, int points)
    {
        var c = s.Character!;
        if (!Enum.TryParse<PassiveStat>(stat, ignoreCase: true, out var which) || !Enum.IsDefined(which) || points == 0)
        {
            s.SendSystem("Usage: /stat vitality|wisdom|might|fortitude [COUNT]");
            return;
        }
        if (points > c.PassivePoints)
        {
            s.SendSystem("You have not enough points.");
            return;
        }
        c.Passives[(int)which] += points;
        SimWorld.RefreshStats(s.Entity!);
        PushState(s);
    }
}
