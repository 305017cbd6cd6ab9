using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

public sealed class OccluderCutaway : IDisposable
{
    public float InnerRadius = 1.6f, OuterRadius = 2.6f;
    public float InnerAlpha = .9f,   OuterAlpha = .5f;

    // The tube starts this far behind the player, on the side away from the camera.
    public float BehindPlayer = .8f;

    // The scene is drawn into _base between BeginBase and EndBase, then composited back over
    // the current target wherever the stencil marks geometry inside the tubes.
    private readonly GraphicsDevice _gd;
    private readonly BasicEffect _fx;
    private readonly SpriteBatch _sb;
    private readonly VertexPositionColor[] _tube;
    private readonly VertexPositionColor[] _farQuad;
    private RenderTarget2D? _base;
    private RenderTargetBinding[] _saved = Array.Empty<RenderTargetBinding>();   // the host's target(or back buffer), restored by EndBase
    private bool? _logged;

    // Writes no colour: the volume passes touch only stencil and depth.
    public static readonly BlendState NoColor = new() { ColorWriteChannels = ColorWriteChannels.None, Name = "NoColor" };

    private static DepthStencilState StencilEquals(int v) => new()
    {
        Name                = "CutawayEquals" + v,
        DepthBufferEnable   = false,
        DepthBufferWriteEnable = false,
        StencilEnable       = true,
        StencilFunction     = CompareFunction.Equal,
        ReferenceStencil    = v,
        StencilPass         = StencilOperation.Keep,
    };

    // Depth test less-or-equal without writes, stencil always: clockwise faces in front of the
    // scene count up, counter-clockwise ones count down, so the count is the number of tubes
    // that enclose the scene at that pixel. Two-sided stencil does both in one pass.
    private static readonly DepthStencilState Volume = new()
    {
        Name                          = "CutawayVolume",
        DepthBufferEnable             = true,
        DepthBufferWriteEnable        = false,
        DepthBufferFunction           = CompareFunction.LessEqual,
        StencilEnable                 = true,
        TwoSidedStencilMode           = true,
        StencilFunction               = CompareFunction.Always,
        StencilPass                   = StencilOperation.Increment,   // clockwise = front facing
        CounterClockwiseStencilFunction = CompareFunction.Always,
        CounterClockwiseStencilPass   = StencilOperation.Decrement,
    };

    // Stencil 2: inside both tubes; 1: inside the outer one only.
    private static readonly DepthStencilState Inner = StencilEquals(2);
    private static readonly DepthStencilState Outer = StencilEquals(1);

    // For the host's depth relay: depth is tested and written only where the stencil was marked.
    public static readonly DepthStencilState RelayDepth = new()
    {
        Name                = "CutawayRelayDepth",
        DepthBufferEnable   = true,
        DepthBufferWriteEnable = true,
        DepthBufferFunction = CompareFunction.LessEqual,
        StencilEnable       = true,
        StencilFunction     = CompareFunction.NotEqual,
        ReferenceStencil    = 0,
        StencilPass         = StencilOperation.Keep,
    };

    private static readonly DepthStencilState ResetDepth = new()
    {
        Name                = "CutawayResetDepth",
        DepthBufferEnable   = true,
        DepthBufferWriteEnable = true,
        DepthBufferFunction = CompareFunction.Always,
        StencilEnable       = true,
        StencilFunction     = CompareFunction.NotEqual,
        ReferenceStencil    = 0,
        StencilPass         = StencilOperation.Keep,
    };

    public OccluderCutaway(GraphicsDevice gd)
    {
        _gd   = gd;
        _fx   = new BasicEffect(gd) { VertexColorEnabled = true, LightingEnabled = false, TextureEnabled = false };
        _sb   = new SpriteBatch(gd);
        _tube = BuildTube(24);

        // A clip-space quad near the far plane: drawn with ResetDepth, it pushes the depth back
        // wherever the stencil was marked, before the host relays the depth there.
        _farQuad = new[]
        {
            new VertexPositionColor(new Vector3(-1, -1, 0.9999f), Color.White),
            new VertexPositionColor(new Vector3(-1,  1, 0.9999f), Color.White),
            new VertexPositionColor(new Vector3( 1,  1, 0.9999f), Color.White),
            new VertexPositionColor(new Vector3(-1, -1, 0.9999f), Color.White),
            new VertexPositionColor(new Vector3( 1,  1, 0.9999f), Color.White),
            new VertexPositionColor(new Vector3( 1, -1, 0.9999f), Color.White),
        };
    }

