using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>
/// Click-to-move routes: A* over walkable 0.5 m cells of the collision world (ground within a
/// step of the last cell, not too steep, room for the body), then string-pulled to the few
/// corners a walker needs.
/// </summary>
public static class PathFinder
{
    private const float Cell = 0.5f;
    private const float Sample = 0.25f;

    private static readonly (int Dx, int Dz, float Cost)[] Neighbours =
    {
        (1, 0, 1f), (-1, 0, 1f), (0, 1, 1f), (0, -1, 1f),
        (1, 1, 1.41421356f), (1, -1, 1.41421356f), (-1, 1, 1.41421356f), (-1, -1, 1.41421356f),
    };

    /// <summary>
    /// Waypoints from <paramref name="from"/> to <paramref name="to"/>, the last one the goal on
    /// the ground; null when the goal cannot be stood on, cannot be reached, or the search
    /// expands more than <paramref name="maxNodes"/> cells.
    /// </summary>
    public static List<Vector3>? Find(CollisionWorld world, MoveTuning tuning, Vector3 from, Vector3 to, int maxNodes)
    {
        if (!Stand(world, tuning, to.X, to.Z, to.Y + tuning.StepHeight, tuning.StepHeight * 2f + 1f, out float goalY))
            return null;
        var goal = new Vector3(to.X, goalY, to.Z);
        if (world.GroundBelow(from.X, from.Z, from.Y + tuning.StepHeight, tuning.StepHeight * 2f, out float fy, out _))
            from.Y = fy;
        if (WalkClear(world, tuning, from, goal)) return new List<Vector3> { goal };

        // Cells are counted from the start, so the start cell's centre is exactly `from`.
        long Key(int i, int j) => ((long)i << 32) ^ (uint)j;
        Vector3 At(int i, int j, float y) => new(from.X + i * Cell, y, from.Z + j * Cell);
        int gi = (int)MathF.Round((goal.X - from.X) / Cell), gj = (int)MathF.Round((goal.Z - from.Z) / Cell);
        float H(int i, int j)
        {
            int dx = Math.Abs(i - gi), dz = Math.Abs(j - gj);
            return (Math.Max(dx, dz) + 0.41421356f * Math.Min(dx, dz)) * 1.001f;
        }

        var nodes = new Dictionary<long, Node> { [Key(0, 0)] = new Node(0, 0, from.Y, 0f, Key(0, 0)) };
        var blocked = new HashSet<long>();
        var open = new PriorityQueue<long, float>();
        open.Enqueue(Key(0, 0), H(0, 0));
        int expanded = 0;
        while (open.TryDequeue(out long key, out _))
        {
            var node = nodes[key];
            if (node.Closed) continue;
            node.Closed = true;
            nodes[key] = node;
            if (Math.Abs(node.I - gi) <= 1 && Math.Abs(node.J - gj) <= 1
                && WalkClear(world, tuning, At(node.I, node.J, node.Y), goal))
                return Pull(world, tuning, from, Trace(nodes, key, At), goal);
            if (++expanded > maxNodes) return null;

            foreach (var (dx, dz, cost) in Neighbours)
            {
                int ni = node.I + dx, nj = node.J + dz;
                long nk = Key(ni, nj);
                if (blocked.Contains(nk)) continue;
                bool known = nodes.TryGetValue(nk, out var other);
                if (known && other.Closed) continue;
                // No corner cutting: a diagonal needs both side cells open.
                if (dx != 0 && dz != 0 && (blocked.Contains(Key(node.I + dx, node.J)) || blocked.Contains(Key(node.I, node.J + dz))))
                    continue;
                float g = node.G + cost;
                if (known && other.G <= g) continue;
                float y = other.Y;
                if (!known)
                {
                    var here = At(ni, nj, node.Y);
                    if (!Stand(world, tuning, here.X, here.Z, node.Y + tuning.StepHeight, tuning.StepHeight * 2f, out y))
                    {
                        blocked.Add(nk);
                        continue;
                    }
                }
                nodes[nk] = new Node(ni, nj, y, g, key);
                open.Enqueue(nk, g + H(ni, nj));
            }
        }
        return null;
    }

    private struct Node
    {
        public Node(int i, int j, float y, float g, long parent) { I = i; J = j; Y = y; G = g; Parent = parent; }
        public int I, J;
        public float Y, G;
        public long Parent;
        public bool Closed;
    }

    private static List<Vector3> Trace(Dictionary<long, Node> nodes, long key, Func<int, int, float, Vector3> at)
    {
        var path = new List<Vector3>();
        while (true)
        {
            var n = nodes[key];
            path.Add(at(n.I, n.J, n.Y));
            if (n.Parent == key) break;
            key = n.Parent;
        }
        path.Reverse();
        return path;
    }

    /// <summary>Keeps only the corners: each waypoint is the farthest one still walkable in a straight line.</summary>
    private static List<Vector3> Pull(CollisionWorld world, MoveTuning tuning, Vector3 from, List<Vector3> cells, Vector3 goal)
    {
        cells[0] = from;
        cells.Add(goal);
        var result = new List<Vector3>();
        int anchor = 0;
        while (anchor < cells.Count - 1)
        {
            int next = anchor + 1;
            while (next + 1 < cells.Count && WalkClear(world, tuning, cells[anchor], cells[next + 1])) next++;
            result.Add(cells[next]);
            anchor = next;
        }
        return result;
    }

    /// <summary>Whether a walker can go straight from a to b: ground all along, within a step, and room for the body.</summary>
    private static bool WalkClear(CollisionWorld world, MoveTuning tuning, Vector3 a, Vector3 b)
    {
        float len = new Vector2(b.X - a.X, b.Z - a.Z).Length();
        int n = Math.Max(1, (int)MathF.Ceiling(len / Sample));
        float y = a.Y;
        for (int k = 1; k <= n; k++)
        {
            float s = (float)k / n;
            float x = a.X + (b.X - a.X) * s, z = a.Z + (b.Z - a.Z) * s;
            if (!Stand(world, tuning, x, z, y + tuning.StepHeight, tuning.StepHeight * 2f, out y)) return false;
        }
        return true;
    }

    /// <summary>Walkable ground at (x, z) found from <paramref name="fromY"/> down, with room for the body.</summary>
    private static bool Stand(CollisionWorld world, MoveTuning tuning, float x, float z, float fromY, float maxDrop, out float y)
    {
        if (!world.GroundBelow(x, z, fromY, maxDrop, out y, out var n) || n.Y < tuning.MinGroundNormalY) return false;
        return world.BodyFits(new Vector3(x, y, z), tuning.BodyRadius, y + tuning.StepHeight, y + tuning.BodyHeight, tuning.MinGroundNormalY);
    }
}
