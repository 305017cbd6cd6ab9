/*
 * Runs the in-world gameplay screen. The constructor builds the renderers, camera, minimap and
 * zone lighting, then subscribes to client events. Each Update either handles live input or, in
 * CaptureMode, replays scripted capture actions. It then runs interaction, chase and loot logic,
 * steps the client with BuildInput, and advances views, effects, HUD and camera. The
 * ICaptureContext methods only store one-shot requests, which ApplyCaptureOverrides consumes after
 * a frame countdown. Methods that change the world post lambdas to the local server host, so
 * without a server they do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Camera;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Server;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using Cross_platform.Game.App;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NVorbis;

namespace Cross_platform.Game.Gameplay;

public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    /// <summary>
    /// Scripted aim point. ApplyCaptureOverrides reapplies it every frame until ResetInput clears
    /// it.
    /// </summary>
    private Vector3? _captureAim;
    private Vector3? _captureLockNear;
    /// <summary>
    /// Frames counts down by one per ApplyCaptureOverrides call, and the tap acts when the count
    /// reaches zero.
    /// </summary>
    private (int Slot, Vector3 LookToward, int Frames)? _captureTap;
    private (Vector2 Stick, int Times, int Frames)? _captureFlick;
    private (int ChooseOption, int Frames)? _captureTalk;
    /// <summary>
    /// Countdown started at 3 by PreviewTrade, so ShowTradePreview runs on the third capture frame
    /// after the request.
    /// </summary>
    int _pendingTradePreview;

    readonly GraphicsDevice _gd;
    readonly SpriteBatch _sb;
    readonly SpriteFont _font;
    readonly GameClient _client;
    readonly LocalServer? _server;
    readonly CollisionWorld _groundCollision;
    readonly InputSystem _input;
    readonly FollowCamera _cam;
    readonly TerrainRenderer _terrain;
    readonly Prims _prims;
    readonly EntityViews _views;
    readonly OccluderCutaway _cutaway;
    readonly ModelLibrary _models;
    readonly PropRenderer _props;
    Minimap? _minimap;
    IconFactory? _icons;
    WaterRenderer? _water;
    readonly Hud _hud;
    readonly WorldFx _fx = new();

    /// <summary>
    /// Entity ids for the locked, hovered and soft targets, where 0 means none.
    /// </summary>
    uint _locked;
    uint _hovered;
    uint _soft;
    Vector3 _aim;
    bool _aimValid;
    /// <summary>
    /// -1 means no ability slot is being aimed.
    /// </summary>
    int _aimingSlot = -1;
    Vector3? _moveTarget;
    List<Vector3>? _movePath;
    int _pathIndex;
    int _replans;
    Vector3 _plannedGoal;
    double _lastPathAt = double.MinValue;
    const int MaxReplans = 3;

    const float MoveArriveRadius = 0.3f;
    float _moveBestDist;
    int _moveStallTicks;
    const int MoveStallLimitTicks = 20;
    const float WaypointReach = 0.35f;
    bool _castClickHeld;
    bool _lmbInWorld;
    bool _rmbInWorld;
    bool _rmbOnTarget;
    uint _chaseTarget;
    bool _armedByHold;
    double _holdStart;
    bool _precisionSeeded;
    const double HoldToAimSeconds = 0.22;
    /// <summary>
    /// Precision aiming starts only once a hold has armed a slot for at least HoldToAimSeconds; a
    /// hold begun at _time 5.0 qualifies from 5.22 on.
    /// </summary>
    bool GamepadPrecisionAiming => _armedByHold && _aimingSlot >= 0 && _time - _holdStart >= HoldToAimSeconds;
    bool _softPinned;
    Vector2 _prevAimStick;
    int _pCast = -1;
    double _hopRepeatAt;
    uint _pendingInteract;
    const float NpcTalkRange = 3.5f;

    float _localYaw;
    double _faceAimUntil;

    bool _pJump, _pStop, _pAttack, _pRelease;
    byte _pItem;
    Vector3 _pCastAim;
    uint _pCastTarget;

    /// <summary>
    /// When shown at start, help hides by itself after 12 seconds of accumulated game time (see
    /// Update); ShowHelp sets _helpUntil to 0, which turns the auto-hide off.
    /// </summary>
    bool _showHelp = SettingsStore.Current.ShowHelpOnStart;
    double _helpUntil = 12;
    bool _showDebug;
    double _time;
    float _fps;
    (string killer, long until, int xp) _death;
    float _combatAge = 99f;

    readonly bool _ownsModels;
    const float ViewRadius = 55f;
    Texture2D? _skyTex;
    int _lootTarget;
    bool _lootSweep;
    Vector3 _sweepOrigin;
    int _hoveredLoot;
    const float AutoPickupRange = 1.8f;
    const float ReachPickupRange = 2.1f;
    const float SweepRadius = 10f;
    const float LabelRange = 30f;
    const double RetryEvery = 0.6;
    Dictionary<string, int[]>? _questSeen;
    List<ActiveQuestDto>? _previewQuests;
    List<PartyMemberDto>? _previewParty;
    Particles _vfx;
    float _cameraShake;
    readonly Dictionary<int, StcLootSpawnedPacket> _lootDrops = new();
    readonly Dictionary<int, double> _lootAskedAt = new();
    double _lootReachedAt = -1;
    readonly Dictionary<int, double> _lootGaveUp = new();
    readonly Dictionary<uint, (bool grounded, float step)> _feet = new();

    /// <summary>Screenshot-capture only. Enables <see cref="ICaptureContext"/>.</summary>
    public bool CaptureMode { get; set; }

    /// <summary>
    /// Stands in for player input in CaptureMode. Each pending action counts its frames down, fires
    /// once at zero and clears itself, except the aim and lock overrides, which persist or retry.
    /// </summary>
    void ApplyCaptureOverrides()
    {
        // trade preview fires once, a few frames after it was requested
        if (_pendingTradePreview > 0 && --_pendingTradePreview == 0) ShowTradePreview();
        if (_captureTalk is { } t)
        {
            if (t.Frames > 0) _captureTalk = (t.ChooseOption, t.Frames - 1);
            else
            {
                _captureTalk = null;
                // After the countdown, talks to the nearest NPC within 6 units of the player, if
                // any, and stages the dialog option when one was given (option >= 0).
                var npc = NearestNpcTo(LocalRenderPos, 6f);
                if (npc != 0) RequestInteract(npc);
                if (t.ChooseOption >= 0) PendingDialogChoice = t.ChooseOption;
            }
        }
        if (_captureFlick is { } f)
        {
            if (f.Frames > 0) _captureFlick = (f.Stick, f.Times, f.Frames - 1);
            else
            {
                _captureFlick = null;
                var vp0 = _gd.Viewport;
                // seed from the nearest hostile on screen; the hops run on top of that
                _soft = NearestHostileOnScreen(LocalRenderPos, vp0);
                for (int k = 0; k < f.Times; k++)
                {
                    // The stick's Y is negated before hopping. Each hop starts from the current
                    // soft target, so Times = 2 moves two steps, and only hops that find a target
                    // pin it.
                    var pick = HopSelection(new Vector2(f.Stick.X, -f.Stick.Y), vp0);
                    if (pick != 0) { _soft = pick; _softPinned = true; }
                }
            }
        }
        if (_captureTap is { } tap)
        {
            if (tap.Frames > 0) _captureTap = (tap.Slot, tap.LookToward, tap.Frames - 1);
            else
            {
                _captureTap = null;
                var lp = LocalRenderPos;
                // face it before forward-cone scoring reads _localYaw
                _localYaw = MathF.Atan2(tap.LookToward.X - lp.X, tap.LookToward.Z - lp.Z);
                // Picks the best target within 15 units and a 60 degree cone around the facing
                // just set.
                _soft = BestInCone(lp, Facing, 15f, MathHelper.ToRadians(60f));
                // self-centered casts retarget at the closest hostile on screen
                var cast = AbilityDefs.Get(_client.LocalKit[tap.Slot]);
                // An empty or unknown kit slot makes the tap do nothing.
                if (cast is not null)
                {
                    if (cast.Targeting == Targeting.SelfCentered)
                    {
                        _soft = NearestHostileOnScreen(lp, _gd.Viewport);
                        if (Find(_soft) is { } sp) _aim = VecConv.ToXna(sp.Position);
                        GamepadSelfCast(tap.Slot, cast);
                    }
                    else if (SmartAim(cast, out var ap, out uint lock0))
                        QueueCastAt(tap.Slot, ap, lock0);
                }
            }
        }
        // Overrides the aim every frame while set, so any live aiming is replaced.
        if (_captureAim is { } ca) { _aim = ca; _aimValid = true; }
        if (_captureLockNear is { } near)
        {
            // Retries each frame until a hostile is within 3 units of the point; it then locks it,
            // requests an attack and stops retrying.
            if (NearestHostileTo(near, 3f) is { } hx and not 0) { _locked = hx; _pAttack = true; _captureLockNear = null; }
        }
    }

    // ICaptureContext
    public Vector3 PlayerPosition => LocalRenderPos;
    /// <summary>
    /// Samples the collision's top surface at x,z.
    /// </summary>
    public float TerrainHeightAt(float x, float z) => _client.Collision.TopHeightAt(x, z, 0f);
    /// <summary>
    /// On the host it puts the entity 0.05 above the given feet and restores full HP and mana,
    /// clearing the action, attack target and cooldowns. The camera snaps right away on this side,
    /// so without a server only the camera moves.
    /// </summary>
    public void PlacePlayer(Vector3 feet)
    {
        // Values are copied into locals so the posted lambda works with what they were at call
        // time.
        uint id = _client.LocalId;
        var v = feet.ToSys();
        _server?.Host.Post(h =>
        {
            var e = h.Zone.World.Get(id);
            if (e is not null)
            { e.Mover = MoverState.At(v + new System.Numerics.Vector3(0f, 0.05f, 0f)); e.Action = default; e.AttackTarget = 0; e.Hp = e.MaxHp; e.Mana = e.MaxMana; Array.Clear(e.CooldownReadyTick); }
        });
        _cam.Snap(feet, feet.Y);
    }
    public void SpawnUnit(string kind, Vector3 feet)
    {
        var v = feet.ToSys();
        _server?.Host.Post(h => h.Zone.SpawnTestUnit(kind, v, 1));
    }
    /// <summary>
    /// A missing entity or an unknown item key is skipped silently; otherwise one copy is given and
    /// then equipped.
    /// </summary>
    public void EquipItem(string itemKey)
    {
        uint id = _client.LocalId;
        _server?.Host.Post(h =>
        {
            var e = h.Zone.World.Get(id);
            if (e is null) return;
            var def = Items.Get(itemKey);
            if (def is null) return;
            h.Zone.World.GiveItem(e, def.Id, 1);
            h.Zone.World.EquipItem(e, def.Id);
        });
    }
    public void ClearUnitsNear(Vector3 center, float radius)
    {
        var c = center.ToSys();
        _server?.Host.Post(h => h.Zone.ClearUnitsNear(c, radius));
    }
    public void SpawnLoot(Vector3 at, string itemKey)
    {
        var p = at.ToSys();
        _server?.Host.Post(h =>
        {
            var def = Items.Get(itemKey);
            if (def is null) return;
            // The spawn goes through World.Defer instead of running directly inside the posted
            // callback.
            h.Zone.World.Defer(() => h.Zone.World.SpawnLootDrop(p, def.Id, 1));
        });
    }
    public void LockAndAttackNearest(Vector3 near) => _captureLockNear = near;
    /// <summary>
    /// Only previews aiming for the slot; CastAbility below also marks the aim valid and queues the
    /// cast.
    /// </summary>
    public void AimAbility(int slot, Vector3 aimPoint) { _captureAim = aimPoint; _aimingSlot = slot; }
    public void CastAbility(int slot, Vector3 aimPoint) { _captureAim = aimPoint; _aimValid = true; _aim = aimPoint; QueueCast(slot); }
    /// <summary>
    /// Waits 20 frames before the tap acts.
    /// </summary>
    public void GamepadTap(int slot, Vector3 lookToward) => _captureTap = (slot, lookToward, 20);
    /// <summary>
    /// Flicks wait 20 frames like taps, and NPC talk waits 15.
    /// </summary>
    public void GamepadFlick(Vector2 stick, int times) => _captureFlick = (stick, times, 20);
    public void TalkToNearestNpc(int chooseOption = -1) => _captureTalk = (chooseOption, 15);
    public void ClickMove(Vector3 at) => SetMoveGoal(at, force: true);
    public void OpenPanel(int index) => PendingPanel = index;
    /// <summary>
    /// Each progress value is keyed by its index as a string, so ("q", [5, 0]) becomes objectives
    /// {"0": 5, "1": 0}.
    /// </summary>
    public void PreviewQuests(params (string Id, int[] Progress)[] quests) => _previewQuests = quests
        .Select(q => new Shared.DTOs.ActiveQuestDto { QuestId = q.Id, ObjectiveProgress = q.Progress.Select((v, i) => (v, i)).ToDictionary(t => t.i.ToString(), t => t.v) }).ToList();
    /// <summary>
    /// Fake members get ids from 9000 up and 400 max HP scaled by the fraction, so 0.5 gives 200
    /// HP. A fraction of 0 or less marks them dead.
    /// </summary>
    public void PreviewParty(params (string Name, int Level, float HpFrac, bool Leader)[] members)
        => _previewParty = members.Select((m, i) => new Shared.Packets.PartyMemberDto { EntityId = (uint)(9000 + i), Name = m.Name, Level = m.Level, MaxHp = 400, Hp = 400 * m.HpFrac, MaxMana = 200, Mana = 120, Dead = m.HpFrac <= 0, IsLeader = m.Leader }).ToList();
    /// <summary>
    /// Opens the menu for a level 7 player with neither side in a party.
    /// </summary>
    public void OpenPlayerMenu(string name) => PendingPlayerMenu = (name, 7, false, false);
    public void PreviewTrade() => _pendingTradePreview = 3;
    // fires a few frames later when panels are settled, so the real render path runs
    void ShowTradePreview()
    {
        // Offers the first two inventory stacks at count 1 each, or an empty list when no
        // character is loaded.
        var mine = _client.Character?.Inventory.Take(2)
            .Select(i => new Shared.Packets.TradeItemDto { Key = i.Id, Count = 1 }).ToList()
            ?? new List<Shared.Packets.TradeItemDto>();
        _client.PreviewTrade(new StcTradeStatePacket
        {
            Open = true, Partner = "Sylwen",
            Mine = new TradeSideDto { Items = mine, Gold = 25, Locked = true },
            Theirs = new TradeSideDto
            {
                Items = { new TradeItemDto { Key = "warden_ribcage", Count = 1 }, new TradeItemDto { Key = "greater_elixir", Count = 3 } },
                Gold = 0, Locked = true, Confirmed = true
            },
        });
    }
    /// <summary>
    /// Clears every scripted capture action and target, asks menus to close and sets the stop flag,
    /// so the next capture step starts from a neutral state.
    /// </summary>
    public void ResetInput()
    {
        _previewQuests = null; _previewParty = null; _captureTap = null; _captureFlick = null; _captureTalk = null; PendingDialogChoice = null; CloseMenusRequested = true;
        _soft = 0; _softPinned = false;
        _moveTarget = null; _aimingSlot = -1; _captureAim = null; _captureLockNear = null; _locked = 0; _pStop = true;
    }
    public void SetZoom(float distance) => _cam.SetDistance(distance);
    public void ShowHelp(bool show) { _showHelp = show; _helpUntil = 0; }

    // one-frame requests consumed by the host
    public bool QuitRequested { get; private set; }
    public bool InventoryToggleRequested { get; set; }
    public bool QuestLogToggleRequested { get; set; }
    public bool CharacterSheetToggleRequested { get; set; }
    public bool GuildToggleRequested { get; set; }
    public bool CraftingToggleRequested { get; set; }
    public bool PvpBoardToggleRequested { get; set; }
    public bool MapToggleRequested { get; set; }
    // left-click with an empty world hit opens the universal player menu for this name
    public (string Name, int Level, bool InMyParty, bool IHaveParty)? PendingPlayerMenu { get; set; }
    // station menus
    public StcShopOpenPacket? PendingShop { get; set; }
    public StcNpcDialogPacket? PendingNpcDialog { get; set; }
    public int? PendingDialogChoice { get; set; }
    public bool CloseMenusRequested { get; set; }
    public int? PendingPanel { get; set; }
    public GameClient Client => _client;

    readonly Dictionary<ValueTuple<string, int>, string> _portalLabels = new();
    public Func<string, Texture2D?> ItemIcon { get; set; } = _ => null;

    public GameplayScreen(GraphicsDevice gd, SpriteFont font, GameClient client, LocalServer? server,
        InputSystem input, ModelLibrary? models = null)
    {
        _gd = gd; _font = font; _client = client; _server = server; _input = input;
        _sb = new SpriteBatch(gd);

        // Records whether this screen created the model library itself rather than receiving a
        // shared one.
        _ownsModels = models is null; _models = models ?? new ModelLibrary(gd);
        var propsList = PropsFor(client);
        _groundCollision = new CollisionWorld(client.Map.Mesh);
        _terrain = new TerrainRenderer(gd, client.Map.Mesh,
            () => client.Map.CreateCollision(), CanopiesFor(propsList, _models), client.Map.World.WaterLevel);
        _prims = new Prims(gd);
        _prims.SetWorld(client.Collision);
        _views = new EntityViews(gd, _terrain.Light, _models);
        PreloadModels();
        _cutaway = new OccluderCutaway(gd);
        _props = new PropRenderer(gd, _models, propsList, _terrain.Light);
        InitVfx();
        _icons = new IconFactory(gd);
        // map without bounds; derive the frame from the collision bounds
        var c0 = client.Collision; var w0 = client.Map.World;
        // World bounds count only when Max.X > Min.X. The 2D bounds store Z in their Y component,
        // and the collision bounds use their X and Z.
        bool hasB = w0.Max.X > w0.Min.X;
        var bMin = hasB ? new Vector2(w0.Min.X, w0.Min.Y) : new Vector2(c0.BoundsMin.X, c0.BoundsMin.Z);
        var bMax = hasB ? new Vector2(w0.Max.X, w0.Max.Y) : new Vector2(c0.BoundsMax.X, c0.BoundsMax.Z);
        // Water is created only when the world defines a water level.
        if (w0.WaterLevel is float wl) _water = new WaterRenderer(gd, wl, bMin, bMax);

        var spawn = VecConv.ToXna(client.Predicted.Position);
        _cam = new FollowCamera(gd, spawn) { TopInset = Hud.TopPanelHeight };
        // Reframes and resets zoom before snapping, so the camera starts settled at the spawn
        // point.
        _cam.Reframe();
        _cam.ResetZoom();
        _cam.Snap(spawn, spawn.Y);

        // The minimap draw turns fog off while rendering terrain, props and water, then restores
        // the previous fog setting.
        _minimap = new Minimap(gd, bMin, bMax,
            (v, p) => {
                bool fog = _terrain.Light.FogEnabled;
                _terrain.Light.FogEnabled = false;
                _terrain.Draw(gd, v, p, null);
                _props.Draw(gd, v, p, _terrain.Light);
                _water?.Draw(gd, v, p, 0f, _terrain.Light);
                _terrain.Light.FogEnabled = fog;
            }, _cam.Yaw);
        _hud = new Hud(gd, font);

        // Default outdoor fog first; ember atmosphere outdoors overrides it, and indoor worlds
        // override it again with dark near fog.
        var lit = _terrain.Light; lit.FogEnabled = true; lit.FogColor = new Color(186, 206, 222).ToVector3();
        lit.FogStart = 28f; lit.FogEnd = 85f;
        // ember zones: warm lighting
        if (client.Map.World.Atmosphere == "ember" && !client.Map.World.Indoor)
        {
            lit.Ambient = new Vector3(0.34f, 0.28f, 0.27f);
            lit.SunColor = new Vector3(1f, 0.74f, 0.52f);
            lit.FillColor = new Vector3(0.3f, 0.18f, 0.16f);
            lit.FogColor = new Color(168, 104, 70).ToVector3();
            lit.FogStart = 24f; lit.FogEnd = 78f;
        }
        // interiors: cool hall light, near fog
        if (client.Map.World.Indoor)
        {
            lit.Ambient = new Vector3(0.20f, 0.21f, 0.27f);
            lit.SunColor = new Vector3(0.78f, 0.62f, 0.45f);
            lit.FillColor = new Vector3(0.16f, 0.2f, 0.3f);
            lit.FogColor = new Color(10, 11, 16).ToVector3();
            lit.FogStart = 16f; lit.FogEnd = 46f;
        }

        _client.SimEvents += OnSimEvents;
        _client.SystemMessage += OnSystemMessage;
        _client.ChatMessage += OnChat;
        _client.LootSpawned += OnLootSpawned;
        _client.LootRemoved += OnLootRemoved;
        _client.ShopOpened += OnShopOpened;
        _client.NpcDialogOpened += OnNpcDialogOpened;
        _client.InventoryChanged += OnCharacterChanged;
        // Calls the handler once with the already loaded character, so that state is set without
        // waiting for a change event.
        if (_client.Character is { } cc0) OnCharacterChanged(cc0);

        _hud.Message("Welcome to " + client.Map.World.DisplayName + ". F1 for controls.", Color.Gold);
    }

    public void OnViewportChanged() => _cam.OnViewportChanged(_gd);

    public void Update(GameTime gt)
    {
        float dt = (float)gt.ElapsedGameTime.TotalSeconds;

        _time += dt;
        // Smooths the frame rate with a 0.05 weight; starting from 0 at 60 fps the first reading
        // is 3.
        if (dt > 0) _fps += (1f / dt - _fps) * 0.05f;
        // Help auto-hides once time passes _helpUntil, and a _helpUntil of 0 disables this.
        if (_time > _helpUntil && _helpUntil > 0) { _showHelp = false; _helpUntil = 0; }

        Prof.Begin("input");
        // In CaptureMode, keyboard, mouse, targeting and loot hover handling are skipped entirely.
        if (CaptureMode) ApplyCaptureOverrides();
        else { HandleGlobalKeys(); UpdateTargeting(); UpdateLootHover(); HandleCombatInput(); }
        // Drops the lock when the locked entity is dead or no longer found.
        if (_locked != 0 && Find(_locked) is { Dead: true } or null) _locked = 0;
        UpdatePendingInteract();
        UpdateChase();
        UpdateLoot();
        Prof.Begin("net");
        // The client calls BuildInput itself, so this frame's pending flags feed the outgoing
        // input.
        _client.Update(dt, BuildInput);
        Prof.Begin("views");
        UpdateViews(dt);
        _fx.Update(dt);
        Prof.Begin("vfxupd");
        UpdateVfx(dt);
        Prof.End();
        _hud.Update(dt);
        _combatAge += dt;

        var follow = LocalRenderPos;
        // While the prediction is grounded the follow point's height serves as ground; otherwise
        // the collision is probed below it.
        float ground = _client.Predicted.Grounded ? follow.Y : GroundUnder(follow);

        // combat hit reaction: a brief shake
        Vector2 shake = default;
        // Shake decays at 1.5 per second, so 0.6 is gone after 0.4 s. It jitters the follow point
        // randomly in X and Z by up to a quarter of the current strength.
        if (_cameraShake > 0f)
        {
            _cameraShake = MathF.Max(0f, _cameraShake - dt * 1.5f);
            follow += new Vector3(_vfx.R(-1f, 1f), 0f, _vfx.R(-1f, 1f)) * _cameraShake * 0.25f;
        }
        _cam.Update(dt, follow, ground, shake);
        UpdateListener();
    }

    Vector3 LocalRenderPos => _client.LocalRenderPosition.ToXna();

    float GroundUnder(Vector3 p)
    {
        // The probe starts 0.5 above p and searches 50 units down; on a miss the point's own
        // height is returned.
        if (!_client.Collision.GroundBelow(p.X, p.Z, p.Y + 0.5f, 50f, out float h, out _)) return p.Y;
        return h;
    }
}
