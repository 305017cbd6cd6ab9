using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Input;
using Cross_platform.Game.UI;
using Cross_platform.Game.UI.InGame;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;

namespace Cross_platform.Game.App;

/// <summary>
/// Orchestrates the bootstrap-to-play journey. Back-of-screen is the menu stack; front-of-screen is
/// the pause+dialog stack. Escape belongs to the front when it's non-empty; otherwise gameplay gets
/// a chance to use Escape first (abandon pending cast) and only then does Escape reach the pause
/// menu.
/// </summary>
public sealed class MenuFlow : IDisposable
{
    public UiContext Ui { get; }
    private readonly ScreenStack _menu;
    private readonly ScreenStack _inGame;

    private readonly InputSystem? _gameInput;

    public event Action? PlayRequested;
    public event Action<int>? HostRequested;
    /// <summary>The user dialled a server. The game client does the rest.</summary>
    public event Action<string, int>? JoinRequested;
    /// <summary>
    /// Menu-only navigation. Distinct from <see cref="QuitRequested"/> so the host can route a
    /// fatal "Back to Main Menu" to a graceful close (which guarantees the server flushes the
    /// character's final state cookie before the connection is released) instead of tearing the
    /// client down.
    /// </summary>
    public event Action? BackToMainMenuRequested;
    public event Action? QuitRequested;

    /// <summary>Game1 draws its own world to match the menu; if null we use a bare background.</summary>
    public Action<GameTime>? DrawBackground { get; set; }
    public IPreviewRenderer? Preview { get; set; }

    private readonly MenuBackground _bg = new MenuBackground(120, 7);

    public Updater Updater { get; } = new();

    private string _user = "player", _password = "dev";
    private string _banner = "";    // shown on the first screen that appears
    private GameClient? _client;
    private GameClientCharacterService? _chars;
    /// <summary>Direct (bootstrap) path keeps its own service; the session one is for online.</summary>
    private ICharacterService? _charsOverride;
    private bool _automatic;
    private bool _loginSent, _autoCreateSent, _entering;
    private string? _passwordHash;
    private CharacterSelectScreen? _select;
    private OnlineSession? _online;
    private Task<AccountApi.Result<AccountApi.SignIn>>? _ticketFetch;
    private string? _reconnectCharacterId;

    /// <summary>The signed-in online account. Present only on the online (launcher) path.</summary>
    public sealed class OnlineSession
    {
        public required AccountApi Api;
        public required string RefreshToken;
        public required string Account;
        public string? Ticket;
    }

    public ICharacterService? Characters => _chars ?? _charsOverride;
    public bool InGameMenuOpen => _inGame.Count > 0;
    public bool NpcDialogOpen => _inGame.Top is NpcDialogScreen;

    public UiScreen? InGameTop => _inGame.Top;
    /// <summary>True when a screen or the chat box wants the next key; Game1 ignores hotkeys while set.</summary>
    public bool CapturesGameplayInput => InGameMenuOpen || Chat.CapturesKeyboard;
    private readonly AudioSystem? _audio;
    public ChatBox Chat { get; } = new();

    /// <summary>The last tick's game time, for controls that draw outside the menu stack
    /// (the in-game chat box, the help overlay) and need it for their animations.</summary>
    public GameTime LastGameTime { get; private set; } = new();

    public MenuFlow(GraphicsDevice gd, InputSystem? gameInput, AudioSystem? audio)
    {
        Ui = new UiContext(gd);
        _menu = new ScreenStack(Ui);
        _inGame = new ScreenStack(Ui);
        _gameInput = gameInput;
        _audio = audio;

        Ui.Sound = cue => _audio?.Play(cue);
        Ui.UserScale = SettingsStore.Current.UiScale;
        SettingsStore.Changed += OnSettings;

        Chat.OnSend = t => _client?.Chat(t);
    }

    private void OnSettings(GameSettings s, SettingsArea _) => Ui.UserScale = s.UiScale;

