/*
 * The MonoGame entry class. The constructor loads settings and configures the graphics device.
 * LoadContent builds fonts, audio, the menu, models, item icons and the backdrop, then starts a
 * session or harness according to the launch options. Each Update runs the UI-shot, capture,
 * online-test and flow-test harnesses. It then takes one of two paths. In the world, it updates
 * the menu, input and gameplay, then turns gameplay's request flags into menu actions. Out of the
 * world, it updates the menu and an idle client and checks the reconnect timer. Draw renders the
 * matching pair of screens, timed and bracketed for capture, and settings changes come back
 * through OnSettingsChanged.
 */
using Cross_platform.Game.App;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Gameplay;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform;

public partial class Game1 : Microsoft.Xna.Framework.Game
{
    public Game1(LaunchOptions opts, CaptureOptions capture)
    {
        _opts = opts;
        _capture = capture;

        // The remembered window size (or a capture's own target size). Fullscreen is
        // ignored while headless so CI never grabs the display.
        SettingsStore.Load();
        // SettingsStore.Load runs before Current is read, so the saved bindings and video settings
        // are the ones used here.
        var settings = SettingsStore.Current;
        _input.ApplyKeyOverrides(settings.KeyBindings);
        var headless = Headless;
        // Capture runs use their own target size; other runs use the saved resolution. Fullscreen
        // never applies while headless.
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = capture.Enabled ? capture.Width : settings.ResolutionWidth,
            PreferredBackBufferHeight = capture.Enabled ? capture.Height : settings.ResolutionHeight,
            IsFullScreen = !headless && settings.Fullscreen,
            HardwareModeSwitch = false,
            GraphicsProfile = GraphicsProfile.HiDef,
            PreferMultiSampling = true,
            PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8,
            // Follows the saved setting and is always on for headless runs; capture runs
            // and WV_NOVSYNC=1 turn it off.
            SynchronizeWithVerticalRetrace = !capture.Enabled &&
                                             Environment.GetEnvironmentVariable("WV_NOVSYNC") != "1" &&
                                             (headless || settings.VSync),
        };
        // Forces 4 samples on the presentation parameters, matching the capture target. The back
        // buffer keeps its contents when a render target (the character preview) is drawn mid-frame.
        _graphics.PreparingDeviceSettings += (_, e) =>
        {
            // This runs each time the device settings are prepared. It overrides whatever sample
            // count the manager chose.
            e.GraphicsDeviceInformation.PresentationParameters.MultiSampleCount = 4;
            e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
        };

