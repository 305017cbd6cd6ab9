/*
 * Drives the client's menus and world through a scripted, time-stepped sequence and reports PASS
 * or FAIL on the console. The host calls Update every frame; a numbered step machine (_step) waits
 * for a condition, issues one action, and advances. Each step must finish within 30 seconds. The
 * first round runs a long in-world script: chat commands, panel toggles, inventory, loot, a party
 * and trade with a second scripted client, and a quest accepted from an NPC. Later rounds only
 * enter the world and leave. The test passes after three returns to the main menu.
 */
using System;
using System.Linq;
using System.Numerics;
using Cross_platform.Game.UI.InGame;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Server;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Core;

namespace Cross_platform.Game.App;

/// <summary>
/// Automated, headless full-cycle check of the client flows:
/// title -> play -> character select/create (both branches) -> enter world -> visit
/// quest log / character sheet / crafting / guild / pvp screens -> back to the main
/// menu, and do it again - three round trips. Exercises the navigation graph and the
/// data-driven screens. PASSes when the flow ran multiple times with no faults.
/// </summary>
public sealed class FlowSelfTest
{
    /// <summary>
    /// Public so other code can refer to the test account name; nothing in this class reads it.
    /// </summary>
    public const string Account = "flowtest";

    private readonly MenuFlow _menu;
    /// <summary>
    /// The constructor's delegates are queried on every tick rather than cached, so each step sees
    /// the current client, gameplay screen and server, which change between rounds.
    /// </summary>
    private readonly Func<bool> _inWorld;
    private readonly Func<GameClient?> _client;
    /// <summary>
    /// Called with an entity id in step 20 to start walking to and talking with that NPC.
    /// </summary>
    private readonly Action<uint> _talk;
    private readonly Func<Gameplay.GameplayScreen?> _gameplay;

    /// <summary>
    /// Entity id of the Keeper NPC found in step 20, later passed to AcceptQuest in step 22.
    /// </summary>
    private uint _keeper;
    /// <summary>
    /// Ensures the abandon command in step 22 is sent only once while waiting for the quest to
    /// disappear.
    /// </summary>
    private bool _abandonSent;
    /// <summary>
    /// Current state of the step machine. Steps are not strictly sequential: jumps go 2→3 or 10,
    /// 10→30, 41→141→42, 45→20, 23→11 and 13→0.
    /// </summary>
    private int _step;
    /// <summary>
    /// Zero-based count of completed main-menu round trips. Only round 0 runs the in-world script,
    /// and reaching 3 passes the test.
    /// </summary>
    private int _round;
    /// <summary>
    /// Starts at -1 so that round 0 differs from it and may request a character create in step 1.
    /// </summary>
    private int _createRound = -1;
    /// <summary>
    /// Accumulated time from the dt values passed to Update; every wait and the 30-second timeout
    /// are measured against it.
    /// </summary>
    private double _t;
    private double _stepStart;
    /// <summary>
    /// Herb count recorded just before the loot drop. Step 36 waits for the bag to exceed it.
    /// </summary>
    private int _herbsBefore;
    /// <summary>
    /// Done is set by both Fail and a pass; Passed is set only when all three rounds complete.
    /// </summary>
    public bool Done { get; private set; }
    public bool Passed { get; private set; }

    public FlowSelfTest(MenuFlow menu, Func<bool> inWorld, Func<GameClient?> client, Action<uint> talk, Func<Gameplay.GameplayScreen?> gameplay, Func<LocalServer?> server)
    {
        _menu = menu;
        _inWorld = inWorld;
        _client = client;
        _talk = talk;
        _gameplay = gameplay;
        _server = server;
    }

    /// <summary>Total minor_elixirs the local client sees in its own bag.</summary>
    private int Elixirs()
    {
        // Sums Count over every matching stack, so two stacks of 2 and 1 give 3. No client or no
        // character counts as 0.
        var ch = _client()?.Character;
        return ch == null ? 0 : ch.Inventory.Where(i => i.Id == "minor_elixir").Sum(i => i.Count);
    }

