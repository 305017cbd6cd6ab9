/*
 * Bakes a fixed-size transparent icon into an offscreen render target for each item definition and
 * each equipment slot, and caches it by case-insensitive key. BakeAll walks Items.All and asks
 * Build for geometry: either textured parts from the model library or a flat-coloured mesh
 * assembled by MeshBuilder. Pose supplies a rotation, and Render fits the rotated bounds into an
 * orthographic frame and draws them with one shared BasicEffect. Slot ghosts take the same path
 * but are drawn untextured grey under "slot:" keys. Get, DumpTo and Dispose read or release the
 * cache, and BakeAll rebinds whatever render targets were set before it ran.
 */
using Cross_platform.Game.Assets;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

public sealed class ItemIcons : IDisposable
{
    /// <summary>
    /// Edge length in pixels of every baked icon. DumpTo also uses it as the PNG size.
    /// </summary>
    public const int Size = 128;

    private readonly GraphicsDevice _gd;
    private readonly ModelLibrary _models;
    private readonly BasicEffect _fx;
    /// <summary>
    /// Owns every baked render target. Dispose releases them, and lookups ignore key case, so
    /// "Iron_Sword" finds "iron_sword".
    /// </summary>
    private readonly Dictionary<string, RenderTarget2D> _icons = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Part
    {
        public Texture2D Texture;
        public VertexPNCT[] V = Array.Empty<VertexPNCT>();
        public int[] I = Array.Empty<int>();
        public Color Tint = Color.White;
    }

