using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

// One bake of the whole map from above, every frame after that is a blit + a
// handful of dots.
public sealed class Minimap : IDisposable
{
    /// <summary>
    /// Either a point dot, a facing arrow when Yaw is set, or an area circle when Area is positive;
    /// Area takes precedence.
    /// </summary>
    public struct Marker
    {
        public Vector3 World;
        public Color Color;
        public float Size;
        public float? Yaw;      // non-null: direction arrow (mob facing)
        public float Area;      // >0: world-scale area indicator in metres, clipped at the edge
    }

    readonly Texture2D _bake;
    readonly Vector2 _center, _ext;   // footprint of the ortho bake
    readonly float _cos, _sin;        // bake yaw, cached
    readonly Texture2D _px;           // 1×1 for dots and strokes
    Texture2D _disc;                  // 64×64, built on first area marker

    // HUD-visibility fade — the whole panel (bake, dots, border) goes with the HUD.
    public float Alpha { get; set; } = 1f;

    public Texture2D Texture => _bake;
    public Vector2 Extent => _ext;

    public Minimap(GraphicsDevice gd, Vector2 worldMin, Vector2 worldMax, Action<Matrix, Matrix> drawWorld, float bakeYaw, int size = 512)
    {
        _center = (worldMin + worldMax) * 0.5f;
        _ext = worldMax - worldMin;
        _cos = MathF.Cos(bakeYaw); _sin = MathF.Sin(bakeYaw);
        // Multisampled staging target only for the bake; it is copied out and disposed at the end
        // of the constructor.
        using var staging = new RenderTarget2D(gd, size, size, false, SurfaceFormat.Color,
            DepthFormat.Depth24, 4, RenderTargetUsage.PreserveContents);

        _px = new Texture2D(gd, 1, 1);
        _px.SetData(new[] { Color.White });

        // Bird's-eye: ortho over the XZ bounds. Looking straight down, so world +X
        // goes right on screen (and in UV) without thinking about handedness.
        var view = Matrix.CreateLookAt(
            new Vector3(_center.X, 200f, _center.Y),
            new Vector3(_center.X, 0f, _center.Y),
            new Vector3(-MathF.Sin(bakeYaw), 0f, -MathF.Cos(bakeYaw)));   // "up" after the world twist
        var proj = Matrix.CreateOrthographic(_ext.X, _ext.Y, 1f, 400f);

        // Previous targets are restored so the caller's render state is unchanged by the bake.
        var prev = gd.GetRenderTargets();
        gd.SetRenderTarget(staging);
        gd.Clear(new Color(40, 46, 40));
        drawWorld(view, proj);
        gd.SetRenderTargets(prev);

        // Copy the bake into a plain texture so the staging target can be released.
        var pixels = new Color[size * size];
        staging.GetData(pixels);
        _bake = new Texture2D(gd, size, size);
        _bake.SetData(pixels);
    }

    // World XZ → UV against the bake's own footprint, so dots land right however
    // far across the map you've gone. Inverse of the world-bake matrix above.
    public Vector2 ToUv(Vector3 world)
    {
        float rx = world.X - _center.X, rz = world.Z - _center.Y;
        float sx = rx * _cos - rz * _sin, sz = rx * _sin + rz * _cos;
        // A point at the footprint centre maps to (0.5, 0.5); one full extent away maps to the
        // texture edge.
        return new Vector2(0.5f + sx / _ext.X, 0.5f + sz / _ext.Y);
    }

