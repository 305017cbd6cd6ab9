using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Assets;

/// <summary>
/// A .gltf model parsed into plain data: the node hierarchy the animation
/// channels target, meshes with the vertex attributes the shader wants, skins,
/// and animation clips. Binary buffers stay inside this class — what comes out
/// is arrays and matrices.
///
/// Coordinates are taken as the file has them. No re-basing happens here; if
/// a rig arrives the other way around, that is where it would go.
/// </summary>
public sealed class GltfModel
{
    public string SourcePath = "";
    public List<Node> Nodes = [];
    public List<int> Roots = [];                 // scene root node indices
    public List<List<Primitive>> Meshes = [];    // mesh → primitives
    public List<Material> Materials = [];
    public List<Skin> Skins = [];
    public Dictionary<string, Clip> Clips = new(StringComparer.OrdinalIgnoreCase);

    // Images in glTF image order: a file path for external images, the raw
    // bytes for images embedded in a buffer view or a data URI.
    public List<(string? path, byte[]? pngBytes)> Images = [];

    public sealed class Node
    {
        public string Name = "";
        public int Parent = -1;
        public List<int> Children = [];

        // The TRS form is what animation channels overwrite; LocalMatrix is
        // computed from it each time it is read.
        public Vector3 T = Vector3.Zero;
        public Quaternion R = Quaternion.Identity;
        public Vector3 S = Vector3.One;

        public int Mesh = -1;
        public int Skin = -1;

        /// <summary>
        /// In XNA's row-vector order this applies scale, then rotation, then translation, the same
        /// as glTF's T * R * S.
        /// </summary>
        public Matrix LocalMatrix => Matrix.CreateScale(S)
                                   * Matrix.CreateFromQuaternion(R)
                                   * Matrix.CreateTranslation(T);
    }

    public sealed class Primitive
    {
        public Vector3[] Positions = [];
        public Vector3[] Normals = [];
        public Vector2[] Uvs = [];
        public Vector4[] Joints = [];   // xyzw as floats; the shader casts to int
        public Vector4[] Weights = [];
        public int[] Indices = [];
        public int Material = -1;
    }

    public sealed class Material
    {
        public string Name = "";
        public Vector4 BaseColor = Vector4.One;
        public int Image = -1;              // base color texture
        public bool DoubleSided;
        public bool Cutout;                 // MASK/BLEND alpha
    }

    public sealed class Skin
    {
        public int[] Joints = [];           // node indices, skeleton order
        public Matrix[] InverseBind = [];   // one per joint
    }

    public enum Path : byte { Translation, Rotation, Scale }

    public sealed class Channel
    {
        public int Node;
        public Path Path;
        public bool Step;                   // STEP interpolation; else linear
        public float[] Times = [];
        public Vector4[] Values = [];       // xyz for T/S, xyzw for R
    }

    public sealed class Clip
    {
        public string Name = "";
        public float Duration;
        public List<Channel> Channels = [];
    }

    // ---- loading -------------------------------------------------------

