using System.Numerics;

namespace Cross_platform.Sim.Core;

/// <summary>
/// Closest-point and intersection tests shared by picking, collision and movement.
/// </summary>
public static class Geometry
{
    /// <summary>
    /// Closest points c1 on segment p1-q1 and c2 on segment p2-q2 (Ericson, Real-Time Collision
    /// Detection 5.1.9), degenerate segments included. Returns the squared distance between them.
    /// </summary>
    public static float ClosestPointsSegmentSegment(ref Vector3 p1, ref Vector3 q1, ref Vector3 p2, ref Vector3 q2,
        out Vector3 c1, out Vector3 c2)
    {
        const float Eps = 1e-8f;
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = d1.LengthSquared(), e = d2.LengthSquared(), f = Vector3.Dot(d2, r);
        float s, t;
        if (a <= Eps && e <= Eps)
        {
            c1 = p1; c2 = p2;
            return Vector3.DistanceSquared(c1, c2);
        }
        if (a <= Eps)
        {
            s = 0f;
            t = Math.Clamp(f / e, 0f, 1f);
        }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= Eps)
            {
                t = 0f;
                s = Math.Clamp(-c / a, 0f, 1f);
            }
            else
            {
                float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                s = denom != 0f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
        return Vector3.DistanceSquared(c1, c2);
    }

    /// <summary>
    /// Ray against triangle a-b-c from either side (Moller-Trumbore). On a hit, t is the distance
    /// along <paramref name="dir"/> in its own units.
    /// </summary>
    public static bool RayTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        Vector3 e1 = b - a, e2 = c - a;
        Vector3 p = Vector3.Cross(dir, e2);
        float det = Vector3.Dot(e1, p);
        if (MathF.Abs(det) < 1e-10f) return false;
        float inv = 1f / det;
        Vector3 s = origin - a;
        float u = Vector3.Dot(s, p) * inv;
        if (u < 0f || u > 1f) return false;
        Vector3 q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(dir, q) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = Vector3.Dot(e2, q) * inv;
        return t >= 0f;
    }

    /// <summary>
    /// Ray against an upright cylinder (axis along +Y from <paramref name="baseY"/> to
    /// <paramref name="topY"/>), its side and its top cap. Returns the nearest t >= 0 and the
    /// surface normal there.
    /// </summary>
    public static bool RayCylinder(Vector3 origin, Vector3 dir, float cx, float cz, float radius, float baseY, float topY,
        out float t, out Vector3 normal)
    {
        t = float.MaxValue;
        normal = default;
        float ox = origin.X - cx, oz = origin.Z - cz;
        float a = dir.X * dir.X + dir.Z * dir.Z;
        if (a > 1e-12f)
        {
            float b = ox * dir.X + oz * dir.Z;
            float c = ox * ox + oz * oz - radius * radius;
            float disc = b * b - a * c;
            if (disc >= 0f)
            {
                float sq = MathF.Sqrt(disc);
                float t0 = (-b - sq) / a;
                if (t0 < 0f && c < 0f) t0 = (-b + sq) / a; // starts inside: the far wall
                if (t0 >= 0f)
                {
                    float y = origin.Y + dir.Y * t0;
                    if (y >= baseY && y <= topY)
                    {
                        t = t0;
                        normal = Vector3.Normalize(new Vector3(ox + dir.X * t0, 0f, oz + dir.Z * t0));
                    }
                }
            }
        }
        if (MathF.Abs(dir.Y) > 1e-12f)
        {
            float tc = (topY - origin.Y) / dir.Y;
            if (tc >= 0f && tc < t)
            {
                float x = ox + dir.X * tc, z = oz + dir.Z * tc;
                if (x * x + z * z <= radius * radius) { t = tc; normal = Vector3.UnitY; }
            }
        }
        return t != float.MaxValue;
    }

    /// <summary>Closest point to <paramref name="p"/> on the 2-D segment a-b.</summary>
    public static Vector2 ClosestPointOnSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.LengthSquared();
        if (len2 < 1e-12f) return a;
        float s = Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f);
        return a + ab * s;
    }
}
