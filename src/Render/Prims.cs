/*
 * Collects world-space coloured triangles for ground decals and 3D markers during a frame and
 * draws them all in `Flush`, which then empties both lists. Ground-hugging shapes get their vertex
 * heights from the collision world through `Ground`, which memoizes results on a coarse grid until
 * `SetWorld` swaps the world. Triangles go either into the main list, drawn with the transparent
 * render states, or into an overlay list drawn afterwards with depth testing off. `VecConv`
 * converts between the System.Numerics and XNA vector types, and `Prof` is a separate
 * environment-gated timer for named frame segments.
 */
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WV = System.Numerics.Vector3;
using XV = Microsoft.Xna.Framework.Vector3;

namespace Cross_platform.Game.Render;

public static class VecConv
{
    public static XV ToXna(this WV v) => new(v.X, v.Y, v.Z);
    public static WV ToSys(this XV v) => new(v.X, v.Y, v.Z);
}

/// <summary>
/// World-space vertex-colour primitives (rings, discs, beams, columns), batched per frame
/// and drawn in the transparent pass, with an optional depth-ignoring overlay list.
/// </summary>
public sealed class Prims
{
    private readonly GraphicsDevice _gd;
    private readonly BasicEffect _fx;
    private readonly List<VertexPositionColor> _tris = new(4096);
    private readonly List<VertexPositionColor> _overlay = new(1024); // drawn with depth off
    private const float Lift = 0.04f; // hover above terrain to defeat z-fighting

    public Prims(GraphicsDevice gd)
    {
        _gd = gd;
        _fx = new BasicEffect(gd) { VertexColorEnabled = true, LightingEnabled = false, TextureEnabled = false };
    }

    private CollisionWorld? _world;
    /// <summary>
    /// The cache is cleared because the stored heights belong to the previous world.
    /// </summary>
    public void SetWorld(CollisionWorld w) { _world = w; _groundCache.Clear(); }
    private readonly Dictionary<(int, int, int), float> _groundCache = [];

    /// <summary>Ground height for a decal placed near <paramref name="nearY"/>. Cached on a
    /// 1/16-unit grid so repeated decals don't query the collision world every frame.</summary>
    private float Ground(float x, float z, float nearY)
    {
        if (_world == null) return nearY;
        // Quantizes x and z to 1/16 unit and nearY to 1/4 unit. For example, (1.03, 0, 2.1) gives
        // the key (16, 0, 8), so nearby queries share a result.
        var key = ((int)MathF.Round(x * 16f), (int)MathF.Round(z * 16f), (int)MathF.Round(nearY * 4f));
        if (_groundCache.TryGetValue(key, out var hit)) return hit;
        // Passes nearY + 2 and 5 to `GroundBelow` and keeps nearY when it reports no hit.
        float h = _world.GroundBelow(x, z, nearY + 2f, 5f, out var gy, out _) ? gy : nearY;
        // Clears the whole cache rather than evicting entries once it passes 20000 entries.
        if (_groundCache.Count > 20000) _groundCache.Clear();
        _groundCache[key] = h;
        return h;
    }

    public void Ring(XV center, float radius, float width, Color color, int segments = 48, bool overlay = false)
    {
        var dst = overlay ? _overlay : _tris;
        // The inner radius is clamped at zero, so a width over twice the radius gives a filled
        // disc.
        float ri = MathF.Max(0f, radius - width * 0.5f), ro = radius + width * 0.5f;
        XV pi = default, po = default;
        // Runs segments + 1 times. The first iteration only records the edge, and the last, at
        // angle 2π, closes the loop back onto the start.
        for (int i = 0; i <= segments; i++)
        {
            float a = MathHelper.TwoPi * i / segments;
            float ca = MathF.Cos(a), sa = MathF.Sin(a);
            float xi = center.X + ca * ri, zi = center.Z + sa * ri;
            float xo = center.X + ca * ro, zo = center.Z + sa * ro;
            var vi = new XV(xi, Ground(xi, zi, center.Y) + Lift, zi);
            var vo = new XV(xo, Ground(xo, zo, center.Y) + Lift, zo);
            if (i > 0) Quad(dst, pi, po, vo, vi, color);
            pi = vi; po = vo;
        }
    }

