/*
 * Merges every placed prop's geometry into shared vertex and index buffers once, at construction.
 * Geometry is bucketed by grid cell, texture, cutout flag and double-sided flag. Vertices are
 * moved into world space and given baked colours: a darkening toward the prop's base, plus sun
 * shading for cutout parts. Draw then frustum-culls each bucket by its vertex bounds and draws it
 * with either the lit effect or the alpha-test effect. World is identity because positions are
 * already baked.
 */
using System;
using System.Collections.Generic;
using Cross_platform.Game.Assets;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// One draw per grid×texture cell: every placed prop's geometry has its world matrix baked into a shared
/// vertex/index buffer, so the props resolve to a small number of batches, each frustum-culled on its own
/// grid cell. Vertex colors get a baked height-based occlusion (darker toward a prop's base), so props keep
/// contact shading without any AO pass.
/// </summary>
public sealed class PropRenderer : IDisposable
{
    /// <summary>
    /// Cells come from the prop origin; for example, X=70 falls in cell 2 and X=-1 in cell -1.
    /// </summary>
    public const float CellSize = 32f;

    private sealed class Batch
    {
        public VertexBuffer Vb = null!;
        public IndexBuffer Ib = null!;
        public int Tris;
        public BoundingBox Bounds;
        public Texture2D? Texture; public bool Cutout, DoubleSided;
    }

    private readonly BasicEffect _lit;
    private readonly AlphaTestEffect _cutout;
    private readonly List<Batch> _batches = new();

    public int PropCount { get; }
    public int TriangleCount { get; }
    public int DrawnBatches { get; private set; }

    public PropRenderer(GraphicsDevice gd, ModelLibrary lib, IReadOnlyList<PropPlacement> props, Lighting? light = null)
    {
        _lit = new BasicEffect(gd) { VertexColorEnabled = true, LightingEnabled = true, PreferPerPixelLighting = true };
        _cutout = new AlphaTestEffect(gd) { VertexColorEnabled = true, ReferenceAlpha = 110, AlphaFunction = CompareFunction.Greater };
        light ??= new Lighting();
        // Direction towards the sun, for the shading baked into cutout geometry (the alpha-test effect has no lighting).
        Vector3 towardsSun = -Vector3.Normalize(light.SunDirection);

        // Parts that share a cell, texture and both flags end up in one buffer and one draw.
        var buckets = new Dictionary<(int, int, Texture2D?, bool, bool), Builder>();
        int propCount = 0;

        foreach (var prop in props)
        {
            var tex = lib.GetTextured(prop.Model);
            // Props whose model has no textured parts are skipped and not counted in PropCount.
            if (tex == null || tex.Parts.Count == 0) continue;
            propCount++;

            var world = Matrix.CreateScale(prop.Scale)
                      * Matrix.CreateRotationY(prop.Yaw)
                      * Matrix.CreateTranslation(prop.Position.X, prop.Position.Y, prop.Position.Z);
            int cellX = (int)MathF.Floor(prop.Position.X / CellSize);
            int cellZ = (int)MathF.Floor(prop.Position.Z / CellSize);

            // Prop height scaled to world units. aoTop is the height over which base darkening
            // fades out; for example, height 2 gives 0.55, and the cap of 0.7 is reached at height
            // 2.6.
            float height = MathF.Max(0.01f, (tex.Bounds.Max.Y - tex.Bounds.Min.Y) * prop.Scale);
            float aoTop = MathF.Min(0.7f, height * 0.25f + 0.05f);

            foreach (var part in tex.Parts)
            {
                var key = (cellX, cellZ, part.Texture, part.Cutout, part.DoubleSided);
                if (!buckets.TryGetValue(key, out var b)) buckets[key] = b = new Builder();
                // Part indices are local to the part, so they are offset by the vertex count
                // already in the bucket.
                int baseIndex = b.V.Count;
                foreach (var v in part.Vertices)
                {
                    var pos = Vector3.Transform(v.Position, world);
                    var nrm = Vector3.TransformNormal(v.Normal, world);
                    // Zero-length normals are left unnormalised rather than turned into NaN.
                    if (nrm.LengthSquared() > 1e-12f) nrm.Normalize();

                    // Every vertex gets baked base occlusion; cutout geometry (foliage) additionally gets
                    // directional shading, since its effect is unlit.
                    float heightWithin = (v.Position.Y - tex.Bounds.Min.Y) * prop.Scale;
                    // The base gets 0.55 brightness, rising to 1 at aoTop; for example, halfway up
                    // aoTop gives 0.775.
                    float aoPart = MathHelper.Lerp(0.55f, 1f, MathHelper.Clamp(heightWithin / aoTop, 0f, 1f));
                    Vector3 linear = v.Color.ToVector3() * aoPart;
                    if (part.Cutout)
                    {
                        // Remaps the dot product from -1..1 to 0..1, so back-facing foliage keeps
                        // the ambient term.
                        float directional = Vector3.Dot(nrm, towardsSun) * 0.5f + 0.5f;
                        float silhouette = MathHelper.Lerp(0.72f, 1f, MathHelper.Clamp(heightWithin / height, 0f, 1f));
                        linear *= (light.Ambient * 1.25f + light.SunColor * directional * 0.8f) * silhouette;
                    }

                    // The source alpha is kept unchanged because the cutout effect tests against
                    // it.
                    var c = new Color(Vector3.Clamp(linear, Vector3.Zero, Vector3.One)) { A = v.Color.A };
                    b.V.Add(new VertexPNCT(pos, nrm, c, v.Uv));
                    b.Min = Vector3.Min(b.Min, pos);
                    b.Max = Vector3.Max(b.Max, pos);
                }
                foreach (int i in part.Indices) b.I.Add(baseIndex + i);
            }
        }

        int tris = 0;
        foreach (var ((_, _, tex, cutout, doubleSided), b) in buckets)
        {
            if (b.V.Count == 0) continue;
            var batch = new Batch
            {
                Bounds = new BoundingBox(b.Min, b.Max),
                Tris = b.I.Count / 3,
                Texture = tex,
                Cutout = cutout,
                DoubleSided = doubleSided,
            };
            batch.Vb = new VertexBuffer(gd, VertexPNCT.Declaration, b.V.Count, BufferUsage.WriteOnly);
            batch.Vb.SetData(b.V.ToArray());
            // 32-bit indices let a merged bucket exceed the 16-bit vertex range.
            batch.Ib = new IndexBuffer(gd, IndexElementSize.ThirtyTwoBits, b.I.Count, BufferUsage.WriteOnly);
            batch.Ib.SetData(b.I.ToArray());
            tris += batch.Tris;
            _batches.Add(batch);
        }
        // Opaque batches first, grouped by texture, then the cutout ones last (fixed-function alpha test).
        _batches.Sort((a, c) => a.Cutout == c.Cutout
            ? (a.Texture?.GetHashCode() ?? 0).CompareTo(c.Texture?.GetHashCode() ?? 0)
            : a.Cutout.CompareTo(c.Cutout));

        PropCount = propCount;
        TriangleCount = tris;
        Console.WriteLine($"[Props] {propCount} props → {_batches.Count} batches, {tris} triangles");
    }

