/*
 * Exercises the in-world requests end to end: shopping, equipping, the weapon-driven kit slot,
 * quests, trading, crafting and parties. Each test has one LocalServer, since xUnit builds a new
 * instance per test, and real GameClients talking to it. Enter signs a client in and brings a
 * character into the world, Pump advances every client in real time until a condition holds, and
 * OnHost runs setup such as gold or position on the host's thread and waits for it. A typical test
 * sends a request, pumps until the inventory, gold or a system message changes, then asserts on
 * the client's copy of the character.
 */
using System.Diagnostics;
using Cross_platform.Game.App;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>The server stand-in's answers to the in-world requests, through LocalServer and real GameClients over loopback.</summary>
public sealed class ServerRequestsTests : IDisposable
{
    private readonly LocalServer _server;
    /// <summary>
    /// Holds every client Enter creates. Pump updates all of them on each pass, so one client's
    /// traffic keeps flowing while a test waits on another. Dispose closes them before the server.
    /// </summary>
    private readonly List<GameClient> _clients = new();

    public ServerRequestsTests()
    {
        // The local server's data folder is removed before the server is built, so each test
        // starts without accounts or characters saved by an earlier run.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeatherVeins", "local-server");
        if (Directory.Exists(dataDir)) Directory.Delete(dataDir, recursive: true);
        _server = new LocalServer(null, fixedStart: true);
    }

    public void Dispose()
    {
        foreach (var c in _clients) c.Dispose();
        _server.Dispose();
    }

