using System;
using System.Collections.Generic;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// The ground and structures of a map: the Sim's terrain mesh as a lit, vertex-coloured mesh,
/// coloured per triangle by its surface (<see cref="SurfaceColors"/>), with tree canopy shade,
/// sun shadow from the collision world and a darker wet band under the water line baked into the
/// vertex colours. Uploaded once in grid chunks that are frustum-culled on their own, and drawn
/// through the scene <see cref="Light"/>, which it creates and everything else in the scene shares.
/// </summary>
public sealed class TerrainRenderer : IDisposable
{
    /// <summary>Side of the square grid cells the triangles are bucketed into, as PropRenderer's.</summary>
    public const float ChunkSize = 32f;

    private sealed class Chunk
    {
        public VertexBuffer Vb = null!;
        public int Tris;
        public BoundingBox Bounds;
    }

    private readonly BasicEffect _fx;
    private readonly List<Chunk> _chunks = new();

    /// <summary>The scene light; presets (fog, ember, indoor) are set on it after construction.</summary>
    public Lighting Light { get; } = new();

    public TerrainRenderer(GraphicsDevice gd, TerrainMesh mesh, Func<CollisionWorld>? collision,
        List<ShadowBlob> canopies, float? waterLevel)
    {
        _fx = new BasicEffect(gd) { VertexColorEnabled = true, LightingEnabled = true, PreferPerPixelLighting = true };

        var pos = new Vector3[mesh.Positions.Length];
        for (int i = 0; i < pos.Length; i++) pos[i] = mesh.Positions[i].ToXna();
        var idx = mesh.Indices;
        int triCount = idx.Length / 3;

        // Face normals, and per shared vertex their area-weighted sum: hills shade smoothly,
        // while a corner where the faces meet at a sharp angle keeps its face normal (see below).
        var face = new Vector3[triCount];
        var smooth = new Vector3[pos.Length];
        for (int t = 0; t < triCount; t++)
        {
            int a = idx[t * 3], b = idx[t * 3 + 1], c = idx[t * 3 + 2];
            var n = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
            smooth[a] += n; smooth[b] += n; smooth[c] += n;
            face[t] = n.LengthSquared() > 1e-12f ? Vector3.Normalize(n) : Vector3.Up;
        }
        for (int i = 0; i < smooth.Length; i++)
            smooth[i] = smooth[i].LengthSquared() > 1e-12f ? Vector3.Normalize(smooth[i]) : Vector3.Up;

        var shade = BakeShade(pos, smooth, collision, canopies);
        var buckets = new Dictionary<(int, int), List<VertexPNCT>>();

        for (int t = 0; t < triCount; t++)
        {
            var baseColor = SurfaceColors.For(mesh.TriangleSurface[t]);
            var centre = (pos[idx[t * 3]] + pos[idx[t * 3 + 1]] + pos[idx[t * 3 + 2]]) / 3f;
            var key = ((int)MathF.Floor(centre.X / ChunkSize), (int)MathF.Floor(centre.Z / ChunkSize));
            if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<VertexPNCT>();

            // The mesh is wound counter-clockwise like glTF; MonoGame culls the other way round,
            // so each triangle goes out as (a, c, b).
            foreach (int k in new[] { 0, 2, 1 })
            {
                int v = idx[t * 3 + k];
                // Within about 37° of the face the smooth normal is kept; past that (steps, walls)
                // the face normal keeps the edge hard.
                var n = Vector3.Dot(smooth[v], face[t]) > 0.8f ? smooth[v] : face[t];
                var col = baseColor * shade[v];
                if (waterLevel is float wl && pos[v].Y < wl + 0.3f)
                {
                    // Wet and darker toward the deep: a band just above the water line, then down to
                    // 55% and blue-green three metres below it.
                    float depth = MathHelper.Clamp((wl + 0.3f - pos[v].Y) / 3.3f, 0f, 1f);
                    col = Vector3.Lerp(col * 0.8f, new Vector3(0.16f, 0.27f, 0.3f), depth * 0.55f);
                }
                list.Add(new VertexPNCT(pos[v], n, new Color(Vector3.Clamp(col, Vector3.Zero, Vector3.One)), Vector2.Zero));
            }
        }

        foreach (var list in buckets.Values)
        {
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var v in list) { min = Vector3.Min(min, v.Position); max = Vector3.Max(max, v.Position); }
            var chunk = new Chunk
            {
                Vb = new VertexBuffer(gd, VertexPNCT.Declaration, list.Count, BufferUsage.WriteOnly),
                Tris = list.Count / 3,
                Bounds = new BoundingBox(min, max),
            };
            chunk.Vb.SetData(list.ToArray());
            _chunks.Add(chunk);
        }
    }

    /// <summary>
    /// A brightness per shared vertex: 1 in the open, darker under a canopy pool and where the
    /// collision world blocks the sun. Canopy centres sit up in the leaves, so each is followed
    /// along the sunlight down to the vertex's height before measuring the distance.
    /// </summary>
    private float[] BakeShade(Vector3[] pos, Vector3[] normals, Func<CollisionWorld>? collision,
        List<ShadowBlob> canopies)
    {
        var shade = new float[pos.Length];
        Array.Fill(shade, 1f);
        var sun = Vector3.Normalize(Light.SunDirection);
        // A sun at the horizon would throw shadows to infinity; its slope is capped.
        float down = MathF.Max(0.2f, -sun.Y);
        float lowest = float.MaxValue;
        foreach (var p in pos) lowest = MathF.Min(lowest, p.Y);

        // Canopies in a coarse grid, so each vertex only looks at the pools near it.
        const float Cell = 8f;
        var grid = new Dictionary<(int, int), List<ShadowBlob>>();
        foreach (var b in canopies)
        {
            float reach = b.Radius + (b.Center.Y - lowest) * MathF.Sqrt(sun.X * sun.X + sun.Z * sun.Z) / down + 2f;
            for (int x = (int)MathF.Floor((b.Center.X - reach) / Cell); x <= (int)MathF.Floor((b.Center.X + reach) / Cell); x++)
                for (int z = (int)MathF.Floor((b.Center.Z - reach) / Cell); z <= (int)MathF.Floor((b.Center.Z + reach) / Cell); z++)
                {
                    if (!grid.TryGetValue((x, z), out var l)) grid[(x, z)] = l = new List<ShadowBlob>();
                    l.Add(b);
                }
        }

        var world = collision?.Invoke();
        var towardSun = (-sun).ToSys();
        for (int i = 0; i < pos.Length; i++)
        {
            var p = pos[i];
            if (grid.TryGetValue(((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell)), out var near))
                foreach (var b in near)
                {
                    float drop = b.Center.Y - p.Y;
                    if (drop <= 0) continue;   // a canopy below this vertex shades nothing here
                    var onGround = b.Center + sun * (drop / down);
                    float d = MathF.Sqrt((p.X - onGround.X) * (p.X - onGround.X) + (p.Z - onGround.Z) * (p.Z - onGround.Z));
                    if (d >= b.Radius) continue;
                    // 62% at the heart of the pool, easing out to nothing at its rim; pools that
                    // overlap darken further.
                    float k = d / b.Radius;
                    shade[i] *= MathHelper.Lerp(0.62f, 1f, k * k * (3 - 2 * k));
                }

            // Sun occlusion: a ray from just off the surface toward the sun. Faces turned away from
            // the sun are already dark through the lighting and are left alone.
            if (world != null && Vector3.Dot(normals[i], -sun) > 0.05f)
            {
                var from = (p + normals[i] * 0.05f).ToSys();
                if (world.RayCast(from, towardSun, 60f, out RayHit _)) shade[i] *= 0.68f;
            }
        }
        return shade;
    }

    /// <summary>
    /// Draws the terrain, opaque by default. A blend or depth state replaces the default one
    /// (the cut-away's depth-only relay passes both).
    /// </summary>
    public void Draw(GraphicsDevice gd, Matrix view, Matrix proj, BlendState? blend = null, DepthStencilState? depth = null)
    {
        gd.BlendState = blend ?? BlendState.Opaque;
        gd.DepthStencilState = depth ?? DepthStencilState.Default;
        gd.RasterizerState = RasterizerState.CullCounterClockwise;
        gd.SamplerStates[0] = RenderStates.AnisotropicWrap;
        Light.Apply(_fx);
        _fx.World = Matrix.Identity; _fx.View = view; _fx.Projection = proj;

        var frustum = new BoundingFrustum(view * proj);
        foreach (var c in _chunks)
        {
            if (frustum.Contains(c.Bounds) == ContainmentType.Disjoint) continue;
            gd.SetVertexBuffer(c.Vb);
            foreach (var pass in _fx.CurrentTechnique.Passes)
            {
                pass.Apply();
                gd.DrawPrimitives(PrimitiveType.TriangleList, 0, c.Tris);
            }
        }
    }

    public void Dispose()
    {
        foreach (var c in _chunks) c.Vb.Dispose();
        _fx.Dispose();
    }
}