    public static GltfModel Load(string path)
    {
        // Anything not ending in .gltf is handed to the GLB loader, and that loader throws if the
        // magic is wrong.
        if (path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
            return LoadGltf(path);
        return LoadGlb(path);
    }

    public static GltfModel LoadGltf(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        string dir = System.IO.Path.GetDirectoryName(path) ?? ".";

        // External buffers sit next to the file; data URIs carry their own.
        var buffers = new List<byte[]>();
        if (doc.RootElement.TryGetProperty("buffers", out var bufs))
        {
            foreach (var b in bufs.EnumerateArray())
            {
                string uri = b.TryGetProperty("uri", out var u) ? u.GetString() ?? "" : "";
                if (uri.StartsWith("data:"))
                    buffers.Add(DataUriBytes(uri));
                else
                    buffers.Add(File.ReadAllBytes(System.IO.Path.Combine(dir, Uri.UnescapeDataString(uri))));
            }
        }
        // Only buffer 0 reaches the reader. The message makes a multi-buffer file visible.
        if (buffers.Count > 1)
            Console.WriteLine($"[glTF] {path}: {buffers.Count} buffers, using the first.");

        var model = new GltfModel { SourcePath = path };
        new Reader(doc.RootElement, buffers.Count > 0 ? buffers[0] : [], dir).Fill(model);
        return model;
    }

    public static GltfModel LoadGlb(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // Twenty bytes covers the file header plus the JSON chunk header, which is the minimum
        // needed before jsonLen can be read.
        if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
            throw new InvalidDataException("Not a GLB: " + path); // "glTF"

        int jsonLen = BitConverter.ToInt32(bytes, 12);
        using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(bytes, 20, jsonLen));

        byte[] bin = [];
        // A GLB has a 12-byte header, and each chunk then has an 8-byte length+type header. The
        // JSON data starts at 20. The binary chunk header follows it, with data 8 bytes further
        // on. For example, jsonLen 1000 puts the header at 1020 and the data at 1028.
        int off = 20 + jsonLen;
        // With no room for a second chunk header, bin stays empty. Accessors with a buffer view
        // would then have nothing to read.
        if (off + 8 <= bytes.Length)
        {
            int binLen = BitConverter.ToInt32(bytes, off);
            bin = new byte[binLen];
            Buffer.BlockCopy(bytes, off + 8, bin, 0, binLen);
        }

        var model = new GltfModel { SourcePath = path };
        new Reader(doc.RootElement, bin, System.IO.Path.GetDirectoryName(path) ?? ".").Fill(model);
        return model;
    }

    // ---- helpers the renderer relies on -------------------------------

    // Node order with parents before children; the file is not required to
    // list parents first. glTF leaves node arrays in arbitrary order, so globals
    // are computed in this order instead of hoping the array is topologically sorted.
    private int[]? _order;
    private int[]? _parent;

    /// <summary>Rest-pose global TRS per node — what a mesh sits at when no clip is
    /// running. Computed once and cached: it never changes.</summary>
    private Matrix[]? _rest;

    public Matrix[] RestGlobals()
    {
        // The cached array itself is returned, so anything written into it changes every later
        // result. TRS edits made after the first call are not reflected.
        if (_rest != null) return _rest;
        var locals = new Matrix[Nodes.Count];
        for (int i = 0; i < Nodes.Count; i++) locals[i] = Nodes[i].LocalMatrix;
        return _rest = Globals(locals);
    }

    /// <summary>Global TRS per node, indexed by node.</summary>
    public Matrix[] Globals(Matrix[] locals)
    {
        var g = new Matrix[Nodes.Count];
        Globals(locals, g);
        return g;
    }

    /// <summary>Into an existing array, so a caller can keep a buffer and reuse it.
    /// Every slot is written, so stale values never survive a pose change.</summary>
    public void Globals(Matrix[] locals, Matrix[] into)
    {
        EnsureOrder();
        var parent = _parent!;
        // The order puts every parent before its children, so into[parent[i]] is already written
        // when a child reads it. With XNA's row vectors, locals[i] * parentGlobal applies the
        // child's own transform first and the parent's after it.
        foreach (int i in _order!)
            into[i] = parent[i] < 0 ? locals[i] : locals[i] * into[parent[i]];
    }

