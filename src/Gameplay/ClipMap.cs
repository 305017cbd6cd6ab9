using Cross_platform.Game.Assets;
using Cross_platform.Game.Camera;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Gameplay;

/// <summary>Roles → clip names, resolved against a concrete model's embedded clips</summary>
public sealed class ClipMap
{
    /// <summary>
    /// Holds only roles that resolved; the indexer returns null for the rest, so callers must cope
    /// with a missing clip.
    /// </summary>
    private readonly Dictionary<Anim, string> _map;

    public string this[Anim a] => _map.TryGetValue(a, out string n) ? n : null;


    /// <summary>candidates are tried in order. exact name first (basename after
    /// the "Char|" prefix, case-insensitive), then a contains-match.
    /// a role with no matching clip is left unmapped.</summary>
    public ClipMap(GltfModel m, CombatStyle style)
    {
        _map = new Dictionary<Anim, string>();

        // Two-handers idle in the ready stance when the model has that clip; otherwise the plain
        // idle, then flying and generic names for other rigs.
        Set(Anim.Idle,      [style == CombatStyle.TwoHand ? "2H_Melee_Idle" : "Idle", "Idle",
                             "Flying_Idle", "standing idle"]);
        Set(Anim.Walk,      ["Walking_A", "Walk", "Flying_Idle", "walk"]);
        Set(Anim.Run,       ["Running_A", "Run", "Fast_Flying", "sprint", "Walk"]);
        Set(Anim.Jump,      ["Jump_Start", "Jump", "jump"]);
        // Order matters: for every role the first candidate that matches in either pass wins, so
        // earlier names override later fallbacks.
        Set(Anim.Fall,      ["Jump_Idle", "Jump_Idle", "fall", "Jump"]);
        Set(Anim.Land,      ["Jump_Land", "Jump_Land"]);
        Set(Anim.Die,       ["Death_A", "Death", "die", "Dying"]);
        Set(Anim.Hit,       ["Hit_A", "HitReact", "HitRecieve"]);
        Set(Anim.Cheer,     ["Cheer", "Yes", "emote-yes", "Wave", "Dance"]);
        // the first melee choice follows the grip: two-handers chop, unarmed
        // creatures and casters punch, everything else slices
        string melee = style == CombatStyle.TwoHand ? "2H_Melee_Attack_Chop"
                     : style == CombatStyle.Creature || style == CombatStyle.Caster
                       ? "Unarmed_Melee_Attack_Punch_A"
                       : "1H_Melee_Attack_Slice_Diagonal";
        // The weapon grip picks the first choice; the remaining names let unarmed creatures and
        // other rigs still get some attack clip.
        Set(Anim.Melee,     [melee, "1H_Melee_Attack_Chop", "Weapon", "Punch", "Bite_Front",
                             "Headbutt", "attack-melee-right"]);
        Set(Anim.MeleeHeavy,[style == CombatStyle.TwoHand ? "2H_Melee_Attack_Slice" : "1H_Melee_Attack_Chop",
                             "Headbutt", "Punch", "attack-melee-right"]);
        Set(Anim.Spin,      ["2H_Melee_Attack_Spin", "2H_Melee_Attack_Spinning",
                             "1H_Melee_Attack_Slice_Horizontal", "Punch", "attack-kick-right"]);
        // Ranged models prefer the two-handed shoot; others fall back to a spell shot, and "Punch"
        // keeps the role filled for models with no shot at all.
        Set(Anim.Shoot,     [style == CombatStyle.Ranged ? "2H_Ranged_Shoot" : "Spellcast_Shoot",
                             "1H_Ranged_Shoot", "Spellcast_Shoot", "holding-right-shoot", "Punch"]);
        Set(Anim.Cast,      ["Spellcast_Shoot", "Spellcast_Long", "holding-both-shoot", "Headbutt", "Punch"]);
        Set(Anim.Summon,    ["Spellcast_Summon", "Spellcast_Raise", "Spellcast_Long", "Yes"]);

        // a model without a run borrows its walk, one without a walk its idle
        if (!_map.ContainsKey(Anim.Run) && _map.TryGetValue(Anim.Walk, out string soloRun))
            _map[Anim.Run] = soloRun;
        // This runs after the run fallback, so a model with idle only gets idle for walk but
        // leaves run unmapped.
        if (!_map.ContainsKey(Anim.Walk) && _map.TryGetValue(Anim.Idle, out string soloWalk))
            _map[Anim.Walk] = soloWalk;
        return;

        void Set(Anim a, string[] candidates) { string n = Resolve(candidates, m); if (n != null) _map[a] = n; }
    }

