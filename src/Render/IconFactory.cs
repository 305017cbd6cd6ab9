using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

// Synthesizes icons from the Kenney "Particle Pack" glyph images: take a glyph
// (a white-on-transparent symbol), multiply it by the ability's accent colour to get a
// bold coloured symbol, over a muted colour-tinted disc, framed with a dark double-ring
// and thin border - so any two ability icons stay distinctly readable at a glance.
public sealed class IconFactory : IDisposable
{
    private readonly GraphicsDevice _gd;
    private readonly string _vfxDir;
    private readonly SpriteBatch _sb;
    private readonly Texture2D _px; // 1x1 white
    private Texture2D? _radial;      // soft radial falloff (built on demand)

    private readonly Dictionary<string, Texture2D> _cache = [];
    private readonly Dictionary<string, Texture2D> _glyphs = new(StringComparer.OrdinalIgnoreCase);

    public IconFactory(GraphicsDevice gd)
    {
        _gd = gd;
        _sb = new SpriteBatch(gd);
        _px = new Texture2D(gd, 1, 1);
        _px.SetData([Color.White]);
        _vfxDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Kenney", "VFX");
    }

    private Texture2D? Glyph(string name)
    {
        // Glyphs are shared across every icon and colour; a missing file is not cached, so it is
        // looked up on disk again on each call.
        if (_glyphs.TryGetValue(name, out var cached)) return cached;
        var path = Path.Combine(_vfxDir, name + ".png");
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        var tex = Texture2D.FromStream(_gd, stream);
        _glyphs[name] = tex;
        return tex;
    }

    // Pick a glyph from the ability name. Classic-RPG naming is distinctive enough
    // (Fireball, Ice Lance, Mending, Riptide, Teleport, Volley...) to bucket by element.
    public static string GlyphFor(string abilityName)
    {
        var n = abilityName.ToLowerInvariant();
        (string Key, string Glyph)[] rules =
        [
            ("mending", "light_03"), ("healing", "light_02"), ("ward", "circle_03"),
            ("water", "circle_04"), ("riptide", "twirl_02"), ("flowing", "trace_05"),
            ("fire", "fire_01"), ("meteor", "flame_04"), ("flame", "flame_02"),
            ("frost", "star_08"), ("nova", "circle_04"), ("ice", "star_08"),
            ("thunder", "spark_05"), ("clap", "spark_05"), ("lightning", "spark_06"),
            ("blink", "star_06"), ("teleport", "star_06"), ("arcane", "magic_04"),
            ("missile", "magic_03"), ("bolt", "magic_04"),
            ("wave", "dirt_02"), ("earth", "dirt_01"), ("cleave", "slash_03"),
            ("slash", "slash_02"), ("whirl", "twirl_02"), ("charge", "trace_04"),
            ("leap", "trace_06"), ("tumble", "trace_05"), ("dash", "trace_05"),
            ("cry", "symbol_01"), ("shout", "symbol_01"),
            ("barrier", "circle_03"), ("shield", "circle_03"),
            ("volley", "spark_07"), ("rain", "spark_07"), ("arrow", "trace_02"),
            ("shot", "trace_03"), ("trap", "symbol_02"), ("mark", "star_03"),
            ("attack", "slash_01"), ("strike", "slash_04"), ("potion", "light_02"),
            ("heal", "light_03"),
        ];
        // Rules are tested in array order and the first substring hit wins, so a longer or more
        // specific key must sit before any shorter key it contains ("healing" before "heal",
        // "flame" before a bare "fire" match on "flamefire").
        foreach (var (key, glyph) in rules)
            if (n.Contains(key)) return glyph;

        // Fallback glyph for everything else.
        return "star_01";
    }

    // Composited icon (64x64) for the given ability + accent colour.
    public Texture2D Get(string abilityName, Color color, int size = 64)
    {
        // The key holds name, packed RGBA and size, so one ability in two colours or sizes gets
        // separate textures; entries are never evicted and live until Dispose.
        var key = $"{abilityName}|{color.PackedValue}|{size}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        using var rt = new RenderTarget2D(_gd, size, size, false, SurfaceFormat.Color,
            DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        var prev = _gd.GetRenderTargets();
        _gd.SetRenderTarget(rt);
        _gd.Clear(Color.Transparent);

        var accent = Saturate(color);
        var discTint = Color.Lerp(accent, Color.Black, 0.82f);

        // Build the soft disc/nova texture now (not lazily inside a Begin/End).
        _radial ??= MakeRadial(_gd);

        // 1) muted colour disc (solid base so mid-range glyphs read against dark bg).
        _sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearClamp);
        _sb.Draw(_px, new Rectangle(0, 0, size, size), discTint);
        _sb.End();