    private void EnsureOrder()
    {
        // The order and parent table are built once. Nodes or Children changed after the first
        // Globals or RestGlobals call are not picked up.
        if (_order != null) return;

        int n = Nodes.Count;

        // glTF names a node's parent only through the children lists, but a node
        // can be listed by more than one parent in a damaged file. First wins.
        var parent = new int[n];
        Array.Fill(parent, -1);
        // This parent table is built separately from Node.Parent. A child is taken only by the
        // first node, in array order, that lists it. Indices outside 0..n-1 are ignored.
        for (int i = 0; i < n; i++)
            foreach (int c in Nodes[i].Children)
                if (c >= 0 && c < n && parent[c] < 0) parent[c] = i;

        var order = new List<int>(n);
        var seen = new bool[n];
        // Visit goes depth-first and adds a node before its children. It only descends into
        // children whose recorded parent is this node, so a shared child sits under one parent
        // only.
        void Visit(int i)
        {
            if (seen[i]) return; // cycle in malformed data, or shared child
            seen[i] = true;
            order.Add(i);
            foreach (int c in Nodes[i].Children)
                if (c >= 0 && c < n && parent[c] == i) Visit(c);
        }
        foreach (int r in Roots)
        {
            // A root listed in the scene is forced parentless even if some node also lists it as a
            // child. This keeps the root from being reached twice.
            parent[r] = -1;
            Visit(r);
        }
        // Anything a root did not reach — a node with no parent and no scene
        // listing, or a cycle that cut a chain off — still needs a global.
        for (int i = 0; i < n; i++)
        {
            if (!seen[i])
            {
                parent[i] = -1;
                Visit(i);
            }
        }

        _parent = parent;
        _order = order.ToArray();
    }

    // ---- parsing ------------------------------------------------------