    // ── geometry ─────────────────────────────────────────────────────────────

    /// The unit tube: a cylinder of radius 1 from z=0 to z=-1, closed by two flat caps, as a
    /// triangle list.
    private static VertexPositionColor[] BuildTube(int segments)
    {
        var v = new List<VertexPositionColor>(segments * 12);
        void T(Vector3 a, Vector3 b, Vector3 c) { v.Add(new(a, Color.White)); v.Add(new(b, Color.White)); v.Add(new(c, Color.White)); }

        Vector3 top = Vector3.Zero, bottom = new(0, 0, -1);
        for (int i = 0; i < segments; i++)
        {
            // The angles go round one full turn in equal steps, so the last segment's q returns to
            // the first p and the ring closes.
            float a = MathF.Tau * i / segments;
            float b = MathF.Tau * (i + 1) / segments;
            var p = new Vector3(MathF.Cos(a), MathF.Sin(a), 0);
            var q = new Vector3(MathF.Cos(b), MathF.Sin(b), 0);
            var P = p + bottom; var Q = q + bottom;
            // Two triangles per side face join the ring at z=0 to the same ring at z=-1.
            T(p, q, Q); T(p, Q, P);         // lateral
            T(top, q, p);                    // top cap
            T(bottom, P, Q);                 // bottom cap
        }
        return v.ToArray();
    }

    // ── the frame ────────────────────────────────────────────────────────────

    /// <summary>Whether the current target has a stencil component. Without one the cutaway
    /// cannot mark its region and stays off.</summary>
    public bool TargetHasStencil()
    {
        var targets = _gd.GetRenderTargets();
        var depth = (targets.Length > 0 && targets[0].RenderTarget is RenderTarget2D t)
                  ? t.DepthStencilFormat
                  : _gd.PresentationParameters.DepthStencilFormat;
        // Only Depth24Stencil8 counts; any other format, including one without depth, turns the
        // cutaway off.
        bool ok = depth == DepthFormat.Depth24Stencil8;
        // _logged starts null, so the first call always logs, and later calls log only when the
        // answer changes.
        if (_logged != ok)
        {
            _logged = ok;
            Console.WriteLine(ok ? $"[Render] occluder cutaway on ({depth})"
                                 : $"[Render] occluder cutaway off: target has no stencil ({depth})");
        }
        return ok;
    }

    /// <summary>Start drawing the scene into the cutaway's own target, cleared to <paramref name="clear"/>.</summary>
    public void BeginBase(Color clear)
    {
        var vp = _gd.Viewport;
        var samples = _gd.PresentationParameters.MultiSampleCount;
        // The target is recreated only when the viewport size changes; the old one is disposed
        // first so a resize does not leak it.
        if (_base == null || _base.Width != vp.Width || _base.Height != vp.Height)
        {
            _base?.Dispose();
            // The base has depth but no stencil of its own; the stencil marking happens on the
            // host's target, not here.
            _base = new RenderTarget2D(_gd, vp.Width, vp.Height, false,
                SurfaceFormat.Color, DepthFormat.Depth24, samples, RenderTargetUsage.DiscardContents);
        }
        // The current bindings are kept so EndBase can return to them; an empty array means the
        // back buffer was bound.
        _saved = _gd.GetRenderTargets();
        _gd.SetRenderTarget(_base);
        _gd.Clear(clear);
    }

    /// <summary>Restore whatever was targeted before <see cref="BeginBase"/>.</summary>
    public void EndBase()
    {
        if (_saved.Length == 0) _gd.SetRenderTarget(null);
        else _gd.SetRenderTargets(_saved);
    }