    Texture2D Disc(GraphicsDevice gd)
    {
        if (_disc != null) return _disc;
        var px = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(32));
            // Alpha falls from 1 to 0 across the last pixel inside radius 32, so the disc scales
            // up without a jagged edge.
            float a = Math.Clamp(32f - d, 0f, 1f);     // 1px antialias rim, the dot stays perfectly round
            px[y * 64 + x] = new Color(a, a, a, a);
        }
        _disc = new Texture2D(gd, 64, 64);
        _disc.SetData(px);
        return _disc;
    }

    // `dest` is the panel; `radius` is how much world to show around `center`.
    public void Draw(SpriteBatch sb, Rectangle dest, Vector3 center, float radius,
        IEnumerable<Marker> markers, float cameraYaw)
    {
        var c = ToUv(center);
        // Uses the X extent for both axes, so a non-square footprint stretches the window
        // vertically.
        float ru = radius / _ext.X;     // metres → UV, one factor even though the window is square
        int tw = _bake.Width, th = _bake.Height;
        var src = new Rectangle((int)((c.X - ru) * tw), (int)((c.Y - ru) * th),
                                (int)(ru * 2 * tw), (int)(ru * 2 * th));

        sb.Draw(_px, new Rectangle(dest.X - 3, dest.Y - 3, dest.Width + 6, dest.Height + 6),
                new Color(20, 16, 12) * (.9f * Alpha));
        sb.Draw(_bake, dest, src, Color.White * Alpha);

        Vector2? toSkyline = null;
        bool areaInWindow = false;
        foreach (var m in markers)
        {
            // A marker one window-width right of centre gives rel.X = 1, off the panel.
            var rel = (ToUv(m.World) - c) / (ru * 2f);      // -0.5..0.5 inside the window
            if (m.Area > 0)
            {
                // Metres become panel pixels through the window, so a big area fills
                // most of the map the way it fills the world.
                float pr = m.Area / (radius * 2f);
                var p = new Vector2(dest.Center.X + rel.X * dest.Width, dest.Center.Y + rel.Y * dest.Height);
                // Wholly outside the window: remember the nearest one for the edge arrow.
                if (MathF.Abs(rel.X) > .5f + pr || MathF.Abs(rel.Y) > .5f + pr)
                {
                    // Keeps only the nearest off-window area by distance in window units.
                    if (toSkyline is { } prev && rel.LengthSquared() >= prev.LengthSquared()) continue;
                    toSkyline = rel;
                    continue;
                }
                // Any area overlapping the window suppresses the edge arrow for the whole frame.
                areaInWindow = true;
                var full = new Rectangle((int)(p.X - pr * dest.Width), (int)(p.Y - pr * dest.Height),
                                         (int)(pr * 2 * dest.Width), (int)(pr * 2 * dest.Height));
                var s = Rectangle.Intersect(full, dest);
                if (s.Width <= 0 || s.Height <= 0 || full.Width <= 0) continue;
                var d = Disc(sb.GraphicsDevice);
                // Clipping to the panel would squash the disc, so the source rectangle is cut by
                // the same fraction to keep the circle its true shape.
                var srcR = new Rectangle((s.X - full.X) * d.Width / full.Width, (s.Y - full.Y) * d.Height / full.Height,
                                         Math.Max(1, s.Width * d.Width / full.Width),
                                         Math.Max(1, s.Height * d.Height / full.Height));
                sb.Draw(d, s, srcR, m.Color * (.3f * Alpha));
                continue;
            }
            // Plain dots and arrows outside the window are dropped, not pinned to the edge.
            if (MathF.Abs(rel.X) > .5f || MathF.Abs(rel.Y) > .5f) continue;
            var at = new Vector2(dest.Center.X + rel.X * dest.Width, dest.Center.Y + rel.Y * dest.Height);

            if (m.Yaw is { } facing)
            {
                // World bake has no roll, so relative yaw alone is which way it's headed.
                float screenAng = MathF.PI - facing + cameraYaw;
                DrawArrow(sb, at, screenAng, m.Size, m.Color);
            }
            else
            {
                float sz = m.Size;
                sb.Draw(_px, new Rectangle((int)(at.X - sz/2 - 1), (int)(at.Y - sz/2 - 1),
                        (int)sz + 2, (int)sz + 2), Color.Black * (.8f * Alpha));
                sb.Draw(_px, new Rectangle((int)(at.X - sz/2), (int)(at.Y - sz/2), (int)sz, (int)sz),
                        m.Color * Alpha);
            }
        }

        // An area further out than the window shows at the skyline, pointing the way.
        // Without it the map reads "nothing near you" instead of "something near you".
        if (!areaInWindow && toSkyline is { } far && far.LengthSquared() > 1e-6f)
        {
            var dir = Vector2.Normalize(far);
            // Scales the direction so its larger component reaches the panel edge, with a 7-pixel
            // inset so the arrow stays inside.
            float k = .5f / MathF.Max(MathF.Abs(dir.X), MathF.Abs(dir.Y));
            var at = new Vector2(dest.Center.X + dir.X * k * (dest.Width - 14), dest.Center.Y + dir.Y * k * (dest.Height - 14));
            float ang = MathF.Atan2(dir.X, -dir.Y);     // same convention as the mob yaw arrows — screen-up is -Y
            DrawArrow(sb, at, ang, 11f, new Color(255, 214, 110));
        }

        var trim = new Color(150, 120, 80) * Alpha;
        sb.Draw(_px, new Rectangle(dest.X - 3, dest.Y - 3, dest.Width + 6, 3), trim);
        sb.Draw(_px, new Rectangle(dest.X - 3, dest.Bottom, dest.Width + 6, 3), trim);
        sb.Draw(_px, new Rectangle(dest.X - 3, dest.Y, 3, dest.Height), trim);
        sb.Draw(_px, new Rectangle(dest.Right, dest.Y, 3, dest.Height), trim);
    }

    // Stacked bars narrowing toward the tip, the tip drawn white.
    void DrawArrow(SpriteBatch sb, Vector2 p, float angle, float size, Color col)
    {
        const int n = 4;
        for (int i = 0; i < n; i++)
        {
            // Bars shrink to a quarter width at the tip; each steps 0.22 × size along the heading,
            // starting 0.3 × size behind the point.
            float t = 1f - i / (float)n;
            var off = new Vector2(MathF.Sin(angle), -MathF.Cos(angle)) * (i * size * .22f - size * .3f);
            sb.Draw(_px, p + off, null, (i == n - 1 ? Color.White : col) * Alpha,
                angle, new Vector2(.5f), new Vector2(size * t, size * .28f), SpriteEffects.None, 0);
        }
    }

    public void Dispose() { _bake.Dispose(); _px.Dispose(); _disc?.Dispose(); }
}