    /// <summary>Linear→sRGB gamma encoding of a single colour channel.</summary>
    private static float ToSrgb(float c) =>
        c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1 / 2.4f) - 0.055f;

    /// <summary>The base64 payload of a data URI, after its comma.</summary>
    private static byte[] DataUriBytes(string uri) => Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..]);

    private sealed class Reader(JsonElement root, byte[] bin, string dir)
    {
        private readonly JsonElement _root = root;
        private readonly byte[] _bin = bin;
        private readonly string _dir = dir;

        /// <summary>
        /// Both arrays are captured once, and a missing or non-array property gives an empty array.
        /// </summary>
        private readonly JsonElement[] _accessors = Indexed(root, "accessors");
        private readonly JsonElement[] _bufferViews = Indexed(root, "bufferViews");

        private JsonElement Arr(string name) =>
            _root.TryGetProperty(name, out var e) ? e : default;

        private static JsonElement[] Indexed(JsonElement root, string name) =>
            !root.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array
                ? []
                : e.EnumerateArray().ToArray();

        public void Fill(GltfModel m)
        {
            // -------- images and textures --------
            if (Arr("images").ValueKind == JsonValueKind.Array)
                foreach (var im in Arr("images").EnumerateArray())
                {
                    // Every image adds one entry, even when it has neither a uri nor a bufferView,
                    // so list positions stay equal to glTF image indices.
                    if (im.TryGetProperty("uri", out var u))
                    {
                        // Embedded images carry their bytes in a data URI, as buffers may.
                        string uri = u.GetString()!;
                        m.Images.Add(uri.StartsWith("data:")
                            ? (null, DataUriBytes(uri))
                            : (System.IO.Path.Combine(_dir, Uri.UnescapeDataString(uri)), null));
                    }
                    else if (im.TryGetProperty("bufferView", out var view))
                        m.Images.Add((null, ViewBytes(view.GetInt32())));
                    else
                        m.Images.Add((null, null));
                }

            // Textures are gathered before materials because a material names a texture, and that
            // is mapped here to an image index. A texture without a source maps to -1.
            var textures = new List<int>();
            if (Arr("textures").ValueKind == JsonValueKind.Array)
                foreach (var t in Arr("textures").EnumerateArray())
                    textures.Add(t.TryGetProperty("source", out var s) ? s.GetInt32() : -1);

            // -------- materials --------
            if (Arr("materials").ValueKind == JsonValueKind.Array)
                foreach (var mat in Arr("materials").EnumerateArray())
                {
                    var mm = new Material
                    {
                        Name = mat.TryGetProperty("name", out var n) ? n.GetString() ?? "" : ""
                    };
                    // Cutout is true for both MASK and BLEND. It is false for OPAQUE or when
                    // alphaMode is absent.
                    if (mat.TryGetProperty("alphaMode", out var am))
                        mm.Cutout = am.GetString() is "MASK" or "BLEND";
                    if (mat.TryGetProperty("doubleSided", out var ds))
                        mm.DoubleSided = ds.GetBoolean();

                    if (mat.TryGetProperty("pbrMetallicRoughness", out var pbr))
                    {
                        if (pbr.TryGetProperty("baseColorFactor", out var bc))
                        {
                            // Alpha is never gamma-converted. For an FBX-marked material, a linear
                            // 0.5 becomes about 0.735.
                            var c = new Vector4(bc[0].GetSingle(), bc[1].GetSingle(),
                                                bc[2].GetSingle(), bc[3].GetSingle());

                            // Only converted to gamma space when the file declares,
                            // in its extras, that it came from FBX.
                            if (mat.TryGetProperty("extras", out var extras) &&
                                extras.ValueKind == JsonValueKind.Object &&
                                extras.TryGetProperty("fromFBX", out _))
                                c = new Vector4(ToSrgb(c.X), ToSrgb(c.Y), ToSrgb(c.Z), c.W);

                            mm.BaseColor = c;
                        }
                        if (pbr.TryGetProperty("baseColorTexture", out var bt) &&
                            bt.TryGetProperty("index", out var ti))
                        {
                            int idx = ti.GetInt32();
                            mm.Image = idx >= 0 && idx < textures.Count ? textures[idx] : -1;
                        }
                    }
                    m.Materials.Add(mm);
                }

            // -------- meshes --------
            foreach (var me in Indexed(_root, "meshes"))
            {
                var prims = new List<Primitive>();
                foreach (var p in me.GetProperty("primitives").EnumerateArray())
                {
                    // Primitives that are not triangles are dropped. From here on, a position in
                    // prims need not match the glTF primitive index.
                    if (p.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4)
                        continue; // triangles only
                    var a = p.GetProperty("attributes");
                    // Without an index accessor, the vertices are used in order, 0..n-1, so every
                    // three consecutive positions form a triangle.
                    var prim = new Primitive
                    {
                        Positions = ReadVec3(a.GetProperty("POSITION").GetInt32()),
                        Normals = a.TryGetProperty("NORMAL", out var n) ? ReadVec3(n.GetInt32()) : null!,
                        Uvs = a.TryGetProperty("TEXCOORD_0", out var t) ? ReadVec2(t.GetInt32()) : null!,
                        Indices = p.TryGetProperty("indices", out var idx)
                            ? ReadIndices(idx.GetInt32())
                            : Sequence(ReadVec3Count(a.GetProperty("POSITION").GetInt32())),
                        Material = p.TryGetProperty("material", out var mat) ? mat.GetInt32() : -1,
                    };
                    // Missing normals and UVs become zero-filled arrays of vertex length, so the
                    // renderer always sees one entry per position.
                    prim.Normals ??= new Vector3[prim.Positions.Length];
                    prim.Uvs ??= new Vector2[prim.Positions.Length];

                    // Joints and Weights stay empty arrays when absent, so an empty array marks an
                    // unskinned primitive.
                    if (a.TryGetProperty("JOINTS_0", out var jo))
                        prim.Joints = ReadVec4(jo.GetInt32());
                    if (a.TryGetProperty("WEIGHTS_0", out var we))
                        prim.Weights = ReadVec4(we.GetInt32());

                    prims.Add(prim);
                }
                m.Meshes.Add(prims);
            }

            // -------- nodes --------
            foreach (var node in Arr("nodes").EnumerateArray())
            {
                var nn = new Node
                {
                    Name = node.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                };
                if (node.TryGetProperty("matrix", out var mx))
                {
                    // Decomposed rather than kept raw, so animation channels that
                    // arrive later have somewhere to write to.
                    var mat = ReadMatrix(mx);
                    mat.Decompose(out var s, out var r, out var t);
                    nn.S = s; nn.R = r; nn.T = t;
                }
                // A matrix is decomposed first, and any explicit translation, rotation or scale on
                // the same node then overwrites the matching part.
                if (node.TryGetProperty("translation", out var tr))
                    nn.T = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), tr[2].GetSingle());
                if (node.TryGetProperty("rotation", out var ro))
                    nn.R = new Quaternion(ro[0].GetSingle(), ro[1].GetSingle(), ro[2].GetSingle(), ro[3].GetSingle());
                if (node.TryGetProperty("scale", out var sc))
                    nn.S = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());
                if (node.TryGetProperty("mesh", out var me))
                    nn.Mesh = me.GetInt32();
                if (node.TryGetProperty("skin", out var sk))
                    nn.Skin = sk.GetInt32();
                if (node.TryGetProperty("children", out var ch))
                    foreach (var c in ch.EnumerateArray())
                        nn.Children.Add(c.GetInt32());
                m.Nodes.Add(nn);
            }
            // Parent links are set only after every node exists, because a children list may point
            // at nodes later in the array.
            for (int i = 0; i < m.Nodes.Count; i++)
                foreach (int c in m.Nodes[i].Children)
                    m.Nodes[c].Parent = i;

            // -------- scene roots --------
            int scene = _root.TryGetProperty("scene", out var sceneIdx) ? sceneIdx.GetInt32() : 0;
            // With no scenes array, every parentless node becomes a root. Otherwise the chosen
            // scene, defaulting to 0, decides which nodes are roots.
            if (Arr("scenes").ValueKind == JsonValueKind.Array)
                foreach (var r in Arr("scenes")[scene].GetProperty("nodes").EnumerateArray())
                    m.Roots.Add(r.GetInt32());
            else
                for (int i = 0; i < m.Nodes.Count; i++)
                    if (m.Nodes[i].Parent < 0) m.Roots.Add(i);

            // -------- skins --------
            if (Arr("skins").ValueKind == JsonValueKind.Array)
                foreach (var s in Arr("skins").EnumerateArray())
                {
                    var sk = new Skin();
                    var joints = new List<int>();
                    foreach (var j in s.GetProperty("joints").EnumerateArray())
                        joints.Add(j.GetInt32());
                    sk.Joints = joints.ToArray();
                    // Without inverseBindMatrices, every joint gets identity, one per joint, so
                    // the array length always matches Joints.
                    sk.InverseBind = s.TryGetProperty("inverseBindMatrices", out var ibm)
                        ? ReadMat4(ibm.GetInt32())
                        : Fill(joints.Count, Matrix.Identity);
                    m.Skins.Add(sk);
                }

            // -------- animations --------
            if (Arr("animations").ValueKind == JsonValueKind.Array)
                foreach (var an in Arr("animations").EnumerateArray())
                {
                    var clip = new Clip
                    {
                        Name = an.TryGetProperty("name", out var n) ? n.GetString() ?? "" : $"clip{m.Clips.Count}"
                    };
                    var samplers = an.GetProperty("samplers");
                    foreach (var ch in an.GetProperty("channels").EnumerateArray())
                    {
                        var target = ch.GetProperty("target");
                        // Channels with no target node, or targeting weights, add nothing to the
                        // clip.
                        if (!target.TryGetProperty("node", out var nodeIdx))
                            continue;
                        string path = target.GetProperty("path").GetString() ?? "";
                        if (path is not ("translation" or "rotation" or "scale"))
                            continue; // weights are not used

                        var samp = samplers[ch.GetProperty("sampler").GetInt32()];
                        string interp = samp.TryGetProperty("interpolation", out var i)
                            ? i.GetString() ?? "LINEAR" : "LINEAR";
                        var times = ReadFloats(samp.GetProperty("input").GetInt32());
                        // Every output is read as a Vector4 whatever its accessor type. A
                        // translation or scale output (VEC3) therefore gets W = 0, and only
                        // rotation (VEC4) fills all four.
                        var output = ReadVec4(samp.GetProperty("output").GetInt32());

                        // CUBICSPLINE output is (in-tangent, value, out-tangent)
                        // triples; the cheap interpolation here ignores tangents and
                        // keeps the value.
                        if (interp == "CUBICSPLINE")
                        {
                            // A CUBICSPLINE sampler stores three outputs per key and only the
                            // middle one is kept. For example, 4 keys give 12 outputs, and the
                            // values come from slots 1, 4, 7 and 10. The result then lines up
                            // one-to-one with Times.
                            var values = new Vector4[output.Length / 3];
                            for (int k = 0; k < values.Length; k++)
                                values[k] = output[k * 3 + 1];
                            output = values;
                        }

                        clip.Channels.Add(new Channel
                        {
                            Node = nodeIdx.GetInt32(),
                            Path = path == "translation" ? Path.Translation :
                                   path == "rotation" ? Path.Rotation : Path.Scale,
                            Times = times,
                            Values = output,
                            Step = interp == "STEP",
                        });
                        // Duration is the latest final key time across all channels. It stays 0 if
                        // every channel has no keys.
                        if (times.Length > 0)
                            clip.Duration = MathF.Max(clip.Duration, times[^1]);
                    }
                    // Unnamed clips are called clip0, clip1 and so on, after the number of clips
                    // stored so far. A clip whose name matches an earlier one, ignoring case,
                    // replaces it.
                    m.Clips[clip.Name] = clip;
                }
        }

        private static int[] Sequence(int n)
        {
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = i;
            return a;
        }

        private static Matrix[] Fill(int n, Matrix v)
        {
            var a = new Matrix[n];
            Array.Fill(a, v);
            return a;
        }

        // glTF matrices are column-major, and XNA's Matrix constructor takes the
        // elements in row-major order — so transposing on the way in is the whole
        // conversion, not an extra step.
        private static Matrix ReadMatrix(JsonElement m)
        {
            var f = new float[16];
            for (int i = 0; i < 16; i++) f[i] = m[i].GetSingle();
            return new Matrix(
                f[0], f[1], f[2], f[3],
                f[4], f[5], f[6], f[7],
                f[8], f[9], f[10], f[11],
                f[12], f[13], f[14], f[15]);
        }

        private byte[] ViewBytes(int view)
        {
            var v = _bufferViews[view];
            int off = v.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0;
            int len = v.GetProperty("byteLength").GetInt32();
            var b = new byte[len];
            // This copies byteLength bytes starting at the view's offset in the binary buffer. The
            // view's stride is not applied.
            Buffer.BlockCopy(_bin, off, b, 0, len);
            return b;
        }

        // ---- accessor reading ----------------------------------------

        /// <summary>Raw floats for an accessor, normalized for the integer component
        /// types glTF allows there. An accessor without a buffer view reads as
        /// zeros.</summary>
        private float[] ReadRaw(int acc, out int count, out int comps)
        {
            var a = _accessors[acc];
            count = a.GetProperty("count").GetInt32();
            // Unrecognised types count as one component, so MAT2 or MAT3 would be read as scalars.
            comps = a.GetProperty("type").GetString() switch
            {
                "SCALAR" => 1,
                "VEC2" => 2,
                "VEC3" => 3,
                "VEC4" => 4,
                "MAT4" => 16,
                _ => 1
            };
            int ct = a.GetProperty("componentType").GetInt32();
            bool norm = a.TryGetProperty("normalized", out var n) && n.GetBoolean();

            // The array starts zero-filled, so an accessor with no buffer view, or an unknown
            // component type, reads as zeros.
            var data = new float[count * comps];

            if (a.TryGetProperty("bufferView", out var bv))
            {
                var view = _bufferViews[bv.GetInt32()];
                // The final position is the view's offset plus the accessor's own offset, and both
                // default to 0.
                int off = (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
                        + (a.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
                // The two 1-byte and two 2-byte component types are sized here, and everything
                // else is taken as 4 bytes.
                int compSize = ct switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
                // Without byteStride, elements are tightly packed. For example, a float VEC3 has a
                // 12-byte stride and a ubyte VEC4 has a 4-byte stride.
                int stride = view.TryGetProperty("byteStride", out var s)
                    ? s.GetInt32() : compSize * comps;

                for (int i = 0; i < count; i++)
                {
                    int at = off + i * stride;
                    for (int c = 0; c < comps; c++)
                    {
                        int p = at + c * compSize;
                        // Normalized signed values are clamped at -1 because the most negative
                        // integer overshoots. For example, -128 / 127 is about -1.008. Unsigned
                        // ones run 0..1, so byte 255 gives 1.0 and 128 gives about 0.502. Without
                        // normalization the integer value passes through unchanged.
                        data[i * comps + c] = ct switch
                        {
                            5126 => BitConverter.ToSingle(_bin, p),
                            5121 => norm ? _bin[p] / 255f : _bin[p],
                            5120 => norm ? Math.Max((sbyte)_bin[p] / 127f, -1f) : (sbyte)_bin[p],
                            5123 => norm ? BitConverter.ToUInt16(_bin, p) / 65535f : BitConverter.ToUInt16(_bin, p),
                            5122 => norm ? Math.Max(BitConverter.ToInt16(_bin, p) / 32767f, -1f) : BitConverter.ToInt16(_bin, p),
                            5125 => BitConverter.ToUInt32(_bin, p),
                            _ => 0
                        };
                    }
                }
            }
            return data;
        }

        private float[] ReadFloats(int acc) => ReadRaw(acc, out _, out _);

        private Vector2[] ReadVec2(int acc)
        {
            var f = ReadRaw(acc, out int n, out int c);
            var v = new Vector2[n];
            // Components missing from a narrower accessor are filled with 0. ReadVec3 and ReadVec4
            // do the same.
            for (int i = 0; i < n; i++) v[i] = new Vector2(f[i * c], c > 1 ? f[i * c + 1] : 0);
            return v;
        }

        private Vector3[] ReadVec3(int acc)
        {
            var f = ReadRaw(acc, out int n, out int c);
            var v = new Vector3[n];
            for (int i = 0; i < n; i++) v[i] = new Vector3(f[i * c], c > 1 ? f[i * c + 1] : 0, c > 2 ? f[i * c + 2] : 0);
            return v;
        }

        /// <summary>
        /// The whole accessor is read just to get its element count.
        /// </summary>
        private int ReadVec3Count(int acc) { _ = ReadRaw(acc, out int n, out _); return n; }

        private Vector4[] ReadVec4(int acc)
        {
            var f = ReadRaw(acc, out int n, out int c);
            var v = new Vector4[n];
            for (int i = 0; i < n; i++)
                v[i] = new Vector4(f[i * c], c > 1 ? f[i * c + 1] : 0, c > 2 ? f[i * c + 2] : 0, c > 3 ? f[i * c + 3] : 0);
            return v;
        }

        private Matrix[] ReadMat4(int acc)
        {
            var f = ReadRaw(acc, out int n, out _);
            var v = new Matrix[n];
            for (int i = 0; i < n; i++)
            {
                int o = i * 16;
                // This uses the same element order as ReadMatrix, with 16 consecutive floats per
                // matrix.
                v[i] = new Matrix(
                    f[o], f[o + 1], f[o + 2], f[o + 3],
                    f[o + 4], f[o + 5], f[o + 6], f[o + 7],
                    f[o + 8], f[o + 9], f[o + 10], f[o + 11],
                    f[o + 12], f[o + 13], f[o + 14], f[o + 15]);
            }
            return v;
        }

        private int[] ReadIndices(int acc)
        {
            var f = ReadRaw(acc, out int n, out _);
            var v = new int[n];
            for (int i = 0; i < n; i++) v[i] = (int)f[i];
            return v;
        }
    }
}
