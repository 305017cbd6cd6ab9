using System.Diagnostics;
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
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform;

public partial class Game1
{
    private readonly GraphicsDeviceManager _graphics;
    private readonly LaunchOptions _opts;
    private readonly CaptureOptions _capture;
    private readonly InputSystem _input = new();
    private SpriteFont? _font;
    private MenuFlow? _menu;
    private ModelLibrary? _models;
    private AudioSystem? _audio;
    private LocalServer? _server;
    private GameClient? _client;
    private GameplayScreen? _gameplay;

    /// <summary>
    /// The title-screen backdrop. The heavy part — generating the chosen map, which is what
    /// most of the startup wait is — runs on a background task at launch, so the window is
    /// already showing the menu while it works. Mesh upload is cheap and happens on the
    /// result, on the render thread, since GPU work can't move off it.
    /// </summary>
    private Task<MapRegistry.LoadedMap?>? _backdropLoad;
    /// <summary>
    /// Null until the background load finishes and the render thread uploads it.
    /// </summary>
    private WorldBackdrop? _backdrop;
    /// <summary>
    /// Set once the load or upload fails, so no further attempts are made.
    /// </summary>
    private bool _backdropFailed;
    private Texture2D? _vignette;
    private SpriteBatch? _backdropSb;

    private CaptureDirector? _captureDirector;
    private RenderTarget2D? _captureTarget;
    /// <summary>
    /// Frames spent waiting for the world; UpdateCapture aborts past 1200.
    /// </summary>
    private int _captureWaitFrames;

    private bool _uiShotsDone;
    private FlowSelfTest? _flowTest;
    private OnlineSelfTest? _onlineTest;

    /// <summary>
    /// Set between a connection dropping mid-game and the reconnect getting back into the
    /// world. While it's set a transient disconnect turns into a retry rather than a dead end;
    /// cleared the moment we're actually in again, or when the player walks away.
    /// </summary>
    private ReconnectState? _reconnect;

    private sealed class ReconnectState
    {
        public required string Host;
        public required int Port;
        /// <summary>
        /// Set from _lastCharacterId when the state is created and kept for every attempt.
        /// </summary>
        public required string CharacterId; // the character that was in the world — resume it, don't go through Select
        /// <summary>
        /// Incremented before each scheduled try; past MaxReconnectAttempts the reconnect gives up.
        /// </summary>
        public int Attempt;
        /// <summary>
        /// In seconds on the Now clock.
        /// </summary>
        public double NextAt;
    }

    /// <summary>Host and port of the remote server this session connected to.</summary>
    private (string Host, int Port)? _remote;

    /// <summary>
    /// The character that last entered the world, so a reconnect can put the player
    /// straight back into it. Survives reconnects within the session.
    /// </summary>
    private string? _lastCharacterId;

    /// <summary>
    /// 0.5 s plus 39 × 3 s is 117.5 s of trying.
    /// </summary>
    private const int MaxReconnectAttempts = 40; // ~2 minutes: 0.5s, 3s, 3s, ...

    /// <summary>Time spent drawing the last frame, recorded by the capture harness.</summary>
    private double _lastFrameMs;
    private readonly Stopwatch _frameTimer = new();

    /// <summary>No interactive display in use: capture, UI shots or the flow test.</summary>
    private bool Headless => _capture.Enabled || _opts.UiShotsDir != null || _opts.FlowTest;
}