        // 2) soft radial nova in the accent colour (additive - blooms in the middle).
        _sb.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.LinearClamp);
        // The quad is 4/3 of the icon and offset by -size/6, so the falloff's centre stays on the
        // icon's centre while its faint edge is clipped away; at 64 that is (-10, -10, 85, 85).
        _sb.Draw(_radial!, new Rectangle(-size / 6, -size / 6, size * 4 / 3, size * 4 / 3),
            Color.Lerp(accent, Color.Black, 0.35f));

        // 3) coloured glyph: double-pass the accent-tinted glyph for solid colour coverage,
        //    then a bright white core on top.
        var glyph = Glyph(GlyphFor(abilityName));
        if (glyph is not null)
        {
            var inset = -size / 12; // let the glyph overscan the icon edges slightly
            // With a negative inset the rectangle grows: at 64, inset is -5 and the glyph draws
            // 74x74 from (-5, -5).
            var dst = new Rectangle(inset, inset, size - inset * 2, size - inset * 2);
            _sb.Draw(glyph, dst, accent); // 1st pass: white silhouette -> accent colour
            _sb.Draw(glyph, dst, accent); // 2nd pass: double up for solid colour coverage
            var core = new Rectangle(size / 8, size / 8, size * 3 / 4, size * 3 / 4);
            _sb.Draw(glyph, core, Color.White * 0.85f); // crisp bright core
        }
        // This End closes the additive batch opened for the nova, so the glyph passes are also
        // drawn additively and stack brightness rather than blend over.
        _sb.End();

        // 4) outer dark frame (double ring) + bright rim.
        _sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp);
        for (var inset = 0; inset < 4; inset++)
        {
            // Opacity drops 0.35, 0.27, 0.19, 0.11 from the outermost ring inward, giving a soft
            // dark edge four pixels deep.
            var dark = Color.Black * (0.35f - inset * 0.08f);
            // top / bottom / left / right border lines
            _sb.Draw(_px, new Rectangle(inset, inset, size - inset * 2, 1), dark);
            _sb.Draw(_px, new Rectangle(inset, size - 1 - inset, size - inset * 2, 1), dark);
            _sb.Draw(_px, new Rectangle(inset, inset, 1, size - inset * 2), dark);
            _sb.Draw(_px, new Rectangle(size - 1 - inset, inset, 1, size - inset * 2), dark);
        }
        _sb.Draw(_px, new Rectangle(4, 4, size - 8, 1), Color.White * 0.18f);
        _sb.End();

        // Restores whatever targets were bound before, so a caller mid-frame keeps drawing to its
        // own target; GetData must follow this unbinding.
        _gd.SetRenderTargets(prev);

        // Copy the composited RGBA off the render target into a standalone texture.
        var pixels = new Color[size * size];
        // Copying to a plain texture lets the render target be disposed by the using at method
        // exit while the cached icon survives a lost or reset device target.
        rt.GetData(pixels);

        var tex = new Texture2D(_gd, size, size);
        tex.SetData(pixels);
        _cache[key] = tex;
        return tex;
    }

    // Bright the accent so it reads on a dark panel.
    private static Color Saturate(Color c)
    {
        var v = c.ToVector3();
        var max = MathF.Max(v.X, MathF.Max(v.Y, v.Z));
        var min = MathF.Min(v.X, MathF.Min(v.Y, v.Z));
        // A spread under 0.04 means a near-grey colour; dividing by that tiny range would blow
        // small differences into a false hue.
        if (max - min < 0.04f) return Color.Lerp(c, Color.White, 0.2f); // greyish -> near-white
        // Rescales channels so the smallest becomes 0 and the largest 1, then lifts into 0.12..1;
        // e.g. (0.5, 0.3, 0.2) gives chroma (1, 0.33, 0) and result (1.0, 0.41, 0.12).
        var chroma = (v - new Vector3(min)) / (max - min);
        return new Color(new Vector3(0.12f) + chroma * 0.88f);
    }

    private static Texture2D MakeRadial(GraphicsDevice gd)
    {
        const int r = 64;
        var data = new Color[r * r];
        for (var y = 0; y < r; y++)
            for (var x = 0; x < r; x++)
            {
                var dx = (x + 0.5f) / r * 2 - 1; // -1..1
                var dy = (y + 0.5f) / r * 2 - 1; // -1..1
                // Distance from the centre of a pixel, so the 64x64 falloff is symmetric; corners
                // beyond radius 1 clamp to fully transparent.
                var d = MathHelper.Clamp(1f - MathF.Sqrt(dx * dx + dy * dy), 0f, 1f);
                d = d * d; // sharpen the falloff
                data[y * r + x] = new Color(d, d, d, d);
            }
        var tex = new Texture2D(gd, r, r);
        tex.SetData(data);
        return tex;
    }

    public void Dispose()
    {
        _radial?.Dispose();
        foreach (var t in _cache.Values) t.Dispose();
        foreach (var t in _glyphs.Values) t.Dispose();
        _sb.Dispose();
        _px.Dispose();
    }
}