    /// <summary>Updates every client in real time until <paramref name="until"/> holds.</summary>
    private void Pump(Func<bool> until, int ms = 10000)
    {
        // Passes real elapsed time as each frame's delta. For example, if the previous pass ended
        // at 0.005 s and this one wakes at 0.012 s, every client gets 0.007 s. The 5 ms sleep
        // leaves the host's thread time to answer. A condition still false after ms milliseconds
        // throws TimeoutException.
        var sw = Stopwatch.StartNew();
        double last = 0;
        while (!until())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
            Thread.Sleep(5);
            double now = sw.Elapsed.TotalSeconds;
            // Every update feeds an empty input for the tick number it is given, so characters
            // stand still while requests are exchanged.
            foreach (var c in _clients) c.Update(now - last, t => InputCmd.Empty((uint)t));
            last = now;
        }
    }

    /// <summary>A new character in the world, and the system messages it gets.</summary>
    private (GameClient C, List<string> Notices) Enter(string name)
    {
        var c = new GameClient(_server.Connect());
        _clients.Add(c);
        var notices = new List<string>();
        c.SystemMessage += notices.Add;
        // The roster answer decides the next step. An empty list creates a Knight with the given
        // name. A non-empty one selects its first character, which is how the freshly created
        // character is entered once the roster comes back.
        c.CharacterList += list =>
        {
            if (list.Count == 0) c.CreateCharacter(name, VocationId.Knight, 0);
            else c.SelectCharacter(list[0].CharacterId);
        };
        Pump(() => c.Phase == ClientPhase.AwaitingLogin);
        // The account name is the character name lowercased.
        c.Login(name.ToLowerInvariant(), "pw");
        Pump(() => c.Phase == ClientPhase.InWorld && c.Character != null);
        return (c, notices);
    }

    /// <summary>Runs on the host's thread and waits for it.</summary>
    private void OnHost(Action<Cross_platform.Server.ServerHost> action)
    {
        bool done = false;
        // The flag is set only after the action has run on the host's thread, so OnHost returns
        // once the change is in place. Clients keep being pumped meanwhile.
        _server.Host.Post(h => { action(h); done = true; });
        Pump(() => done);
    }

    /// <summary>Stands the client's character beside the NPC of that archetype and returns the NPC's id.</summary>
    private uint StandBy(GameClient c, string npcKey)
    {
        uint npc = 0;
        OnHost(h =>
        {
            // First throws if the zone holds no NPC whose archetype key matches. With several
            // matches, the first in entity order is used.
            var n = h.Zone.World.Entities.First(e => e.Kind == EntityKind.Npc && Archetypes.Get(e.Archetype)?.Key == npcKey);
            // Replacing the mover puts the character 1.5 m along X and 0.05 m above the NPC, so
            // the requests that follow are made from beside it.
            h.Zone.World.Get(c.LocalId)!.Mover = MoverState.At(n.Position + new System.Numerics.Vector3(1.5f, 0.05f, 0f));
            npc = n.Id;
        });
        return npc;
    }

    private void SetGold(GameClient c, int gold) =>
        OnHost(h => h.Sessions.First(s => s.Entity?.Id == c.LocalId).Character!.Gold = gold);

    /// <summary>
    /// Sums Count over all inventory entries with that id, so an item split across stacks gives one
    /// total. The result is zero when there are none.
    /// </summary>
    private static int Count(GameClient c, string key) => c.Character!.Inventory.Where(i => i.Id == key).Sum(i => i.Count);

    [Fact]
    public void Shop_Buy_ThenSell_MovesGoldAndItems_AndRefusesWhatYouCannotAfford()
    {
        var (c, notices) = Enter("Shopper");
        SetGold(c, 100);
        uint smith = StandBy(c, "blacksmith");
        StcShopOpenPacket? shop = null;
        c.ShopOpened += p => shop = p;
        c.OpenShop(smith);
        Pump(() => shop != null);
        // Worked numbers for the rest of the test: 100 gold buys the helm at 36, leaving 64. Two
        // swords cost 96, more than 64. Selling the helm then pays 12, leaving 76.
        Assert.Equal(36, shop!.Items.Single(i => i.ItemKey == "iron_helm").BuyPrice);

        c.ShopBuy(shop.ShopId, "iron_helm", 1);
        Pump(() => Count(c, "iron_helm") == 1);
        Assert.Equal(64, c.Character!.Gold);

        notices.Clear();
        c.ShopBuy(shop.ShopId, "iron_sword", 2);    // 96 gold
        // A refused purchase changes nothing in the inventory, so the system message is what marks
        // that the answer has arrived.
        Pump(() => notices.Count > 0);
        Assert.Equal(0, Count(c, "iron_sword"));

        c.ShopSell(shop.ShopId, "iron_helm", 1);
        Pump(() => Count(c, "iron_helm") == 0);
        Assert.Equal(64 + 12, c.Character!.Gold);
    }

    [Fact]
    public void Equip_ThenUnequip_ReturnsTheItemToTheBag_AndGearAboveYourLevelIsRefused()
    {
        var (c, notices) = Enter("Dresser");
        c.Chat("/give travel_boots 1");
        c.Chat("/give drakescale_boots 1");
        // The test equips travel_boots as soon as the second given item shows, relying on both
        // /give commands having been handled by then.
        Pump(() => Count(c, "drakescale_boots") == 1);

        c.EquipItem("travel_boots");
        // Equipping moves the boots out of the bag into the Feet slot, so the bag count drops to
        // zero.
        Pump(() => c.Character!.EquippedItems.ContainsKey((int)EquipmentSlot.Feet));
        Assert.Equal("travel_boots", c.Character!.EquippedItems[(int)EquipmentSlot.Feet].Id);
        Assert.Equal(0, Count(c, "travel_boots"));

        notices.Clear();
        c.EquipItem("drakescale_boots");            // level 14
        // The refusal arrives as a system message and leaves the boots already worn in place.
        Pump(() => notices.Count > 0);
        Assert.Equal("travel_boots", c.Character!.EquippedItems[(int)EquipmentSlot.Feet].Id);

        c.UnequipItem(EquipmentSlot.Feet);
        Pump(() => !c.Character!.EquippedItems.ContainsKey((int)EquipmentSlot.Feet));
        Assert.Equal(1, Count(c, "travel_boots"));
    }

    [Fact]
    public void KitSlot0_FollowsTheWornWeapon_AndUnequippingGivesBackTheKitsOwn()
    {
        var (c, _) = Enter("Swapper");
        // Kit slot 0 is the basic attack. Before any weapon it is the Knight archetype's own. With
        // the bow equipped it is the bow's BasicAttack, and emptying the Hands slot restores the
        // archetype's entry.
        ushort own = Archetypes.Get(Archetypes.ForVocation(VocationId.Knight))!.Kit[0];
        Assert.Equal(own, c.LocalKit[0]);
        c.Chat("/give hunters_bow 1");
        Pump(() => Count(c, "hunters_bow") == 1);

        c.EquipItem("hunters_bow");
        Pump(() => c.Character!.EquippedItems.ContainsKey((int)EquipmentSlot.Hands));
        Assert.Equal(Items.Get("hunters_bow")!.BasicAttack, c.LocalKit[0]);

        c.UnequipItem(EquipmentSlot.Hands);
        Pump(() => !c.Character!.EquippedItems.ContainsKey((int)EquipmentSlot.Hands));
        Assert.Equal(own, c.LocalKit[0]);
    }

    [Fact]
    public void Quest_Accepted_TalkedThrough_AndTurnedIn_PaysItsReward()
    {
        var (c, _) = Enter("Errand");
        StcNpcDialogPacket? dialog = null;
        c.NpcDialogOpened += d => dialog = d;
        uint keeper = StandBy(c, "keeper");
        c.InteractNpc(keeper);
        Pump(() => dialog != null);
        Assert.Contains("meet_the_merchant", dialog!.Available);

        c.AcceptQuest(keeper, "meet_the_merchant");
        Pump(() => c.Character!.ActiveQuests.Any(q => q.QuestId == "meet_the_merchant"));

        dialog = null;
        c.InteractNpc(StandBy(c, "blacksmith"));
        // Talking to the blacksmith with the quest active advances the first objective, keyed "0",
        // to 1. The condition waits for both the dialog and that progress.
        Pump(() => dialog != null && c.Character!.ActiveQuests[0].ObjectiveProgress["0"] == 1);

        dialog = null;
        c.InteractNpc(StandBy(c, "keeper"));
        Pump(() => dialog != null);
        Assert.Contains("meet_the_merchant", dialog!.Ready);
        c.TurnInQuest(keeper, "meet_the_merchant");
        Pump(() => c.Character!.CompletedQuestIds.Contains("meet_the_merchant"));
        Assert.Empty(c.Character!.ActiveQuests);
        // These are the expected totals after the reward: 10 gold, 50 XP and two minor_elixir in
        // the bag.
        Assert.Equal(10, c.Character.Gold);
        Assert.Equal(50, c.Character.CurrentXP);
        Assert.Equal(2, Count(c, "minor_elixir"));
    }

    [Fact]
    public void Trade_BetweenTwoClients_SwapsItemsAndGold_AndCloses()
    {
        var (a, _) = Enter("Seller");
        var (b, _) = Enter("Buyer");
        // The buyer answers a trade invite with /trade accept and anything else with /decline.
        // That way the seller's /trade request opens the window on both sides without further
        // steps.
        b.InviteReceived += inv => b.Chat(inv.Kind == InviteKind.Trade ? "/trade accept" : "/decline");
        a.Chat("/give minor_elixir 3");
        SetGold(b, 50);
        a.Chat("/trade Buyer");
        Pump(() => a.Trade != null && b.Trade != null);

        a.SendTrade(TradeAction.SetOffer, new[] { ("minor_elixir", 2) });
        b.SendTrade(TradeAction.SetOffer, null, 30);
        // Locking waits until the seller sees the buyer's 30 gold and its own single offered
        // stack, so both offers are in place before they are fixed.
        Pump(() => a.Trade!.Theirs.Gold == 30 && a.Trade.Mine.Items.Count == 1);
        a.SendTrade(TradeAction.Lock);
        b.SendTrade(TradeAction.Lock);
        Pump(() => a.Trade!.Mine.Locked && a.Trade.Theirs.Locked);
        a.SendTrade(TradeAction.Accept);
        b.SendTrade(TradeAction.Accept);
        // After the swap, the buyer holds the 2 offered elixirs and the seller keeps 1 of its 3.
        // Gold is awaited separately, ending at 30 for the seller and 50 - 30 = 20 for the buyer.
        Pump(() => a.Trade == null && b.Trade == null && Count(b, "minor_elixir") == 2 && Count(a, "minor_elixir") == 1);
        Pump(() => a.Character!.Gold == 30);
        Assert.Equal(20, b.Character!.Gold);
    }

    [Fact]
    public void Craft_ConsumesItsIngredients_AndIsRefusedWithoutThem()
    {
        var (c, notices) = Enter("Brewer");
        notices.Clear();
        c.Chat("/craft craft_elixir_batch 1");
        // With no ingredients the craft is refused as a system message and the bag stays empty.
        Pump(() => notices.Count > 0);
        Assert.Empty(c.Character!.Inventory);

        c.Chat("/give spirit_dust 3");
        c.Chat("/craft craft_elixir_batch 1");
        // From 3 spirit_dust the recipe yields 3 minor_elixir and leaves 1 dust, so one craft used
        // 2.
        Pump(() => Count(c, "minor_elixir") == 3);
        Assert.Equal(1, Count(c, "spirit_dust"));
    }

    [Fact]
    public void PartyInvite_Accepted_ShowsBothInEachRoster_AndLeavingClearsIt()
    {
        var (a, _) = Enter("Leader");
        var (b, _) = Enter("Follower");
        b.InviteReceived += inv => b.Chat(inv.Kind == InviteKind.Party ? "/accept" : "/decline");
        a.Chat("/invite Follower");
        // Once the invite is accepted, both rosters list both members. The inviter is the leader,
        // and the other member's entry carries a positive MaxHp.
        Pump(() => a.PartyRoster.Count == 2 && b.PartyRoster.Count == 2);
        Assert.Contains(a.PartyRoster, m => m.Name == "Follower" && m.MaxHp > 0 && !m.IsLeader);
        Assert.Contains(b.PartyRoster, m => m.Name == "Leader" && m.IsLeader);

        a.Chat("/leave");
        // The leader's /leave empties both rosters, not only the leader's.
        Pump(() => a.PartyRoster.Count == 0 && b.PartyRoster.Count == 0);
    }
}
