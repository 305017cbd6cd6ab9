using System;
using System.Collections.Generic;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Gameplay;
using Cross_platform.Net;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>How an entity looks: its model key, its height in metres, the model's tint and the
/// weapon item it holds (0 for none). A change of any of them rebuilds the entity's view.</summary>
public readonly record struct Look(string Model, float Height, Color Tint, ushort Weapon);

/// <summary>
/// The drawn side of every entity in the snapshot: one animated model each (the Mannequin
/// stand-in when the model is missing), kept across frames by entity id. The screen touches the
/// views of the entities it sees between BeginFrame and EndFrame; the rest are dropped.
/// </summary>
public sealed class EntityViews : IDisposable
{
    /// <summary>How far from the line between the focus and the camera an entity can be and still
    /// show in the cut-away, whose tubes are 2.6 m wide: the tube plus a body.</summary>
    private const float CutawayReach = 4f;

    private readonly GraphicsDevice _gd;
    private readonly Lighting _light;
    private readonly ModelLibrary _models;
    private readonly Mannequin _mannequin;
    private readonly Dictionary<uint, EntityView> _views = new();
    private int _frame;

    public EntityViews(GraphicsDevice gd, Lighting light, ModelLibrary models)
    {
        _gd = gd; _light = light; _models = models;
        _mannequin = new Mannequin(gd) { Light = light };
    }

    /// <summary>The live views, for effects that follow entities (dust, footsteps).</summary>
    public IEnumerable<EntityView> All => _views.Values;

    public void BeginFrame() => _frame++;

    /// <summary>The view for an entity, made on first sight and marked as seen this frame; a new
    /// look swaps its model.</summary>
    public EntityView Touch(uint id, Look look)
    {
        if (!_views.TryGetValue(id, out var v)) _views[id] = v = new EntityView(id);
        v.Seen = _frame;
        if (v.Look != look) v.SetLook(look, _models);
        return v;
    }

    /// <summary>Drops the views not touched since BeginFrame: their entities left the snapshot.</summary>
    public void EndFrame()
    {
        List<uint>? gone = null;
        foreach (var (id, v) in _views)
            if (v.Seen != _frame) (gone ??= new()).Add(id);
        if (gone != null) foreach (var id in gone) _views.Remove(id);
    }

    public EntityView? Get(uint id) => _views.TryGetValue(id, out var v) ? v : null;

