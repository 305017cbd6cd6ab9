using System.Numerics;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.World;

/// <summary>The nearest hit of a ray cast.</summary>
public struct RayHit
{
    public Vector3 Point;
    public Vector3 Normal;
    /// <summary>Distance from the ray origin, along the (unit) direction.</summary>
    public float Distance;
    /// <summary>The surface of the triangle hit; Default for a prop.</summary>
    public SurfaceType Surface;
}

/// <summary>
/// The static collision of a map: its mesh triangles plus upright cylinders for the props,
/// bucketed in a uniform XZ grid so that ground, wall and ray queries stay cheap. Immutable once
/// built, so one instance may be queried from several threads.
/// </summary>
public sealed class CollisionWorld
{
    private const float CellSize = 4f;

    private struct Tri
    {
        public Vector3 A, B, C, N;
        public float MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public SurfaceType Surface;
    }

    private struct Cyl
    {
        public float X, Z, Radius, Bottom, Top;
    }

    private readonly Tri[] _tris;
    private readonly Cyl[] _cyls;
    private readonly float _ox, _oz;
    private readonly int _nx, _nz;
    private readonly int[] _triStart, _triItems, _cylStart, _cylItems;

    /// <summary>Collision of the mesh alone.</summary>
    public CollisionWorld(TerrainMesh mesh) : this(mesh, Array.Empty<PropPlacement>()) { }

    /// <summary>Collision of the mesh and the props that have a collider.</summary>
    public CollisionWorld(TerrainMesh mesh, IEnumerable<PropPlacement> props)
    {
        var tris = new List<Tri>(mesh.TriangleCount);
        for (int i = 0; i < mesh.TriangleCount; i++)
        {
            Vector3 a = mesh.Positions[mesh.Indices[3 * i]], b = mesh.Positions[mesh.Indices[3 * i + 1]], c = mesh.Positions[mesh.Indices[3 * i + 2]];
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared() < 1e-12f) continue; // degenerate
            tris.Add(new Tri
            {
                A = a, B = b, C = c, N = Vector3.Normalize(n),
                MinX = MathF.Min(a.X, MathF.Min(b.X, c.X)), MaxX = MathF.Max(a.X, MathF.Max(b.X, c.X)),
                MinY = MathF.Min(a.Y, MathF.Min(b.Y, c.Y)), MaxY = MathF.Max(a.Y, MathF.Max(b.Y, c.Y)),
                MinZ = MathF.Min(a.Z, MathF.Min(b.Z, c.Z)), MaxZ = MathF.Max(a.Z, MathF.Max(b.Z, c.Z)),
                Surface = mesh.TriangleSurface[i],
            });
        }
        _tris = tris.ToArray();
        var cyls = new List<Cyl>();
        foreach (var p in props)
        {
            if (p.Collider != ColliderShape.Cylinder) continue;
            var (r, h) = PropCollider(p.Model, p.Scale);
            cyls.Add(new Cyl { X = p.Position.X, Z = p.Position.Z, Radius = r, Bottom = p.Position.Y - 0.5f, Top = p.Position.Y + h });
        }
        _cyls = cyls.ToArray();

        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (var v in mesh.Positions) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        if (mesh.Positions.Length == 0) min = max = Vector3.Zero;
        BoundsMin = min;
        BoundsMax = max;

