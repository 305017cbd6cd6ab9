using Cross_platform.Game.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Assets;

/// <summary>
/// The game's 3-D models, read from the bundled packs on first use and cached for the life of the
/// library: animated instances for characters and attachments, flattened textured geometry for
/// props and icons, and the textures both share.
///
/// Keys name a file under <see cref="Root"/>: "pack/Name" (a .glb, else a .gltf), "pack/name.gltf"
/// (as given), or "pack/Name@variant" (the same file; the variant only changes the Loadout). A
/// model that is missing or unreadable is logged once and cached as null, so every caller takes
/// its own fallback and the file is not tried again.
/// </summary>
public sealed class ModelLibrary : IDisposable
{
    /// <summary>Root of the bundled model packs, next to the executable: Models/&lt;pack&gt;/&lt;file&gt;.</summary>
    public static string Root => Path.Combine(AppContext.BaseDirectory, "Assets", "Models");

    private readonly GraphicsDevice _gd;
    // All three caches are keyed by the file part of the key, so "Mage" and "Mage@mystic" share
    // one parse and one set of GPU buffers.
    private readonly Dictionary<string, GltfModel?> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AnimatedAsset?> _animated = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TexturedModel?> _textured = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Texture2D Texture, bool HasAlpha)?> _textures = new();

    public ModelLibrary(GraphicsDevice gd) => _gd = gd;

    /// <summary>The key without its "@variant" suffix: the part that names the file.</summary>
    private static string FileKey(string key)
    {
        int at = key.IndexOf('@');
        return at >= 0 ? key[..at] : key;
    }

    /// <summary>The file a key names, or null when no such file exists. A key without an
    /// extension tries .glb first, then .gltf.</summary>
    public static string? ResolvePath(string key)
    {
        string file = Path.Combine(Root, FileKey(key));
        if (file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase) ||
            file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
            return File.Exists(file) ? file : null;
        foreach (var ext in new[] { ".glb", ".gltf" })
            if (File.Exists(file + ext)) return file + ext;
        return null;
    }

    private GltfModel? Load(string key)
    {
        string file = FileKey(key);
        if (_files.TryGetValue(file, out var m)) return m;
        string? path = ResolvePath(key);
        if (path == null)
            Console.WriteLine($"[Models] missing model {file} (under {Root})");
        else
        {
            try { m = GltfModel.Load(path); }
            catch (Exception e) { Console.WriteLine($"[Models] could not read {path}: {e.Message}"); }
        }
        _files[file] = m;
        return m;
    }

    /// <summary>A drawable instance for a skinned character or a rigid attachment; null when the
    /// model is missing.</summary>
    public AnimatedAsset? GetAnimated(string key)
    {
        string file = FileKey(key);
        if (_animated.TryGetValue(file, out var a)) return a;
        var m = Load(key);
        a = m == null ? null : new AnimatedAsset(_gd, this, m);
        _animated[file] = a;
        return a;
    }

    /// <summary>The model flattened into model-space geometry at its rest pose, one part per
    /// texture and material mode; null when the model is missing.</summary>
    public TexturedModel? GetTextured(string key)
    {
        string file = FileKey(key);
        if (_textured.TryGetValue(file, out var t)) return t;
        var m = Load(key);
        t = m == null ? null : Flatten(m);
        _textured[file] = t;
        return t;
    }

    /// <summary>The same geometry as <see cref="GetTextured"/>, for callers that only want its
    /// rest-pose bounds.</summary>
    public TexturedModel? GetStatic(string key) => GetTextured(key);

    /// <summary>
    /// The texture behind one of the model's images, with whether any texel is not fully opaque;
    /// null for no image (-1) or one that cannot be read. Textures are cached by file, or by model
    /// and index for embedded ones, since whole packs share one sheet.
    /// </summary>
    public (Texture2D Texture, bool HasAlpha)? Texture(GltfModel model, int image)
    {
        if (image < 0 || image >= model.Images.Count) return null;
        var (path, bytes) = model.Images[image];
        if (path == null && bytes == null) return null;
        string key = path ?? model.SourcePath + "#" + image;
        if (_textures.TryGetValue(key, out var t)) return t;
        try
        {
            using Stream s = path != null ? File.OpenRead(path) : new MemoryStream(bytes!);
            var tex = Texture2D.FromStream(_gd, s);
            var px = new Color[tex.Width * tex.Height];
            tex.GetData(px);
            t = (tex, Array.Exists(px, c => c.A < 255));
        }
        catch (Exception e) { Console.WriteLine($"[Models] could not read texture {key}: {e.Message}"); }
        _textures[key] = t;
        return t;
    }

    private TexturedModel Flatten(GltfModel m)
    {
        var rest = m.RestGlobals();
        var parts = new Dictionary<(Texture2D?, bool, bool), (List<VertexPNCT> V, List<int> I)>();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);

        for (int nodeIdx = 0; nodeIdx < m.Nodes.Count; nodeIdx++)
        {
            var node = m.Nodes[nodeIdx];
            if (node.Mesh < 0) continue;
            var world = rest[nodeIdx];
            foreach (var p in m.Meshes[node.Mesh])
            {
                var mat = p.Material >= 0 && p.Material < m.Materials.Count ? m.Materials[p.Material] : null;
                var tex = mat == null ? null : Texture(m, mat.Image)?.Texture;
                var key = (tex, mat?.Cutout ?? false, mat?.DoubleSided ?? false);
                if (!parts.TryGetValue(key, out var part)) parts[key] = part = (new(), new());
                var color = new Color(mat?.BaseColor ?? Vector4.One);

                // A file without normals reads as all zeros, which renders black under lighting, so
                // they are made from the faces (glTF fronts are counter-clockwise).
                var normals = p.Normals;
                if (Array.TrueForAll(normals, n => n == Vector3.Zero))
                {
                    normals = new Vector3[p.Positions.Length];
                    for (int i = 0; i + 2 < p.Indices.Length; i += 3)
                    {
                        int a = p.Indices[i], b = p.Indices[i + 1], c = p.Indices[i + 2];
                        var n = Vector3.Cross(p.Positions[b] - p.Positions[a], p.Positions[c] - p.Positions[a]);
                        normals[a] += n; normals[b] += n; normals[c] += n;
                    }
                }

                int baseIndex = part.V.Count;
                for (int i = 0; i < p.Positions.Length; i++)
                {
                    var pos = Vector3.Transform(p.Positions[i], world);
                    var nrm = Vector3.TransformNormal(normals[i], world);
                    if (nrm.LengthSquared() > 1e-12f) nrm.Normalize();
                    part.V.Add(new VertexPNCT(pos, nrm, color, p.Uvs[i]));
                    min = Vector3.Min(min, pos); max = Vector3.Max(max, pos);
                }
                // glTF is right-handed and MonoGame's projection left-handed: reversing the
                // winding keeps back-face culling right, as AnimatedAsset does.
                for (int i = 0; i + 2 < p.Indices.Length; i += 3)
                {
                    part.I.Add(baseIndex + p.Indices[i]);
                    part.I.Add(baseIndex + p.Indices[i + 2]);
                    part.I.Add(baseIndex + p.Indices[i + 1]);
                }
            }
        }

        var model = new TexturedModel
        {
            // A model with no vertices keeps an empty box at the origin.
            Bounds = max.X >= min.X ? new BoundingBox(min, max) : new BoundingBox(),
        };
        foreach (var ((tex, cutout, doubleSided), part) in parts)
            model.Parts.Add(new TexturedPart
            {
                Texture = tex, Cutout = cutout, DoubleSided = doubleSided,
                Vertices = part.V.ToArray(), Indices = part.I.ToArray(),
            });
        return model;
    }

    public void Dispose()
    {
        foreach (var a in _animated.Values) a?.Dispose();
        foreach (var t in _textures.Values) t?.Texture.Dispose();
        _animated.Clear(); _textured.Clear(); _textures.Clear(); _files.Clear();
    }
}

/// <summary>A model flattened into model space at its rest pose.</summary>
public sealed class TexturedModel
{
    public List<TexturedPart> Parts = [];
    /// <summary>The box around every vertex, in model space.</summary>
    public BoundingBox Bounds;
}

/// <summary>The geometry of one texture and material mode, with the winding already reversed
/// for MonoGame and the material's base colour in every vertex.</summary>
public sealed class TexturedPart
{
    public Texture2D? Texture;
    public VertexPNCT[] Vertices = [];
    public int[] Indices = [];
    /// <summary>Alpha-tested (glTF MASK or BLEND).</summary>
    public bool Cutout;
    public bool DoubleSided;
}
