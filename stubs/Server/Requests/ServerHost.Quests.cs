// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using Cross_platform.Server.Database;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;

namespace Cross_platform.Server;

/// <summary>NPC dialog and quests: offering, accepting, progress, turning in and abandoning.</summary>
public sealed partial class ServerHost
{
    /// <summary>Talking to an NPC counts for Talk objectives, then opens its dialog.</summary>
    private void TalkTo(Session s, uint npcId)
    {
        if (NpcNear(s, npcId) is not { } n) return;
        var c = s.Character!;
        bool progressed = false;
        foreach (var q in c.ActiveQuests)
        {
            var def = Quests.Get(q.QuestId);
            for (int i = 0; def != null && i < def.Objectives.Length && i < q.Progress.Length; i++)
                if (def.Objectives[i] is { Type: QuestObjectiveType.Talk } o && o.Target == n.Def.Key && q.Progress[i] < o.Count)
                {
                    q.Progress[i]++;
                    progressed = true;
                }
        }
        if (progressed) PushState(s);
        s.Send(Dialog(c, npcId, n.Def));
    }

    /// <summary>What an NPC has for this character: quests to turn in, to take and under way, and its shop.</summary>
    private static StcNpcDialogPacket Dialog(CharacterRecord c, uint npcId, ArchetypeDef npc)
    {
        var mine = Quests.OfferedBy(npc.Key).ToList();
        var active = mine.Where(q => c.ActiveQuests.Any(a => a.QuestId == q.Id)).ToList();
        var ready = active.Where(q => Done(c, q)).Select(q => q.Id).ToList();
        var available = mine.Where(q => CannotAccept(c, q) == null).Select(q => q.Id).ToList();
        return new StcNpcDialogPacket
        {
            NpcId = npcId, ArchetypeKey = npc.Key, Name = npc.DisplayName,
            Greeting = ready.Count > 0 ? "You're back. Let's see what you have."
                : available.Count > 0 ? "Well met, traveller. I could use a hand."
                : npc.ShopId.Length > 0 ? "Looking to buy or sell?"
                : "Safe travels.",
            Ready = ready,
            Available = available,
            InProgress = active.Select(q => q.Id).Except(ready).ToList(),
            HasShop = npc.ShopId.Length > 0,
        };
    }

    /// <summary>Why the character cannot take a quest now; null when it can.</summary>
    private static string? CannotAccept(CharacterRecord c, QuestDef q) =>
        c.ActiveQuests.Any(a => a.QuestId == q.Id) ? "You are already on that quest."
        : c.CompletedQuests.Contains(q.Id) ? "You have done that quest."
        : c.Level < q.RequiredLevel ? $"You need level {q.RequiredLevel} for that quest."
        : q.RequiresQuestId.Length > 0 && !c.CompletedQuests.Contains(q.RequiresQuestId) ? "You are not ready for that quest yet."
        : null;

    /// <summary>Takes a quest (from its giver, or by /quest accept).</summary>
    private void AcceptQuest(Session s, string questId)
    {
        var c = s.Character!;
        if (Quests.Get(questId) is not { } q)
        {
            s.SendSystem($"There is no quest {questId}.");
            return;
        }
        if (CannotAccept(c, q) is { } why)
        {
            s.SendSystem(why);
            return;
        }
        c.ActiveQuests.Add(new QuestProgress { QuestId = q.Id, Progress = new int[q.Objectives.Length] });
        s.SendSystem($"Quest accepted: {q.Name}");
        PushState(s);
    }

    private void AcceptQuestAt(Session s, uint npcId, string questId)
    {
        if (NpcNear(s, npcId) is not { } n || Quests.Get(questId)?.GiverNpcKey != n.Def.Key) return;
        AcceptQuest(s, questId);
        s.Send(Dialog(s.Character!, npcId, n.Def));
    }

    /// <summary>Hands a finished quest in at its giver: takes what it asked to gather and pays its rewards.</summary>
    private void TurnInQuest(Session s, uint npcId, string questId)
    {
        var c = s.Character!;
        if (NpcNear(s, npcId) is not { } n || Quests.Get(questId) is not { } q || q.GiverNpcKey != n.Def.Key
            || c.ActiveQuests.FirstOrDefault(a => a.QuestId == questId) is not { } active) return;
        if (!Done(c, q))
        {
            s.SendSystem("That quest is not finished.");
            return;
        }
        var gathered = q.Objectives.Where(o => o.Type == QuestObjectiveType.Gather).ToList();
        foreach (var o in gathered) c.Remove(o.Target, o.Count);
        if (!c.CanAdd(q.ItemRewards.Select(r => (r.ItemId, r.Count))))
        {
            foreach (var o in gathered) c.Add(o.Target, o.Count);
            s.SendSystem("Make room in your bag first.");
            return;
        }
        foreach (var r in q.ItemRewards) c.Add(r.ItemId, r.Count);
        c.Gold += q.GoldReward;
        c.ActiveQuests.Remove(active);
        c.CompletedQuests.Add(q.Id);
        s.Zone!.World.GiveXp(s.Entity!, q.XpReward);
        s.SendSystem($"Quest complete: {q.Name}");
        PushState(s);
        s.Send(Dialog(c, npcId, n.Def));
    }

    private void AbandonQuest(Session s, string questId)
    {
        if (s.Character!.ActiveQuests.RemoveAll(a => a.QuestId == questId) == 0)
        {
            s.SendSystem("You are not on that quest.");
            return;
        }
        PushState(s);
    }

    /// <summary>How far each objective of an active quest has come; gathering counts what the bag holds.</summary>
    private static int[] Progress(CharacterRecord c, QuestProgress q)
    {
        var def = Quests.Get(q.QuestId);
        if (def == null) return q.Progress;
        return def.Objectives.Select((o, i) => o.Type == QuestObjectiveType.Gather
            ? Math.Min(c.CountOf(o.Target), o.Count)
            : i < q.Progress.Length ? q.Progress[i] : 0).ToArray();
    }

    /// <summary>Whether every objective of an active quest is met.</summary>
    private static bool Done(CharacterRecord c, QuestDef q)
    {
        var active = c.ActiveQuests.FirstOrDefault(a => a.QuestId == q.Id);
        return active != null && Progress(c, active).Zip(q.Objectives).All(p => p.First >= p.Second.Count);
    }
}