    /// exact tail match first, then substring, case-insensitive
    string Resolve(string[] candidates, GltfModel m)
    {
        foreach (string cand in candidates)
            foreach (string key in m.Clips.Keys)
            {
                // Clip keys may carry a prefix up to the last '|'; only the part after it is
                // compared, e.g. "Char|Walk" compares as "Walk".
                string tail = key.Contains('|') ? key[(key.LastIndexOf('|') + 1)..] : key;
                if (string.Equals(tail, cand, StringComparison.OrdinalIgnoreCase))
                    return key;
            }
        // The substring pass runs only after no candidate matched exactly anywhere, so "Walk"
        // never grabs "Walking_A" when an exact "Walk" exists.
        foreach (string cand in candidates)
            foreach (string key in m.Clips.Keys)
                if (key.Contains(cand, StringComparison.OrdinalIgnoreCase))
                    return key;
        return null;
    }
}



// draws a captured character texture 1:1 into a SpriteBatch destination rect
public sealed class PreviewAdapter : IPreviewRenderer
{
    public Texture2D RenderModel(string modelKey, Color tint, float dt)
    {
        // An empty key means no model is selected, and the caller gets no texture instead of a
        // render.
        if (modelKey.Length == 0) return null;
        _preview.Render(modelKey, Loadouts.For(modelKey), dt, tint, turn: false);
        return _preview.Texture;
    }

    readonly GraphicsDevice _gd;
    readonly CharacterPreview _preview;
    readonly SpriteBatch _sb;

    public PreviewAdapter(GraphicsDevice gd, CharacterPreview preview)
    {
        _gd = gd; _preview = preview; _sb = new SpriteBatch(gd);
    }

    /// 1:1 (square fit) the player model for the vocation and appearance, with its
    /// tint and look, centred in the area.
    public void DrawPreview(Rectangle area, int appearance, VocationId cls, GameTime t)
    {
        // The appearance index is cast to a byte, so values outside 0..255 wrap.
        string model = Archetypes.PlayerModel(Archetypes.ForVocation(cls), (byte)appearance);
        var (tr, tg, tb) = Archetypes.AppearanceTint((byte)appearance);
        _preview.Render(model, Loadouts.For(model), (float)t.ElapsedGameTime.TotalSeconds,
                        new Color(tr, tg, tb), turn: true);
        // The side is the shorter edge, so the square stays inside the area; e.g. 300x200 gives
        // 200, offset 50 each side horizontally.
        int s = Math.Min(area.Width, area.Height);
        var dst = new Rectangle(area.Center.X - s / 2, area.Center.Y - s / 2, s, s);
        _sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
        _sb.Draw(_preview.Texture, dst, Color.White);
        _sb.End();
    }
}

/// <summary>client-only hit feedback: pooled world bursts (expanding rings and
/// flash discs that fade) drawn through the prim pass, and floating text
/// projected to screen through the camera.</summary>
public sealed class WorldFx
{
    public void FloatText(Vector3 pos, string s, Color c, float scale = 1f, float life = 1.0f)
    {
        // A random sideways drift of up to ±15 pixels over the lifetime keeps texts spawned at one
        // spot from stacking; the fixed seed repeats the same pattern each run.
        var drift = new Vector2((float)(_rng.NextDouble() - 0.5) * 30f, 0f);
        _texts.Add(new Text { Pos = pos, S = s, C = c, Life = life, Scale = scale, Drift = drift });
    }