    /// <summary>Push onto the menu stack below the dialogs (the settings screen from the pause menu).</summary>
    public void Push(UiScreen s) => _menu.Push(s);

    /// <summary>Push onto the in-game stack (the pause menu and its child screens).</summary>
    public void PushInGame(UiScreen s) => _inGame.Push(s);

    public UiScreen? TopScreen => _menu.Top;

    public void RequestBackToMainMenu() { BackToMainMenuRequested?.Invoke(); }

    public void RequestQuit() { QuitRequested?.Invoke(); }

    /// <summary>First screen. With the updater enabled this precedes the main menu; without, unchanged.</summary>
    public void ShowStartup()
    {
        if (!Updater.Enabled) { ShowMainMenu(); return; }
        _menu.Reset(new UpdateScreen(this, Updater, ShowMainMenu));
        _audio?.Music.Play("menu", loop: false);
    }

    public void ShowMainMenu()
    {
        DetachSelect();
        _inGame.Clear();
        _menu.Reset(new MainMenuScreen(this));
        _audio?.Music.Play("menu", loop: false);
    }

    /// <summary>Retitle the current loading screen if that's what's up, else reset onto a fresh one.</summary>
    public void ShowLoading(string status, bool cancellable = true)
    {
        // Reusing the loading screen that is already up avoids a reset, so a chain of status
        // changes does not restart the screen.
        if (_menu.Top is LoadingScreen l) { l.Status = status; l.Cancellable = cancellable; return; }
        DetachSelect();
        _menu.Reset(new LoadingScreen(this, status) { Cancellable = cancellable });
    }

    public void Fail(string title, string message)
    {
        // Take the client down first so a "Back to Main Menu" press routes to the main-menu branch
        // of QuitRequested (which closes the connection cleanly, letting the server's final-state
        // cookie land) instead of tearing the whole app down.
        BackToMainMenuRequested?.Invoke();
        // Resets to the main menu only when it is not already up, so the fatal dialog always sits
        // over the main menu.
        if (_menu.Top is not MainMenuScreen) ShowMainMenu();
        _menu.Push(new MessageDialog(this, title, message, null, error: true));
    }

    public void ShowMessage(string title, string message, bool inGame = false)
    {
        var d = new MessageDialog(this, title, message, null, error: false);
        if (inGame) _inGame.Push(d); else _menu.Push(d);
    }

    public void OpenPauseMenu()
    {
        if (_inGame.Count == 0)
            _inGame.Push(new PauseMenu(this));
    }

    public void ClosePauseMenu() => _inGame.Clear();

    public void ToggleInventory()
    {
        if (_client == null) return;
        // Toggling closes the whole in-game stack, not just the inventory, since at most one panel
        // is open at a time.
        if (_inGame.Any<InventoryScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new InventoryScreen(this, _client));
    }

    /// <summary>Icon the inventory/shop/trade grid should draw for a database id. The default
    /// returns null.</summary>
    public Func<string, Microsoft.Xna.Framework.Graphics.Texture2D?> ItemIcon { get; set; } = _ => null;

    public void OpenShop(Cross_platform.Shared.Packets.StcShopOpenPacket shop)
    {
        if (_client == null) return;
        _inGame.Clear();
        _inGame.Push(new ShopScreen(this, _client, shop));
    }

    public void OpenNpcDialog(Cross_platform.Shared.Packets.StcNpcDialogPacket dlg)
    {
        if (_client == null) return;
        // A repeat packet from the same NPC refreshes the open dialog in place; any other NPC
        // replaces it.
        if (_inGame.Top is NpcDialogScreen cur && cur.NpcId == dlg.NpcId)
            cur.Refresh(dlg);
        else
        {
            _inGame.Clear();
            _inGame.Push(new NpcDialogScreen(this, _client, dlg));
        }
    }

    /// <summary>Forwards a gamepad/number-key pick to whatever dialog is open.</summary>
    public void ChooseNpcDialogOption(int index)
        => (_inGame.Top as NpcDialogScreen)?.ChooseIndex(index);

