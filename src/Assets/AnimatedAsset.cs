/*
 * Turns a parsed glTF model into GPU vertex and index buffers, one per mesh primitive, draws them,
 * and plays keyframe clips that produce per-node model-space matrices. Animator.Update samples the
 * current clip, blends in a fading previous clip, builds local matrices and has the model compose
 * them into Globals. AnimatedAsset.Draw takes such a globals array, with one matrix per model
 * node, and builds a bone palette for each skinned part or uses the node's own global matrix for
 * each rigid part. The constructor also skins the rest pose on the CPU to measure bounds. The two
 * effects and the palette arrays are reused across every part and draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Cross_platform.Game.Render;

namespace Cross_platform.Game.Assets;

/// One render instance of a GLB: GPU meshes in model space, skinned per primitive through
/// the model's glTF skins, tinted per draw. Lit through the shared Lighting so shading
/// matches the rest of the world.
public sealed class AnimatedAsset : IDisposable
{
    /// <summary>
    /// One mesh primitive on the GPU. Node indexes its owning node, and Skin stays -1 for parts
    /// drawn rigidly with BasicEffect. Tris counts whole triangles. Color is the material's base
    /// color without its alpha.
    /// </summary>
    private sealed class Part { public int Node; public VertexBuffer Vb = null!; public IndexBuffer Ib = null!;
        public int Tris; public Texture2D? Texture; public int Skin = -1; public Vector3 Color = Vector3.One; }

    private readonly List<Part> _parts = new();
    private readonly SkinnedEffect _skinned;
    private readonly BasicEffect _basic;
    private readonly Texture2D _white;
    /// <summary>
    /// Refilled for each skinned part in Draw. Its length caps the palette, so joints past
    /// SkinnedEffect.MaxBones are dropped.
    /// </summary>
    private readonly Matrix[] _bones = new Matrix[SkinnedEffect.MaxBones];   // bone palette for the current skinned part
    /// <summary>
    /// Slot n holds an array of exactly n matrices, created on first use. This gives the effect
    /// exactly n bones without allocating a new array on each draw.
    /// </summary>
    private readonly Matrix[][] _boneSets = new Matrix[SkinnedEffect.MaxBones + 1][]; // cached per joint count for the skinned effect

    public GltfModel Model { get; }
    /// Boxes in model space at the rest pose. `RestBounds` spans every part; `BodyBounds`
    /// spans only the skinned parts and falls back to `RestBounds` when there are none.
    public BoundingBox RestBounds { get; }
    public BoundingBox BodyBounds { get; }
    /// Node by name, case-insensitive; -1 when absent.
    public int NodeIndex(string name) => Model.Nodes.FindIndex(n =>
        string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names that match no node are ignored, and duplicates collapse. The set suits Draw's hidden
    /// parameter.
    /// </summary>
    public HashSet<int> NodesNamed(IEnumerable<string> names)
    {
        var set = new HashSet<int>();
        foreach (var name in names)
        {
            var idx = NodeIndex(name);
            if (idx >= 0) set.Add(idx);
        }
        return set;
    }

    /// <summary>
    /// Each primitive of each node that has a mesh becomes one Part. Nodes without a mesh
    /// contribute no parts and no bounds.
    /// </summary>
    public AnimatedAsset(GraphicsDevice gd, ModelLibrary lib, GltfModel m)
    {
        Model = m;
        _skinned = new SkinnedEffect(gd) { WeightsPerVertex = 4, PreferPerPixelLighting = true };
        _basic = new BasicEffect(gd) { TextureEnabled = true, LightingEnabled = true,
            PreferPerPixelLighting = true };
        _white = new Texture2D(gd, 1, 1);
        _white.SetData(new[] { Color.White });
        var rest = m.RestGlobals();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var bodyMin = new Vector3(float.MaxValue);
        var bodyMax = new Vector3(float.MinValue);

        for (int nodeIdx = 0; nodeIdx < m.Nodes.Count; nodeIdx++)
        {
            var node = m.Nodes[nodeIdx];
            if (node.Mesh < 0) continue;
            foreach (var p in m.Meshes[node.Mesh])
            {
                var part = new Part { Node = nodeIdx };
                // An out-of-range material leaves the part white and untextured. A null texture
                // from the library is replaced by _white at draw time.
                if (p.Material >= 0 && p.Material < m.Materials.Count)
                {
                    var mat = m.Materials[p.Material];
                    part.Color = new Vector3(mat.BaseColor.X, mat.BaseColor.Y, mat.BaseColor.Z);
                    part.Texture = lib.Texture(m, mat.Image)?.Texture;
                }
                // glTF is right-handed; MonoGame's projection is left-handed — reversing
                // the winding keeps back-culling geometrically consistent.
                var idx = new int[p.Indices.Length];
                // Swaps the last two indices of each triangle, so (0,1,2) becomes (0,2,1). Any
                // trailing one or two indices stay zero and fall outside Tris.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    idx[i] = p.Indices[i]; idx[i + 1] = p.Indices[i + 2]; idx[i + 2] = p.Indices[i + 1];
                }
                part.Tris = idx.Length / 3;
                // A node with a skin is still drawn rigidly unless it has joints and weights for
                // every vertex.
                if (node.Skin >= 0 && p.Joints.Length == p.Positions.Length
                    && p.Weights.Length == p.Positions.Length)
                {
                    part.Skin = node.Skin;
                    var skin = m.Skins[node.Skin];
                    var jm = new Matrix[skin.Joints.Length];
                    // Rest-pose skin matrices: inverse bind first, then the joint's rest global,
                    // in XNA's row-vector order. They are used only to measure bounds.
                    for (int i = 0; i < jm.Length; i++) jm[i] = skin.InverseBind[i] * rest[skin.Joints[i]];
                    var verts = new VertexSkinned[p.Positions.Length];
                    for (int i = 0; i < verts.Length; i++)
                    {
                        var w = p.Weights[i];
                        var sum = w.X + w.Y + w.Z + w.W;
                        // Normalizes the weights to sum to one, so (2,2,0,0) becomes
                        // (0.5,0.5,0,0). All-zero weights bind the vertex fully to its first joint
                        // slot.
                        w = sum > 1e-6f ? w / sum : new Vector4(1, 0, 0, 0);
                        verts[i] = new VertexSkinned { Position = p.Positions[i], Normal = p.Normals[i], Uv = p.Uvs[i],
                            Indices = new Byte4(p.Joints[i]), Weights = w };
                    }
                    part.Vb = new VertexBuffer(gd, VertexSkinned.Declaration, verts.Length, BufferUsage.WriteOnly);
                    part.Vb.SetData(verts);
                    // Skins each vertex at the rest pose with the same normalized weights the
                    // shader gets. The results are already in model space, so no node matrix is
                    // applied.
                    for (int i = 0; i < p.Positions.Length; i++)
                    {
                        var w = verts[i].Weights; var j = p.Joints[i];
                        var pos = Vector3.Zero;
                        void Add(float idx, float wt)
                        {
                            int k = (int)idx;
                            // Skips zero weights and joint indices that fall outside this skin.
                            if (wt > 0 && k >= 0 && k < jm.Length) pos += Vector3.Transform(p.Positions[i], jm[k]) * wt;
                        }
                        Add(j.X, w.X); Add(j.Y, w.Y); Add(j.Z, w.Z); Add(j.W, w.W);
                        min = Vector3.Min(min, pos); max = Vector3.Max(max, pos);
                        bodyMin = Vector3.Min(bodyMin, pos); bodyMax = Vector3.Max(bodyMax, pos);
                    }
                }
                else
                {
                    var verts = new VertexPositionNormalTexture[p.Positions.Length];
                    for (int i = 0; i < verts.Length; i++)
                        verts[i] = new VertexPositionNormalTexture(p.Positions[i], p.Normals[i], p.Uvs[i]);
                    part.Vb = new VertexBuffer(gd, VertexPositionNormalTexture.VertexDeclaration, verts.Length,
                        BufferUsage.WriteOnly);
                    part.Vb.SetData(verts);
                    foreach (var pos in p.Positions)
                    {
                        // Rigid vertices go through their node's rest global, matching the
                        // globals[part.Node] transform used in Draw.
                        var w = Vector3.Transform(pos, rest[nodeIdx]);
                        min = Vector3.Min(min, w); max = Vector3.Max(max, w);
                    }
                }
                // Thirty-two-bit indices let one primitive address more than 65535 vertices.
                part.Ib = new IndexBuffer(gd, IndexElementSize.ThirtyTwoBits, idx.Length, BufferUsage.WriteOnly);
                part.Ib.SetData(idx);
                _parts.Add(part);
            }
        }
        RestBounds = new BoundingBox(min, max);
        // bodyMax.X reaches bodyMin.X only after at least one skinned vertex has been measured.
        BodyBounds = bodyMax.X >= bodyMin.X ? new BoundingBox(bodyMin, bodyMax) : RestBounds;
    }

    public bool HasClip(string name) => Model.Clips.ContainsKey(name);

    /// <summary>
    /// n is raised to 1, so a skin with no joints still receives a one-element array and slot 0 is
    /// never used. Only the first n matrices of _bones are copied.
    /// </summary>
    private Matrix[] BoneSet(int n)
    {
        n = Math.Max(n, 1);
        var set = _boneSets[n] ??= new Matrix[n];
        Array.Copy(_bones, set, n);
        return set;
    }

    /// `hidden`, when set, skips any part whose node is in it.
    public void Draw(GraphicsDevice gd, Matrix[] globals, Matrix world, Matrix view, Matrix proj,
        Lighting light, Vector3 tint, Vector3 emissive, float alpha = 1f, HashSet<int>? hidden = null)
    {
        // Buffers, effect and lighting are set anew for each part, in the order the parts were
        // built.
        foreach (var part in _parts)
        {
            if (hidden != null && hidden.Contains(part.Node)) continue;
            gd.SetVertexBuffer(part.Vb);
            gd.Indices = part.Ib;
            Effect effect;
            if (part.Skin >= 0)
            {
                var skin = Model.Skins[part.Skin];
                int n = Math.Min(skin.Joints.Length, _bones.Length);
                // The palette is inverse bind times the joint's current global. The instance's
                // world matrix goes through the effect's World instead.
                for (int i = 0; i < n; i++) _bones[i] = skin.InverseBind[i] * globals[skin.Joints[i]];
                _skinned.SetBoneTransforms(BoneSet(n));
                _skinned.World = world; _skinned.View = view; _skinned.Projection = proj;
                _skinned.Texture = part.Texture ?? _white;
                _skinned.DiffuseColor = part.Color * tint;
                _skinned.EmissiveColor = emissive;
                _skinned.Alpha = alpha;
                ApplyLight(_skinned, light);
                effect = _skinned;
            }
            else
            {
                // A rigid part follows its node's animated global, then the instance's world
                // matrix. The emissive color is not multiplied by the tint.
                _basic.World = globals[part.Node] * world;
                _basic.View = view; _basic.Projection = proj;
                _basic.Texture = part.Texture ?? _white;
                _basic.DiffuseColor = part.Color * tint;
                _basic.EmissiveColor = emissive;
                _basic.Alpha = alpha;
                // BasicEffect takes lighting through Lighting.Apply, while SkinnedEffect goes
                // through ApplyLight below.
                light.Apply(_basic);
                effect = _basic;
            }
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.Tris);
            }
        }
    }

    /// <summary>
    /// Copies the shared lighting onto a SkinnedEffect: the sun and the fill become two directional
    /// lights, the third light is off and specular is zeroed. Fog values are copied only while fog
    /// is on; otherwise the earlier values stay.
    /// </summary>
    private static void ApplyLight(SkinnedEffect e, Lighting l)
    {
        e.AmbientLightColor = l.Ambient;
        e.DirectionalLight0.Enabled = true;
        e.DirectionalLight0.Direction = l.SunDirection;
        e.DirectionalLight0.DiffuseColor = l.SunColor;
        e.DirectionalLight0.SpecularColor = Vector3.Zero;
        e.DirectionalLight1.Enabled = true;
        e.DirectionalLight1.Direction = l.FillDirection;
        e.DirectionalLight1.DiffuseColor = l.FillColor;
        e.DirectionalLight1.SpecularColor = Vector3.Zero;
        e.DirectionalLight2.Enabled = false;
        e.SpecularColor = Vector3.Zero;
        e.FogEnabled = l.FogEnabled;
        if (l.FogEnabled)
        {
            e.FogColor = l.FogColor;
            e.FogStart = l.FogStart;
            e.FogEnd = l.FogEnd;
        }
    }

    /// <summary>
    /// Part textures come from the model library and are not disposed here.
    /// </summary>
    public void Dispose()
    {
        foreach (var p in _parts) { p.Vb.Dispose(); p.Ib.Dispose(); }
        _skinned.Dispose(); _basic.Dispose(); _white.Dispose();
    }
}

/// Clip playback: keyframe channels sampled per node (slerp rotations, lerp the rest),
/// model-space transforms handed to AnimatedAsset.Draw. One crossfade between clips.
public sealed class Animator
{
    private readonly GltfModel _m;
    /// <summary>
    /// Only one previous clip is kept. Calling Play during a fade makes the current clip the new
    /// _prev and drops the older one.
    /// </summary>
    private GltfModel.Clip? _cur, _prev;
    private bool _loop = true, _prevLoop = true;
    /// <summary>
    /// Clip times are in seconds. _fade counts the time elapsed in the crossfade toward _fadeDur.
    /// </summary>
    private float _t, _prevT, _fade, _fadeDur;
    public float Speed = 1f;
    public string Current => _cur?.Name ?? "";
    /// <summary>
    /// Progress runs from 0 to 1. It is 0 with no clip or with a zero-length clip.
    /// </summary>
    public float Normalized => _cur is { Duration: > 0 } c ? Math.Clamp(_t / c.Duration, 0, 1) : 0;
    /// <summary>
    /// Looping clips never report Finished.
    /// </summary>
    public bool Finished => _cur != null && !_loop && _t >= _cur.Duration;

    /// <summary>
    /// Per-node translation, rotation and scale. The plain arrays hold the current clip; the arrays
    /// ending in 2 hold the fading clip.
    /// </summary>
    private readonly Vector3[] _T, _S, _T2, _S2;
    private readonly Quaternion[] _R, _R2;
    private readonly Matrix[] _locals;
    public Matrix[] Globals { get; }

    public Animator(GltfModel m)
    {
        _m = m;
        int n = m.Nodes.Count;
        _T = new Vector3[n]; _S = new Vector3[n]; _R = new Quaternion[n];
        _T2 = new Vector3[n]; _S2 = new Vector3[n]; _R2 = new Quaternion[n];
        _locals = new Matrix[n];
        // Holds the rest pose until the first Update. It is a copy, so Update's writes leave the
        // array returned by RestGlobals untouched.
        Globals = (Matrix[])m.RestGlobals().Clone();
    }

    /// <summary>
    /// Unknown clip names are ignored. Asking for the clip already playing, without restart, only
    /// updates the loop flag and keeps its time. Example: Play("walk"), then Play("run", fade:
    /// 0.2f), keeps walk advancing from its own time as _prev for 0.2 seconds.
    /// </summary>
    public void Play(string clip, bool loop = true, float fade = 0.15f, bool restart = false)
    {
        if (!_m.Clips.TryGetValue(clip, out var c)) return;
        if (c == _cur && !restart) { _loop = loop; return; }
        (_prev, _prevT, _prevLoop) = (_cur, _t, _loop);
        _cur = c; _t = 0; _loop = loop;
        _fadeDur = _prev == null ? 0 : fade; _fade = 0;
    }

    public void Update(float dt)
    {
        if (_cur == null) return;
        // Clip time is scaled by Speed, but the fade advances with unscaled dt. Looping wraps:
        // with duration 1.0, _t 0.9 and dt 0.2, _t becomes 1.1 % 1 = 0.1. A non-looping clip stops
        // at its end.
        _t += dt * Speed;
        if (_loop && _cur.Duration > 0) _t %= _cur.Duration;
        else if (_t > _cur.Duration) _t = _cur.Duration;
        if (_prev != null)
        {
            _prevT += dt * Speed;
            if (_prevLoop && _prev.Duration > 0) _prevT %= _prev.Duration;
            _fade += dt;
            // The finished fade is dropped before sampling, so the frame that completes it shows
            // the current clip alone.
            if (_fade >= _fadeDur) _prev = null;
        }
        Sample(_cur, _t, _T, _R, _S);
        if (_prev != null && _fadeDur > 0)
        {
            Sample(_prev, Math.Min(_prevT, _prev.Duration), _T2, _R2, _S2);
            // w rises from 0 to 1, so the blend starts at the previous clip's pose and ends at the
            // current one.
            float w = Math.Clamp(_fade / _fadeDur, 0, 1);
            for (int i = 0; i < _T.Length; i++)
            {
                _T[i] = Vector3.Lerp(_T2[i], _T[i], w);
                _S[i] = Vector3.Lerp(_S2[i], _S[i], w);
                _R[i] = Quaternion.Slerp(_R2[i], _R[i], w);
            }
        }
        // Local matrix order is scale, then rotation, then translation, in XNA's row-vector
        // convention.
        for (int i = 0; i < _locals.Length; i++)
            _locals[i] = Matrix.CreateScale(_S[i]) * Matrix.CreateFromQuaternion(_R[i]) *
                Matrix.CreateTranslation(_T[i]);
        _m.Globals(_locals, Globals);
    }

    /// <summary>
    /// Every node is first reset to its rest translation, rotation and scale, so nodes this clip
    /// does not animate show their rest pose rather than a value left from an earlier frame.
    /// </summary>
    private void Sample(GltfModel.Clip clip, float t, Vector3[] T, Quaternion[] R, Vector3[] S)
    {
        for (int i = 0; i < T.Length; i++)
        {
            var node = _m.Nodes[i];
            T[i] = node.T; R[i] = node.R; S[i] = node.S;
        }
        foreach (var ch in clip.Channels)
        {
            // Channels aimed past the node count, or with no keys, are skipped.
            if (ch.Node >= T.Length || ch.Times.Length == 0) continue;
            var v = SampleChannel(ch, t);
            switch (ch.Path)
            {
                case GltfModel.Path.Translation: T[ch.Node] = new Vector3(v.X, v.Y, v.Z); break;
                case GltfModel.Path.Rotation:
                    R[ch.Node] = Quaternion.Normalize(new Quaternion(v.X, v.Y, v.Z, v.W)); break;
                case GltfModel.Path.Scale: S[ch.Node] = new Vector3(v.X, v.Y, v.Z); break;
            }
        }
    }

    /// <summary>
    /// Before the first key the first value is held, and after the last key the last value is held.
    /// The Math.Min guards a values array shorter than the times array.
    /// </summary>
    private static Vector4 SampleChannel(GltfModel.Channel ch, float t)
    {
        var times = ch.Times;
        if (t <= times[0] || times.Length == 1) return ch.Values[0];
        if (t >= times[^1]) return ch.Values[Math.Min(times.Length, ch.Values.Length) - 1];
        // BinarySearch returns an exact match, or the complement of the next larger key. Since t
        // is past times[0], i is at least 1. Example: times {0,1,2} and t=1.5 give i=2, p=1 and
        // u=0.5.
        int i = Array.BinarySearch(times, t); if (i < 0) i = ~i;
        int p = i - 1;
        if (ch.Step) return ch.Values[p];
        // The floor on the divisor avoids a division by zero when two keys share the same time.
        float u = (t - times[p]) / MathF.Max(1e-6f, times[i] - times[p]);
        var a = ch.Values[p]; var b = ch.Values[i];
        if (ch.Path == GltfModel.Path.Rotation)
        {
            var q = Quaternion.Slerp(new Quaternion(a.X, a.Y, a.Z, a.W), new Quaternion(b.X, b.Y, b.Z, b.W), u);
            return new Vector4(q.X, q.Y, q.Z, q.W);
        }
        return Vector4.Lerp(a, b, u);
    }
}
