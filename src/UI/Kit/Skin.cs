using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI.Kit;

/// <summary>
/// Textures and the one primitive everything is built on: nine-slice drawing.
///
/// The source frame is upscaled by a whole factor first and then sliced, so
/// borders stay crisp at any widget size.
/// </summary>
public sealed class Skin : IDisposable
{
    private readonly GraphicsDevice _gd;

    public Skin(GraphicsDevice gd)
    {
        _gd = gd;
        Pixel = new Texture2D(gd, 1, 1);
        Pixel.SetData(new[] { Color.White });
        GradientV = new Texture2D(gd, 1, 256);
        var grad = new Color[256];
        for (int y = 0; y < 256; y++)
        { float a = 1f - y / 255f; grad[y] = new Color(a, a, a, a); }
        GradientV.SetData(grad);
        // Glow falls off on a 2.2 power curve from the centre and reaches 0 at distance 1.
        Glow = Radial(gd, 128, d => MathF.Pow(Math.Clamp(1f - d, 0f, 1f), 2.2f));
        // Vignette is clear out to 0.35 and then ramps towards 0.9 alpha; corners, at about 1.41,
        // are clamped.
        Vignette = Radial(gd, 256, d => Math.Clamp((d - 0.35f) / 0.75f, 0f, 1f) * 0.9f);
        // The 64 factor gives a hard disc edge roughly one pixel wide at 128 px.
        Disc = Radial(gd, 128, d => Math.Clamp((1f - d) * 64f, 0f, 1f));
    }