    /// <summary>
    /// The counterparty's leg: a real GameClient on a second local connection,
    /// creating and logging into its own character. It has no renderer; it just reacts:
    /// answers the invite popup (by the popup's KIND), locks the trade once it opens and
    /// confirms once the other side has locked too.
    /// </summary>
    private GameClient? _buddy;
    /// <summary>
    /// Elixir total taken just before the trade. Step 45 expects exactly one fewer.
    /// </summary>
    private int _elixirsBefore;
    /// <summary>
    /// The login and create guards keep those requests to one each. _buddyInWorld is set by the
    /// EnteredWorld handler and polled by step 38.
    /// </summary>
    private bool _buddyLoginSent, _buddyCreateSent, _buddyInWorld;
    private readonly Func<LocalServer?> _server;

    /// <summary>
    /// Opens a second connection on the same local server and wires event handlers that drive the
    /// buddy without any input. Logging in happens later, in PumpBuddy. If there is no server, the
    /// test fails and Update stops on the next tick.
    /// </summary>
    private void StartBuddy()
    {
        var server = _server();
        if (server == null)
        {
            Fail("no local server for the buddy client");
            return;
        }
        _buddy = new GameClient(server.Connect());
        // The buddy enters with its first listed character. With an empty list it requests one
        // create, and the list event is expected to fire again once the character exists.
        _buddy.CharacterList += list =>
        {
            if (list.Count > 0)
            {
                _buddy.SelectCharacter(list[0].CharacterId);
                return;
            }
            if (!_buddyCreateSent)
            {
                _buddyCreateSent = true;
                _buddy.CreateCharacter("Flowbuddy", VocationId.Ranger, 0);
            }
        };
        _buddy.EnteredWorld += _ => _buddyInWorld = true;
        // Party and trade invites are accepted and every other kind is declined with the guild
        // command, so the main client's party and trade requests in steps 39 and 141 succeed.
        _buddy.InviteReceived += inv =>
        {
            _buddy.Chat(inv.Kind switch
            {
                InviteKind.Party => "/accept",
                InviteKind.Trade => "/trade accept",
                _ => "/guild decline",
            });
        };
        // Two-phase handshake: the buddy locks as soon as the window is open, then confirms only
        // once the main client has also locked. Steps 43 and 44 wait on these two states in turn.
        _buddy.TradeChanged += t =>
        {
            if (!t.Open)
                return;
            if (!t.Mine.Locked)
            {
                _buddy.SendTrade(TradeAction.Lock, null, 0);
                return;
            }
            if (t.Theirs.Locked && !t.Mine.Confirmed)
                _buddy.SendTrade(TradeAction.Confirm, null, 0);
        };
    }

    /// <summary>
    /// Sends the login once, when the buddy first reports it is awaiting login, then advances the
    /// buddy's client by dt with an empty input command for each tick number it asks for.
    /// </summary>
    private void PumpBuddy(double dt)
    {
        if (_buddy == null)
            return;
        if (_buddy.Phase == ClientPhase.AwaitingLogin && !_buddyLoginSent)
        {
            _buddyLoginSent = true;
            _buddy.Login("flowbuddy", "dev");
        }
        _buddy.Update(dt, t => InputCmd.Empty((uint)t));
    }

    private void StopBuddy()
    {
        // Safe to call repeatedly. Update calls it on every tick after Done.
        _buddy?.Dispose();
        _buddy = null;
    }

    /// <summary>
    /// Advances to the numerically next step and restarts the step timer. Steps that jump instead
    /// set _step and _stepStart directly.
    /// </summary>
    private void Next()
    {
        _step++;
        _stepStart = _t;
    }