    /// <summary>0 inventory, 1 character, 2 quests, 3 crafting, 4 guild, 5 pvp; anything else opens the map.</summary>
    public void OpenPanel(int index)
    {
        if (_client == null) return;
        _inGame.Clear();
        _inGame.Push(index switch
        {
            0 => new InventoryScreen(this, _client),
            1 => new CharacterSheetScreen(this, _client),
            2 => new QuestLogScreen(this, _client),
            3 => new CraftingScreen(this, _client),
            4 => new GuildScreen(this, _client),
            5 => new PvpScreen(this, _client),
            _ => new MapScreen(this, _client),
        });
    }

    public void OpenPlayerMenu(string name, int level, bool inMyParty, bool iHaveParty)
    {
        if (_client == null) return;
        _inGame.Clear();
        _inGame.Push(new PlayerMenuScreen(this, _client, name, level, inMyParty, iHaveParty));
    }

    public void TogglePanel(int index)
    {
        if (_client == null) return;
        // Only an open panel with the same index closes; any other index swaps to the requested
        // panel.
        if (_inGame.Top is PanelScreen p && p.PanelIndex == index) { _inGame.Clear(); return; }
        OpenPanel(index);
    }

    /// <summary>Set by the game; null in bare menu roots.</summary>
    public IWorldMap? WorldMap { get; set; }

    public void ToggleQuestLog()
    {
        if (_client == null) return;
        if (_inGame.Any<QuestLogScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new QuestLogScreen(this, _client));
    }

    public void ToggleCharacterSheet()
    {
        if (_client == null) return;
        if (_inGame.Any<CharacterSheetScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new CharacterSheetScreen(this, _client));
    }

    public void ToggleGuild()
    {
        if (_client == null) return;
        if (_inGame.Any<GuildScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new GuildScreen(this, _client));
    }

    public void ToggleCrafting()
    {
        if (_client == null) return;
        if (_inGame.Any<CraftingScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new CraftingScreen(this, _client));
    }

    public void TogglePvpBoard()
    {
        if (_client == null) return;
        if (_inGame.Any<PvpScreen>()) { _inGame.Clear(); return; }
        _inGame.Clear();
        _inGame.Push(new PvpScreen(this, _client));
    }

    public void RequestPlay() { _online = null; PlayRequested?.Invoke(); }
    public void RequestHost(int port) { _online = null; HostRequested?.Invoke(port); }

    /// <summary>Dialled from the bootstrap menu. Direct-key auth; no account service to fetch from.</summary>
    public void RequestJoin(string host, int port, string account, string passwordHash)
    {
        _online = null;
        _user = account;
        _passwordHash = passwordHash;
        JoinRequested?.Invoke(host, port);
    }

    /// <summary>Dialled from the Online Menu. The ticket is single-use, so it's taken when the socket
    /// opens (and remembered in the session for any silent reconnect) rather than when fetched.</summary>
    public void RequestJoinOnline(string host, int port, OnlineSession session)
    {
        _online = session;
        _user = session.Account;
        JoinRequested?.Invoke(host, port);
    }

    public void Attach(GameClient client, bool automatic, string? user = null, string? password = null, string banner = "",
        string? reconnectCharacterId = null)
    {
        // Unhooks the previous client's events and disposes its character service first, so a
        // reconnect never leaves two clients feeding the same handlers.
        DetachSession();
        _client = client;
        _automatic = automatic;
        _reconnectCharacterId = reconnectCharacterId;
        // Explicit credentials win over any hash or online session set by an earlier RequestJoin
        // or RequestJoinOnline, so a stale hash or ticket is not sent for a different user.
        if (user != null || password != null) { _passwordHash = null; _online = null; }
        // Drops any pending ticket fetch from the previous client; its result would belong to a
        // connection that no longer exists.
        _ticketFetch = null;
        if (user != null) _user = user;
        if (password != null) _password = password;
        _banner = banner;
        // Every per-connection latch resets here; without it a second Attach would never send
        // login or auto-create.
        _loginSent = _autoCreateSent = _entering = false;
        _chars = new GameClientCharacterService(client);
        _chars.CharactersChanged += OnCharacters;
        client.LoginResult += OnLoginResult;
        client.InviteReceived += OnInvite;
        client.TradeChanged += OnTradeChanged;
        // A silent reconnect never shows the loading screen — play just carries on.
        if (reconnectCharacterId == null)
            ShowLoading(automatic ? "Preparing the world" : "Connecting", cancellable: !automatic);
    }