    /// <summary>
    /// Draws every view, and queues its ground shadow in <paramref name="prims"/>. With a
    /// <paramref name="focus"/> this is one of the cut-away's extra passes: only the entities that
    /// can show inside the cut between the focus and the camera are drawn, and no shadows are
    /// queued again. A blend or depth state replaces the opaque default.
    /// </summary>
    public void Draw(Matrix view, Matrix proj, Prims prims, Func<Vector3, float> groundUnder,
        Vector3? focus = null, BlendState? blend = null, DepthStencilState? depth = null)
    {
        var frustum = new BoundingFrustum(view * proj);
        var camera = Matrix.Invert(view).Translation;

        bool anyFallback = false;
        foreach (var v in _views.Values) anyFallback |= v.Asset == null;
        // Begin sets the mannequin's effect up once and applies the opaque states; the overrides go
        // on after it.
        if (anyFallback) _mannequin.Begin(view, proj);
        else RenderStates.ApplyOpaque(_gd);
        if (blend != null) _gd.BlendState = blend;
        if (depth != null) _gd.DepthStencilState = depth;

        foreach (var v in _views.Values)
        {
            float h = v.Look.Height;
            var chest = v.Position + new Vector3(0, h * 0.5f, 0);
            if (focus is { } f && DistanceToSegment(chest, f, camera) > CutawayReach) continue;
            if (frustum.Contains(new BoundingSphere(chest, h)) == ContainmentType.Disjoint) continue;

            if (focus == null)
            {
                var p = v.Position;
                prims.Disc(new Vector3(p.X, groundUnder(p), p.Z), h * 0.22f, Color.Black * 0.35f, 24);
            }

            if (v.Asset is { } a && v.Animator is { } anim)
            {
                var b = a.BodyBounds;
                // Feet on the position and the body as tall as the look says, as CharacterPreview.
                float scale = h / MathF.Max(0.01f, b.Max.Y - b.Min.Y);
                var world = Matrix.CreateTranslation(0, -b.Min.Y, 0) * Matrix.CreateScale(scale)
                          * Matrix.CreateRotationY(v.Yaw) * Matrix.CreateTranslation(v.Position);
                var flash = new Vector3(v.HitFlash * 0.7f);
                a.Draw(_gd, anim.Globals, world, view, proj, _light, v.Look.Tint.ToVector3(), flash, 1f, v.Hidden);
                // Attachments ride their hand node's animated transform, drawn at rest and untinted.
                foreach (var (node, part) in v.Attached)
                    part.Draw(_gd, part.Model.RestGlobals(), anim.Globals[node] * world, view, proj,
                        _light, Vector3.One, flash);
            }
            else _mannequin.Draw(v.Pose);
        }
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float t = ab.LengthSquared() > 1e-6f ? MathHelper.Clamp(Vector3.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }

    public void Dispose() => _mannequin.Dispose();
}

/// <summary>
/// One entity as drawn: where it stands and faces, how fast it moves, its colours and hit flash,
/// and the animation its state calls for, on its model or on the Mannequin pose.
/// </summary>
public sealed class EntityView
{
    public uint Id { get; }
    /// <summary>The feet, where the entity is drawn this frame.</summary>
    public Vector3 Position { get; private set; }
    /// <summary>Horizontal speed in metres a second, from the frame-to-frame movement.</summary>
    public float Speed { get; private set; }
    /// <summary>The role colour (local, monster, hostile...), worn by the stand-in figure.</summary>
    public Color Tint { get; set; }
    /// <summary>The acting ability's colour, else a light Tint.</summary>
    public Color Accent { get; set; }
    /// <summary>1 on a hit, fading over a quarter second.</summary>
    public float HitFlash { get; set; }

    internal int Seen;
    internal Look Look;
    internal float Yaw;
    internal AnimatedAsset? Asset;
    internal Animator? Animator;
    internal HashSet<int>? Hidden;
    internal List<(int Node, AnimatedAsset Part)> Attached = new();
    internal MannequinPose Pose;

    private ClipMap? _clips;
    private bool _placed, _wasGrounded = true;
    private float _vy;
    private Anim? _action;
    private int _actionTick = -1;

    internal EntityView(uint id) => Id = id;

    /// <summary>Takes the model, clips and equipment of a new look; the animation starts over.</summary>
    internal void SetLook(Look look, ModelLibrary models)
    {
        Look = look;
        Asset = models.GetAnimated(look.Model);
        Animator = null; _clips = null; Hidden = null; Attached.Clear();
        if (Asset == null) return;
        var loadout = Loadouts.For(look.Model, look.Weapon);
        Animator = new Animator(Asset.Model);
        _clips = new ClipMap(Asset.Model, loadout.Style);
        if (loadout.Hide.Length > 0) Hidden = Asset.NodesNamed(loadout.Hide);
        foreach (var (slot, model) in loadout.Attach)
        {
            int node = Asset.NodeIndex(slot);
            // A missing slot or model leaves out that attachment only.
            if (node >= 0 && models.GetAnimated(model) is { } part) Attached.Add((node, part));
        }
    }