    /// <summary>n x n premultiplied white texture whose alpha is a function of the
    /// distance from the centre (0 at the centre, 1 at the edge midpoints).</summary>
    private static Texture2D Radial(GraphicsDevice gd, int n, Func<float, float> alphaOf)
    {
        var t = new Texture2D(gd, n, n);
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres are mapped to [-1, 1], so distance 1 is the edge midpoint and the
                // corners lie beyond it.
                float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                float a = alphaOf(MathF.Sqrt(dx * dx + dy * dy));
                px[y * n + x] = new Color(a, a, a, a);
            }
        t.SetData(px);
        return t;
    }

    public const int FrameSrc = 48, FrameMargin = 16; // panel-border-N.png

    /// <summary>Root of the bundled Kenney assets, next to the executable.</summary>
    public static string AssetRoot => Path.Combine(AppContext.BaseDirectory, "Assets", "Kenney");

    public Texture2D Pixel { get; }
    public Texture2D GradientV { get; }     // 1x256 alpha ramp
    public Texture2D Glow { get; }          // 128px alpha radial
    public Texture2D Vignette { get; }      // 256px alpha radial, for menu dim
    public Texture2D Disc { get; }          // 128px anti-aliased circle mask, for VFX

    private readonly Dictionary<string, Texture2D> _cache = new();
    private readonly Dictionary<(Texture2D, int), Texture2D> _upscaled = new();

    /// <param name="premultiply">Scale RGB by alpha at load; Texture2D.FromStream
    /// leaves the PNG's colours straight.</param>
    public Texture2D? Load(string relPath, bool premultiply = true)
    {
        // Premultiplied and raw loads of one file are cached under separate keys.
        string key = relPath + (premultiply ? "" : "#raw");
        if (_cache.TryGetValue(key, out var cached)) return cached;
        Texture2D? tex = null;
        string full = Path.Combine(AssetRoot, relPath);
        try
        {
            using var fs = File.OpenRead(full);
            tex = Texture2D.FromStream(_gd, fs);
            if (premultiply) Premultiply(tex);
        }
        catch (Exception e) { Console.WriteLine($"[UI] missing texture {relPath}: {e.Message}"); }
        // A failed load is cached as null too, so a missing file is logged once and never retried.
        _cache[key] = tex;
        return tex;
    }

    private static void Premultiply(Texture2D t)
    {
        var px = new Color[t.Width * t.Height];
        t.GetData(px);
        for (int i = 0; i < px.Length; i++)
            px[i] = Color.FromNonPremultiplied(px[i].R, px[i].G, px[i].B, px[i].A);
        t.SetData(px);
    }

    /// <summary>
    /// Falls back to the 1x1 pixel when the frame is missing, so callers always get a texture.
    /// </summary>
    public Texture2D Frame(FrameStyle s) => Load(s switch
    {
        FrameStyle.Panel => "UI/borders/Default/Border/panel-border-014.png",
        FrameStyle.Button => "UI/borders/Default/Border/panel-border-007.png",
        FrameStyle.Inset => "UI/borders/Default/Border/panel-border-015.png",
        _ => "UI/borders/Default/Border/panel-border-015.png",
    }) ?? Pixel;

    public Texture2D Fill(FrameStyle s) => Load(s switch
    {
        FrameStyle.Panel => "UI/borders/Default/Panel/panel-014.png",
        FrameStyle.Button => "UI/borders/Default/Panel/panel-007.png",
        _ => "UI/borders/Default/Panel/panel-015.png",
    }) ?? Pixel;

    public Texture2D? DividerFade => Load("UI/borders/Default/Divider Fade/divider-fade-003.png");
    public Texture2D? Divider => Load("UI/borders/Default/Divider/divider-003.png");

    public Texture2D? Icon(string name) => Load($"UI/icons/White/2x/{name}.png");

    /// <summary>Effect sprite from the VFX folder.</summary>
    public Texture2D? Vfx(string name) => Load($"VFX/{name}.png");

    /// <summary>Exact k-times nearest-neighbour upscale, cached per source and factor.</summary>
    public Texture2D Upscaled(Texture2D src, int k)
    {
        // A factor of 1 or less returns the source itself, which is not added to the upscale
        // cache.
        if (k <= 1) return src;
        if (_upscaled.TryGetValue((src, k), out var cached)) return cached;
        var px = new Color[src.Width * src.Height];
        src.GetData(px);
        int W = src.Width * k, H = src.Height * k;
        var dst = new Color[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                dst[y * W + x] = px[(y / k) * src.Width + x / k];
        var t = new Texture2D(_gd, W, H);
        t.SetData(dst);
        _upscaled[(src, k)] = t;
        return t;
    }

    /// <summary>Nine-slice draw of src into dst, with corners of srcMargin source pixels scaled by k.</summary>
    public void DrawNine(SpriteBatch sb, Texture2D src, Rectangle dst, int srcMargin, int k, Color color, bool drawCenter = true)
    {
        var tex = Upscaled(src, k);
        // With the 16 px margin and k = 3, corners span 48 source pixels in the upscaled texture.
        int m = srcMargin * k;
        int SW = tex.Width, SH = tex.Height;
        // Corners shrink to half the destination when it is smaller than two margins, keeping the
        // slices from overlapping.
        int cw = Math.Min(m, dst.Width / 2), ch = Math.Min(m, dst.Height / 2);
        var dx = new[] { dst.X, dst.X + cw, dst.Right - cw, dst.Right };
        var dy = new[] { dst.Y, dst.Y + ch, dst.Bottom - ch, dst.Bottom };
        var sx = new[] { 0, m, SW - m, SW };
        var sy = new[] { 0, m, SH - m, SH };
        for (int j = 0; j < 3; j++)
            for (int i = 0; i < 3; i++)
            {
                if (!drawCenter && i == 1 && j == 1) continue;
                var d = new Rectangle(dx[i], dy[j], dx[i + 1] - dx[i], dy[j + 1] - dy[j]);
                if (d.Width <= 0 || d.Height <= 0) continue;
                // Edge and centre slices stretch their full middle source span; corner slices take
                // only as much source as fits, so they are cropped rather than squeezed.
                int w = i == 1 ? sx[2] - sx[1] : Math.Min(sx[i + 1] - sx[i], d.Width);
                int h = j == 1 ? sy[2] - sy[1] : Math.Min(sy[j + 1] - sy[j], d.Height);
                // Right and bottom slices take their source from the far edge, so a
                // clipped corner keeps the frame's outer border.
                int x0 = i == 2 ? sx[3] - w : sx[i];
                int y0 = j == 2 ? sy[3] - h : sy[j];
                sb.Draw(tex, d, new Rectangle(x0, y0, w, h), color);
            }
    }

    public void Dispose()
    {
        // Cache values may be null from failed loads. Upscaled textures are separate instances
        // owned here.
        foreach (var t in _cache.Values) t?.Dispose();
        foreach (var t in _upscaled.Values) t.Dispose();
        Pixel.Dispose(); GradientV.Dispose(); Glow.Dispose(); Vignette.Dispose(); Disc.Dispose();
    }
}