    public void Disc(XV center, float radius, Color color, int segments = 40)
    {
        // Builds a triangle fan from one draped centre point. Disc has no overlay option, so it
        // always goes into the main list.
        var c = new XV(center.X, Ground(center.X, center.Z, center.Y) + Lift, center.Z);
        XV prev = default;
        for (int i = 0; i <= segments; i++)
        {
            float a = MathHelper.TwoPi * i / segments;
            float x = center.X + MathF.Cos(a) * radius, z = center.Z + MathF.Sin(a) * radius;
            var v = new XV(x, Ground(x, z, center.Y) + Lift, z);
            if (i > 0) { _tris.Add(new(c, color)); _tris.Add(new(prev, color)); _tris.Add(new(v, color)); }
            prev = v;
        }
    }

    /// <summary>Ground-hugging strip between two points. Sampled along its length so it
    /// drapes over slopes instead of floating or sinking.</summary>
    public void GroundRibbon(XV a, XV b, float width, Color color, int segments = 24)
    {
        var dir = new System.Numerics.Vector2(b.X - a.X, b.Z - a.Z);
        if (dir.LengthSquared() < 1e-6f) return;
        dir = System.Numerics.Vector2.Normalize(dir);
        // Perpendicular to a→b in the XZ plane, with half the width as its length. Each edge
        // vertex is then draped by `Ground` near a.Y, whatever b's height.
        var side = new XV(-dir.Y, 0, dir.X) * (width * 0.5f);
        XV pl = default, pr = default;
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            var c = XV.Lerp(a, b, t);
            var l = c + side; l.Y = Ground(l.X, l.Z, a.Y) + Lift;
            var r = c - side; r.Y = Ground(r.X, r.Z, a.Y) + Lift;
            if (i > 0) Quad(_tris, pl, pr, r, l, color);
            pl = l; pr = r;
        }
    }

    /// <summary>Two crossed ribbons between two points.</summary>
    public void Beam(XV a, XV b, float width, Color color, bool overlay = false)
    {
        var dst = overlay ? _overlay : _tris;
        var dir = b - a;
        if (dir.LengthSquared() < 1e-6f) return;
        dir.Normalize();
        // A vertical beam makes the cross product zero, so Right is used as the side axis instead.
        var side = Vector3.Cross(dir, Vector3.Up);
        if (side.LengthSquared() < 1e-6f) side = Vector3.Right;
        side.Normalize();
        // The two quads lie in perpendicular planes through the beam's axis, so the beam keeps a
        // visible face from any viewing angle.
        var up = Vector3.Normalize(Vector3.Cross(dir, side));
        side *= width * 0.5f; up *= width * 0.5f;
        Quad(dst, a - side, a + side, b + side, b - side, color);
        Quad(dst, a - up, a + up, b + up, b - up, color);
    }

    /// <summary>Vertical open cylinder standing on <paramref name="feet"/>.</summary>
    public void Column(XV feet, float radius, float height, Color color, int segments = 20)
    {
        // Column is not draped and has no end caps. The walls go straight up from feet.
        XV prevA = default, prevB = default;
        for (int i = 0; i <= segments; i++)
        {
            float a = MathHelper.TwoPi * i / segments;
            var o = new XV(MathF.Cos(a) * radius, 0, MathF.Sin(a) * radius);
            var a0 = feet + o; var b0 = feet + o + new XV(0, height, 0);
            if (i > 0) Quad(_tris, prevA, a0, b0, prevB, color);
            prevA = a0; prevB = b0;
        }
    }

    /// <summary>Octahedron (bipyramid) centred on <paramref name="c"/> with radius <paramref name="r"/>.</summary>
    public void Gem(XV c, float r, Color color)
    {
        var top = c + Vector3.Up * r;
        var bot = c - Vector3.Up * r;
        // Equatorial ring of four points.
        var ring = new[] { c + Vector3.Right * r, c + Vector3.Backward * r, c + Vector3.Left * r, c + Vector3.Forward * r };
        for (int k = 0; k < 4; k++)
        {
            var ra = ring[k]; var rb = ring[(k + 1) % 4];
            _tris.Add(new(top, color)); _tris.Add(new(ra, color)); _tris.Add(new(rb, color));
            // The lower faces list their ring points in reverse order so their winding matches the
            // upper faces.
            _tris.Add(new(bot, color)); _tris.Add(new(rb, color)); _tris.Add(new(ra, color));
        }
    }

    private static void Quad(List<VertexPositionColor> l, XV a, XV b, XV c, XV d, Color col)
    {
        // Emits two triangles, (a,b,c) and (a,c,d), as six vertices, with no index buffer.
        l.Add(new(a, col)); l.Add(new(b, col)); l.Add(new(c, col));
        l.Add(new(a, col)); l.Add(new(c, col)); l.Add(new(d, col));
    }

    public void Flush(Matrix view, Matrix projection)
    {
        _fx.View = view; _fx.Projection = projection; _fx.World = Matrix.Identity;
        if (_tris.Count > 0)
        {
            // Render states for the main list come from a shared helper. The overlay sets its own
            // states next and is drawn last so it lands on top.
            RenderStates.ApplyTransparentEffect(_gd, null);
            Draw(_tris);
        }
        if (_overlay.Count > 0)
        {
            // Overlay always reads, even from behind/inside cover.
            _gd.BlendState = BlendState.AlphaBlend;
            _gd.DepthStencilState = DepthStencilState.None;
            _gd.RasterizerState = RasterizerState.CullNone;
            Draw(_overlay);
        }
        // Both lists are emptied every flush, so shapes must be submitted again each frame.
        _tris.Clear(); _overlay.Clear();
    }

    private VertexPositionColor[] _scratch = new VertexPositionColor[4096];

    private void Draw(List<VertexPositionColor> list)
    {
        // Copy into a reused scratch array to avoid a per-call allocation.
        int n = list.Count;
        // Grows to at least n, or to double the current size, so the array is reallocated only
        // occasionally.
        if (_scratch.Length < n) _scratch = new VertexPositionColor[Math.Max(n, _scratch.Length * 2)];
        System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list).CopyTo(_scratch);
        // DrawUserPrimitives caps at ~65k vertices — chunk so dense scenes never crash.
        foreach (var pass in _fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            // 30000 is a multiple of 3, so no triangle straddles two chunks. For example, 70000
            // vertices draw as 10000, 10000 and 3333 triangles.
            for (int offset = 0; offset < n; offset += 30000)
            {
                int cnt = Math.Min(30000, n - offset);
                _gd.DrawUserPrimitives(PrimitiveType.TriangleList, _scratch, offset, cnt / 3);
            }
        }
    }
}