    private void OnTradeChanged(Cross_platform.Shared.Packets.StcTradeStatePacket t)
    {
        var client = _client;
        if (client == null) return;
        if (t.Open)
        {
            // Repeated open states from the server leave the trade screen in place instead of
            // pushing duplicates.
            if (_inGame.Top is not TradeScreen) { _inGame.Clear(); _inGame.Push(new TradeScreen(this, client)); }
        }
        else
        {
            // A closing trade only clears the stack when the trade screen is on top, so other
            // dialogs opened meanwhile stay.
            if (_inGame.Top is TradeScreen) _inGame.Clear();
            if (t.Message.Length > 0) Chat.AddSystem(t.Message);
        }
    }

    private void OnInvite(Cross_platform.Shared.Packets.StcInvitePacket inv)
    {
        var client = _client;
        if (client == null) return;
        if (inv.Kind == Cross_platform.Shared.Packets.InviteKind.Trade)
        {
            Ui.Play("ui_open");
            // Trade answers go back to the server as chat commands; the dialog stacks over
            // whatever is open rather than clearing it.
            PushInGame(new ConfirmDialog(this, "Trade request", inv.From + " wants to trade with you.",
                "Trade", () => client.Chat("/trade accept"), false, "Decline", () => client.Chat("/trade decline")));
            return;
        }
        bool party = inv.Kind == Cross_platform.Shared.Packets.InviteKind.Party;
        Ui.Play("ui_open");
        PushInGame(new ConfirmDialog(this,
            party ? "Party invite" : "Guild invite",
            party ? inv.From + " invites you to join their party."
                  : inv.From + " invites you to join the guild \"" + inv.GuildName + "\".",
            "Accept", () => client.Chat(party ? "/accept" : "/guild accept"), false,
            "Decline", () => client.Chat(party ? "/decline" : "/guild decline")));
    }

    public void ShowCharacterSelect(ICharacterService svc, string banner = "")
    {
        DetachSelect();
        // The override stays set after a later Attach; Characters prefers the session service
        // while one exists.
        _charsOverride = svc;
        _select = new CharacterSelectScreen(this, svc) { Banner = banner };
        _menu.Reset(_select);
    }

    private void DetachSession()
    {
        DetachSelect();
        if (_client != null)
        {
            _client.LoginResult -= OnLoginResult;
            _client.InviteReceived -= OnInvite;
            _client.TradeChanged -= OnTradeChanged;
        }
        if (_chars != null) { _chars.CharactersChanged -= OnCharacters; _chars.Dispose(); }
        _client = null; _chars = null;
    }

    private void DetachSelect() { _select?.Detach(); _select = null; }

    public void Detach() => DetachSession();

    private void OnLoginResult(Cross_platform.Shared.Packets.StcLoginResultPacket r)
    {
        if (!r.Success) { Fail("Sign-in failed", string.IsNullOrEmpty(r.Message) ? "The server refused the sign-in." : r.Message); return; }
        if (!_automatic && _reconnectCharacterId == null) ShowLoading("Fetching characters");
    }

