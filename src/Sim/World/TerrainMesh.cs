using System.Numerics;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WeatherVeins.Tests")]

namespace Cross_platform.Sim.World;

/// <summary>
/// The static triangle mesh of a map (ground and structures), with one surface per triangle.
/// Each triangle's front normal is Cross(b - a, c - a) and points out of the solid.
/// </summary>
public sealed class TerrainMesh
{
    public TerrainMesh(Vector3[] positions, int[] indices, SurfaceType[] triangleSurface)
    {
        Positions = positions;
        Indices = indices;
        TriangleSurface = triangleSurface;
    }

    public Vector3[] Positions { get; }
    /// <summary>Three indices into <see cref="Positions"/> per triangle.</summary>
    public int[] Indices { get; }
    /// <summary>The surface of triangle i (Indices[3i..3i+2]).</summary>
    public SurfaceType[] TriangleSurface { get; }
    public int TriangleCount => Indices.Length / 3;
}

/// <summary>Collects triangles for a <see cref="TerrainMesh"/>; the map generators use it.</summary>
internal sealed class MeshBuilder
{
    private readonly List<Vector3> _positions = new();
    private readonly List<int> _indices = new();
    private readonly List<SurfaceType> _surfaces = new();

    /// <summary>Adds a triangle, wound so its front faces <paramref name="outward"/>.</summary>
    public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, SurfaceType s)
    {
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) (b, c) = (c, b);
        int i = _positions.Count;
        _positions.Add(a); _positions.Add(b); _positions.Add(c);
        _indices.Add(i); _indices.Add(i + 1); _indices.Add(i + 2);
        _surfaces.Add(s);
    }

    /// <summary>Adds the quad a-b-c-d (in order round its rim) facing <paramref name="outward"/>.</summary>
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, SurfaceType s)
    {
        Tri(a, b, c, outward, s);
        Tri(a, c, d, outward, s);
    }

    /// <summary>A box from <paramref name="min"/> to <paramref name="max"/>: top and four sides, no bottom.</summary>
    public void Box(Vector3 min, Vector3 max, SurfaceType top, SurfaceType sides)
    {
        Vector3 p000 = min, p100 = new(max.X, min.Y, min.Z), p001 = new(min.X, min.Y, max.Z), p101 = new(max.X, min.Y, max.Z);
        Vector3 p010 = new(min.X, max.Y, min.Z), p110 = new(max.X, max.Y, min.Z), p011 = new(min.X, max.Y, max.Z), p111 = max;
        Quad(p010, p110, p111, p011, Vector3.UnitY, top);
        Quad(p000, p100, p110, p010, -Vector3.UnitZ, sides);
        Quad(p001, p101, p111, p011, Vector3.UnitZ, sides);
        Quad(p000, p001, p011, p010, -Vector3.UnitX, sides);
        Quad(p100, p101, p111, p110, Vector3.UnitX, sides);
    }

    /// <summary>
    /// A ramp over the XZ rectangle, rising from <paramref name="yLow"/> to <paramref name="yHigh"/>
    /// along +X (<paramref name="alongX"/>) or +Z; <paramref name="ascending"/> false rises the
    /// other way. Sloped top, high end face and two side faces.
    /// </summary>
    public void Ramp(float x0, float z0, float x1, float z1, float yLow, float yHigh, bool alongX, bool ascending,
        SurfaceType top, SurfaceType sides)
    {
        // Work in (u along the slope, w across it), then map back to XZ.
        float u0 = alongX ? x0 : z0, u1 = alongX ? x1 : z1, w0 = alongX ? z0 : x0, w1 = alongX ? z1 : x1;
        float uLow = ascending ? u0 : u1, uHigh = ascending ? u1 : u0;
        Vector3 P(float u, float w, float y) => alongX ? new Vector3(u, y, w) : new Vector3(w, y, u);
        Vector3 up = Vector3.UnitY;
        Vector3 highOut = alongX ? new Vector3(MathF.Sign(uHigh - uLow), 0, 0) : new Vector3(0, 0, MathF.Sign(uHigh - uLow));
        Vector3 sideOut0 = alongX ? -Vector3.UnitZ : -Vector3.UnitX;
        Quad(P(uLow, w0, yLow), P(uLow, w1, yLow), P(uHigh, w1, yHigh), P(uHigh, w0, yHigh), up, top);
        if (yHigh > yLow)
        {
            Quad(P(uHigh, w0, yLow), P(uHigh, w1, yLow), P(uHigh, w1, yHigh), P(uHigh, w0, yHigh), highOut, sides);
            Tri(P(uLow, w0, yLow), P(uHigh, w0, yLow), P(uHigh, w0, yHigh), sideOut0, sides);
            Tri(P(uLow, w1, yLow), P(uHigh, w1, yLow), P(uHigh, w1, yHigh), -sideOut0, sides);
        }
    }

    /// <summary>
    /// A height field of nx by nz cells of <paramref name="step"/> metres from (x0, z0), heights
    /// from <paramref name="height"/>, each triangle's surface chosen from its centre and normal.
    /// </summary>
    public void HeightField(float x0, float z0, float step, int nx, int nz, Func<float, float, float> height,
        Func<Vector3, Vector3, SurfaceType> surface)
    {
        var h = new float[(nx + 1) * (nz + 1)];
        for (int j = 0; j <= nz; j++)
            for (int i = 0; i <= nx; i++)
                h[j * (nx + 1) + i] = height(x0 + i * step, z0 + j * step);
        Vector3 V(int i, int j) => new(x0 + i * step, h[j * (nx + 1) + i], z0 + j * step);
        for (int j = 0; j < nz; j++)
            for (int i = 0; i < nx; i++)
            {
                Vector3 a = V(i, j), b = V(i + 1, j), c = V(i + 1, j + 1), d = V(i, j + 1);
                AddGroundTri(a, b, c, surface);
                AddGroundTri(a, c, d, surface);
            }
    }

    private void AddGroundTri(Vector3 a, Vector3 b, Vector3 c, Func<Vector3, Vector3, SurfaceType> surface)
    {
        Vector3 n = Vector3.Normalize(Vector3.Cross(b - a, c - a));
        if (n.Y < 0f) n = -n;
        Tri(a, b, c, Vector3.UnitY, surface((a + b + c) / 3f, n));
    }

    public TerrainMesh Build() => new(_positions.ToArray(), _indices.ToArray(), _surfaces.ToArray());
}