    /// <summary>
    /// Takes this frame's pose and state and moves the animation on: dead plays the death once,
    /// a new action its attack or spell clip, in the air the jump or fall, a landing its clip,
    /// and otherwise run, walk or idle by speed.
    /// </summary>
    public void Update(float dt, Vector3 position, float yaw, bool grounded, bool dead, SnapshotEntity e)
    {
        if (_placed && dt > 0)
        {
            var d = position - Position;
            float flat = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
            // A jump of more than 10 m in a frame is a teleport, not a run.
            float inst = flat > 10f ? 0f : flat / dt;
            float k = 1f - MathF.Exp(-12f * dt);
            Speed = MathHelper.Lerp(Speed, inst, k);
            _vy = MathHelper.Lerp(_vy, d.Y / dt, k);
        }
        _placed = true;
        Position = position; Yaw = yaw;
        HitFlash = MathF.Max(0f, HitFlash - dt * 4f);

        bool acting = e.ActionPhase != ActionPhase.Idle;
        bool newAction = acting && e.ActionStartTick != _actionTick;
        if (newAction)
        {
            _actionTick = e.ActionStartTick;
            _action = ActionRole(AbilityDefs.Get(e.ActionAbility));
        }
        bool landed = grounded && !_wasGrounded;
        _wasGrounded = grounded;

        if (Animator != null && _clips != null)
        {
            var (role, loop, restart) = Role(grounded, dead, newAction, landed);
            string clip = _clips[role] ?? _clips[Anim.Idle];
            if (clip != null) Animator.Play(clip, loop, restart: restart);
            Animator.Update(dt);
        }

        // The stand-in's pose, eased toward the same state.
        float ease = 1f - MathF.Exp(-10f * dt);
        Pose.Feet = position;
        Pose.Yaw = yaw;
        // About one stride cycle per 1.4 m.
        Pose.Phase += dt * Speed * 4.5f;
        Pose.Stride = MathHelper.Clamp(Speed / 5f, 0f, 1f);
        Pose.Airborne = MathHelper.Lerp(Pose.Airborne, grounded ? 0f : 1f, ease);
        Pose.Cast = MathHelper.Lerp(Pose.Cast, acting ? 1f : 0f, ease);
        Pose.Dead = dead ? MathHelper.Lerp(Pose.Dead, 1f, 1f - MathF.Exp(-4f * dt)) : 0f;
        Pose.Flash = HitFlash;
        Pose.Body = Tint;
        Pose.Accent = Accent;
    }

    /// <summary>The role to play, whether it loops and whether it starts over. An action or a
    /// landing holds until its one-shot clip has played out; moving cuts a landing short.</summary>
    private (Anim, bool, bool) Role(bool grounded, bool dead, bool newAction, bool landed)
    {
        if (dead) return (Anim.Die, false, false);
        if (_action is { } act)
        {
            if (newAction) return (act, false, true);
            if (Running(act)) return (act, false, false);
            _action = null;
        }
        if (!grounded)
        {
            // Rising: the jump clip once, then the fall loop.
            bool jumpDone = Animator!.Current == _clips![Anim.Jump] && Animator.Finished;
            return _vy > 0.5f && !jumpDone ? (Anim.Jump, false, false) : (Anim.Fall, true, false);
        }
        if (Speed < 0.5f)
        {
            if (landed) return (Anim.Land, false, true);
            if (Running(Anim.Land)) return (Anim.Land, false, false);
        }
        return Speed > 3.2f ? (Anim.Run, true, false)
             : Speed > 0.25f ? (Anim.Walk, true, false)
             : (Anim.Idle, true, false);
    }

    /// <summary>Whether the role's one-shot clip is the one playing and has not finished.</summary>
    private bool Running(Anim role)
    {
        string clip = _clips![role];
        return clip != null && Animator!.Current == clip && !Animator.Finished;
    }

    /// <summary>The clip family an ability is acted out with. Dashes and blinks have none: the
    /// body just moves.</summary>
    private static Anim? ActionRole(AbilityDef? def) => def switch
    {
        null => Anim.Cast,
        { Effect: AbilityEffect.Dash or AbilityEffect.GraceDash or AbilityEffect.Blink } => null,
        { IsMelee: true, IsAttack: true } => Anim.Melee,
        { IsMelee: true, Radius: > 0 } => Anim.Spin,
        { IsMelee: true } => Anim.MeleeHeavy,
        { Projectile: not null } => Anim.Shoot,
        { Targeting: Targeting.Ground } => Anim.Summon,
        _ => Anim.Cast,
    };
}