    public ItemIcons(GraphicsDevice gd, ModelLibrary models)
    {
        _gd = gd;
        _models = models;
        // VertexColorEnabled is overwritten per part in Render; only the lighting settings here
        // persist across draws.
        _fx = new BasicEffect(gd)
        {
            VertexColorEnabled = true,
            LightingEnabled = true,
            PreferPerPixelLighting = true
        };
        // A gentle light rig so single-face tints (a charm's blue, a bottle's red) don't wash out.
        _fx.AmbientLightColor = new Vector3(0.42f, 0.42f, 0.46f);
        // Warm key light travelling toward -x, -y, -z, so it falls on the camera-facing side from
        // above and to the right.
        _fx.DirectionalLight0.Enabled = true;
        _fx.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(-0.5f, -0.8f, -0.6f));
        _fx.DirectionalLight0.DiffuseColor = new Vector3(0.85f, 0.82f, 0.76f);
        // Dim cool second light from the opposite lower-back direction, lifting the shadowed side.
        _fx.DirectionalLight1.Enabled = true;
        _fx.DirectionalLight1.Direction = Vector3.Normalize(new Vector3(0.7f, 0.2f, 0.6f));
        _fx.DirectionalLight1.DiffuseColor = new Vector3(0.25f, 0.28f, 0.38f);
        _fx.SpecularColor = new Vector3(0.25f);
        _fx.SpecularPower = 24f;
    }

    /// <summary>
    /// Returns null both for keys never baked and for items whose Build produced no parts.
    /// </summary>
    public Texture2D Get(string itemKey)
        => _icons.TryGetValue(itemKey, out var t) ? t : null;

    // ---------------- bake ----------------

    public void BakeAll()
    {
        // Render leaves each icon target bound, so the caller's targets are captured here and
        // restored at the end.
        var saved = _gd.GetRenderTargets();
        foreach (var def in Items.All)
        {
            // Keys already cached are skipped, so calling BakeAll again only fills gaps and never
            // replaces an existing target.
            if (_icons.ContainsKey(def.Key)) continue;
            var parts = Build(def);
            // An empty part list means no icon is stored, for example when the model library
            // returns nothing for a key.
            if (parts.Count == 0) continue;
            // Four-sample multisampling smooths edges, the 24-bit depth buffer lets overlapping
            // shapes sort correctly, and PreserveContents keeps the image after another target is
            // bound.
            var rt = new RenderTarget2D(_gd, Size, Size, false, SurfaceFormat.Color, DepthFormat.Depth24, 4, RenderTargetUsage.PreserveContents);
            Render(rt, parts, Pose(def));
            _icons[def.Key] = rt;
        }
        // Ghost silhouettes showing what an equipment slot wants, keyed "slot:<name>".
        foreach (var (slot, parts, pose) in SlotGhosts())
        {
            // The "slot:" prefix keeps slot icons apart from item keys in the shared dictionary,
            // e.g. "slot:Head".
            var k = "slot:" + slot;
            if (_icons.ContainsKey(k) || parts.Count == 0) continue;
            var rt = new RenderTarget2D(_gd, Size, Size, false, SurfaceFormat.Color, DepthFormat.Depth24, 4, RenderTargetUsage.PreserveContents);
            Render(rt, parts, pose, ghost: true);
            _icons[k] = rt;
        }
        _gd.SetRenderTargets(saved);
    }

    // -------- empty-slot ghosts: the asset as an untextured grey silhouette, posed like an icon --------

    private IEnumerable<(string slot, List<Part> parts, Matrix pose)> SlotGhosts()
    {
        // std repeats the stock lean from Pose, and sword repeats the rotation Pose gives bladed
        // weapons and staffs, so ghosts line up with real item icons.
        var std = Matrix.CreateRotationY(-0.55f) * Matrix.CreateRotationX(0.3f);
        var sword = Matrix.CreateRotationY(MathF.PI / 2f) * Matrix.CreateRotationZ(-MathF.PI / 4f);

        // The weapon gets the same pose as the sword icons; most others get the stock lean (see Pose()).
        yield return ("Hands", Model("adventurers/sword_1handed"), sword);
        // The shield uses its own yaw-only turn rather than either shared pose.
        yield return ("Offhand", Model("adventurers/shield_round"), Matrix.CreateRotationY(1.9707963f));
        yield return ("Head", Mesh(Helm), std);
        yield return ("Chest", Mesh(m => Torso(m, Leather, DarkLeather, false)), std);
        yield return ("Legs", Mesh(m =>
        {
            // Belt plus two legs. Each Taper is 0.24 wide at the top and 0.18 at the bottom and
            // spans y from -0.65 to 0.45.
            m.Box(new(0, 0.55f, 0), new(0.5f, 0.12f, 0.25f), DarkLeather); // belt
            m.Taper(new(-0.25f, -0.1f, 0), 0.24f, 0.18f, 0.55f, 0.2f, Leather);
            m.Taper(new(0.25f, -0.1f, 0), 0.24f, 0.18f, 0.55f, 0.2f, Leather);
        }), std);
        yield return ("Boots", Mesh(m => { Boot(m, -0.28f); Boot(m, 0.28f); }), Matrix.CreateRotationY(-0.6f) * Matrix.CreateRotationX(0.25f));
        yield return ("Gloves", Mesh(m =>
        {
            m.Box(new(0, 0, 0), new(0.32f, 0.36f, 0.12f), Leather);
            // Four fingers at x = -0.24, -0.08, 0.08, 0.24, each 0.16 apart, above the palm.
            for (int i = 0; i < 4; i++) m.Box(new(-0.24f + i * 0.16f, 0.55f, 0), new(0.065f, 0.2f, 0.1f), Leather); // fingers
            m.Box(new(0.44f, 0.05f, 0.02f), new(0.18f, 0.08f, 0.09f), Leather);                                       // thumb
            m.Box(new(0, -0.5f, 0), new(0.36f, 0.16f, 0.15f), DarkLeather);                                           // cuff
        }), Matrix.CreateRotationY(-0.3f));
        yield return ("Neck", Mesh(m => Amulet(m, Jade)), Matrix.CreateRotationX(0.25f));
    }

    /// <summary>
    /// Maps each known item key to its geometry. Any key not listed falls through to the two
    /// Kind-based defaults at the end.
    /// </summary>
    private List<Part> Build(ItemDef d)
    {
        return d.Key switch
        {
            // weapons, off Kenney's adventurer pieces
            "iron_sword"         => Model("adventurers/sword_1handed"),
            "hunters_bow"        => Model("adventurers/crossbow_1handed"),
            "apprentice_staff"   => Model("adventurers/staff"),
            "bandit_dagger"      => Model("adventurers/dagger", new Color(150, 120, 120)),
            "worked_iron_dagger" => Model("adventurers/dagger"),

            // hand-built silhouettes
            "vampiric_fang" => Mesh(m =>
            {
                // A ten-sided cone 1.1 tall rises from the origin, with a small ruby box
                // straddling its base.
                m.Cone(Vector3.Zero, 0.22f, 1.1f, Bone, 10);
                m.Box(new(0, -0.1f, 0), new(0.26f, 0.1f, 0.26f), Ruby);
            }),

            // armor & jewelry
            "leather_vest"  => Mesh(m => Torso(m, Leather, DarkLeather, false)),
            "orcish_plate"  => Mesh(m => Torso(m, OrcGreen, DarkIron, true)),
            "iron_helm"     => Mesh(Helm),
            "travel_boots"  => Mesh(m => { Boot(m, -0.28f); Boot(m, 0.28f); }),
            "jade_amulet"         => Mesh(m => Amulet(m, Jade)),
            "spirit_ward_charm"   => Mesh(m => Amulet(m, new Color(150, 170, 255))),

            // consumables: glTF bottles, tinted
            "minor_elixir"   => Model("dungeon/bottle_A_labeled_brown.gltf", new Color(255, 120, 120)),
            "greater_elixir" => Model("dungeon/bottle_C_brown.gltf", new Color(255, 100, 110)),
            "mana_draught"   => Model("dungeon/bottle_B_green.gltf", new Color(120, 150, 255)),

            // crafting materials
            "iron_ore" => Mesh(m =>
            {
                // A grey boulder with two orange gems set on its upper surface.
                m.Rock(Vector3.Zero, 0.7f, new Color(110, 100, 96));
                m.Octa(new(0.25f, 0.35f, 0.3f), 0.18f, new Color(205, 120, 70));
                m.Octa(new(-0.3f, 0.2f, 0.25f), 0.14f, new Color(205, 120, 70));
            }),
            "spirit_dust" => Mesh(m =>
            {
                m.Octa(new(0, 0.1f, 0), 0.38f, new Color(170, 200, 255));
                m.Octa(new(0.38f, -0.15f, 0.1f), 0.2f, new Color(200, 170, 255));
                m.Octa(new(-0.35f, -0.2f, 0.05f), 0.17f, new Color(150, 230, 255));
            }),
            "herb" => Model("nature-kit/plant_bushSmall"),
            "wolf_pelt" => Mesh(m => m.Pelt(Fur)),
            "rough_hide" => Mesh(m => m.Pelt(new Color(176, 140, 104))),
            "feather" => Mesh(m =>
            {
                // The cone sits with its base at -0.55 and reaches 0.65, and a thin box runs
                // through it as the shaft.
                m.Cone(new(0, -0.55f, 0), 0.16f, 1.2f, new Color(235, 230, 215), 6); // quill
                m.Box(new(0, -0.1f, 0), new(0.02f, 0.6f, 0.02f), new Color(120, 100, 80)); // shaft
            }),
            "slime_gel" => Mesh(m =>
            {
                m.Octa(new(0, -0.05f, 0), 0.42f, new Color(120, 220, 110));
                m.Octa(new(0.32f, -0.25f, 0.12f), 0.18f, new Color(160, 240, 140));
            }),

            // boss drops
            "warden_bonecleaver" => Model("adventurers/axe_2handed", Bone),
            "warden_ribcage" => Mesh(m =>
            {
                Torso(m, Bone, new Color(150, 140, 120), false);
                for (int i = 0; i < 4; i++)
                    m.Box(new(0, 0.45f - i * 0.25f, 0.33f), new(0.5f - i * 0.05f, 0.04f, 0.03f), new Color(250, 244, 226));
            }),
            "drowned_crown" => Mesh(m =>
            {
                // A flat gold ring of radius 0.62. The loop adds six spikes 60 degrees apart on
                // the ring; for i = 1, a ≈ 1.047 gives a spike at about (0.31, 0.05, 0.54) and a
                // gem just outside it at radius 0.68.
                m.Ring(Vector3.Zero, 0.62f, 0.09f, Gold);
                for (int i = 0; i < 6; i++)
                {
                    float a = MathF.Tau * i / 6f;
                    m.Cone(new(MathF.Cos(a) * 0.62f, 0.05f, MathF.Sin(a) * 0.62f), 0.12f, 0.45f, Gold, 6);
                    m.Octa(new(MathF.Cos(a) * 0.68f, -0.02f, MathF.Sin(a) * 0.68f), 0.08f, new Color(80, 170, 255));
                }
            }),
            "tidecaller_staff" => Model("adventurers/staff", new Color(150, 200, 255)),
            "ember_core" => Mesh(m =>
            {
                m.Octa(new(0, 0, 0), 0.45f, new Color(255, 120, 40));      // magma core
                m.Octa(new(0.3f, -0.25f, 0.15f), 0.2f, new Color(255, 200, 80));
                m.Rock(new(-0.15f, -0.35f, 0), 0.35f, new Color(60, 40, 36));
            }),
            "drakescale_boots" => Mesh(m =>
            {
                BootColored(m, -0.28f, new Color(150, 50, 40));
                BootColored(m, 0.28f, new Color(150, 50, 40));
            }),
            "cinderforged_blade" => Model("adventurers/sword_2handed", new Color(255, 150, 110)),
            "magma_plate" => Mesh(m => Torso(m, new Color(90, 40, 34), new Color(255, 110, 40), true)),
            "warlords_helm" => Mesh(m =>
            {
                m.Dome(new(0, -0.1f, 0), 0.75f, new Color(80, 40, 36));
                m.Ring(new(0, -0.12f, 0), 0.78f, 0.1f, new Color(255, 120, 40));
                m.Cone(new(-0.55f, 0.25f, 0), 0.12f, 0.6f, Bone, 8);
                m.Cone(new(0.55f, 0.25f, 0), 0.12f, 0.6f, Bone, 8);
            }),
            "pearl_of_the_deep" => Mesh(m =>
            {
                // The ring is built upright so it frames the pearl from the front instead of lying
                // flat under it.
                m.Ring(new(0, -0.1f, 0), 0.5f, 0.08f, new Color(120, 200, 210), true);
                m.Octa(new(0, -0.1f, 0.05f), 0.38f, new Color(235, 240, 255));
            }),

            // fallbacks by kind: a bottle for consumables, a gem for the rest
            _ when d.Kind == ItemKind.Consumable => Model("dungeon/bottle_A_brown.gltf"),
            _ => Mesh(m => m.Octa(Vector3.Zero, 0.5f, Iron))
        };
    }

    // -------------------------------------------------------------------
    // Pose — rotation chosen to show each item's silhouette the way it
    // reads best; the result is then auto-fit to the frame.
    // -------------------------------------------------------------------

    private static Matrix Pose(ItemDef d) => d.Key switch
    {
        "iron_sword" or "bandit_dagger" or "worked_iron_dagger" or "warden_bonecleaver" or "cinderforged_blade"
            or "apprentice_staff" or "tidecaller_staff"
            => Matrix.CreateRotationY(MathF.PI / 2f) * Matrix.CreateRotationZ(-MathF.PI / 4f),
        "vampiric_fang" => Matrix.CreateRotationZ(MathF.PI * 0.8f),
        "hunters_bow" => Matrix.CreateRotationY(-0.9f) * Matrix.CreateRotationX(0.5f),
        "drakescale_boots" or "travel_boots" => Matrix.CreateRotationY(-0.6f) * Matrix.CreateRotationX(0.25f),
        "rough_hide" or "wolf_pelt" => Matrix.CreateRotationX(1f),
        "feather" => Matrix.CreateRotationZ(-0.6f),
        "jade_amulet" or "spirit_ward_charm" or "pearl_of_the_deep" => Matrix.CreateRotationX(0.25f),
        "drowned_crown" => Matrix.CreateRotationX(0.55f),
        _ => Matrix.CreateRotationY(-0.55f) * Matrix.CreateRotationX(0.3f) // stock lean
    };

    // ---------------- mesh sources ----------------

    // Kenney asset as one geometry set in model space. Parts keep their own textures;
    // the tint multiplies them (white = unchanged).
    private List<Part> Model(string key, Color? tint = null)
    {
        // The tint applies to every part of the model, and white leaves textures unchanged. A null
        // geometry result yields an empty list, which BakeAll treats as "no icon".
        var parts = new List<Part>();
        var geo = _models.GetTextured(key);
        if (geo != null)
            foreach (var tp in geo.Parts)
                parts.Add(new Part { Texture = tp.Texture, V = tp.Vertices, I = tp.Indices,
                    Tint = tint ?? Color.White });
        return parts;
    }

    /// <summary>
    /// Runs the builder callback and wraps its output as one untextured part. Colour then comes
    /// only from vertex colours and the white default tint.
    /// </summary>
    private static List<Part> Mesh(Action<MeshBuilder> build)
    {
        var b = new MeshBuilder();
        build(b);
        return new List<Part> { new() { V = b.V.ToArray(), I = b.I.ToArray() } };
    }

    // -------- silhouettes --------

    private static void Torso(MeshBuilder m, Color body, Color trim, bool plate)
    {
        // The chest is wider at the shoulders (0.7) than at the hips (0.5).
        m.Taper(new(0, 0, 0), 0.7f, 0.5f, 0.75f, 0.3f, body);          // chest, tapered at the hips
        m.Box(new(0, -0.62f, 0), new(0.53f, 0.1f, 0.33f), trim);       // belt
        m.Box(new(0, 0.55f, 0.04f), new(0.24f, 0.08f, 0.3f), trim);    // collar
        // Plate armour gets larger pauldrons (0.3 versus 0.2 half-width) in dark iron instead of
        // the body colour.
        var shoulder = plate ? 0.3f : 0.2f;
        m.Box(new(-0.78f, 0.62f, 0), new(shoulder, shoulder * 0.6f, 0.34f), plate ? DarkIron : body);
        m.Box(new(0.78f, 0.62f, 0), new(shoulder, shoulder * 0.6f, 0.34f), plate ? DarkIron : body);
        if (plate)
        {
            // Iron darkened by 10% and 20% respectively, so the two plates read as separate
            // pieces.
            m.Box(new(0, 0.25f, 0.31f), new(0.45f, 0.28f, 0.04f), Color.Lerp(Iron, Color.Black, 0.1f));   // chest plate
            m.Box(new(0, -0.25f, 0.31f), new(0.38f, 0.16f, 0.04f), Color.Lerp(Iron, Color.Black, 0.2f));  // groin plate
        }
        else
        {
            m.Box(new(0, 0.05f, 0.31f), new(0.03f, 0.62f, 0.02f), trim);          // lacing
            // Four gold toggles at y = 0.45, 0.15, -0.15 and -0.45 sit along the front lacing.
            for (int i = 0; i < 4; i++)
                m.Box(new(0, 0.45f - i * 0.3f, 0.33f), new(0.08f, 0.03f, 0.02f), Gold); // toggles
        }
    }

    private static void Helm(MeshBuilder m)
    {
        // Round kettle-top: dome bowl + brim ring + narrow nose guard + cheek guards.
        m.Dome(new(0, -0.1f, 0), 0.75f, Iron);
        // The brim ring sits just below the dome's base and is slightly wider than it, so it shows
        // as a lip.
        m.Ring(new(0, -0.12f, 0), 0.78f, 0.1f, DarkIron);
        m.Box(new(0, -0.3f, 0.8f), new(0.07f, 0.2f, 0.04f), DarkIron);     // nose guard (narrow, drops below brim)
        m.Box(new(-0.66f, -0.38f, 0.25f), new(0.05f, 0.26f, 0.2f), Iron);  // cheeks
        m.Box(new(0.66f, -0.38f, 0.25f), new(0.05f, 0.26f, 0.2f), Iron);
        m.Ring(new(0, 0.66f, 0), 0.06f, 0.04f, Gold);                      // tight plume ring at the crown
    }

    // Boot with a custom leg/foot color and a glowing cuff.
    private static void BootColored(MeshBuilder m, float x, Color c)
    {
        // Same four boxes as Boot, but the leg and foot take the given colour and the cuff is a
        // fixed orange. Only the sole keeps dark leather.
        m.Box(new(x, 0.15f, -0.08f), new(0.16f, 0.5f, 0.2f), c);
        m.Box(new(x, -0.38f, 0.08f), new(0.17f, 0.14f, 0.38f), c);
        m.Box(new(x, -0.53f, 0.08f), new(0.18f, 0.03f, 0.4f), DarkLeather);
        m.Box(new(x, 0.6f, -0.08f), new(0.19f, 0.06f, 0.23f), new Color(255, 140, 60));
    }

    private static void Boot(MeshBuilder m, float x)
    {
        // x places the boot left or right, and callers pass ±0.28 to make a pair.
        m.Box(new(x, 0.15f, -0.08f), new(0.16f, 0.5f, 0.2f), Leather);     // leg
        m.Box(new(x, -0.38f, 0.08f), new(0.17f, 0.14f, 0.38f), Leather);   // foot
        m.Box(new(x, -0.53f, 0.08f), new(0.18f, 0.03f, 0.4f), DarkLeather);// sole
        m.Box(new(x, 0.6f, -0.08f), new(0.19f, 0.06f, 0.23f), DarkLeather);// cuff
    }

    private static void Amulet(MeshBuilder m, Color gem)
    {
        // chain of beads, then a pendant ring with the gem at the bottom
        for (int i = 0; i < 28; i++)
        {
            float a = MathF.Tau * i / 28f;
            float y = MathF.Sin(a) * 0.55f + 0.25f;
            float x = MathF.Cos(a) * 0.5f * (0.55f + 0.45f * (y + 0.3f) / 1.1f);
            if (y >= -0.2f)
                m.Box(new(x, y, 0), new(0.045f, 0.045f, 0.045f), Gold);
        }
        // An upright hoop at y -0.5, with the gem centred in it and nudged slightly forward in z
        // so it sits in front of the ring.
        m.Ring(new(0, -0.5f, 0), 0.26f, 0.06f, Gold, upright: true);
        m.Octa(new(0, -0.5f, 0.02f), 0.21f, gem);
    }

    // ---------------- raster ----------------

    private void Render(RenderTarget2D rt, List<Part> parts, Matrix pose, bool ghost = false)
    {
        // Bounds under the pose, then fit the frame to them.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in parts)
            foreach (var v in p.V)
            {
                var w = Vector3.Transform(v.Position, pose);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
        var center = (min + max) / 2f;
        // Half the box diagonal is a radius that encloses the whole box. A cube from -1 to 1 gives
        // extent ≈ 1.73 and half ≈ 1.80 after the 4% margin. The 0.01 floor keeps the frame
        // non-zero for a single-point mesh.
        float extent = MathF.Max(0.01f, (max - min).Length() / 2f);
        // Rotate first, then shift the bounds centre to the origin, so the camera aimed at the
        // origin sees the item centred.
        var world = pose * Matrix.CreateTranslation(-center);

        // The camera sits at 4 × extent on +z. Geometry then lies between 3 × extent and 5 ×
        // extent away, well inside the near and far planes.
        var view = Matrix.CreateLookAt(new Vector3(0, 0, extent * 4f), Vector3.Zero, Vector3.Up);
        float half = extent * 1.04f;
        var proj = Matrix.CreateOrthographicOffCenter(-half, half, -half, half, 0.01f, extent * 8f);

        _gd.SetRenderTarget(rt);
        // Transparent clear lets icons be drawn over any background. Depth clears to the far value
        // so the first surface always passes.
        _gd.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1f, 0);
        _gd.BlendState = BlendState.AlphaBlend;
        _gd.DepthStencilState = DepthStencilState.Default;
        // Culling is off because MeshBuilder winding is not consistent. Back faces would otherwise
        // vanish at some poses.
        _gd.RasterizerState = RasterizerState.CullNone;
        _gd.SamplerStates[0] = SamplerState.LinearClamp;

        _fx.World = world;
        _fx.View = view;
        _fx.Projection = proj;

        foreach (var part in parts)
        {
            // Fewer than three indices means not even one triangle to draw.
            if (part.I.Length < 3) continue;
            // Ghost mode turns off both texture and vertex colour, so every part shows as the same
            // lit 0.75 grey.
            _fx.TextureEnabled = part.Texture != null && !ghost;
            _fx.Texture = ghost ? null : part.Texture;
            _fx.VertexColorEnabled = !ghost;
            // Outside ghost mode the part's tint is the diffuse colour, multiplying the texture
            // and vertex colours.
            _fx.DiffuseColor = ghost ? new Vector3(0.75f) : part.Tint.ToVector3();
            foreach (var pass in _fx.CurrentTechnique.Passes)
            {
                pass.Apply();
                _gd.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    part.V, 0, part.V.Length, part.I, 0, part.I.Length / 3, VertexPNCT.Declaration);
            }
        }
    }

    // Writes every baked icon to <dir>/<item_key>.png.
    public void DumpTo(string dir)
    {
        // Creates the folder if needed, then writes one PNG per cached key, including "slot:"
        // entries.
        Directory.CreateDirectory(dir);
        foreach (var (key, rt) in _icons)
            using (var fs = File.Create(Path.Combine(dir, key + ".png")))
                rt.SaveAsPng(fs, Size, Size);
    }

    public void Dispose()
    {
        // The effect is disposed last, after all render targets.
        foreach (var t in _icons.Values) t.Dispose();
        _icons.Clear();
        _fx.Dispose();
    }

    /// <summary>
    /// Shared palette for the hand-built meshes. Several are also passed as Model tints.
    /// </summary>
    private static readonly Color Iron = new(150, 156, 166);
    private static readonly Color DarkIron = new(92, 96, 104);
    private static readonly Color Leather = new(126, 84, 52);
    private static readonly Color DarkLeather = new(84, 56, 36);
    private static readonly Color Gold = new(222, 178, 70);
    private static readonly Color Jade = new(80, 200, 140);
    private static readonly Color Bone = new(232, 222, 196);
    private static readonly Color Fur = new(128, 104, 82);
    private static readonly Color OrcGreen = new(104, 120, 84);
    private static readonly Color Ruby = new(200, 40, 50);

    // Flat-shaded geometry builder. Shapes are built around unit size; the renderer fits
    // the bounds and culling is disabled, so winding is not load-bearing.
    private sealed class MeshBuilder
    {
        /// <summary>
        /// Vertices and indices grow together; Mesh copies both into arrays once building ends.
        /// </summary>
        public readonly List<VertexPNCT> V = new();
        public readonly List<int> I = new();

        private void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
        {
            // The face normal comes from the cross product of two edges. Near-zero-area triangles
            // are dropped before normalising, which would otherwise produce NaN normals.
            var n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared() < 1e-12f) return;
            n.Normalize();
            // Each triangle gets three fresh vertices sharing one normal. That gives flat facets,
            // at the cost of no vertex reuse.
            int i = V.Count;
            V.Add(new VertexPNCT(a, n, col, Vector2.Zero));
            V.Add(new VertexPNCT(b, n, col, Vector2.Zero));
            V.Add(new VertexPNCT(c, n, col, Vector2.Zero));
            I.Add(i); I.Add(i + 1); I.Add(i + 2);
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal. If c and d coincide, the second triangle is
        /// degenerate and Tri discards it.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
        { Tri(a, b, c, col); Tri(a, c, d, col); }

        // box with half-extents h centered at c
        public void Box(Vector3 c, Vector3 h, Color col)
        {
            // Maps corner signs (±1) to positions using the half-extents, so the box spans c ± h
            // on each axis.
            Vector3 P(float x, float y, float z) => c + new Vector3(x * h.X, y * h.Y, z * h.Z);
            Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), col);      // +z
            Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), col);  // -z
            // The top face's colour is scaled by 1.08 so it reads slightly lighter than the sides.
            Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), col * 1.08f); // top
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), col);  // bottom
            Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), col);      // +x
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), col);  // -x
        }

        // wedge/pyramid taper: horizontal half-extents differ between top and bottom
        public void Taper(Vector3 c, float topX, float botX, float hy, float hz, Color col)
        {
            // Upper corners (sy > 0) use topX and lower ones use botX. Depth stays hz throughout,
            // so only the width tapers.
            Vector3 P(float sx, float sy, float sz)
                => c + new Vector3(sx * (sy > 0 ? topX : botX), sy * hy, sz * hz);
            Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), col);
            Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), col);
            Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), col * 1.08f);
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), col);
            Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), col);
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), col);
        }

        // faceted octahedron gem, r = half girth
        public void Octa(Vector3 c, float r, Color col)
        {
            // The tips sit 1.3 × r above and below the centre, making the gem taller than it is
            // wide.
            var top = c + new Vector3(0, r * 1.3f, 0);
            var bot = c - new Vector3(0, r * 1.3f, 0);
            var eq = new[] { c + new Vector3(r, 0, 0), c + new Vector3(0, 0, r), c - new Vector3(r, 0, 0), c - new Vector3(0, 0, r) };
            for (int i = 0; i < 4; i++)
            {
                // Each of the four equator edges forms an upper and a lower face. Upper faces are
                // blended 25% toward white so the top catches more light.
                var a = eq[i]; var bb = eq[(i + 1) % 4];
                Tri(top, bb, a, Color.Lerp(col, Color.White, 0.25f));
                Tri(bot, a, bb, col);
            }
        }

        // cone pointing straight up from base center
        public void Cone(Vector3 baseC, float r, float h, Color col, int seg)
        {
            var apex = baseC + new Vector3(0, h, 0);
            for (int i = 0; i < seg; i++)
            {
                float a0 = MathF.Tau * i / seg, a1 = MathF.Tau * (i + 1) / seg;
                var p0 = baseC + new Vector3(MathF.Cos(a0) * r, 0, MathF.Sin(a0) * r);
                var p1 = baseC + new Vector3(MathF.Cos(a1) * r, 0, MathF.Sin(a1) * r);
                // Each segment adds one side triangle to the apex and one cap triangle at the base
                // centre. With seg = 6 the cone is a hexagonal pyramid.
                Tri(apex, p1, p0, col);
                Tri(baseC, p0, p1, col);
            }
        }

        // upper hemisphere dome
        public void Dome(Vector3 c, float r, Color col)
        {
            // Six latitude rows from the equator to the pole, with 14 segments around. In the top
            // row the two upper corners both equal the pole, so half of each quad there collapses
            // and is dropped.
            const int rings = 6, seg = 14;
            Vector3 P(int yi, int xi)
            {
                float ph = MathF.PI / 2f * yi / rings, th = MathF.Tau * xi / seg;
                return c + new Vector3(MathF.Cos(ph) * MathF.Cos(th) * r, MathF.Sin(ph) * r, MathF.Cos(ph) * MathF.Sin(th) * r);
            }
            for (int yi = 0; yi < rings; yi++)
                for (int xi = 0; xi < seg; xi++)
                    Quad(P(yi, xi), P(yi, xi + 1), P(yi + 1, xi + 1), P(yi + 1, xi), col);
        }

        // thick ring around an axis: flat sheet around Y by default, upright hoop when asked
        public void Ring(Vector3 c, float r, float t, Color col, bool upright = false)
        {
            const int seg = 18;
            // Upright hoops lie in the XY plane with thickness along z; otherwise the ring lies in
            // XZ with thickness along y.
            Vector3 At(float a, float rr, float dy) => upright
                ? c + new Vector3(MathF.Cos(a) * rr, MathF.Sin(a) * rr, dy)
                : c + new Vector3(MathF.Cos(a) * rr, dy, MathF.Sin(a) * rr);
            for (int i = 0; i < seg; i++)
            {
                float a0 = MathF.Tau * i / seg, a1 = MathF.Tau * (i + 1) / seg;
                // Per segment, four quads form the outer wall (r + t), the inner wall (r - t), and
                // the two faces at ±t. Together they give a square cross-section band.
                Quad(At(a0, r + t, -t), At(a1, r + t, -t), At(a1, r + t, t), At(a0, r + t, t), col);
                Quad(At(a0, r - t, t), At(a1, r - t, t), At(a1, r - t, -t), At(a0, r - t, -t), col);
                Quad(At(a0, r - t, t), At(a0, r + t, t), At(a1, r + t, t), At(a1, r - t, t), col);
                Quad(At(a1, r - t, -t), At(a1, r + t, -t), At(a0, r + t, -t), At(a0, r - t, -t), col);
            }
        }

        // faceted boulder with deterministic per-vertex jitter
        public void Rock(Vector3 c, float r, Color col)
        {
            // The fixed seed gives the same jitter on every call and every bake, so a rock looks
            // identical each time.
            var rng = new Random(7);
            int stacks = 5, slices = 8;
            var grid = new Vector3[stacks + 1, slices];
            for (int s = 0; s <= stacks; s++)
                for (int k = 0; k < slices; k++)
                {
                    float ph = -MathF.PI / 2f + MathF.PI * s / stacks;
                    float th = MathF.Tau * k / slices;
                    // Each grid point's radius varies between 0.8r and 1.1r, and y is squashed to
                    // 75% so the rock sits wider than tall.
                    float rr = r * (0.8f + 0.3f * (float)rng.NextDouble());
                    grid[s, k] = c + new Vector3(
                        MathF.Cos(ph) * MathF.Cos(th) * rr, MathF.Sin(ph) * rr * 0.75f, MathF.Cos(ph) * MathF.Sin(th) * rr);
                }
            for (int s = 0; s < stacks; s++)
                for (int k = 0; k < slices; k++)
                    Quad(grid[s, k], grid[s, (k + 1) % slices], grid[s + 1, (k + 1) % slices], grid[s + 1, k], col);
        }

        // flat irregular hide with nubs, centered at the origin and facing up
        public void Pelt(Color col)
        {
            var outline = new List<Vector2>();
            const int seg = 20;
            // A fixed seed keeps the outline the same from bake to bake.
            var rng = new Random(3);
            for (int i = 0; i < seg; i++)
            {
                float a = MathF.Tau * i / seg;
                float rr = 0.75f + 0.12f * (float)rng.NextDouble();
                // Indices 2, 7, 12 and 17 get an extra 0.3 radius, giving four evenly spaced nubs.
                if (i % 5 == 2) rr += 0.3f; // nub
                // The outline is stretched 1.2 along x and 0.8 along z, forming a wide oval.
                // Vector2.Y becomes the z coordinate below.
                outline.Add(new Vector2(MathF.Cos(a) * rr * 1.2f, MathF.Sin(a) * rr * 0.8f));
            }
            var belly = Color.Lerp(col, new Color(220, 200, 170), 0.35f); // lighter fur belly
            for (int i = 0; i < outline.Count; i++)
            {
                var p0 = outline[i]; var p1 = outline[(i + 1) % outline.Count];
                // Per outline segment: a belly-coloured fan from a raised centre to the rim, an
                // inner fan in the base colour at 55% scale, and a darkened rim wall dropping to
                // -0.06 for visible thickness.
                Tri(new Vector3(0, 0.05f, 0), new Vector3(p1.X, 0, p1.Y), new Vector3(p0.X, 0, p0.Y), belly);
                Tri(new Vector3(0, 0.05f, 0), new Vector3(p0.X * 0.55f, 0.04f, p0.Y * 0.55f), new Vector3(p1.X * 0.55f, 0.04f, p1.Y * 0.55f), col);
                Quad(new Vector3(p0.X, 0, p0.Y), new Vector3(p1.X, 0, p1.Y), new Vector3(p1.X, -0.06f, p1.Y), new Vector3(p0.X, -0.06f, p0.Y), Color.Lerp(col, Color.Black, 0.2f));
            }
        }
    }
}
