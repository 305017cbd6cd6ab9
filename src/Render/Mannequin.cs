/*
 * Draws a blocky figure built from a shared unit cube and a unit sphere, both made once in the
 * constructor and shaded by a single BasicEffect. Begin sets render state, lighting, view and
 * projection for the frame, and Draw must come after it. Draw then places each body part by
 * composing its own scale, offset and rotation onto one root matrix, and each part goes through
 * Set, which writes World, diffuse and emissive onto the shared effect right before its draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

public sealed class Mannequin : IDisposable
{
    readonly GraphicsDevice _gd;
    readonly BasicEffect _fx;
    readonly VertexBuffer _cubeVb, _sphereVb;
    readonly IndexBuffer _cubeIb, _sphereIb;
    /// <summary>
    /// Triangle counts passed to DrawIndexedPrimitives: 12 for the cube, and rings × segs × 2 for
    /// the sphere.
    /// </summary>
    readonly int _cubeTris, _sphereTris;

    public Lighting Light { get; set; } = new();

    public Mannequin(GraphicsDevice gd)
    {
        _gd = gd;
        _fx = new BasicEffect(gd)
        {
            LightingEnabled = true,
            PreferPerPixelLighting = true,
            TextureEnabled = false,
            VertexColorEnabled = false,
        };

        BuildCube(gd, out _cubeVb, out _cubeIb, out _cubeTris);
        // 10 rings and 14 segments give 11 × 15 = 165 vertices and 280 triangles, well inside
        // 16-bit indices.
        BuildSphere(gd, 10, 14, out _sphereVb, out _sphereIb, out _sphereTris);
    }

    public void Begin(Matrix view, Matrix proj)
    {
        // Draw only sets World and colours, so the view, projection, lighting and render state it
        // relies on all come from here.
        RenderStates.ApplyOpaque(_gd);
        Light.Apply(_fx);
        _fx.View = view;
        _fx.Projection = proj;
        _fx.SpecularColor = new Vector3(0.15f);
        _fx.SpecularPower = 24f;
    }

    public void Draw(in MannequinPose p)
    {
        // root: feet-planted, yaw only, tip over when dead
        var deathTilt = Matrix.CreateRotationX(-MathF.PI * 0.46f * p.Dead);
        // Tilt about X first, then yaw, then move to Feet, so the figure falls pivoting at its
        // feet: Dead = 1 gives 0.46π, about 83 degrees.
        var root = deathTilt * Matrix.CreateRotationY(p.Yaw) * Matrix.CreateTranslation(p.Feet);

        // |sin| peaks twice per Phase cycle, one lift per footfall; Phase = π/2 with Stride 1 on
        // the ground lifts the body 0.06, and full Airborne removes the bob.
        float bob = MathF.Abs(MathF.Sin(p.Phase)) * 0.06f * p.Stride * (1 - p.Airborne);
        var darker = Color.Lerp(p.Body, Color.Black, 0.35f);
        var lighter = Color.Lerp(p.Body, Color.White, 0.45f);

        // At Stride 1 on the ground the legs swing up to 0.75 rad either way, fading to none as
        // Airborne reaches 1.
        float swing = MathF.Sin(p.Phase) * 0.75f * p.Stride * (1 - p.Airborne);   // run contact
        float jump  = p.Airborne * 0.7f;                                          // tuck legs up

        // legs
        Limb(root, new Vector3(-0.11f, 0.86f + bob, 0), swing - jump,        new Vector3(0.17f, 0.84f, 0.20f), darker, p.Flash);
        // The right leg swings opposite the left and tucks only 60% as far, so a jump looks uneven
        // rather than mirrored.
        Limb(root, new Vector3(+0.11f, 0.86f + bob, 0), -swing - jump * 0.6f, new Vector3(0.17f, 0.84f, 0.20f), darker, p.Flash);

        // torso
        Box(root, new Vector3(0, 1.17f + bob, 0), new Vector3(0.46f, 0.62f, 0.27f), 0f, p.Body, p.Flash);
        // The torso box spans 0.86 to 1.48, so this band covers its bottom edge where the legs
        // meet it at 0.86.
        Box(root, new Vector3(0, 0.89f + bob, 0), new Vector3(0.44f, 0.10f, 0.25f), 0f, p.Accent, p.Flash);   // hem band

        // arms: blend run-swing behind, forward point when casting
        float armRun = -swing * 0.8f;
        float cast = p.Cast;
        // Cast 0 keeps the pure run swing, and Cast 1 holds the arms at fixed -1.35 and -1.45 rad;
        // values between blend linearly.
        float lArm = MathHelper.Lerp(armRun, -1.35f, cast);
        float rArm = MathHelper.Lerp(-armRun, -1.45f, cast);
        Limb(root, new Vector3(-0.31f, 1.44f + bob, 0), lArm - p.Airborne * 0.6f, new Vector3(0.12f, 0.64f, 0.13f), darker, p.Flash);
        Limb(root, new Vector3(+0.31f, 1.44f + bob, 0), rArm - p.Airborne * 0.6f, new Vector3(0.12f, 0.64f, 0.13f), darker, p.Flash);

        // glowing orbs at both hands while casting, growing with the cast
        if (cast > 0.05f)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // Uses the same angle as the arm Limb calls, so the orb follows the hand when
                // airborne too.
                float ang = (side < 0 ? lArm : rArm) - p.Airborne * 0.6f;
                // Moving down 0.66 places the orb just past the end of the 0.64-long arm, then the
                // same rotation and shoulder pivot as Limb are applied.
                var o = Matrix.CreateTranslation(0, -0.66f, 0) * Matrix.CreateRotationX(ang)
                      * Matrix.CreateTranslation(0.31f * side, 1.44f + bob, 0) * root;
                // The orb radius grows from 0.09 to 0.13 as Cast goes to 1; it is emissive, so
                // lighting and flash do not change its colour.
                Sphere(Matrix.CreateScale(0.09f + 0.04f * cast) * o, p.Accent, 1f, emissive: true);
            }
        }

        // head
        var head = Matrix.CreateTranslation(0, 1.64f + bob, 0) * root;
        Sphere(Matrix.CreateScale(0.16f) * head, lighter, p.Flash);                     // no hat
        // accent band at the back of the head, always partly lit
        Box(root, new Vector3(0, 1.66f + bob, 0.12f), new Vector3(0.22f, 0.07f, 0.10f), 0f, p.Accent, MathF.Max(p.Flash, 0.6f));
    }

    // Pivoted at the top of the segment: rotate first, then place.
    void Limb(Matrix root, Vector3 pivot, float angleX, Vector3 size, Color c, float flash)
    {
        // The unit cube is scaled, then shifted down by half its height so its top face sits at
        // the origin, so the rotation swings it about that top face.
        var world = Matrix.CreateScale(size)
                  * Matrix.CreateTranslation(0, -size.Y * 0.5f, 0)
                  * Matrix.CreateRotationX(angleX)
                  * Matrix.CreateTranslation(pivot)
                  * root;
        DrawCube(world, c, flash);
    }

    void Box(Matrix root, Vector3 center, Vector3 size, float yaw, Color c, float flash)
    {
        var world = Matrix.CreateScale(size)
                  * Matrix.CreateRotationY(yaw)
                  * Matrix.CreateTranslation(center)
                  * root;
        DrawCube(world, c, flash);
    }

    void DrawCube(Matrix world, Color c, float flash)
    {
        Set(world, c, flash, false);
        _gd.SetVertexBuffer(_cubeVb);
        _gd.Indices = _cubeIb;
        foreach (var pass in _fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            _gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _cubeTris);
        }
    }

    void Sphere(Matrix world, Color c, float flash, bool emissive = false)
    {
        Set(world, c, flash, emissive);
        _gd.SetVertexBuffer(_sphereVb);
        _gd.Indices = _sphereIb;
        foreach (var pass in _fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            _gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _sphereTris);
        }
    }

    // Flash adds emissive — survives any lighting so the hit-read stays legible.
    void Set(Matrix world, Color c, float flash, bool emissive)
    {
        _fx.World = world;
        var v = c.ToVector3();
        _fx.DiffuseColor = emissive ? Vector3.Zero : v;
        // With flash 0 every lit part keeps 12% of its colour as glow, and flash 1 raises that to
        // 82%, which shows whatever the light setup.
        _fx.EmissiveColor = emissive ? v : v * (0.12f + 0.7f * flash);
    }

    // --- mesh builders ---

    static void BuildCube(GraphicsDevice gd, out VertexBuffer vb, out IndexBuffer ib, out int tris)
    {
        // Each face gets its own four vertices so normals stay hard-edged.
        var v = new VertexPositionNormalTexture[24];
        var idx = new short[36];
        var faces = new[] { Vector3.Up, Vector3.Down, Vector3.Left, Vector3.Right, Vector3.Forward, Vector3.Backward };
        int vi = 0, ii = 0;
        foreach (var n in faces)
        {
            // Rotating the components of an axis normal gives another axis perpendicular to it,
            // for example Up (0,1,0) gives (1,0,0), and the cross product gives the third.
            var up = new Vector3(n.Y, n.Z, n.X);
            var right = Vector3.Cross(n, up);
            var c = n * 0.5f;
            v[vi + 0] = new VertexPositionNormalTexture(c - up * 0.5f - right * 0.5f, n, Vector2.Zero);
            v[vi + 1] = new VertexPositionNormalTexture(c - up * 0.5f + right * 0.5f, n, Vector2.Zero);
            v[vi + 2] = new VertexPositionNormalTexture(c + up * 0.5f + right * 0.5f, n, Vector2.Zero);
            v[vi + 3] = new VertexPositionNormalTexture(c + up * 0.5f - right * 0.5f, n, Vector2.Zero);
            // Pick the winding from the face normal so every face ends up with the same orientation.
            bool ccw = Vector3.Dot(Vector3.Cross(v[vi + 1].Position - v[vi + 0].Position,
                                                  v[vi + 2].Position - v[vi + 0].Position), n) > 0;
            short a = (short)vi, b = (short)(vi + 1), c2 = (short)(vi + 2), d = (short)(vi + 3);
            // Both branches split the quad along a-c2, differing only in order, so each face's
            // triangles match the winding found above.
            if (ccw) { idx[ii++] = a; idx[ii++] = c2; idx[ii++] = b; idx[ii++] = a; idx[ii++] = d; idx[ii++] = c2; }
            else     { idx[ii++] = a; idx[ii++] = b;  idx[ii++] = c2; idx[ii++] = a; idx[ii++] = c2; idx[ii++] = d;  }
            vi += 4;
        }
        vb = new VertexBuffer(gd, VertexPositionNormalTexture.VertexDeclaration, v.Length, BufferUsage.WriteOnly);
        vb.SetData(v);
        ib = new IndexBuffer(gd, IndexElementSize.SixteenBits, idx.Length, BufferUsage.WriteOnly);
        ib.SetData(idx);
        // Six faces with two triangles each.
        tris = 12;
    }

    static void BuildSphere(GraphicsDevice gd, int rings, int segs,
        out VertexBuffer vb, out IndexBuffer ib, out int tris)
    {
        var verts = new System.Collections.Generic.List<VertexPositionNormalTexture>();
        var inds = new System.Collections.Generic.List<short>();
        for (int r = 0; r <= rings; r++)
        {
            float v = MathF.PI * r / rings;
            // s runs up to segs inclusive, so the seam at u = 2π gets its own copy of the s = 0
            // vertices; the indices below rely on this row width of segs + 1.
            for (int s = 0; s <= segs; s++)
            {
                float u = MathF.PI * 2 * s / segs;
                var n = new Vector3(MathF.Sin(v) * MathF.Cos(u), MathF.Cos(v), MathF.Sin(v) * MathF.Sin(u));
                // On a unit sphere the position is its own normal, and the result has radius 1, so
                // CreateScale(0.16) in Draw gives a 0.16 head.
                verts.Add(new VertexPositionNormalTexture(n, n, Vector2.Zero));
            }
        }
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < segs; s++)
            {
                // b is the same segment one ring further, so each cell is split into two triangles
                // between rings r and r + 1.
                short a = (short)(r * (segs + 1) + s), b = (short)(a + segs + 1);
                inds.Add(a); inds.Add(b); inds.Add((short)(a + 1));
                inds.Add(b); inds.Add((short)(b + 1)); inds.Add((short)(a + 1));
            }
        vb = new VertexBuffer(gd, VertexPositionNormalTexture.VertexDeclaration, verts.Count, BufferUsage.WriteOnly);
        vb.SetData(verts.ToArray());
        ib = new IndexBuffer(gd, IndexElementSize.SixteenBits, inds.Count, BufferUsage.WriteOnly);
        ib.SetData(inds.ToArray());
        tris = inds.Count / 3;
    }

    public void Dispose()
    {
        // Buffers and the effect are all owned here and created in the constructor.
        _cubeVb.Dispose(); _cubeIb.Dispose();
        _sphereVb.Dispose(); _sphereIb.Dispose();
        _fx.Dispose();
    }
}