        Content.RootDirectory = "Content";
        IsMouseVisible = true;
        // One update per drawn frame, keyed to the display refresh rather than a fixed rate.
        IsFixedTimeStep = false;
        Window.AllowUserResizing = true;
        Window.Title = "Weather Veins";
        // A resize lets gameplay recompute view-dependent state; in the menus nothing happens.
        Window.ClientSizeChanged += (_, _) => _gameplay?.OnViewportChanged();
    }

    protected override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Font/MyFont");
        UiFonts.Load(Content);

        // Silent in headless runs: the same situation that makes the device fall back to NullDevice.
        _audio = new AudioSystem(!Headless);
        // Initial volumes are applied directly once; after that, the Changed subscription keeps
        // them current.
        ApplyAudioSettings(SettingsStore.Current);
        SettingsStore.Changed += OnSettingsChanged;

        _menu = new MenuFlow(GraphicsDevice, _input, _audio);
        // Each menu request first tears down any existing session, so at most one client and one
        // local server are alive at a time.
        _menu.PlayRequested += () =>
        {
            TearDown();
            StartLocal(listenPort: null, automatic: false);
        };
        _menu.HostRequested += port =>
        {
            TearDown();
            StartLocal(listenPort: port, automatic: false);
        };
        _menu.JoinRequested += (host, port) =>
        {
            TearDown();
            ConnectRemote(host, port, automatic: false, user: null);
        };
        _menu.BackToMainMenuRequested += LeaveToMainMenu;
        _menu.QuitRequested += Exit;
        // Lets the menu ask whether the gameplay screen wants to handle Escape itself.
        _menu.GameplayWantsEscape = () => _gameplay?.WantsEscape ?? false;

        // Models before the preview: the preview adapter draws the player's appearance
        // through them. Map geometry loads later with the world.
        _models = new ModelLibrary(GraphicsDevice);
        // Needs _models, which is created just above.
        _menu.Preview = new PreviewAdapter(GraphicsDevice, new CharacterPreview(GraphicsDevice, _models));

        // Item icons are read back from render targets, which needs a frame boundary to
        // be meaningful — so bake once here rather than per drawn slot.
        var icons = new ItemIcons(GraphicsDevice, _models);
        icons.BakeAll();
        var dumpIcons = Environment.GetEnvironmentVariable("WV_DUMP_ICONS");
        // A non-empty WV_DUMP_ICONS names where the baked icons are written.
        if (dumpIcons is { Length: > 0 })
            icons.DumpTo(dumpIcons);
        _menu.ItemIcon = icons.Get;

        if (!_capture.Enabled && !_opts.FlowTest)
        {
            // UI-shot runs load the map synchronously, so loading is finished before the first
            // frame rather than arriving partway through the shots. Capture and flow-test runs get
            // no backdrop at all.
            StartBackdrop(synchronous: _opts.UiShotsDir != null);
        }

        // Typed characters go to the UI input, which is disabled below for flow-test and capture
        // runs.
        Window.TextInput += (_, e) => _menu.Ui.Input.OnTextInput(e.Character);

        if (!Headless)
            CursorSkin.Apply(GraphicsDevice, GraphicsDevice.Viewport.Height);

        // Acceptance tests need the shots and nothing else. Not WV_FLOWTEST or WV_CAPTURE:
        // those drive gameplay over a live connection, which neither has nor wants.
        if (_opts.UiShotsDir != null)
            return;

        switch (_opts.Mode)
        {
            case LaunchMode.QuickPlay:
                // Quick play hosts locally without listening; Listen hosts on the configured port.
                // Both run as automatic, so StartLocal uses the --user option.
                StartLocal(listenPort: null, automatic: true);
                break;
            case LaunchMode.Listen:
                StartLocal(listenPort: _opts.Port, automatic: true);
                break;
            case LaunchMode.Connect:
                // Connect counts as automatic only when a user was given on the command line.
                // Otherwise it falls back to AccountName.
                ConnectRemote(_opts.Host, _opts.Port, automatic: _opts.UserGiven,
                    user: _opts.UserGiven ? _opts.User : AccountName(), password: _opts.Password);
                break;
            case LaunchMode.Menu:
                if (_opts.FlowTest)
                    _menu.ShowMainMenu(); // never auto-play/host; flow-test decides what to do next
                else
                    _menu.ShowStartup();
                break;
        }

        // The online self-test and the flow test are different harnesses.
        if (_opts.OnlineTest is { } onlineTest)
            _onlineTest = new OnlineSelfTest(_menu, () => _gameplay != null,
                onlineTest.Server, onlineTest.User, onlineTest.Password);
        else if (_opts.FlowTest)
            _flowTest = new FlowSelfTest(
                _menu,
                inWorld: () => _gameplay != null,
                client: () => _client,
                talk: npc => _gameplay?.TalkTo(npc),
                gameplay: () => _gameplay,
                server: () => _server);

        // Harness runs ignore physical input devices, so only scripted input reaches the game.
        if (_capture.Enabled || _opts.FlowTest)
            _input.IgnoreDevices = true;
        if (_opts.FlowTest)
            _menu.Ui.Input.Enabled = false;
        if (_capture.Enabled)
        {
            InitializeCapture();
            _menu.Ui.Input.Enabled = false;
        }
    }

    /// <summary>
    /// Pushes changed settings out to the systems that act on them: audio volumes, and
    /// the window when one is actually shown.
    /// </summary>
    private void OnSettingsChanged(GameSettings s, SettingsArea area)
    {
        // The area is a flag set, so one change can carry both Audio and Video and trigger both.
        if ((area & SettingsArea.Audio) != 0)
            ApplyAudioSettings(s);
        // Headless runs never have their window resized or switched to fullscreen.
        if ((area & SettingsArea.Video) != 0 && !Headless)
            ApplyVideoSettings(s);
    }

    private void ApplyAudioSettings(GameSettings s)
    {
        _audio!.MasterVolume = s.MasterVolume;
        _audio.MusicVolume = s.MusicVolume;
        _audio.SfxVolume = s.SfxVolume;
        _audio.UiVolume = s.UiVolume;
    }

    private void ApplyVideoSettings(GameSettings s)
    {
        // Returns early when the four values already match, so a change that touches none of them
        // does not call ApplyChanges.
        if (_graphics.PreferredBackBufferWidth == s.ResolutionWidth
            && _graphics.PreferredBackBufferHeight == s.ResolutionHeight
            && _graphics.IsFullScreen == s.Fullscreen
            && _graphics.SynchronizeWithVerticalRetrace == s.VSync)
            return; // nothing changed

        _graphics.PreferredBackBufferWidth = s.ResolutionWidth;
        _graphics.PreferredBackBufferHeight = s.ResolutionHeight;
        _graphics.IsFullScreen = s.Fullscreen;
        _graphics.SynchronizeWithVerticalRetrace = s.VSync;
        _graphics.ApplyChanges();
        _gameplay?.OnViewportChanged();
        // The cursor is reapplied with the new height after the device changes.
        CursorSkin.Apply(GraphicsDevice, s.ResolutionHeight);
    }

    protected override void Update(GameTime gameTime)
    {
        if (_opts.UiShotsDir != null)
        {
            // The shots are taken only once. The flag guards any further Update that runs before
            // Exit takes effect.
            if (!_uiShotsDone)
            {
                _uiShotsDone = true;
                UiShots.Run(GraphicsDevice, _menu!, _opts.UiShotsDir, _opts.UiShotsWidth, _opts.UiShotsHeight);
            }
            Exit();
            return;
        }

        // A false result means the capture harness has called Exit, so nothing else runs this
        // frame.
        if (_capture.Enabled && !UpdateCapture())
            return;

        if (_onlineTest != null)
        {
            _onlineTest.Update(gameTime.ElapsedGameTime.TotalSeconds);
            if (_onlineTest.Done)
            {
                // The process exit code is 0 on a pass and 1 on a failure; the flow test below
                // follows the same rule.
                Environment.ExitCode = _onlineTest.Passed ? 0 : 1;
                Exit();
                return;
            }
        }

        if (_flowTest != null)
        {
            _flowTest.Update(gameTime.ElapsedGameTime.TotalSeconds);
            if (_flowTest.Done)
            {
                Environment.ExitCode = _flowTest.Passed ? 0 : 1;
                Exit();
                return;
            }
        }

        if (_gameplay != null)
        {
            // In capture runs the in-game menu is updated only while it is open, and Draw follows
            // the same rule.
            if (!_capture.Enabled || _menu!.InGameMenuOpen)
                _menu!.UpdateInGame(gameTime, IsActive);
            // Suppression is taken from the menu before input is sampled, so gameplay does not act
            // on input the menu owns this frame.
            _input.Suppressed = _menu.CapturesGameplayInput;
            _input.Update(IsActive);
            // Every access below re-reads _gameplay with ?. so the frame still completes if it
            // becomes null partway through, which TearDown does.
            _gameplay?.Update(gameTime);

            // Gameplay reports its requests as flags. Each flag is cleared before the menu acts on
            // it, so one request causes exactly one toggle.
            if (_gameplay?.QuitRequested ?? false)
                Exit();
            if (_gameplay?.InventoryToggleRequested ?? false)
            {
                _gameplay.InventoryToggleRequested = false;
                _menu.ToggleInventory();
            }
            if (_gameplay?.QuestLogToggleRequested ?? false)
            {
                _gameplay.QuestLogToggleRequested = false;
                _menu.ToggleQuestLog();
            }
            if (_gameplay?.CharacterSheetToggleRequested ?? false)
            {
                _gameplay.CharacterSheetToggleRequested = false;
                _menu.ToggleCharacterSheet();
            }
            if (_gameplay?.GuildToggleRequested ?? false)
            {
                _gameplay.GuildToggleRequested = false;
                _menu.ToggleGuild();
            }
            if (_gameplay?.CraftingToggleRequested ?? false)
            {
                _gameplay.CraftingToggleRequested = false;
                _menu.ToggleCrafting();
            }
            if (_gameplay?.PvpBoardToggleRequested ?? false)
            {
                _gameplay.PvpBoardToggleRequested = false;
                _menu.TogglePvpBoard();
            }
            if (_gameplay?.MapToggleRequested ?? false)
            {
                _gameplay.MapToggleRequested = false;
                _menu.TogglePanel(6);
            }

            var shop = _gameplay?.PendingShop;
            if (shop != null)
            {
                // The pending shop is consumed before it is opened, so it opens once.
                _gameplay!.PendingShop = null;
                _menu.OpenShop(shop);
            }

            if (_gameplay?.CloseMenusRequested ?? false)
            {
                _gameplay.CloseMenusRequested = false;
                _menu.ClosePauseMenu();
            }

            if (_gameplay?.PendingPanel is { } panel)
            {
                _gameplay.PendingPanel = null;
                _menu.OpenPanel(panel);
            }

            if (_gameplay?.PendingPlayerMenu is { } playerMenu)
            {
                _gameplay.PendingPlayerMenu = null;
                // The four tuple items are passed on in order.
                _menu.OpenPlayerMenu(playerMenu.Item1, playerMenu.Item2, playerMenu.Item3, playerMenu.Item4);
            }

            // A new dialog takes priority. A choice is applied only while the in-game menu is
            // open; otherwise it stays pending for a later frame.
            var dialog = _gameplay?.PendingNpcDialog;
            if (dialog != null)
            {
                _gameplay!.PendingNpcDialog = null;
                _menu.OpenNpcDialog(dialog);
            }
            else if (_gameplay?.PendingDialogChoice is { } choice && _menu.InGameMenuOpen)
            {
                _gameplay.PendingDialogChoice = null;
                _menu.ChooseNpcDialogOption(choice);
            }
        }
        else
        {
            // Out of the world, input is never suppressed and the mouse is always shown.
            _input.Suppressed = false;
            _input.Update(IsActive);
            _menu!.Update(gameTime, IsActive);
            // The client keeps running while in the menus, for example during login and character
            // select, and sends an empty command stamped with each tick number.
            _client?.Update(gameTime.ElapsedGameTime.TotalSeconds, t => InputCmd.Empty((uint)t));
            // Does nothing unless a reconnect is pending, no client is alive and its timer is due.
            UpdateReconnect();
            IsMouseVisible = true;
        }

        // Audio is updated on every frame, whichever path ran.
        _audio!.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // The timing covers all drawing including base.Draw. It stops before EndCaptureFrame, so
        // the PNG write is not counted.
        _frameTimer.Restart();
        // The shot is decided before any drawing, so the whole frame lands in the capture target.
        var shooting = BeginCaptureFrame();
        if (_gameplay != null)
        {
            _gameplay.Draw(gameTime);
            if (!_capture.Enabled || _menu!.InGameMenuOpen)
                _menu!.DrawInGame(gameTime);
        }
        else
        {
            _menu!.Draw(gameTime);
        }
        base.Draw(gameTime);
        _lastFrameMs = _frameTimer.Elapsed.TotalMilliseconds;
        EndCaptureFrame(shooting);
    }

    protected override void UnloadContent()
    {
        // Settings are saved first, then the session is torn down, then the backdrop, menu and
        // audio resources are released.
        SettingsStore.Save(false);
        TearDown();
        _backdrop?.Dispose();
        _vignette?.Dispose();
        _backdropSb?.Dispose();
        _menu?.Dispose();
        _audio?.Dispose();
        base.UnloadContent();
    }
}