    private void OnCharacters()
    {
        // _entering blocks a later roster update from calling Select again while the world is
        // loading.
        if (_client == null || _chars == null || _entering) return;
        var list = _chars.Characters;
        // On reconnect the same character is re-entered silently; if it has gone, this falls
        // through to the normal automatic or online handling.
        if (_reconnectCharacterId != null)
        {
            var same = list.FirstOrDefault(c => c.CharacterId == _reconnectCharacterId);
            if (same != null) { EnterWorld(same); return; }
        }
        if (_automatic)
        {
            if (list.Count > 0) { EnterWorld(list[0]); return; }
            // _autoCreateSent keeps a create from being sent on every roster update while the
            // server is still creating the character.
            if (!_autoCreateSent)
            {
                _autoCreateSent = true;
                ShowLoading("Creating your character", cancellable: false);
                // CleanName keeps only letters and digits of the account name, for example
                // "a.b-c!" becomes "Abc".
                _chars.Create(CleanName(_user, "Hero"), Cross_platform.Shared.Enums.VocationId.Knight, 0);
            }
            return;
        }
        // Online path: appear the moment the roster lands, creating one first if there are none.
        if (_select == null && _menu.Top is not CharacterCreateScreen)
        {
            _select = new CharacterSelectScreen(this, _chars) { Banner = _banner };
            _menu.Reset(_select);
            // An empty roster opens creation over the select screen, so backing out of create
            // still lands on the select screen.
            if (list.Count == 0) _menu.Push(new CharacterCreateScreen(this, _chars) { FirstCharacter = true });
        }
    }

    /// <summary>Called by the create screen once the server has accepted; drops a fresh character on top.</summary>
    public void CharacterCreated(string name)
    {
        // Pops only a create screen, so a call after the user has already left it does not pop
        // some other screen.
        if (_menu.Top is CharacterCreateScreen) _menu.Pop();
        if (_select == null)
        {
            var svc = _chars ?? _charsOverride;
            if (svc == null) return;
            _select = new CharacterSelectScreen(this, svc) { Banner = _banner };
            _menu.Reset(_select);
        }
        _select.SelectByName(name);
    }

    public void EnterWorld(CharacterSummaryDto c)
    {
        // Without a session service this is the bootstrap path, which selects through the override
        // and needs no loading screen or _entering latch.
        if (_chars == null) { _charsOverride?.Select(c.CharacterId); return; }
        _entering = true;
        _chars.Select(c.CharacterId);
        ShowLoading("Entering the world", cancellable: false);
    }

    /// <summary>Game1's wire handler ran (the world snapshot landed). Drop the menu stack and go.</summary>
    public void OnEnteredWorld()
    {
        DetachSelect();
        // Both stacks are emptied so no menu or stale dialog lingers over the world.
        _menu.Clear();
        _inGame.Clear();
        Chat.Close();
        _audio?.Music.Stop(); // the world builds its own soundscape
    }

