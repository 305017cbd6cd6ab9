/*
 * Prints a console report of one model, with no window or GraphicsDevice: it resolves the key to a
 * file, parses it, then writes the node tree from its roots, each mesh's primitives, the
 * materials, skins and clips, and finally a rest-pose box from RestBounds. A missing file or a
 * parse failure prints a single line and returns before any of the report.
 */
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Assets;

/// <summary>
/// The `--dump-model NAME` diagnostic: prints what GltfModel reads from one model file (node
/// tree, meshes, materials, skins, clips and the rest-pose bounds), without a window or a
/// GraphicsDevice. The name is a ModelLibrary key.
/// </summary>
public static class ModelDump
{
    public static void Run(string key)
    {
        string? path = ModelLibrary.ResolvePath(key);
        if (path == null)
        {
            Console.WriteLine($"No model file for \"{key}\" under {ModelLibrary.Root}.");
            return;
        }
        GltfModel m;
        try { m = GltfModel.Load(path); }
        catch (Exception e)
        {
            Console.WriteLine($"Could not read {path}: {e.Message}");
            return;
        }

        Console.WriteLine($"Model {key}: {path}");

        Console.WriteLine($"Nodes ({m.Nodes.Count}):");
        void Node(int i, int depth)
        {
            var n = m.Nodes[i];
            string mesh = n.Mesh >= 0 ? $"  mesh {n.Mesh}" : "";
            string skin = n.Skin >= 0 ? $"  skin {n.Skin}" : "";
            Console.WriteLine($"{new string(' ', 2 + depth * 2)}[{i}] {n.Name}{mesh}{skin}");
            // A child is followed only when its index is in range and its own Parent names this
            // node, so a node listed under several parents prints once, under the one it records.
            foreach (int c in n.Children)
                if (c >= 0 && c < m.Nodes.Count && m.Nodes[c].Parent == i) Node(c, depth + 1);
        }
        foreach (int r in m.Roots) Node(r, 0);

        Console.WriteLine($"Meshes ({m.Meshes.Count}):");
        for (int i = 0; i < m.Meshes.Count; i++)
        {
            Console.WriteLine($"  [{i}] {m.Meshes[i].Count} primitive(s)");
            // The triangle count is the index count divided by three with integer division, so 10
            // indices report 3 triangles.
            foreach (var p in m.Meshes[i])
                Console.WriteLine($"      {p.Positions.Length} vertices, {p.Indices.Length / 3} triangles, material {p.Material}" +
                                  (p.Joints.Length > 0 ? ", skinned" : ""));
        }

        Console.WriteLine($"Materials ({m.Materials.Count}):");
        for (int i = 0; i < m.Materials.Count; i++)
        {
            var mat = m.Materials[i];
            var c = mat.BaseColor;
            Console.WriteLine($"  [{i}] {mat.Name}  base ({c.X:0.###}, {c.Y:0.###}, {c.Z:0.###}, {c.W:0.###})  image {mat.Image}" +
                              (mat.Cutout ? "  cutout" : "") + (mat.DoubleSided ? "  double-sided" : ""));
        }

        Console.WriteLine($"Skins ({m.Skins.Count}):");
        for (int i = 0; i < m.Skins.Count; i++)
            Console.WriteLine($"  [{i}] {m.Skins[i].Joints.Length} joints");

        Console.WriteLine($"Clips ({m.Clips.Count}):");
        foreach (var clip in m.Clips.Values)
            Console.WriteLine($"  {clip.Name}  {clip.Duration:0.###} s  {clip.Channels.Count} channels");

        var (min, max) = RestBounds(m);
        // The box is reported as absent only when no vertex moved the sentinels, which leaves
        // max.X at float.MinValue, below min.X.
        Console.WriteLine(max.X >= min.X
            ? $"Bounds: min ({min.X:0.###}, {min.Y:0.###}, {min.Z:0.###})  max ({max.X:0.###}, {max.Y:0.###}, {max.Z:0.###})"
            : "Bounds: none (no geometry)");
    }

    /// <summary>The rest-pose box in model space, worked out as AnimatedAsset does: skinned
    /// vertices through their joints' inverse binds and rest globals, rigid ones through their
    /// node.</summary>
    private static (Vector3 Min, Vector3 Max) RestBounds(GltfModel m)
    {
        var rest = m.RestGlobals();
        // These sentinels start inverted so that the first vertex sets both corners.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int ni = 0; ni < m.Nodes.Count; ni++)
        {
            var node = m.Nodes[ni];
            if (node.Mesh < 0) continue;
            foreach (var p in m.Meshes[node.Mesh])
            {
                // Skinning needs one joint entry and one weight entry per position. Otherwise the
                // primitive is placed rigidly by its node's rest matrix, even when the node has a
                // skin.
                bool skinned = node.Skin >= 0 && p.Joints.Length == p.Positions.Length
                               && p.Weights.Length == p.Positions.Length;
                Matrix[]? jm = null;
                if (skinned)
                {
                    var skin = m.Skins[node.Skin];
                    jm = new Matrix[skin.Joints.Length];
                    // With XNA's row-vector order the inverse bind applies first, taking the
                    // vertex into joint space, and then the joint's rest global takes it back into
                    // model space.
                    for (int j = 0; j < jm.Length; j++) jm[j] = skin.InverseBind[j] * rest[skin.Joints[j]];
                }
                for (int i = 0; i < p.Positions.Length; i++)
                {
                    var pos = Vector3.Zero;
                    if (jm != null)
                    {
                        var w = p.Weights[i];
                        float sum = w.X + w.Y + w.Z + w.W;
                        // The weights are scaled to sum to one, so (0.5, 0.25, 0, 0) becomes
                        // (0.667, 0.333, 0, 0). Weights that sum to nearly zero put the whole
                        // vertex on its first joint slot.
                        w = sum > 1e-6f ? w / sum : new Vector4(1, 0, 0, 0);
                        var jt = p.Joints[i];
                        void Add(float idx, float wt)
                        {
                            int k = (int)idx;
                            // A zero weight, or an index outside the skin, adds nothing. A dropped
                            // index's share is not handed to the other joints, so the position is
                            // only a partial sum.
                            if (wt > 0 && k >= 0 && k < jm.Length) pos += Vector3.Transform(p.Positions[i], jm[k]) * wt;
                        }
                        Add(jt.X, w.X); Add(jt.Y, w.Y); Add(jt.Z, w.Z); Add(jt.W, w.W);
                    }
                    else pos = Vector3.Transform(p.Positions[i], rest[ni]);
                    min = Vector3.Min(min, pos); max = Vector3.Max(max, pos);
                }
            }
        }
        return (min, max);
    }
}