    public void Draw(GraphicsDevice gd, Matrix view, Matrix proj, Lighting light)
    {
        // Both effects get the frame's matrices each call. Fog is copied by hand onto the
        // alpha-test effect, since only the lit effect receives light.Apply.
        light.Apply(_lit);
        _lit.View = view; _lit.Projection = proj; _lit.World = Matrix.Identity;
        _cutout.View = view; _cutout.Projection = proj; _cutout.World = Matrix.Identity;
        _cutout.FogEnabled = light.FogEnabled; _cutout.FogColor = light.FogColor;
        _cutout.FogStart = light.FogStart; _cutout.FogEnd = light.FogEnd;

        gd.BlendState = BlendState.Opaque;
        gd.DepthStencilState = DepthStencilState.Default;
        gd.SamplerStates[0] = RenderStates.AnisotropicWrap;
        var frustum = new BoundingFrustum(view * proj);

        DrawnBatches = 0;
        foreach (var b in _batches)
        {
            // Only batches wholly outside the frustum are skipped; partly visible ones are drawn.
            if (frustum.Contains(b.Bounds) == ContainmentType.Disjoint) continue;
            DrawnBatches++;
            // Cutout batches are drawn unculled as well, so both faces of foliage cards show.
            gd.RasterizerState = (b.DoubleSided || b.Cutout) ? RasterizerState.CullNone : RasterizerState.CullCounterClockwise;
            Effect effect;
            if (b.Cutout)
            {
                _cutout.Texture = b.Texture;
                effect = _cutout;
            }
            else
            {
                // Texturing is switched off for untextured batches, so they render with vertex
                // colour only.
                _lit.TextureEnabled = b.Texture != null;
                _lit.Texture = b.Texture;
                effect = _lit;
            }
            gd.SetVertexBuffer(b.Vb);
            gd.Indices = b.Ib;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, b.Tris);
            }
        }
    }

    public void Dispose()
    {
        // Each batch owns its buffers, so they are released here together with both effects.
        foreach (var b in _batches) { b.Vb.Dispose(); b.Ib.Dispose(); }
        _lit.Dispose(); _cutout.Dispose();
    }

    private sealed class Builder
    {
        public readonly List<VertexPNCT> V = new();
        public readonly List<int> I = new();
        /// <summary>
        /// Starting at the extreme values lets the first vertex set both corners of the bounds.
        /// </summary>
        public Vector3 Min = new(float.MaxValue), Max = new(float.MinValue);
    }
}
