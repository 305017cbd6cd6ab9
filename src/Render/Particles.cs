/*
 * Runs a CPU-side pool of textured billboard particles: the emitter helpers build `Particle`
 * values and pass them through `Add`, `Update` ages and moves them and drops expired ones, and
 * `Draw` turns the survivors into camera-facing quads. Textures load once in the constructor from
 * PNG files, and each particle refers to its texture by a byte index that `Tex` resolves from a
 * case-insensitive file name. `Draw` expects `Update` to have removed expired particles, and it
 * issues one draw call for each blend mode and texture pair that has at least one particle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// CPU billboard particle system, batched into one draw per texture and blend mode.
/// </summary>
public sealed class Particles : IDisposable
{
    /// <summary>
    /// Stored by value in the list, so any change must be written back into its slot, as `Update`
    /// does.
    /// </summary>
    public struct Particle
    {
        public Vector3 Pos, Vel;
        /// <summary>
        /// Age and Life are in the same units as the `dt` passed to `Update`, and `Draw` uses
        /// Age/Life as the 0..1 blend factor between Size0/Size1 and C0/C1.
        /// </summary>
        public float Age, Life, Size0, Size1;
        public Color C0, C1;
        public float Rot, RotVel, Gravity, Drag;
        /// <summary>
        /// Index into `_tex`, normally obtained from `Tex`.
        /// </summary>
        public byte Tex;
        public bool Additive;
    }

    private readonly GraphicsDevice _gd;
    private readonly BasicEffect _fx;
    private readonly List<Texture2D> _tex = [];
    private readonly Dictionary<string, byte> _texIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reserves room for 4096 particles. `Add` caps the list at 6000 entries.
    /// </summary>
    private readonly List<Particle> _ps = new(4096);
    /// <summary>
    /// Starts at 4096 quads of 6 vertices each. At the 6000-particle cap one batch needs 36000
    /// vertices, so one doubling covers the largest batch.
    /// </summary>
    private VertexPositionColorTexture[] _verts = new VertexPositionColorTexture[24576];
    /// <summary>
    /// A fixed seed makes each instance produce the same random sequence on every run.
    /// </summary>
    private readonly Random _rng = new(5);

    public int Count => _ps.Count;

    public Particles(GraphicsDevice gd, string? dir = null)
    {
        _gd = gd;
        _fx = new BasicEffect(gd) { TextureEnabled = true, VertexColorEnabled = true, LightingEnabled = false };
        dir ??= Path.Combine(AppContext.BaseDirectory, "Assets", "Kenney", "VFX");
        // When the folder is missing, the loop runs over an empty array and only the fallback
        // texture below gets created.
        foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png") : [])
        {
            // The index is taken from `_tex.Count` before the texture is added, so indices stay
            // contiguous. A file that fails to decode throws before either step and is only
            // logged. Names that differ only in letter case map to the last such file.
            try { using var fs = File.OpenRead(f); var tx = Texture2D.FromStream(gd, fs); _texIndex[Path.GetFileNameWithoutExtension(f)] = (byte)_tex.Count; _tex.Add(tx); }
            catch (Exception e) { Console.WriteLine("[VFX] " + f + ": " + e.Message); }
        }
        if (_tex.Count == 0)
        {
            // A 1x1 white texture guarantees that index 0 exists, so `Tex` and `Draw` always have
            // a valid texture.
            var t = new Texture2D(gd, 1, 1);
            t.SetData([Color.White]);
            _tex.Add(t);
        }
    }

    /// <summary>
    /// Unknown names fall back to index 0, which is the first file loaded or the white fallback.
    /// </summary>
    public byte Tex(string name) => _texIndex.TryGetValue(name, out var i) ? i : (byte)0;
    public float R(float a, float b) => a + (float)_rng.NextDouble() * (b - a);
    public Vector3 RandomDir()
    {
        // Samples a point in the cube from -1 to 1 and normalizes it. A near-zero sample, one
        // whose squared length is below 1e-4, returns straight up so `Normalize` never divides by
        // zero.
        var v = new Vector3(R(-1, 1), R(-1, 1), R(-1, 1));
        return v.LengthSquared() < 1e-4f ? Vector3.Up : Vector3.Normalize(v);
    }

    /// <summary>
    /// Once 6000 particles are alive, further particles are silently dropped.
    /// </summary>
    public void Add(in Particle p) { if (_ps.Count < 6000) _ps.Add(p); }

    // Convenience emitters.
    public void Burst(Vector3 at, string tex, Color c, int count, float speed, float life, float size,
        bool additive = true, float gravity = 0f, float upBias = 0.3f, float startOpacity = 1f)
    {
        var ti = Tex(tex);
        for (int i = 0; i < count; i++)
        {
            var d = RandomDir();
            // Blends the vertical component toward its absolute value. With upBias 0.3, a Y of
            // -0.5 becomes 0.15 - 0.35 = -0.2, while a Y of 0.5 stays 0.5. An upBias of 1 sends
            // every particle upward, and the vector is not renormalized afterwards.
            d.Y = MathF.Abs(d.Y) * upBias + d.Y * (1f - upBias);
            Add(new Particle
            {
                Pos = at,
                Vel = d * speed * R(0.4f, 1f),
                Life = life * R(0.6f, 1.1f),
                Size0 = size,
                Size1 = size * 0.2f,
                C0 = c * startOpacity,
                C1 = new Color(c, 0),
                Rot = R(0, MathF.PI * 2),
                RotVel = R(-4, 4),
                Gravity = gravity,
                Drag = 2.5f,
                Tex = ti,
                Additive = additive,
            });
        }
    }

    /// <summary>
    /// Sets no velocity or spin, so the flash stays in place and only changes size and fades.
    /// </summary>
    public void Flash(Vector3 at, string tex, Color c, float size0, float size1, float life, bool additive = true)
    {
        Add(new Particle
        {
            Pos = at,
            Life = life,
            Size0 = size0,
            Size1 = size1,
            C0 = c,
            C1 = new Color(c, 0),
            Tex = Tex(tex),
            Additive = additive,
            Rot = R(0, 6.28f),
        });
    }

    /// <summary>Fast high-opacity ember/tracer streak. Additive so denser trails bloom naturally.</summary>
    public void Trail(Vector3 at, string tex, Color c, float size, float life, Vector3 drift = default)
    {
        // Jitters the start position by up to 15% of the size and adds a small random velocity on
        // top of the caller's drift.
        Add(new Particle
        {
            Pos = at + RandomDir() * size * 0.15f,
            Vel = drift + RandomDir() * 0.3f,
            Life = life * R(0.7f, 1.1f),
            Size0 = size,
            Size1 = size * 0.1f,
            C0 = c,
            C1 = new Color(c, 0),
            Rot = R(0, 6.28f),
            RotVel = R(-2, 2),
            Drag = 1.5f,
            Tex = Tex(tex),
            Additive = true,
        });
    }

    public void Dust(Vector3 at, Color c, int count, float size, float life)
    {
        // Resolves a fixed texture name, falling back to index 0 like every other `Tex` lookup.
        var ti = Tex("smoke_04");
        for (int i = 0; i < count; i++)
        {
            // Y is always between 0.1 and 0.6, so dust always rises. The XZ part is reused below
            // to spread the start positions.
            var up = new Vector3(R(-1, 1), R(0.1f, 0.6f), R(-1, 1));
            Add(new Particle
            {
                Pos = at + new Vector3(up.X, 0, up.Z) * 0.2f,
                Vel = up * R(0.5f, 1.6f),
                Life = life * R(0.7f, 1.2f),
                Size0 = size * 0.6f,
                Size1 = size * 1.4f,
                C0 = c,
                C1 = new Color(c, 0),
                Rot = R(0, 6.28f),
                RotVel = R(-1, 1),
                Drag = 3f,
                Tex = ti,
                Additive = false,
            });
        }
    }

    /// <summary>
    /// Spreads the particles evenly in the XZ plane, each starting 0.3 out from the centre and 0.2
    /// up.
    /// </summary>
    public void Ring(Vector3 at, string tex, Color c, float radius, int count, float life, float size)
    {
        var ti = Tex(tex);
        for (int i = 0; i < count; i++)
        {
            float a = MathHelper.TwoPi * i / count;
            var d = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            Add(new Particle
            {
                Pos = at + d * 0.3f + Vector3.Up * 0.2f,
                Vel = d * (radius / life) * 1.6f,
                Life = life,
                Size0 = size,
                Size1 = size * 0.4f,
                C0 = c,
                C1 = new Color(c, 0),
                Drag = 1.6f,
                Tex = ti,
                Additive = true,
                Rot = a,
            });
        }
    }

    /// <summary>
    /// Gravity and drag stay at zero, so each particle rises at a constant speed and covers about
    /// height * R(0.6,1.2) * R(0.6,1) before it expires.
    /// </summary>
    public void Pillar(Vector3 at, string tex, Color c, int count, float height, float life, float size)
    {
        var ti = Tex(tex);
        for (int i = 0; i < count; i++)
        {
            var d = new Vector3(R(-0.5f, 0.5f), R(0f, 0.3f), R(-0.5f, 0.5f));
            Add(new Particle
            {
                Pos = at + d,
                Vel = Vector3.Up * (height / life) * R(0.6f, 1.2f),
                Life = life * R(0.6f, 1f),
                Size0 = size,
                Size1 = size * 0.2f,
                C0 = c,
                C1 = new Color(c, 0),
                Tex = ti,
                Additive = true,
                Rot = R(0, 6.28f),
                RotVel = R(-3, 3),
            });
        }
    }

    public void Update(float dt)
    {
        // Walks backward and removes by swapping the last element into the hole. The swapped-in
        // particle was already processed this frame, so nothing is skipped, at the cost of
        // reordering the list.
        for (int i = _ps.Count - 1; i >= 0; i--)
        {
            var p = _ps[i];
            p.Age += dt;
            if (p.Age >= p.Life) { _ps[i] = _ps[^1]; _ps.RemoveAt(_ps.Count - 1); continue; }
            p.Vel.Y -= p.Gravity * dt;
            // Applies linear drag per step. Drag 2.5 with dt 0.016 multiplies velocity by 0.96.
            // The clamp stops the particle instead of reversing it once dt exceeds 1/Drag.
            p.Vel *= MathF.Max(0f, 1f - p.Drag * dt);
            p.Pos += p.Vel * dt;
            p.Rot += p.RotVel * dt;
            _ps[i] = p;
        }
    }

    public void Draw(Matrix view, Matrix proj)
    {
        if (_ps.Count == 0) return;
        // The inverse view matrix's Right and Up are the camera axes in world space, so quads
        // built from them face the camera.
        var inv = Matrix.Invert(view);
        var right = inv.Right;
        var up = inv.Up;

        _fx.View = view;
        _fx.Projection = proj;
        _fx.World = Matrix.Identity;
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 draws the alpha-blended particles first, then pass 1 draws the additive ones.
            // Depth is read but not written, so the particles do not hide one another.
            bool additive = pass == 1;
            _gd.BlendState = additive ? BlendState.Additive : BlendState.NonPremultiplied;
            _gd.DepthStencilState = DepthStencilState.DepthRead;
            _gd.RasterizerState = RasterizerState.CullNone;
            _gd.SamplerStates[0] = SamplerState.LinearClamp;
            // One draw per texture rather than one per particle.
            for (int ti = 0; ti < _tex.Count; ti++)
            {
                int n = 0;
                foreach (var p in _ps)
                {
                    if (p.Additive != additive || p.Tex != ti) continue;
                    if ((n + 1) * 6 > _verts.Length) System.Array.Resize(ref _verts, _verts.Length * 2);
                    float k = p.Age / p.Life;
                    // Halved because the corners are offsets from the centre.
                    float s = MathHelper.Lerp(p.Size0, p.Size1, k) * 0.5f;
                    var c = Color.Lerp(p.C0, p.C1, k);
                    float cos = MathF.Cos(p.Rot) * s, sin = MathF.Sin(p.Rot) * s;
                    var ab = right * cos + up * sin;
                    // `ab` and `cd` are the camera's right and up axes rotated by Rot within the
                    // view plane. At Rot 0 they equal right*s and up*s, which places `a` at the
                    // bottom-left with UV (0,1).
                    var cd = -right * sin + up * cos;
                    var a = p.Pos - ab - cd; var b = p.Pos + ab - cd;
                    var cc = p.Pos + ab + cd; var d = p.Pos - ab + cd;
                    int o = n * 6;
                    // Two triangles (a,b,cc) and (a,cc,d) form the quad. Culling is off, so their
                    // winding does not matter.
                    _verts[o + 0] = new(a, c, new Vector2(0, 1));
                    _verts[o + 1] = new(b, c, new Vector2(1, 1));
                    _verts[o + 2] = new(cc, c, new Vector2(1, 0));
                    _verts[o + 3] = new(a, c, new Vector2(0, 1));
                    _verts[o + 4] = new(cc, c, new Vector2(1, 0));
                    _verts[o + 5] = new(d, c, new Vector2(0, 0));
                    n++;
                }
                if (n == 0) continue;
                _fx.Texture = _tex[ti];
                foreach (var pass2 in _fx.CurrentTechnique.Passes)
                {
                    pass2.Apply();
                    // Each quad adds two triangles, so n quads draw n*2 primitives from the start
                    // of `_verts`.
                    _gd.DrawUserPrimitives(PrimitiveType.TriangleList, _verts, 0, n * 2);
                }
            }
        }
    }

    public void Dispose()
    {
        // Also releases the fallback texture when it was created.
        foreach (var t in _tex) t.Dispose();
        _fx.Dispose();
    }
}