        _ox = min.X; _oz = min.Z;
        _nx = Math.Max(1, (int)MathF.Ceiling((max.X - min.X) / CellSize) + 1);
        _nz = Math.Max(1, (int)MathF.Ceiling((max.Z - min.Z) / CellSize) + 1);
        (_triStart, _triItems) = Bucket(_tris.Length, i => (_tris[i].MinX, _tris[i].MinZ, _tris[i].MaxX, _tris[i].MaxZ));
        (_cylStart, _cylItems) = Bucket(_cyls.Length, i => (_cyls[i].X - _cyls[i].Radius, _cyls[i].Z - _cyls[i].Radius,
            _cyls[i].X + _cyls[i].Radius, _cyls[i].Z + _cyls[i].Radius));
    }

    /// <summary>Corners of the mesh's bounding box.</summary>
    public Vector3 BoundsMin { get; }
    public Vector3 BoundsMax { get; }

    /// <summary>
    /// Radius and height of a prop's cylinder: trunks for trees, a footprint for tents, the
    /// model's bulk for the rest.
    /// </summary>
    public static (float Radius, float Height) PropCollider(string model, float scale)
    {
        string m = model.ToLowerInvariant();
        if (m.Contains("tent")) return (0.7f * scale, 1.2f * scale);
        if (m.Contains("tree") || m.Contains("pine") || m.Contains("birch")) return (0.3f * scale, 5f * scale);
        if (m.Contains("rock")) return (0.5f * scale, 0.8f * scale);
        if (m.Contains("lantern")) return (0.12f * scale, 1.6f * scale);
        if (m.Contains("campfire")) return (0.35f * scale, 0.3f * scale);
        return (0.4f * scale, 1.5f * scale);
    }

    // ------------------------------------------------------------------ grid

    private (int[] Start, int[] Items) Bucket(int count, Func<int, (float MinX, float MinZ, float MaxX, float MaxZ)> box)
    {
        var start = new int[_nx * _nz + 1];
        for (int pass = 0; pass < 2; pass++)
        {
            int[]? items = pass == 1 ? new int[start[^1]] : null;
            var fill = pass == 1 ? (int[])start.Clone() : null;
            for (int i = 0; i < count; i++)
            {
                var (x0, z0, x1, z1) = box(i);
                CellRange(x0, z0, x1, z1, out int i0, out int j0, out int i1, out int j1);
                for (int j = j0; j <= j1; j++)
                    for (int k = i0; k <= i1; k++)
                    {
                        int cell = j * _nx + k;
                        if (pass == 0) start[cell + 1]++;
                        else items![fill![cell]++] = i;
                    }
            }
            if (pass == 0)
                for (int c = 0; c < _nx * _nz; c++) start[c + 1] += start[c];
            else
                return (start, items!);
        }
        return (start, Array.Empty<int>());
    }

    private void CellRange(float x0, float z0, float x1, float z1, out int i0, out int j0, out int i1, out int j1)
    {
        i0 = Math.Clamp((int)MathF.Floor((x0 - _ox) / CellSize), 0, _nx - 1);
        i1 = Math.Clamp((int)MathF.Floor((x1 - _ox) / CellSize), 0, _nx - 1);
        j0 = Math.Clamp((int)MathF.Floor((z0 - _oz) / CellSize), 0, _nz - 1);
        j1 = Math.Clamp((int)MathF.Floor((z1 - _oz) / CellSize), 0, _nz - 1);
    }

    private int CellOf(float x, float z)
    {
        int i = (int)MathF.Floor((x - _ox) / CellSize), j = (int)MathF.Floor((z - _oz) / CellSize);
        return i < 0 || j < 0 || i >= _nx || j >= _nz ? -1 : j * _nx + i;
    }

    // ---------------------------------------------------------------- height

    /// <summary>Height of triangle t's plane at (x, z) when (x, z) lies inside its XZ outline.</summary>
    private static bool HeightOn(in Tri t, float x, float z, out float y)
    {
        y = 0f;
        if (x < t.MinX - 1e-4f || x > t.MaxX + 1e-4f || z < t.MinZ - 1e-4f || z > t.MaxZ + 1e-4f) return false;
        float v0x = t.B.X - t.A.X, v0z = t.B.Z - t.A.Z, v1x = t.C.X - t.A.X, v1z = t.C.Z - t.A.Z;
        float px = x - t.A.X, pz = z - t.A.Z;
        float den = v0x * v1z - v1x * v0z;
        if (MathF.Abs(den) < 1e-9f) return false;
        float u = (px * v1z - v1x * pz) / den, v = (v0x * pz - px * v0z) / den;
        const float Eps = -1e-4f;
        if (u < Eps || v < Eps || u + v > 1f - Eps) return false;
        y = t.A.Y + u * (t.B.Y - t.A.Y) + v * (t.C.Y - t.A.Y);
        return true;
    }

    /// <summary>
    /// The highest upward-facing surface at (x, z) at or below <paramref name="fromY"/> and no
    /// lower than <paramref name="fromY"/> - <paramref name="maxDrop"/>, with its normal (the
    /// caller judges the slope). Props do not count.
    /// </summary>
    public bool GroundBelow(float x, float z, float fromY, float maxDrop, out float groundY, out Vector3 normal)
    {
        groundY = float.MinValue;
        normal = Vector3.UnitY;
        int cell = CellOf(x, z);
        if (cell < 0) return false;
        float lowest = fromY - maxDrop;
        for (int k = _triStart[cell]; k < _triStart[cell + 1]; k++)
        {
            ref readonly Tri t = ref _tris[_triItems[k]];
            if (t.N.Y <= 0.01f || t.MinY > fromY + 1e-3f || t.MaxY < lowest) continue;
            if (!HeightOn(t, x, z, out float y) || y > fromY + 1e-3f || y < lowest) continue;
            if (y > groundY) { groundY = y; normal = t.N; }
        }
        return groundY != float.MinValue;
    }

    /// <summary>Height of the topmost upward-facing mesh surface over (x, z), or <paramref name="fallback"/>.</summary>
    public float TopHeightAt(float x, float z, float fallback)
        => GroundBelow(x, z, float.MaxValue / 4f, float.MaxValue / 2f, out float y, out _) ? y : fallback;

    // ------------------------------------------------------------------ rays

    /// <summary>
    /// Nearest hit of mesh or prop along the unit direction <paramref name="dir"/> within
    /// <paramref name="maxDistance"/>. <paramref name="hit"/> is only written on a hit.
    /// </summary>
    public bool RayCast(Vector3 origin, Vector3 dir, float maxDistance, ref RayHit hit)
    {
        if (!Trace(origin, dir, maxDistance, float.MaxValue, out var h)) return false;
        hit = h;
        return true;
    }

    /// <summary>
    /// True when nothing blocks the segment; hits higher than <paramref name="maxY"/> (canopies,
    /// decks overhead) are ignored.
    /// </summary>
    public bool SegmentClear(Vector3 from, Vector3 to, float maxY)
    {
        Vector3 d = to - from;
        float len = d.Length();
        if (len < 1e-6f) return true;
        return !Trace(from, d / len, len, maxY, out _);
    }

    private bool Trace(Vector3 o, Vector3 d, float maxT, float maxY, out RayHit hit)
    {
        hit = default;
        float best = maxT;
        bool found = false;
        // Clip the ray's XZ track to the grid rectangle.
        float t0 = 0f, t1 = maxT;
        float gx0 = _ox, gx1 = _ox + _nx * CellSize, gz0 = _oz, gz1 = _oz + _nz * CellSize;
        if (!Slab(o.X, d.X, gx0, gx1, ref t0, ref t1) || !Slab(o.Z, d.Z, gz0, gz1, ref t0, ref t1)) return false;

        float sx = o.X + d.X * t0, sz = o.Z + d.Z * t0;
        int i = Math.Clamp((int)MathF.Floor((sx - _ox) / CellSize), 0, _nx - 1);
        int j = Math.Clamp((int)MathF.Floor((sz - _oz) / CellSize), 0, _nz - 1);
        int stepI = d.X > 0 ? 1 : -1, stepJ = d.Z > 0 ? 1 : -1;
        float tMaxX = MathF.Abs(d.X) < 1e-12f ? float.MaxValue : (_ox + (i + (d.X > 0 ? 1 : 0)) * CellSize - o.X) / d.X;
        float tMaxZ = MathF.Abs(d.Z) < 1e-12f ? float.MaxValue : (_oz + (j + (d.Z > 0 ? 1 : 0)) * CellSize - o.Z) / d.Z;
        float tDX = MathF.Abs(d.X) < 1e-12f ? float.MaxValue : CellSize / MathF.Abs(d.X);
        float tDZ = MathF.Abs(d.Z) < 1e-12f ? float.MaxValue : CellSize / MathF.Abs(d.Z);

        while (true)
        {
            int cell = j * _nx + i;
            for (int k = _triStart[cell]; k < _triStart[cell + 1]; k++)
            {
                ref readonly Tri t = ref _tris[_triItems[k]];
                if (t.MinY > maxY) continue;
                if (Geometry.RayTriangle(o, d, t.A, t.B, t.C, out float tt) && tt <= best)
                {
                    var p = o + d * tt;
                    if (p.Y > maxY) continue;
                    best = tt; found = true;
                    hit = new RayHit { Point = p, Normal = t.N, Distance = tt, Surface = t.Surface };
                }
            }
            for (int k = _cylStart[cell]; k < _cylStart[cell + 1]; k++)
            {
                ref readonly Cyl c = ref _cyls[_cylItems[k]];
                if (c.Bottom > maxY) continue;
                if (Geometry.RayCylinder(o, d, c.X, c.Z, c.Radius, c.Bottom, c.Top, out float tt, out var n) && tt <= best)
                {
                    var p = o + d * tt;
                    if (p.Y > maxY) continue;
                    best = tt; found = true;
                    hit = new RayHit { Point = p, Normal = n, Distance = tt, Surface = SurfaceType.Default };
                }
            }
            float tExit = MathF.Min(tMaxX, tMaxZ);
            if (found && best <= tExit) return true;
            if (tExit > t1) return found;
            if (tMaxX < tMaxZ) { i += stepI; tMaxX += tDX; }
            else { j += stepJ; tMaxZ += tDZ; }
            if (i < 0 || j < 0 || i >= _nx || j >= _nz) return found;
        }
    }

    private static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
    {
        if (MathF.Abs(d) < 1e-12f) return o >= lo && o <= hi;
        float a = (lo - o) / d, b = (hi - o) / d;
        if (a > b) (a, b) = (b, a);
        t0 = MathF.Max(t0, a);
        t1 = MathF.Min(t1, b);
        return t0 <= t1;
    }

    // ------------------------------------------------------------------ bodies

    /// <summary>
    /// Pushes an upright body (radius <paramref name="radius"/>, spanning heights
    /// <paramref name="bottom"/> to <paramref name="top"/>) horizontally out of walls and props.
    /// Walls are the triangles steeper than the walkable limit (normal Y below
    /// <paramref name="minGroundNormalY"/>, ceilings excepted). Returns true if it moved.
    /// </summary>
    public bool ResolveBody(ref Vector3 feet, float radius, float bottom, float top, float minGroundNormalY)
    {
        bool moved = false;
        for (int iter = 0; iter < 4; iter++)
        {
            bool any = false;
            Vector2 c = new(feet.X, feet.Z);
            CellRange(c.X - radius, c.Y - radius, c.X + radius, c.Y + radius, out int i0, out int j0, out int i1, out int j1);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    int cell = j * _nx + i;
                    for (int k = _triStart[cell]; k < _triStart[cell + 1]; k++)
                    {
                        ref readonly Tri t = ref _tris[_triItems[k]];
                        if (!IsWall(t, minGroundNormalY, bottom, top, c, radius)) continue;
                        if (Penetration(t, c, radius, bottom, top, out var push)) { c += push; any = true; }
                    }
                    for (int k = _cylStart[cell]; k < _cylStart[cell + 1]; k++)
                    {
                        ref readonly Cyl cy = ref _cyls[_cylItems[k]];
                        if (cy.Top <= bottom || cy.Bottom >= top) continue;
                        Vector2 off = c - new Vector2(cy.X, cy.Z);
                        float dist = off.Length(), min = cy.Radius + radius;
                        if (dist >= min) continue;
                        off = dist > 1e-5f ? off / dist : Vector2.UnitX;
                        c += off * (min - dist);
                        any = true;
                    }
                }
            feet.X = c.X; feet.Z = c.Y;
            if (!any) break;
            moved = true;
        }
        return moved;
    }

    /// <summary>True when the body described as for <see cref="ResolveBody"/> overlaps no wall or prop.</summary>
    public bool BodyFits(Vector3 feet, float radius, float bottom, float top, float minGroundNormalY)
    {
        Vector2 c = new(feet.X, feet.Z);
        float r = radius - 1e-3f;
        CellRange(c.X - r, c.Y - r, c.X + r, c.Y + r, out int i0, out int j0, out int i1, out int j1);
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                int cell = j * _nx + i;
                for (int k = _triStart[cell]; k < _triStart[cell + 1]; k++)
                {
                    ref readonly Tri t = ref _tris[_triItems[k]];
                    if (IsWall(t, minGroundNormalY, bottom, top, c, r) && Penetration(t, c, r, bottom, top, out _)) return false;
                }
                for (int k = _cylStart[cell]; k < _cylStart[cell + 1]; k++)
                {
                    ref readonly Cyl cy = ref _cyls[_cylItems[k]];
                    if (cy.Top <= bottom || cy.Bottom >= top) continue;
                    if (Vector2.Distance(c, new Vector2(cy.X, cy.Z)) < cy.Radius + r) return false;
                }
            }
        return true;
    }

    private static bool IsWall(in Tri t, float minGroundNormalY, float bottom, float top, Vector2 c, float r)
        => MathF.Abs(t.N.Y) < minGroundNormalY && t.MaxY > bottom && t.MinY < top
           && t.MaxX > c.X - r && t.MinX < c.X + r && t.MaxZ > c.Y - r && t.MinZ < c.Y + r;

    /// <summary>
    /// How far the circle (centre <paramref name="c"/>, XZ) must move to clear the part of the
    /// triangle between heights <paramref name="bottom"/> and <paramref name="top"/>.
    /// </summary>
    private static bool Penetration(in Tri t, Vector2 c, float r, float bottom, float top, out Vector2 push)
    {
        push = default;
        Span<Vector3> a = stackalloc Vector3[6];
        Span<Vector3> b = stackalloc Vector3[6];
        a[0] = t.A; a[1] = t.B; a[2] = t.C;
        int n = ClipY(a, 3, b, bottom, true);
        n = ClipY(b, n, a, top, false);
        if (n == 0) return false;

        // Nearest point of the clipped polygon's outline, in XZ.
        float bestD2 = float.MaxValue;
        Vector2 q = default;
        for (int k = 0; k < n; k++)
        {
            Vector2 p0 = new(a[k].X, a[k].Z), p1 = new(a[(k + 1) % n].X, a[(k + 1) % n].Z);
            Vector2 cand = Geometry.ClosestPointOnSegment(c, p0, p1);
            float d2 = Vector2.DistanceSquared(c, cand);
            if (d2 < bestD2) { bestD2 = d2; q = cand; }
        }
        Vector2 nh = new(t.N.X, t.N.Z);
        float nl = nh.Length();
        nh = nl > 1e-6f ? nh / nl : Vector2.Zero;
        float d = MathF.Sqrt(bestD2);
        if (n >= 3 && Inside(a, n, c))
        {
            // Over a leaning wall: step back out along its facing.
            if (nh == Vector2.Zero) return false;
            push = nh * (d + r);
            return true;
        }
        if (d >= r) return false;
        Vector2 dir = d > 1e-6f ? (c - q) / d : nh;
        if (dir == Vector2.Zero) return false;
        push = dir * (r - d);
        return true;
    }

    /// <summary>Sutherland-Hodgman against the plane y = <paramref name="y"/>, keeping above or below.</summary>
    private static int ClipY(Span<Vector3> src, int n, Span<Vector3> dst, float y, bool keepAbove)
    {
        int m = 0;
        for (int k = 0; k < n; k++)
        {
            Vector3 p = src[k], q = src[(k + 1) % n];
            bool pin = keepAbove ? p.Y >= y : p.Y <= y, qin = keepAbove ? q.Y >= y : q.Y <= y;
            if (pin) dst[m++] = p;
            if (pin != qin && m < dst.Length)
            {
                float s = (y - p.Y) / (q.Y - p.Y);
                dst[m++] = p + (q - p) * s;
            }
        }
        return m;
    }

    private static bool Inside(Span<Vector3> poly, int n, Vector2 c)
    {
        float sign = 0f;
        float area = 0f;
        for (int k = 0; k < n; k++)
        {
            Vector2 p0 = new(poly[k].X, poly[k].Z), p1 = new(poly[(k + 1) % n].X, poly[(k + 1) % n].Z);
            area += p0.X * p1.Y - p1.X * p0.Y;
        }
        if (MathF.Abs(area) < 1e-4f) return false; // seen edge-on: an upright wall
        for (int k = 0; k < n; k++)
        {
            Vector2 p0 = new(poly[k].X, poly[k].Z), p1 = new(poly[(k + 1) % n].X, poly[(k + 1) % n].Z);
            float cr = (p1.X - p0.X) * (c.Y - p0.Y) - (p1.Y - p0.Y) * (c.X - p0.X);
            if (MathF.Abs(cr) < 1e-9f) continue;
            if (sign == 0f) sign = MathF.Sign(cr);
            else if (MathF.Sign(cr) != sign) return false;
        }
        return true;
    }
}

/// <summary>The out form of <see cref="CollisionWorld.RayCast"/> (the instance method takes ref).</summary>
public static class CollisionWorldExtensions
{
    public static bool RayCast(this CollisionWorld world, System.Numerics.Vector3 origin, System.Numerics.Vector3 dir,
        float maxDistance, out RayHit hit)
    {
        hit = default;
        return world.RayCast(origin, dir, maxDistance, ref hit);
    }
}