    public static string CleanName(string? u, string fallback)
    {
        // Null input becomes empty and then takes the fallback, so s always has at least two
        // characters before s[0] is read.
        string s = new string((u ?? "").ToCharArray().Where(char.IsLetterOrDigit).ToArray());
        // Fewer than two usable characters swaps in the fallback, which must itself be at least
        // one character long.
        if (s.Length < 2) s = fallback;
        // Names are capped at 16 characters; for example a 20-letter name keeps its first 16.
        if (s.Length > 16) s = s[..16];
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    public List<BindingRow> Bindings()
    {
        var rows = new List<BindingRow>();
        void Row(string label, GameAction a)
        {
            string k = _gameInput?.Glyph(a, InputDevice.KeyboardMouse) ?? "";
            string p = _gameInput?.Glyph(a, InputDevice.Gamepad) ?? "";
            // Empty glyphs show as "-", and the action is only passed on as rebindable when the
            // input system says so; null rows are display-only.
            rows.Add(new BindingRow(label, k.Length > 0 ? k : "-", p.Length > 0 ? p : "-",
                _gameInput?.Rebindable(a) == true ? a : null));
        }

        Row("Move forward", GameAction.MoveForward);
        Row("Move back",    GameAction.MoveBack);
        Row("Move left",    GameAction.MoveLeft);
        Row("Move right",   GameAction.MoveRight);
        // Index 0 is the Move forward row; its pad glyph is replaced to describe the stick instead
        // of a single button.
        rows[0] = rows[0] with { Pad = "Left stick" };

        Row("Attack / lock target / talk", GameAction.Attack);
        Row("Cast selected ability / walk", GameAction.CastOrMove);
        Row("Jump", GameAction.Jump);
        Row("Ability 1",    GameAction.Ability1);
        Row("Ability 2",    GameAction.Ability2);
        Row("Ability 3",    GameAction.Ability3);
        Row("Ability 4",    GameAction.Ability4);
        Row("Blink",        GameAction.Blink);
        Row("Stop (cancel wind-up)", GameAction.Stop);
        Row("Loot everything nearby", GameAction.Loot);

        Row("Next target",            GameAction.CycleTarget);
        Row("Previous target",        GameAction.CycleTargetBack);
        Row("Clear target",           GameAction.ClearTarget);
        Row("Cancel aim",             GameAction.CancelAim);
        Row("Show attack range",      GameAction.ShowRanges);
        Row("Toggle PvP flag",        GameAction.TogglePvp);
        Row("Inventory",              GameAction.ToggleInventory);
        Row("Quest log",              GameAction.ToggleQuestLog);
        Row("Character sheet",        GameAction.ToggleCharacterSheet);
        Row("Guild",                  GameAction.ToggleGuild);
        Row("Crafting",               GameAction.ToggleCrafting);
        Row("PvP / leaderboard",      GameAction.TogglePvpBoard);
        Row("World map",              GameAction.ToggleMap);
        Row("Help",                   GameAction.ToggleHelp);
        Row("Debug overlay",          GameAction.ToggleDebug);
        rows.Add(new BindingRow("Camera zoom", "Mouse wheel", "L3", null));
        rows.Add(new BindingRow("Chat", "Enter", "-", null));
        rows.Add(new BindingRow("Menu", "Esc", "Start", null));
        Row("Quit immediately", GameAction.Quit);

        return rows;
    }

    public void SetKeyBinding(GameAction a, Keys key)
    {
        if (_gameInput == null) return;
        _gameInput.SetKey(a, key);
        // Only the overrides are stored, not the full map, so later default changes still reach
        // players who never rebound that key.
        SettingsStore.Update(x => x.KeyBindings = _gameInput.KeyOverrides(), SettingsArea.Other);
    }

    public void ResetKeyBindings()
    {
        if (_gameInput == null) return;
        _gameInput.ResetKeys();
        SettingsStore.Update(x => x.KeyBindings = new Dictionary<string, string>(), SettingsArea.Other);
    }

    public void Update(GameTime gt, bool windowActive)
    {
        LastGameTime = gt;
        Ui.Tick(gt);
        Ui.Input.Update(windowActive, Ui.Dt);
        // Game1 digests network packets inside its own Update, which runs after ours — so on the
        // tick the link lands the client is still parked in Connecting. Send login on the next one,
        // once the phase has moved; checking in Draw instead could send it twice (a second SignIn
        // spawns an empty second avatar).
        if (_client is { Phase: ClientPhase.Authenticating } && !_loginSent)
        {
            // The online branch sets _loginSent itself, and only once a ticket is sent or the
            // fetch has failed; while the fetch is pending this runs again every tick.
            if (_online is { } online) SignInOnline(_client, online);
            else
            {
                _loginSent = true;
                if (!_automatic) ShowLoading("Signing in");
                if (_passwordHash != null) _client.LoginWithHash(_user, _passwordHash);
                else _client.Login(_user, _password);
            }
        }

        _menu.Update();
    }

    private void SignInOnline(GameClient client, OnlineSession online)
    {
        // Prefer the ticket the account service handed us when the jump happened; the refresh path is
        // for the cases where it went stale or wasn't there — a silent reconnect, or restoring a
        // session at boot where no details cookie exists to hand across. One automatic retry only,
        // so an invalidated session (password changed elsewhere) can't loop.
        if (online.Ticket is { } ticket)
        {
            // The ticket is cleared before it is sent, so a reconnect falls through to a fresh
            // fetch instead of resending a ticket the server has already taken.
            online.Ticket = null;
            _loginSent = true;
            // A silent reconnect keeps the world on screen; only a fresh join shows the loading
            // screen.
            if (_reconnectCharacterId == null) ShowLoading("Signing in");
            client.LoginWithTicket(ticket);
            return;
        }

        // ??= keeps one fetch in flight across ticks; the task is polled each Update and never
        // awaited, so the game loop never blocks on the account service.
        _ticketFetch ??= online.Api.TicketAsync(online.RefreshToken);
        if (!_ticketFetch.IsCompleted) return;

        // Reading Result is non-blocking here because IsCompleted was checked above.
        var fetched = _ticketFetch.Result;
        _ticketFetch = null;
        if (fetched.Value is { } t)
        {
            // The recursive call takes the ticket branch at once and clears the ticket, so a
            // fetched ticket is used exactly once and the recursion stops after one level.
            online.Ticket = t.Ticket; // consumed by the branch above on the next tick
            SignInOnline(client, online);
        }
        else
        {
            // Latching _loginSent on failure stops Update from starting another fetch every tick
            // while the failure dialog is up.
            _loginSent = true;
            // An unauthorized reply clears the stored refresh token so the next launch does not
            // retry a dead session.
            if (fetched.Unauthorized)
                SettingsStore.Update(s => s.OnlineRefreshToken = "", SettingsArea.Other);
            Fail("Sign-in failed", fetched.Error);
        }
    }

    public void DrawDefaultBackground()
        => _bg.Draw(Ui, Ui.Time, 1f);

    public void Draw(GameTime gt)
    {
        Ui.Measure();
        if (DrawBackground != null) DrawBackground(gt);
        else _bg.Draw(Ui, Ui.Time, 1f);

        Ui.Begin();
        _menu.Draw();
        Ui.DrawTooltip(); // above the dialogs
        Ui.End();
    }

    /// <summary>In-game variant: Escape opens the pause menu only when nothing has gameplay first
    /// refusal on it. The caller draws the world before calling this, so the overlay sits above it.</summary>
    public void UpdateInGame(GameTime gt, bool windowActive)
    {
        LastGameTime = gt;
        Ui.Tick(gt);
        Ui.Input.Update(windowActive, Ui.Dt);

        // An open in-game screen takes all input, including Escape; gameplay and chat are not
        // updated.
        if (_inGame.Count > 0)
        {
            // Only one screen takes input; the rest of the stack is drawn but idle.
            _inGame.Update();
            return;
        }

        if (Chat.IsOpen) { Chat.Update(Ui); return; }

        // Gameplay gets first refusal on Escape, such as cancelling a pending cast, before the
        // pause menu opens.
        if (Ui.Input.PausePressed && !(GameplayWantsEscape?.Invoke() ?? false))
        {
            // The key press is consumed so the new pause menu does not see the same Escape and
            // close at once.
            Ui.Input.Consume();
            OpenPauseMenu();
            return;
        }

        Chat.Update(Ui);
    }

    /// <summary>Set by Game1: true while gameplay wants Escape for itself (pending ability).</summary>
    public Func<bool>? GameplayWantsEscape { get; set; }

    public void DrawInGame(GameTime gt)
    {
        Ui.Measure();
        Ui.Begin();
        Chat.Draw(Ui); // under the dialogs
        if (_inGame.Count > 0)
        {
            // The scrim is only drawn while a menu is open, so plain play shows the world
            // unshaded.
            Ui.Fill(Ui.Screen, UiTheme.Scrim * 0.55f); // world stays visible behind the menu
            _inGame.Draw();
            Ui.DrawTooltip();
        }
        Ui.End();
    }

    /// <summary>
    /// Unsubscribing from SettingsStore matters because it is static and would otherwise keep this
    /// instance alive.
    /// </summary>
    public void Dispose() { SettingsStore.Changed -= OnSettings; DetachSession(); Ui.Skin.Dispose(); }
}
