using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// The sea surface: a dense grid of two-triangle quads at one level whose vertex colours carry
/// the swell.
///
/// The shade is computed into a lattice, one sample per grid point, and then copied to the six
/// corners of each cell, so a shared grid point is evaluated only once.
/// </summary>
public sealed class WaterRenderer : IDisposable
{
    private const int N = 48;
    private readonly BasicEffect _fx;
    private readonly VertexPositionColor[] _v;
    // The shade per lattice point, held across frames and recomputed only when the time changes.
    private readonly Color[] _grid = new Color[(N + 1) * (N + 1)];
    /// <summary>
    /// NaN never compares equal, so the first Shade call always fills the lattice.
    /// </summary>
    private float _shadedAt = float.NaN;
    private readonly float _level;
    private readonly Vector2 _min, _max;

    public WaterRenderer(GraphicsDevice gd, float level, Vector2 min, Vector2 max)
    {
        _level = level; _min = min; _max = max;
        _fx = new BasicEffect(gd) { VertexColorEnabled = true, LightingEnabled = false };
        // N² cells × 6 vertices, built once.
        _v = new VertexPositionColor[N * N * 6];
        // Cell size per axis; with N = 48 a 96-unit span gives cells 2 units wide.
        var size = (max - min) / N;
        int j = 0;
        for (int z = 0; z < N; z++)
            for (int x = 0; x < N; x++)
            {
                var p00 = E(x, z); var p10 = E(x + 1, z);
                var p11 = E(x + 1, z + 1); var p01 = E(x, z + 1);
                // Each cell is split along the p00–p11 diagonal; Shade writes colours in this same
                // six-vertex order.
                _v[j++].Position = p00; _v[j++].Position = p11; _v[j++].Position = p10;
                _v[j++].Position = p00; _v[j++].Position = p01; _v[j++].Position = p11;
            }

        // lattice point (ix, iz) -> its world position
        Vector3 E(int ix, int iz) => new(_min.X + ix * size.X, _level, _min.Y + iz * size.Y);
    }

    // One sample per lattice point; the vertices then only copy colour across the six corners
    // of each cell.
    private void Shade(float time)
    {
        if (time == _shadedAt) return;  // at most one re-shade per distinct time, however many frames draw it
        _shadedAt = time;
        for (int z = 0; z <= N; z++)
        {
            // The row term depends only on z, so it is hoisted out of the inner loop; swell then
            // ranges over [-1, 1].
            float row = MathF.Cos(z*.7f - time*.6f);
            for (int x = 0; x <= N; x++)
            {
                float swell = MathF.Sin(x*.9f + time*.8f) * row;
                // The stride is N + 1 points per row; at swell = 1 the colour is (.33, .58,
                // .73) at alpha .72, at swell = -1 it is (.23, .46, .63).
                _grid[z*(N+1)+x] = new Color(.28f + .05f*swell, .52f + .06f*swell, .68f + .05f*swell, .72f);
            }
        }
        int j = 0;
        for (int z = 0; z < N; z++)
            for (int x = 0; x < N; x++)
            {
                // The corner order matches the constructor's position order, so each vertex gets
                // the shade of its own lattice point.
                var t00 = G(x, z); var t10 = G(x + 1, z); var t11 = G(x + 1, z + 1); var t01 = G(x, z + 1);
                _v[j++].Color = t00; _v[j++].Color = t11; _v[j++].Color = t10;
                _v[j++].Color = t00; _v[j++].Color = t01; _v[j++].Color = t11;
            }

        Color G(int ix, int iz) => _grid[iz * (N + 1) + ix];
    }

    public void Draw(GraphicsDevice gd, Matrix view, Matrix proj, float time, Lighting light)
    {
        Shade(time);
        // NonPremultiplied: the vertex colour carries a straight, not premultiplied, alpha.
        gd.BlendState = BlendState.NonPremultiplied;
        gd.DepthStencilState = DepthStencilState.DepthRead;   // seen from below is drawn too, by design
        gd.RasterizerState = RasterizerState.CullNone;
        _fx.View = view; _fx.Projection = proj; _fx.World = Matrix.Identity;
        _fx.FogEnabled = light.FogEnabled; _fx.FogColor = light.FogColor;
        _fx.FogStart = light.FogStart; _fx.FogEnd = light.FogEnd;
        foreach (var pass in _fx.CurrentTechnique.Passes) { pass.Apply(); gd.DrawUserPrimitives(PrimitiveType.TriangleList, _v, 0, _v.Length / 3); }
    }

    public void Dispose() => _fx.Dispose();
}