/// <summary>Lightweight CPU profiler — enable with WV_PROFILE=1, prints a breakdown of
/// per-frame time by named segment every two seconds. No dependencies so it works in any
/// environment; near-zero cost when disabled.</summary>
public static class Prof
{
    /// <summary>
    /// Read once, when the type initializes. Changing the variable later has no effect.
    /// </summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("WV_PROFILE") == "1";
    private static readonly System.Diagnostics.Stopwatch Sw = System.Diagnostics.Stopwatch.StartNew();
    private static readonly Dictionary<string, double> Acc = [];
    private static string? _cur;
    private static double _start;
    private static double _lastPrint;
    private static int _frames;

    /// <summary>
    /// Charges the time since the previous `Begin` to the segment that was open and starts timing
    /// the new one.
    /// </summary>
    public static void Begin(string name)
    {
        if (!On) return;
        double now = Sw.Elapsed.TotalMilliseconds;
        // Totals are kept in milliseconds for each segment name.
        if (_cur != null) Acc[_cur] = Acc.GetValueOrDefault(_cur) + (now - _start);
        _cur = name; _start = now;
    }

    public static void End()
    {
        if (!On) return;
        // Closes the open segment by switching to a sentinel name that the printout skips.
        Begin("_"); // close the previous segment
        _cur = null;
        if (Sw.Elapsed.TotalMilliseconds - _lastPrint > 2000)
        {
            // Values are averaged over the frames counted by `Frame`, which the caller must call
            // once per frame. The clamp to 1 avoids dividing by zero when `Frame` was never
            // called.
            _frames = Math.Max(1, _frames);
            var parts = new List<string>();
            foreach (var kv in Acc) if (kv.Key != "_") parts.Add($"{kv.Key}={kv.Value / _frames:F2}");
            Console.WriteLine("[prof] " + string.Join(" ", parts));
            // Resets the totals and the frame count so each report covers only its own window of
            // roughly two seconds.
            Acc.Clear(); _frames = 0; _lastPrint = Sw.Elapsed.TotalMilliseconds;
        }
    }

    public static void Frame() { if (On) _frames++; }
}