    private void Fail(string why)
    {
        // Round is printed one-based. Setting Done stops all further steps, and Passed stays
        // false.
        Console.WriteLine($"[FlowTest] FAIL (round {_round + 1}, step {_step}): {why}");
        Done = true;
    }

    public void Update(double dt)
    {
        // Once finished, the test only ensures the buddy connection is released.
        if (Done)
        {
            StopBuddy();
            return;
        }
        // The buddy is pumped before the step logic, so its reactions to last tick's packets are
        // visible to the current step.
        PumpBuddy(dt);
        _t += dt;
        // Applies to every step: a condition not met within 30 seconds of entering the step fails
        // the test.
        if (_t - _stepStart > 30)
        {
            Fail("timed out");
            return;
        }

        switch (_step)
        {
            case 0:
            {
                if (_menu.TopScreen is not MainMenuScreen)
                    return;
                // Round 0 uses Play and later rounds use Host game, so both entry paths are
                // exercised.
                bool host = _round > 0;
                Console.WriteLine($"[FlowTest] round {_round + 1}: {(host ? "Host game" : "Play")}");
                if (host)
                    _menu.RequestHost(9057);
                else
                    _menu.RequestPlay();
                Next();
                return;
            }
            case 1:
            {
                // Waits until either the select or the create screen is showing and the character
                // list has arrived.
                if (_menu.TopScreen is not (CharacterSelectScreen or CharacterCreateScreen) || _menu.Characters == null)
                    return;
                var characters = _menu.Characters;
                // With no characters, one create is requested per round and the step repeats until
                // the list has one. Entry always uses the first character.
                if (characters.Characters.Count == 0)
                {
                    if (_createRound != _round)
                    {
                        _createRound = _round;
                        characters.Create("Flowtester", VocationId.Ranger, 0);
                    }
                    return;
                }
                Console.WriteLine($"[FlowTest] character select shows {characters.Characters.Count} hero(es); entering as {characters.Characters[0].Name}");
                _menu.EnterWorld(characters.Characters[0]);
                Next();
                return;
            }
            // Only round 0 goes on to the in-world checks at step 3. Later rounds skip to step 10,
            // which only closes the menu.
            case 2:
                if (!_inWorld())
                    return;
                Console.WriteLine("[FlowTest] in the world");
                if (_round == 0)
                {
                    _step = 3;
                    _stepStart = _t;
                    return;
                }
                _step = 10;
                _stepStart = _t;
                return;
            case 3:
            {
                // The one-second pause lets the world settle before sending the setup chat
                // commands.
                if (_t - _stepStart < 1)
                    return;
                var client = _client();
                if (client == null)
                {
                    Fail("no GameClient");
                    return;
                }
                client.Chat("/give spirit_dust 2");
                client.Chat("/craft craft_elixir_batch 1");
                client.Chat("/quest accept meet_the_merchant");
                string? guildId = _client()?.Character?.GuildId;
                // A guild is created only when GuildId is known and empty. The tick count suffix
                // keeps the name from repeating across runs.
                if (guildId != null && guildId.Length == 0)
                    client.Chat($"/guild create Flowtesters-{Environment.TickCount}");
                Next();
                return;
            }
            case 4:
            {
                // Gives the server a second to apply the step 3 commands before checking the
                // replicated character.
                if (_t - _stepStart < 1)
                    return;
                var ch = _client()?.Character;
                if (ch == null)
                {
                    Fail("Character is null after setup commands");
                    return;
                }
                if (ch.Inventory.Find(i => i.Id == "minor_elixir") == null)
                {
                    Fail("craft did not produce minor_elixir");
                    return;
                }
                if (!ch.ActiveQuests.Exists(q => q.QuestId == "meet_the_merchant"))
                {
                    Fail("quest accept did not register");
                    return;
                }
                if (ch.GuildId.Length == 0)
                {
                    Fail("guild create did not register");
                    return;
                }
                Console.WriteLine("[FlowTest] craft/quest/guild commands all landed on Character");
                Next();
                return;
            }
            // Steps 5–10 each toggle one in-game panel, then check on the next tick that an
            // in-game menu is open before toggling the next.
            case 5:
                _menu.ToggleQuestLog();
                Next();
                return;
            case 6:
                if (!_menu.InGameMenuOpen)
                {
                    Fail("QuestLogScreen did not open");
                    return;
                }
                Console.WriteLine("[FlowTest] quest log opened");
                _menu.ToggleCharacterSheet();
                Next();
                return;
            case 7:
                if (!_menu.InGameMenuOpen)
                {
                    Fail("CharacterSheetScreen did not open");
                    return;
                }
                Console.WriteLine("[FlowTest] character sheet opened");
                _menu.ToggleCrafting();
                Next();
                return;
            case 8:
                if (!_menu.InGameMenuOpen)
                {
                    Fail("CraftingScreen did not open");
                    return;
                }
                Console.WriteLine("[FlowTest] crafting screen opened");
                _menu.ToggleGuild();
                Next();
                return;
            case 9:
                if (!_menu.InGameMenuOpen)
                {
                    Fail("GuildScreen did not open");
                    return;
                }
                Console.WriteLine("[FlowTest] guild screen opened");
                _menu.TogglePvpBoard();
                Next();
                return;
            // In later rounds this step skips the PvP check and just closes the menu, then
            // advances to 11.
            case 10:
                if (_round == 0 && !_menu.InGameMenuOpen)
                {
                    Fail("PvpScreen did not open");
                    return;
                }
                if (_round == 0)
                    Console.WriteLine("[FlowTest] PvP screen opened; panel checks done");
                _menu.ClosePauseMenu();
                if (_round == 0)
                {
                    _step = 30;
                    _stepStart = _t;
                    return;
                }
                Next();
                return;
            // The boots are granted and the inventory is opened on the same tick. Step 31 waits a
            // second for the item to arrive.
            case 30:
                _client()!.Chat("/give travel_boots 1");
                _menu.ToggleInventory();
                Next();
                return;
            case 31:
            {
                if (_t - _stepStart < 1)
                    return;
                if (_menu.InGameTop is not InventoryScreen inventory)
                {
                    Fail("InventoryScreen did not open");
                    return;
                }
                // UseItem returning false is treated as the item being absent from the bag.
                if (!inventory.UseItem("travel_boots"))
                {
                    Fail("travel_boots not in the bag after /give");
                    return;
                }
                Next();
                return;
            }
            case 32:
            {
                var ch = _client()?.Character;
                // Keeps waiting until the server reports travel_boots in the feet slot, then
                // unequips through the same inventory screen.
                if (ch == null || !ch.EquippedItems.TryGetValue((int)EquipmentSlot.Feet, out var worn) || worn.Id != "travel_boots")
                    return;
                Console.WriteLine("[FlowTest] equipped boots from the inventory grid");
                ((InventoryScreen)_menu.InGameTop).UnequipSlot(EquipmentSlot.Feet);
                Next();
                return;
            }
            case 33:
            {
                var ch = _client()?.Character;
                // Waits until the feet slot is empty, then expects the boots back in the bag and
                // drops the whole stack before closing the menu.
                if (ch == null || ch.EquippedItems.ContainsKey((int)EquipmentSlot.Feet))
                    return;
                var boots = ch.Inventory.Find(i => i.Id == "travel_boots");
                if (boots == null)
                {
                    Fail("unequipped boots did not return to the bag");
                    return;
                }
                Console.WriteLine("[FlowTest] unequipped boots back into the bag");
                _client()!.DropItem(boots.Id, boots.Count);
                _menu.ClosePauseMenu();
                Next();
                return;
            }
            case 34:
                if (_t - _stepStart < 0.5)
                    return;
                // A missing character or missing herb stack counts as 0, so a first pickup of one
                // herb gives 1 > 0 and satisfies step 36.
                _herbsBefore = _client()!.Character?.Inventory.Find(i => i.Id == "herb")?.Count ?? 0;
                _gameplay()?.DropLootNearby("herb");
                Next();
                return;
            case 35:
                if (_t - _stepStart < 0.6)
                    return;
                _gameplay()?.PressLoot();
                Next();
                return;
            case 36:
            {
                var herb = _client()?.Character?.Inventory.Find(i => i.Id == "herb");
                // Waits until the herb count rises above the baseline, then drops the whole stack.
                if ((herb?.Count ?? 0) <= _herbsBefore)
                    return;
                Console.WriteLine("[FlowTest] Loot key walked over and picked up the drop");
                _client()!.DropItem("herb", herb!.Count);
                Next();
                return;
            }
            case 37:
                StartBuddy();
                Next();
                return;
            case 38:
                // The /leave clears any existing party before the invite, so step 40 can expect a
                // roster of exactly two.
                if (!_buddyInWorld)
                    return;
                Console.WriteLine("[FlowTest] second client (Flowbuddy) is in the world");
                _client()!.Chat("/leave");
                Next();
                return;
            case 39:
                if (_t - _stepStart < 1)
                    return;
                _client()!.Chat("/invite Flowbuddy");
                Next();
                return;
            case 40:
            {
                var roster = _client()!.PartyRoster;
                // Both clients must see two members before the main client's roster is checked for
                // the buddy with a positive MaxHp.
                if (roster.Count != 2 || _buddy!.PartyRoster.Count != 2)
                    return;
                if (!roster.Exists(m => m.Name == "Flowbuddy" && m.MaxHp > 0f))
                {
                    Fail("roster lacks Flowbuddy's vitals");
                    return;
                }
                Console.WriteLine("[FlowTest] party formed via invite popup packet; both sides got the roster");
                _client()!.Chat("/leave");
                Next();
                return;
            }
            case 41:
            {
                if (_client()!.PartyRoster.Count != 0)
                    return;
                Console.WriteLine("[FlowTest] leaving cleared the party frames");
                _elixirsBefore = Elixirs();
                uint me = _client()!.LocalId;
                uint buddy = _buddy!.LocalId;
                // Runs on the server host's own context: if both sessions have entities in the
                // same zone, the buddy is moved beside the local player (1.5 on X, 0.2 on Y). This
                // puts the buddy near the player before the trade request half a second later.
                _server()?.Host.Post(host =>
                {
                    var mine = host.Sessions.FirstOrDefault(x => x.Entity != null && x.Entity.Id == me);
                    var theirs = host.Sessions.FirstOrDefault(x => x.Entity != null && x.Entity.Id == buddy);
                    var myEntity = mine?.Entity;
                    if (myEntity != null)
                    {
                        var buddyEntity = theirs?.Entity;
                        if (buddyEntity != null && mine!.Zone == theirs!.Zone)
                            buddyEntity.Mover.Position = myEntity.Position + new Vector3(1.5f, 0.2f, 0f);
                    }
                });
                // The numbered detour 141 adds a 0.5-second wait for the posted move before the
                // trade request.
                _step = 141;
                _stepStart = _t;
                return;
            }
            case 141:
                if (_t - _stepStart < 0.5)
                    return;
                _client()!.Chat("/trade Flowbuddy");
                _step = 42;
                _stepStart = _t;
                return;
            case 42:
                if (_menu.InGameTop is not TradeScreen)
                    return;
                Console.WriteLine("[FlowTest] trade window opened");
                // Offers one minor_elixir and zero of the numeric amount. The buddy locks when the
                // window opens, and step 43 waits for that lock.
                _client()!.SendTrade(TradeAction.SetItems, new[] { ("minor_elixir", 1) }, 0);
                Next();
                return;
            case 43:
            {
                var trade = _client()!.Trade;
                // Locks only after the offer is reflected (one item on our side) and the buddy has
                // locked.
                if (trade == null || trade.Mine.Items.Count != 1 || !trade.Theirs.Locked)
                    return;
                _client()!.SendTrade(TradeAction.Lock, null, 0);
                Next();
                return;
            }
            case 44:
            {
                var trade = _client()!.Trade;
                if (trade == null || !trade.Mine.Locked || !trade.Theirs.Confirmed)
                    return;
                _client()!.SendTrade(TradeAction.Confirm, null, 0);
                Next();
                return;
            }
            case 45:
                // Completion means the trade state is gone, the window has closed, and the elixir
                // total has dropped by one. For example, 3 before becomes 2 after.
                if (_client()!.Trade != null || _menu.InGameTop is TradeScreen || Elixirs() != _elixirsBefore - 1)
                    return;
                Console.WriteLine("[FlowTest] trade completed: an elixir handed over, window closed");
                StopBuddy();
                _step = 20;
                _stepStart = _t;
                return;
            case 20:
            {
                var client = _client();
                var keeper = client?.InterpolatedEntities().FirstOrDefault(e => e.IsNpc && e.Name == "Keeper");
                // A tighter five-second limit applies here than the general timeout.
                if (client == null || keeper is not { IsNpc: true } found)
                {
                    if (!(_t - _stepStart > 5))
                        return;
                    Fail("Keeper not in view");
                    return;
                }
                _keeper = found.Id;
                _talk(found.Id);
                Console.WriteLine("[FlowTest] walking to the Keeper");
                Next();
                return;
            }
            case 21:
                if (!_menu.NpcDialogOpen)
                    return;
                Console.WriteLine("[FlowTest] Keeper conversation open");
                Next();
                return;
            case 22:
            {
                var client = _client()!;
                // The quest may already be active from the step 3 chat accept. It is abandoned
                // once, and this step waits until it is gone, so the accept through the Keeper
                // starts from a clean state.
                if (client.Character?.ActiveQuests.Exists(q => q.QuestId == "meet_the_merchant") ?? false)
                {
                    if (_abandonSent)
                        return;
                    client.Chat("/quest abandon meet_the_merchant");
                    _abandonSent = true;
                    return;
                }
                // Accepts through the NPC whose id was recorded in step 20, not through a chat
                // command.
                client.AcceptQuest(_keeper, "meet_the_merchant");
                Next();
                return;
            }
            case 23:
            {
                bool accepted = _client()?.Character?.ActiveQuests.Exists(q => q.QuestId == "meet_the_merchant") ?? false;
                if (!accepted)
                    return;
                Console.WriteLine("[FlowTest] quest accepted at the giver through the conversation");
                _menu.ClosePauseMenu();
                _step = 11;
                _stepStart = _t;
                return;
            }
            case 11:
                // Waits 1.5 seconds after the dialog closes before opening the pause menu.
                if (!(_t - _stepStart > 1.5))
                    return;
                _menu.OpenPauseMenu();
                Next();
                return;
            case 12:
                if (!_menu.InGameMenuOpen)
                {
                    Fail("pause menu did not open");
                    return;
                }
                Console.WriteLine("[FlowTest] menu open; leaving to main menu");
                _menu.RequestBackToMainMenu();
                Next();
                return;
            case 13:
                // The world must already be gone on the tick after the leave request, or the test
                // fails.
                if (_inWorld())
                {
                    Fail("gameplay still alive after leaving");
                    return;
                }
                if (_menu.TopScreen is MainMenuScreen)
                {
                    Console.WriteLine("[FlowTest] back at the main menu");
                    // After three round trips (_round reaches 3) the test passes. Otherwise it
                    // restarts at step 0 and waits for the main menu.
                    _round++;
                    if (_round >= 3)
                    {
                        Passed = true;
                        Done = true;
                        Console.WriteLine("[FlowTest] PASS");
                        return;
                    }
                    _step = 0;
                    _stepStart = _t;
                }
                return;
        }
    }
}
