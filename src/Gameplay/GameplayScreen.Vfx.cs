/*
 * Turns the client's interpolated projectiles, entity positions and simulation events into
 * particles, sounds and camera shake. UpdateVfx runs once per frame with the frame time. It spawns
 * trail particles for each projectile according to its kind, and it tracks ground contact for each
 * entity in _feet to play landing and footstep effects. It then advances _vfx. EventVfx handles
 * one simulation event per call and picks its effects by event type. It spawns effects and may
 * raise _cameraShake, but it never ages particles; that happens only in UpdateVfx.
 */
using System;
using Microsoft.Xna.Framework;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;

namespace Cross_platform.Game.Gameplay;

/// <summary>
/// The gameplay screen.
/// </summary>
public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    private static readonly GameAction[] SlotActions =
    {
        GameAction.Attack, GameAction.Ability1, GameAction.Ability2,
        GameAction.Ability3, GameAction.Ability4, GameAction.Blink,
    };

    // Outdoor sky colour: a dull blue.
    private static readonly Color OutdoorSky = new(118, 146, 176);

    // Quest areas are yellow.
    private static readonly Color QuestAreaColor = new(255, 214, 110);

    // ── VFX (client-side spectacle) ─────────────────────────────────────────
    // Projectiles leave a trail at their interpolated position;
    // impacts and casts play their events here.

    private void UpdateVfx(float dt)
    {
        var now = _client.RenderServerTime;
        // This is the chance per frame to emit a trail particle, capped at 1. At 120 fps (dt ≈
        // 0.0083) it is 0.5, so about 60 particles come out per second. At 30 fps it caps at 1, so
        // only 30 come out per second.
        float spark = MathF.Min(1f, dt * 60f); // steer towards ~60/s
        foreach (var p in _client.InterpolatedProjectiles())
        {
            Vector3 pos = p.Position.ToXna();
            var c = Palette.ForAbility(p.Ability);
            switch (p.Kind)
            {
                case ProjectileKind.Tracer:
                    if (_vfx.R(0, 1) < spark) _vfx.Trail(pos, "spark_04", c, 0.35f, 0.25f);
                    break;
                case ProjectileKind.Bolt:
                    if (_vfx.R(0, 1) < spark) _vfx.Trail(pos, TexFor(p.Ability), c, 0.9f, 0.35f);
                    // The white star is emitted at half the chance of the main trail.
                    if (_vfx.R(0, 1) < spark * 0.5f)
                        _vfx.Trail(pos, "star_04", Color.White * 0.8f, 0.4f, 0.2f);
                    break;
                case ProjectileKind.Slam:
                    if (_vfx.R(0, 1) < spark)
                    {
                        // A dust trail at the foot, flying off to either side.
                        Vector3 axis = Vector3.Cross(p.Direction.ToXna(), Vector3.Up);
                        // A vertical direction gives a near-zero cross product. That axis is left
                        // unnormalised, so the random offset shrinks towards pos.
                        if (axis.LengthSquared() > 1e-4f) axis.Normalize();
                        // The dust is offset randomly within ±Radius along the sideways axis, so
                        // it spreads across the slam's width.
                        _vfx.Dust(pos + axis * _vfx.R(-p.Radius, p.Radius), new Color(150, 115, 70, 200), 2, 0.9f, 0.6f);
                        _vfx.Burst(pos + axis * _vfx.R(-p.Radius, p.Radius), "dirt_02", new Color(170, 130, 80),
                            1, 3f, 0.4f, 0.35f, gravity: 12f, startOpacity: 0.9f);
                    }
                    break;
                case ProjectileKind.Orb:
                    // Comet: fiery core + smoke tail, from the sky to the target.
                    var ab = AbilityDefs.Get(p.Ability);
                    // The flight time is the ability's Delay in ticks, or 1 for an unknown
                    // ability. It is kept at least 1 so the division below stays finite.
                    float flightDur = MathF.Max(1f, SimConfig.Ticks(ab?.Delay ?? 1f));
                    // Progress runs from 0 at launch to 1 at detonation. For example, with
                    // flightDur 40 and 10 ticks left, prog is 0.75.
                    float prog = (float)Math.Clamp(
                        1 - (p.DetonateTick - now) / flightDur, 0, 1);
                    // The comet starts 9.3 above pos and offset by (-1.5, 0, -1.5), then descends
                    // to 0.3 above pos. At prog 0.75 it is 2.55 up and offset by -0.375 on x and
                    // z.
                    Vector3 core = pos + Vector3.Up * (9f * (1 - prog) + 0.3f)
                                       + new Vector3(-1.5f, 0f, -1.5f) * (1 - prog);
                    // Fire uses twice the chance of the smoke, so the core emits more densely than
                    // the tail.
                    if (_vfx.R(0, 1) < spark * 2)
                        _vfx.Trail(core, "fire_01", new Color(255, 140, 50), 1.6f, 0.35f);
                    if (_vfx.R(0, 1) < spark)
                        _vfx.Trail(core, "smoke_07", new Color(60, 50, 45, 160), 1.2f, 0.6f);
                    break;
            }
        }

        // A puff of dust on actually touching the ground (fall, landing).
        foreach (var e in _views.All)
        {
            // An entity with no entry gets the default value, grounded false. Its first grounded
            // frame therefore counts as a landing.
            _feet.TryGetValue(e.Id, out var f);
            // An entity counts as grounded within 0.08 above the ground height under it.
            bool ground = e.Position.Y - GroundUnder(e.Position) < 0.08f;
            // The landing effect fires only on the frame the entity goes from airborne to
            // grounded.
            if (ground && !f.grounded)
            {
                _vfx.Dust(e.Position, new Color(170, 160, 140, 170), 6, 0.8f, 0.5f);
                if (e.Id == _client.LocalId) Audio?.Play("land", 0.5f);
            }
            // Walking on the grass: a sound and a bit of dust at each footstep.
            if (ground && e.Speed > 3f)
            {
                // The step timer counts down only while the entity is grounded and moving faster
                // than 3. This gives one footstep every 0.3 s.
                f.step -= dt;
                if (f.step <= 0)
                {
                    f.step = 0.3f;
                    _vfx.Dust(e.Position, new Color(170, 160, 140, 110), 1, 0.5f, 0.45f);
                    Audio?.Play("footstep_grass", e.Position, e.Id == _client.LocalId ? 0.35f : 0.18f);
                }
            }
            f.grounded = ground;
            // The updated state is written back so the next frame can detect transitions.
            _feet[e.Id] = f;
        }

        // This ages existing particles, including those spawned above in this frame.
        _vfx.Update(dt);
    }

    private void EventVfx(in SimEvent e)
    {
        switch (e.Type)
        {
            case SimEventType.Hit:
                {
                    var p = e.Position.ToXna() - new Vector3(0f, 0.6999999f, 0f); // middelpunt romp
                    var c = Palette.ForAbility(e.Ability);
                    _vfx.Burst(p, "spark_06", c, 8, 6f, 0.3f, 0.35f, additive: true);
                    _vfx.Flash(p, "light_02", c * 0.8f, 0.6f, 1.6f, 0.18f, true);
                    var ab = AbilityDefs.Get(e.Ability);
                    // The slash is added only for attacks without a projectile.
                    if (ab != null && ab.IsAttack && ab.Projectile == null)
                        _vfx.Flash(p, "slash_02", Color.White, 1.6f, 2f, 0.15f, true); // melee impact
                    break;
                }
            case SimEventType.Cast:
                {
                    // A flash at the caster's chest height; ability 5 gets a ring at the feet.
                    var c = Palette.ForAbility(e.Ability);
                    var origin = e.Position.ToXna();
                    // When the caster can be interpolated, the flash moves to its chest height,
                    // 0.5 ahead along its yaw (sin, 0, cos). Otherwise the event position is used.
                    if (_client.TryInterpolate(e.A, out var caster))
                        origin = caster.Position.ToXna()
                                 + new Vector3(MathF.Sin(caster.Yaw), 0, MathF.Cos(caster.Yaw)) * 0.5f
                                 + Vector3.Up * 1.1f; // borsthoogte
                    // Ability 5 gets a ring and a ground flash instead of the muzzle flash. The
                    // break skips the muzzle flash.
                    if (e.Ability == 5)
                    {
                        // This undoes the chest-height lift. If the caster was not found, the ring
                        // sits 1.1 below the event position.
                        var feet = origin - Vector3.Up * 1.1f;
                        _vfx.Ring(feet, "spark_05", c, 4f, 36, 0.45f, 0.9f);
                        _vfx.Flash(feet + Vector3.Up * 0.3f, "circle_05", c, 1f, 9f, 0.35f, true);
                        break;
                    }
                    _vfx.Flash(origin, "muzzle_02", c, 0.6f, 1.2f, 0.12f, true);
                    break;
                }
            case SimEventType.Detonate:
                // e.Value sets the flash size (×2.6) and the scorch ring radius.
                _vfx.Flash(e.Position.ToXna() + Vector3.Up * 0.5f, "fire_02", new Color(255, 170, 70), 2f, e.Value * 2.6f, 0.35f, true);
                _vfx.Burst(e.Position.ToXna() + Vector3.Up * 0.3f, "flame_03", new Color(255, 120, 40),
                    30, 9f, 0.6f, 1.2f, additive: true, gravity: 4f, startOpacity: 0.8f);
                _vfx.Burst(e.Position.ToXna() + Vector3.Up * 0.3f, "dirt_01", new Color(120, 90, 60),
                    14, 7f, 0.8f, 0.5f, gravity: 14f, startOpacity: 0.9f);
                _vfx.Dust(e.Position.ToXna(), new Color(70, 60, 55, 200), 14, 2.2f, 1.4f);
                _vfx.Ring(e.Position.ToXna(), "scorch_02", new Color(255, 120, 40), e.Value, 24, 0.5f, 1.2f);
                // Taking the maximum keeps a stronger shake already running from being cut short.
                _cameraShake = MathF.Max(_cameraShake, 0.35f);
                break;
            case SimEventType.TerrainGrow:
                // The colour comes from ability 6's palette entry, whatever ability the event
                // names.
                _vfx.Flash(e.Position.ToXna() + Vector3.Up * 0.9f, "light_01", Palette.ForAbility(6), 0.5f, 3f, 0.3f, true);
                _vfx.Burst(e.Position.ToXna() + Vector3.Up * 0.9f, "star_06", Color.White,
                    14, 4f, 0.4f, 0.4f, additive: true);
                break;
            case SimEventType.Channel:
                // Only a channel event with Reason 1 gets effects; any other reason shows nothing.
                if (e.Reason == 1)
                {
                    _vfx.Burst(e.Position.ToXna(), "dirt_02", new Color(150, 130, 100),
                        6, 4f, 0.4f, 0.35f, gravity: 12f, startOpacity: 0.8f);
                    _vfx.Flash(e.Position.ToXna(), "spark_07", Palette.ForAbility(e.Ability), 0.5f, 1.4f, 0.15f, true);
                }
                break;
            case SimEventType.Death:
                _vfx.Dust(e.Position.ToXna(), new Color(90, 80, 80, 200), 12, 1.4f, 1.2f);
                _vfx.Burst(e.Position.ToXna() + Vector3.Up * 0.8f, "smoke_03", new Color(40, 30, 30, 200), 6, 2, 0.8f, 1.2f);
                break;
            case SimEventType.Revive:
                _vfx.Pillar(e.Position.ToXna(), "star_06", new Color(150, 230, 255), 26, 3, 0.9f, 0.4f);
                _vfx.Flash(e.Position.ToXna() + Vector3.Up * 0.2f, "circle_05", new Color(150, 230, 255), 0.5f, 3f, 0.5f, true);
                break;
        }
    }
}