    /// <summary>
    /// Composite the base over the current target inside two tubes running from just behind the
    /// player towards the camera: at <see cref="InnerAlpha"/> inside the inner tube and at
    /// <see cref="OuterAlpha"/> in the ring between the two.
    /// </summary>
    public void Apply(Matrix view, Matrix proj, Vector3 chest, Vector3 camera, Action relayDepth)
    {
        // Apply needs BeginBase to have created the base target at least once; before that it does
        // nothing.
        if (_base == null) return;
        var toward = camera - chest;
        float reach = toward.Length();
        if (reach < 2f) return;     // camera too close to the player for a cutaway

        var dir = toward / reach;
        var o = chest - dir * BehindPlayer;                 // start behind the torso
        // Example: with reach 5 and BehindPlayer .8, the tube is 4.3 long and ends 1.5 short of
        // the camera; reach below 2 is rejected above so the tube keeps positive length.
        float length = BehindPlayer + reach - 1.5f;         // to just short of the camera

        // The up reference must not be parallel to the tube's direction.
        var up = MathF.Abs(dir.Y) > .99f ? Vector3.Forward : Vector3.Up;
        // CreateWorld maps the model's -Z onto dir, so the unit tube's z from 0 to -1, scaled by
        // length, runs from o towards the camera.
        var frame = Matrix.CreateWorld(o, dir, up);     // -Z along the region, X/Y cross-section

        // Clear only the stencil: the depth already in the target decides which tube faces lie in front of the scene.
        _gd.Clear(ClearOptions.Stencil, Color.Transparent, 1f, 0);

        _gd.BlendState        = NoColor;
        _gd.DepthStencilState = Volume;
        // Culling is off so that both faces reach the two-sided stencil; this also keeps faces
        // when the camera is inside the tube.
        _gd.RasterizerState   = RasterizerState.CullNone;   // two-sided stencil, and the camera may be inside the tube

        _fx.View       = view;
        _fx.Projection = proj;

        // The outer tube, then the inner one.
        foreach (float r in new[] { OuterRadius, InnerRadius })
        {
            // Scaling maps the unit tube to radius r and the given length; both tubes share one
            // frame and are therefore coaxial.
            _fx.World = Matrix.CreateScale(r, r, length) * frame;
            _fx.CurrentTechnique.Passes[0].Apply();
            // With the Volume state, a scene pixel ends up counting 1 for each tube that encloses
            // it, so after both draws it holds 0, 1 or 2.
            _gd.DrawUserPrimitives(PrimitiveType.TriangleList, _tube, 0, _tube.Length / 3);
        }

        // Composite the base alpha-blended over the pixels marked for each tube.
        var screen = new Rectangle(0, 0, _gd.Viewport.Width, _gd.Viewport.Height);
        // Outer matches stencil 1, the ring between the radii, and Inner matches 2, so each pixel
        // is composited at most once.
        Composite(Outer, screen, OuterAlpha);
        Composite(Inner, screen, InnerAlpha);

        // Reset the depth where the stencil was marked; the quad is already in clip space, so all matrices are identity.
        _gd.BlendState        = NoColor;
        // Drawn only where the stencil is non-zero, with depth function Always, so the marked
        // region's depth is pushed out to the far plane whatever was there.
        _gd.DepthStencilState = ResetDepth;
        _gd.RasterizerState   = RasterizerState.CullNone;
        _fx.View = _fx.Projection = _fx.World = Matrix.Identity;
        _fx.CurrentTechnique.Passes[0].Apply();
        _gd.DrawUserPrimitives(PrimitiveType.TriangleList, _farQuad, 0, 2);
        // relayDepth runs with the stencil still set, so a host drawing with RelayDepth writes
        // depth only inside the marked region.
        relayDepth();   // whatever the host draws after the cutaway is occluded by the world it carries there, not by the cap
    }

    /// <summary>Alpha-composite the base over the target at <paramref name="screen"/>, passing only the pixels whose stencil test <paramref name="where"/> passes.</summary>
    private void Composite(DepthStencilState where, Rectangle screen, float alpha)
    {
        _sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, where, RasterizerState.CullNone);
        _sb.Draw(_base, screen, Color.White * alpha);
        _sb.End();
    }

    public void Dispose()
    {
        _base?.Dispose();
        _fx.Dispose();
        _sb.Dispose();
    }
}