    public void Ring(Vector3 pos, Color c, float radius, float life = 0.35f)
        => _bursts.Add(new Burst { Pos = pos, C = c, Radius = radius, Life = life, Fill = false });

    public void Flash(Vector3 pos, Color c, float radius, float life = 0.25f)
        => _bursts.Add(new Burst { Pos = pos, C = c, Radius = radius, Life = life, Fill = true });

    public void Update(float dt)
    {
        // Walking backwards lets RemoveAt drop expired items without skipping the next; the struct
        // is copied out, aged, and written back.
        for (int i = _texts.Count - 1; i >= 0; i--)
        {
            var t = _texts[i]; t.Age += dt; _texts[i] = t;
            if (t.Age >= t.Life) _texts.RemoveAt(i);
        }

        for (int i = _bursts.Count - 1; i >= 0; i--)
        {
            var b = _bursts[i]; b.Age += dt; _bursts[i] = b;
            if (b.Age >= b.Life) _bursts.RemoveAt(i);
        }
    }

    public void DrawWorld(Prims prims)
    {
        foreach (var b in _bursts)
        {
            // k runs from 0 at spawn to just under 1 at expiry, driving both size and fade.
            float k = b.Age / b.Life;                  // spin-up (expand) + decay (fade)
            var c = b.C * (1f - k);
            if (b.Fill)
            {
                // a flash disc that EXPANDS out and fades
                prims.Disc(b.Pos, b.Radius * (0.6f + 0.4f * k), c * 0.55f, 40);
            }
            else
            {
                // a ring that GROWS outward and fades
                float r = b.Radius * (0.4f + 0.8f * k);
                prims.Ring(b.Pos, r, 0.18f, c, 48);
            }
        }
    }

    public void DrawScreen(SpriteBatch sb, SpriteFont font, FollowCamera cam, Viewport vp)
    {
        foreach (var t in _texts)
        {
            float k = t.Age / t.Life;
            // rises from the hit's height; a brief POP at the start then fade
            var world = t.Pos + new Vector3(0, 0.4f + k * 1.1f, 0);
            var scr = cam.WorldToScreen(world, vp);
            // A null result means the point does not project onto the screen, so the text is
            // skipped that frame.
            if (scr == null) continue;
            // The pop starts at 1.48x scale and eases to 1x by k = 0.12.
            float pop = k < 0.12f ? (1f + (0.12f - k) * 4f) : 1f;
            float sc = t.Scale * pop;
            var size = font.MeasureString(t.S) * sc;
            var pos = scr.Value + t.Drift * k - size * 0.5f;
            // Fully opaque until 70% of life, then linear to zero at the end.
            float alpha = k < 0.7f ? 1f : 1f - (k - 0.7f) / 0.3f;
            // A dark copy offset by two pixels is drawn first as a shadow under the coloured text.
            sb.DrawString(font, t.S, pos + new Vector2(2, 2), Color.Black * (0.7f * alpha),
                          0f, Vector2.Zero, sc, SpriteEffects.None, 0f);
            sb.DrawString(font, t.S, pos, t.C * alpha, 0f, Vector2.Zero, sc, SpriteEffects.None, 0f);
        }
    }

    private struct Burst { public Vector3 Pos; public Color C; public float Age, Life, Radius; public bool Fill; }

    private struct Text
    {
        public Vector3 Pos; public string S; public Color C; public float Age, Life, Scale;
        public Vector2 Drift;
    }

    private readonly List<Text> _texts = new List<Text>();
    private readonly List<Burst> _bursts = new List<Burst>();
    private readonly Random _rng = new Random(7);
}
