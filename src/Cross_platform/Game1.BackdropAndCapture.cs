/*
 * Draws the title-screen map backdrop and runs the screenshot capture harness. StartBackdrop loads
 * a map, either inline or on a pool task, and installs DrawBackdrop as the menu background.
 * DrawBackdrop polls that task each frame, builds the WorldBackdrop on the render thread once it
 * has finished, and shows the default background until then or after a failure. For capture,
 * UpdateCapture waits for a gameplay screen and then drives a CaptureDirector. Draw brackets each
 * frame with BeginCaptureFrame and EndCaptureFrame, so a shot frame renders into the multisampled
 * target and is saved as a PNG.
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
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform;

public partial class Game1
{
    /// <summary>Main-menu backdrop: render the chosen map behind the menus.</summary>
    private void StartBackdrop(bool synchronous)
    {
        var name = Environment.GetEnvironmentVariable("WV_MAP");
        // An unset or empty WV_MAP falls back to "verdant_vale".
        name = name != null && name.Length > 0 ? name : "verdant_vale";
        // In synchronous mode Load runs right here and is wrapped in a completed task, so the
        // first DrawBackdrop call builds at once. Otherwise generation runs on the thread pool and
        // the menu keeps its default background meanwhile.
        _backdropLoad = synchronous
            ? Task.FromResult<MapRegistry.LoadedMap?>(Load())
            : Task.Run(Load);
        // This is installed before loading finishes; DrawBackdrop handles the not-ready case
        // itself.
        _menu!.DrawBackground = DrawBackdrop;

        MapRegistry.LoadedMap? Load()
        {
            try
            {
                return MapRegistry.Load(name);
            }
            catch (Exception e)
            {
                // A failed load comes back as a null result rather than a faulted task, and
                // DrawBackdrop treats null as failure.
                Console.WriteLine($"[Backdrop] {e.Message}");
                return null;
            }
        }
    }

    private void DrawBackdrop(GameTime gt)
    {
        // The build is tried only once. After success _backdrop is set, and after a failure
        // _backdropFailed stops any retry. A task still running just leaves this frame on the
        // default background.
        if (_backdrop == null && !_backdropFailed && _backdropLoad is { IsCompleted: true })
        {
            try
            {
                // Result does not block here because completion was checked. The catch still
                // covers a faulted task or a WorldBackdrop constructor that throws.
                var loaded = _backdropLoad.Result;
                // GPU resources are created here, on the thread that owns GraphicsDevice, never
                // inside the task.
                if (loaded != null)
                    _backdrop = new WorldBackdrop(GraphicsDevice, _models, loaded.World);
                else
                    _backdropFailed = true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Backdrop] {e.Message}");
                _backdropFailed = true;
            }
        }

        if (_backdrop == null)
        {
            _menu!.DrawDefaultBackground();
            return;
        }

        _backdrop.Draw(gt);
        // The vignette and the SpriteBatch are created lazily once and reused on every frame;
        // UnloadContent disposes them.
        _vignette ??= MakeVignette(GraphicsDevice);
        _backdropSb ??= new SpriteBatch(GraphicsDevice);
        // NonPremultiplied matches the straight-alpha pixels MakeVignette writes. LinearClamp
        // smooths the 128x72 texture when it is stretched over the viewport bounds.
        _backdropSb.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.LinearClamp);
        _backdropSb.Draw(_vignette, GraphicsDevice.Viewport.Bounds, Color.White);
        _backdropSb.End();
    }

    /// <summary>
    /// Darkening falloff over the world render: stronger at the frame edges and darker
    /// behind the menu column, so buttons stay readable against a bright afternoon.
    /// A small low-res texture: the GPU filters it up for free.
    /// </summary>
    private static Texture2D MakeVignette(GraphicsDevice gd)
    {
        const int w = 128, h = 72;
        var px = new Color[w * h];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            // This maps pixel centres to the range -1..1. For example, x = 0 gives 0.5/128*2-1 ≈
            // -0.992, and x = 64 gives ≈ 0.008.
            var fx = (x + 0.5f) / w * 2 - 1;
            var fy = (y + 0.5f) / h * 2 - 1;
            // This is an elliptical distance with x weighted by 0.8. It is zero within radius 0.35
            // and clamps at 1. At a corner, sqrt(0.98*0.8+0.98) ≈ 1.33, minus 0.35 gives ≈ 0.98.
            var edge = MathHelper.Clamp(MathF.Sqrt(fx * fx * 0.8f + fy * fy) - 0.35f, 0, 1);
            // This is a Gaussian in fx that peaks at 0.30 where fx = 0. At fx = ±0.5 it is ≈ 0.03,
            // and near the edges it is almost 0.
            var leftFill = MathF.Exp(-fx * fx * 9) * 0.30f;
            // At the centre, alpha is 0.22+0+0.30 = 0.52, which becomes byte 132. At a corner it
            // is 0.22+0.98*0.55 ≈ 0.76, which becomes byte 193. The 0.85 cap keeps some of the
            // world visible.
            var a = MathHelper.Clamp(0.22f + edge * 0.55f + leftFill, 0, 0.85f);
            px[y * w + x] = new Color(10, 12, 20, (int)(a * 255));
        }
        var tex = new Texture2D(gd, w, h);
        tex.SetData(px);
        return tex;
    }

    private void InitializeCapture()
    {
        // The 4 samples and Depth24Stencil8 match what the constructor requests for the back
        // buffer. The size comes from the capture options, and contents are not preserved between
        // uses.
        _captureTarget = new RenderTarget2D(
            GraphicsDevice, _capture.Width, _capture.Height, false,
            SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 4, RenderTargetUsage.DiscardContents);
        Console.WriteLine("[Capture] Harness armed; waiting for the world.");
    }

    private bool UpdateCapture()
    {
        if (_gameplay == null)
        {
            // The harness allows 1200 updates without a gameplay screen before it gives up.
            // Returning false tells Update to skip the rest of the frame.
            if (++_captureWaitFrames > 1200)
            {
                Console.WriteLine("[Capture] ABORT: never entered the world.");
                Exit();
                return false;
            }
            return true;
        }

        // The director is built once, on the first update in the world. World-specific scenes are
        // used unless the map is "proving_grounds" or no map is loaded. The Map null check also
        // guarantees _client is non-null for BuildForWorld.
        _captureDirector ??= new CaptureDirector(_capture,
            _client?.MapName != "proving_grounds" && _client?.Map != null
                ? CaptureScenes.BuildForWorld(_client.Map.World)
                : CaptureScenes.BuildDefault());
        // A false return from the director means the scripted run has finished.
        if (!_captureDirector.Update(_gameplay))
        {
            Console.WriteLine("[Capture] Run complete.");
            Exit();
            return false;
        }
        return true;
    }

    /// <summary>True when this frame shoots and the scene must render into the target.</summary>
    private bool BeginCaptureFrame()
    {
        // Draw passes this flag on to EndCaptureFrame, so redirecting the frame and saving it
        // always happen together.
        if (_captureDirector is not { ShouldShootThisFrame: true } || _captureTarget == null)
            return false;
        GraphicsDevice.SetRenderTarget(_captureTarget);
        return true;
    }

    /// <summary>Records the frame; writes the PNG when this was a shot frame.</summary>
    private void EndCaptureFrame(bool shooting)
    {
        if (_captureDirector == null)
            return;
        if (shooting && _captureTarget != null)
        {
            // The target is unbound before it is read back, which returns drawing to the back
            // buffer.
            GraphicsDevice.SetRenderTarget(null);
            var path = _captureDirector.CurrentShotPath;
            try
            {
                // This creates the shot's parent folder, so relative or nested shot paths work on
                // a fresh run.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using var stream = File.Create(path);
                _captureTarget.SaveAsPng(stream, _captureTarget.Width, _captureTarget.Height);
                // The director is told only after a successful write. A failure is logged and the
                // director is not informed.
                _captureDirector.NoteShotTaken(path);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Capture] Failed to write '{path}': {e.Message}");
            }
        }

        // This runs on every frame once a director exists, shot or not. _lastFrameMs was set by
        // Draw just before this call, so it excludes the PNG write.
        _captureDirector.RecordFrame(_lastFrameMs, GraphicsDevice.Metrics);
    }
}
