using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Abilities;
using Cross_platform.Shared.Packets;
using Cross_platform.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NEntity = Cross_platform.Net.SnapshotEntity;

namespace Cross_platform.Game.Gameplay;


public sealed partial class GameplayScreen
{
    /// <summary>
    /// Act on the edge-triggered global actions.
    /// </summary>
    private void HandleGlobalKeys()
    {
        if (_input.Pressed(GameAction.ToggleDebug)) _showDebug = !_showDebug;
        if (_input.Pressed(GameAction.ToggleHelp)) { _showHelp = !_showHelp; _helpUntil = 0; }
        if (_input.Pressed(GameAction.Quit)) QuitRequested = true;
        if (_input.Pressed(GameAction.TogglePvp)) _client.Chat("/pvp");
        if (_input.Pressed(GameAction.ToggleInventory)) InventoryToggleRequested = true;
        if (_input.Pressed(GameAction.ToggleQuestLog)) QuestLogToggleRequested = true;
        if (_input.Pressed(GameAction.ToggleCharacterSheet)) CharacterSheetToggleRequested = true;
        if (_input.Pressed(GameAction.ToggleGuild)) GuildToggleRequested = true;
        if (_input.Pressed(GameAction.ToggleCrafting)) CraftingToggleRequested = true;
        if (_input.Pressed(GameAction.TogglePvpBoard)) PvpBoardToggleRequested = true;
        if (_input.Pressed(GameAction.ToggleMap)) MapToggleRequested = true;
    }

    /// <summary>
    /// Move intent is camera-relative, so forward/right follow the camera.
    /// </summary>
    private Vector2 CameraToWorld(Vector2 v) => _cam.RightXZ * v.X + _cam.ForwardXZ * v.Y;

    /// <summary>
    /// Mouse hover for world picking, and the preselection stack for the pad.
    /// The pad never raycasts; it hops in the stick direction instead, pins
    /// the result, and falls back to the nearest hostile on screen.
    /// </summary>
    private void UpdateTargeting()
    {
        Vector3 me = LocalRenderPos;
        Viewport vp = _gd.Viewport;

        if (_input.Device == InputDevice.KeyboardMouse)
        {
            var mouse = _input.MousePosition.ToVector2();
            Ray world = _cam.ScreenRay(mouse, vp);
            _hovered = PickEntity(world);
            // Terrain and object colliders share one query.
            RayHit hit = default;
            if (_groundCollision.RayCast(world.Position.ToSys(), world.Direction.ToSys(), 400f, ref hit))
            {
                _aim = hit.Point.ToXna();
                _aimValid = true;
            }
            else if (world.Direction.Y < -1e-3f)
            {
                // Intersects the cursor ray with the horizontal plane at the player's height. The
                // guard above requires a downward ray, so the divisor is negative and never zero,
                // and t is positive when the camera sits above the player.
                float t = (me.Y - world.Position.Y) / world.Direction.Y;
                _aim = world.Position + world.Direction * t;
                _aimValid = true;
            }
            // Soft selection is a pad-only concept; keyboard targeting always clears it so a later
            // switch to the pad starts fresh.
            _soft = 0;
            return;
        }

        _hovered = 0;
        // Precision aiming: the targeting reticle IS the aim point.
        if (GamepadPrecisionAiming
            && AbilityDefs.Get(_client.LocalKit[_aimingSlot]) is { } def)
        {
            UpdatePrecisionAim(me, def);
            _aimValid = true;
            return;
        }

        UpdatePreselection(me);
        _aim = Find(_soft) is { } sx && HostileToMe(sx) ? sx.Position.ToXna()
            : GroundAt(me + new Vector3(Facing.X, 0, Facing.Y) * 8);
        _aimValid = true;
    }

    private void UpdatePreselection(Vector3 me)
    {
        Viewport vp = _gd.Viewport;
        Vector2 stick = _input.AimStick;

        // Two thresholds give hysteresis: the stick must pass 0.55 to count as a flick, but only
        // falls back below 0.35 to re-arm. A stick resting around 0.45 therefore neither hops nor
        // re-triggers.
        bool engaged = stick.LengthSquared() > 0.55f * 0.55f;
        bool wasEngaged = _prevAimStick.LengthSquared() > 0.35f * 0.35f;
        // Stored before the hop test so the next frame compares against this frame's stick,
        // whether or not a hop happens.
        _prevAimStick = stick;

        // One flick hops one target in the stick direction; a held stick
        // repeats after 0.4 s, then every 0.18 s.
        if (engaged && (!wasEngaged || _time >= _hopRepeatAt))
        {
            // A first flick waits 0.4 s before repeating; once held past that, each repeat waits
            // 0.18 s.
            _hopRepeatAt = _time + (wasEngaged ? 0.18 : 0.4);
            // Stick Y is negated because screen Y grows downward while stick up is positive.
            uint hop = HopSelection(new Vector2(stick.X, -stick.Y), vp);
            if (hop != 0) { _soft = hop; _softPinned = true; }
        }

        // A pinned pick that dies, leaves the 35 m radius or drops off screen is dropped; the
        // nearest-hostile fallback below then takes over in the same frame.
        if (!IsPreselectable(_soft, vp)) { _soft = 0; _softPinned = false; }
        if (!_softPinned) _soft = NearestHostileOnScreen(me, vp);
    }

    // Projected on the chest, not the feet.
    private Vector2? ScreenOf(Vector3 feet, Viewport vp)
        => _cam.WorldToScreen(feet + new Vector3(0f, 1f, 0f), vp);

    private bool IsPreselectable(uint id, Viewport vp)
    {
        // Zero, the local player and missing or dead entities are never preselectable.
        if (id == 0 || id == _client.LocalId || Find(id) is not { Dead: false } e) return false;
        Vector3 me = LocalRenderPos;
        if (Vector2.Distance(new Vector2(e.Position.X, e.Position.Z),
                new Vector2(me.X, me.Z)) > 35f) return false;
        if (ScreenOf(e.Position.ToXna(), vp) is not { } s) return false;
        // The 40-pixel margin keeps a target selected while it sits just past the screen edge, so
        // the highlight does not flicker at the border.
        return s.X > -40 && s.Y > -40 && s.X < vp.Width + 40 && s.Y < vp.Height + 40;
    }

    private uint HopSelection(Vector2 dir, Viewport vp)
    {
        // The caller only hops with the stick past 0.55, so dir is never zero here.
        dir.Normalize();
        Vector2 from = Find(_soft) is { } cur && ScreenOf(cur.Position.ToXna(), vp) is { } c
            ? c
            : ScreenOf(LocalRenderPos, vp) ?? new Vector2(vp.Width / 2f, vp.Height / 2f);

        uint best = 0;
        float bestScore = float.MaxValue;
        foreach (var e in _client.InterpolatedEntities())
        {
            // The current selection is skipped so a hop always moves to a different entity.
            if (e.Id == _soft || !IsPreselectable(e.Id, vp)) continue;
            if (ScreenOf(e.Position.ToXna(), vp) is not { } s) continue;
            Vector2 to = s - from;
            float len = to.Length();
            float along = Vector2.Dot(to, dir);
            if (along < 4f) continue; // behind or beside is not "next"
            // along is at least 4 here, so len is positive; the clamp only absorbs rounding past
            // 1.
            float ang = MathF.Acos(MathHelper.Clamp(along / len, -1f, 1f));
            if (ang > MathHelper.ToRadians(70f)) continue;
            // Angle-weighted distance: straight ahead costs len, the 70-degree edge about 2.56 x
            // len. So a target 100 px away at 45 degrees (score 200) loses to one 180 px away dead
            // ahead.
            float score = len * (1f + 2f * ang / (MathHelper.PiOver2));
            if (score < bestScore) { bestScore = score; best = e.Id; }
        }
        return best;
    }

    private uint NearestHostileOnScreen(Vector3 me, Viewport vp)
    {
        uint best = 0;
        // Starting at 15 also acts as the cutoff: hostiles 15 m or farther are never
        // auto-selected, even though preselection allows up to 35 m.
        float bestDist = 15;
        foreach (var e in _client.InterpolatedEntities())
        {
            if (!HostileToMe(e) || !IsPreselectable(e.Id, vp)) continue;
            float d = Vector2.Distance(new Vector2(e.Position.X, e.Position.Z),
                new Vector2(me.X, me.Z));
            if (d >= bestDist) continue;
            bestDist = d;
            best = e.Id;
        }
        return best;
    }

    /// Talks at once when in range, else walks there and talks on arrival;
    /// UpdatePendingInteract gives up quietly if the route is refused.
    private void RequestInteract(uint npc)
    {
        if (Find(npc) is not { } n) return;
        var p = _client.Predicted.Position;
        if (new Vector2(n.Position.X - p.X, n.Position.Z - p.Z).Length() <= NpcTalkRange)
        {
            _client.InteractNpc(npc);
            // Clears any earlier pending walk-up so it cannot fire a second talk on arrival.
            _pendingInteract = 0;
            return;
        }
        _pendingInteract = npc;
        // The walk goal is the ground under the NPC; UpdatePendingInteract cuts the walk short
        // once within talk range.
        SetMoveGoal(GroundAt(n.Position.ToXna()), force: true);
    }

    private void UpdatePendingInteract()
    {
        if (_pendingInteract == 0) return;
        // The NPC left interpolation, so the pending talk is dropped.
        if (Find(_pendingInteract) is not { } n) { _pendingInteract = 0; return; }
        if (SimWorld.HorizontalDistance(_client.Predicted.Position, n.Position) <= NpcTalkRange)
        {
            _client.InteractNpc(_pendingInteract);
            _pendingInteract = 0;
            _moveTarget = null;            // stop exactly at talk range, not into the NPC
        }
        else if (_moveTarget is null)
            _pendingInteract = 0;          // the world refused the route
    }

    /// <summary>
    /// Yaw 0 faces +Z (0, 1); the pair is always unit length.
    /// </summary>
    private Vector2 Facing => new(MathF.Sin(_localYaw), MathF.Cos(_localYaw));
    private Vector3 GroundAt(Vector3 p) => new(
        p.X, GroundUnder(new Vector3(p.X, LocalRenderPos.Y + 2f, p.Z)), p.Z);
    private Vector2 HeadingDirection()
    {
        Vector2 h = _input.Move != Vector2.Zero ? CameraToWorld(_input.Move) : Facing;
        // Near-zero camera-relative input falls back to facing, so the result is always unit
        // length.
        return h.LengthSquared() > 1e-4f ? Vector2.Normalize(h) : Facing;
    }

    /// <summary>
    /// Usable-target test: alive, hostile, and within the ability's range
    /// plus melee slack.
    /// </summary>
    private bool IsUsableTarget(uint id, AbilityDef def)
        => id != 0 && Find(id) is { Dead: false } e && HostileToMe(e)
        && Vector2.Distance(new Vector2(e.Position.X, e.Position.Z),
            new Vector2(LocalRenderPos.X, LocalRenderPos.Z)) <= def.Range + 1.5f;

    /// <summary>
    /// Gamepad face button for a self-targeted ability. Heading-relative
    /// shapes get a point in front of the player at full range; everything
    /// else goes straight off.
    /// </summary>
    private void GamepadSelfCast(int slot, AbilityDef def)
    {
        switch (def.Effect)
        {
            case AbilityEffect.Dash:
            case AbilityEffect.HeavyThrow:
                Vector2 heading = HeadingDirection();
                Vector3 me = LocalRenderPos;
                // Heading-relative shapes land at full range, with no target id.
                QueueCastAt(slot, GroundAt(me + new Vector3(heading.X, 0, heading.Y) * def.Range), 0);
                break;
            default:
                QueueCast(slot);
                break;
        }
    }

    /// <summary>
    /// The entity a beneficial ability resolves onto: a hovered ally under
    /// the mouse cursor (mouse), else the sticky soft selection (pad), else
    /// your current lock, else yourself. Hostiles never count here, so a
    /// hostile falls through to the next tier.
    /// </summary>
    private uint FriendlyTarget(bool pad)
    {
        // Only living, non-hostile players qualify; NPCs and hostiles fall through to the next
        // tier.
        bool Ok(uint id)
            => id != 0 && Find(id) is { Dead: false } e
            && e.Kind == EntityKind.Player && !HostileToMe(e);
        if (!pad && Ok(_hovered)) return _hovered;
        if (pad && Ok(_soft)) return _soft;
        return Ok(_locked) ? _locked : _client.LocalId;
    }

    /// <summary>
    /// One decision "if I released now, where would this go?" shared by the
    /// tap path and the release path. Returns false when there is nothing to
    /// aim at, which the release path turns into a No target warning.
    /// </summary>
    private bool SmartAim(AbilityDef def, out Vector3 aim, out uint target)
    {
        Vector3 me = LocalRenderPos;

        // Beneficial abilities aim at the friendly target (soft selection,
        // lock, else you) and never snap onto a hostile.
        if (def.Filter == TargetFilter.Friendly)
        {
            uint friendly = FriendlyTarget(pad: true);
            target = def.Targeting == Targeting.SelectedTarget ? friendly : 0;
            // Casting on yourself aims at your own position, as does a friendly that is no longer
            // found.
            aim = friendly != _client.LocalId && Find(friendly) is { } fe
                ? fe.Position.ToXna() : me;
            return true;
        }

        // The hard lock wins over the soft selection, each only while usable.
        uint usable = IsUsableTarget(_locked, def) ? _locked
            : IsUsableTarget(_soft, def) ? _soft
            : 0u;
        target = def.Targeting == Targeting.SelectedTarget ? usable : 0;
        if (def.Targeting == Targeting.SelectedTarget)
        {
            aim = Find(usable) is { } locked ? locked.Position.ToXna() : me;
            // A targeted ability with no usable target reports false, so the release turns it into
            // the warning.
            return usable != 0;
        }

        // A dash never snaps onto the selection; other shapes aim at it.
        if (def.Effect != AbilityEffect.Dash && Find(usable) is { } t)
        {
            aim = t.Position.ToXna();
            return true;
        }

        Vector2 heading = HeadingDirection();
        // Self-anchored movement shapes always use full range; other ground shapes without a
        // target land no farther than 6 m ahead.
        bool self = def.Effect is AbilityEffect.Dash
            or AbilityEffect.HeavyThrow or AbilityEffect.GraceDash;
        float sDist = def.Targeting == Targeting.GroundTarget && !self
            ? MathF.Min(def.Range, 6f) : def.Range;
        aim = GroundAt(me + new Vector3(heading.X, 0, heading.Y) * sDist);
        return true;
    }

    private void UpdatePrecisionAim(Vector3 me, AbilityDef def)
    {
        // Seeds the reticle once per press from SmartAim's choice, so precision aiming starts
        // where a tap would have gone.
        if (!_precisionSeeded) { _precisionSeeded = true; SmartAim(def, out _aim, out var seed); if (seed != 0) _soft = seed; }

        // With the aim stick idle, the move stick steers the reticle.
        Vector2 stick = _input.AimStick != Vector2.Zero ? _input.AimStick : _input.Move;
        if (stick == Vector2.Zero) return;              // reticle holds its last position

        Vector2 dir = Vector2.Normalize(CameraToWorld(stick));
        float push = MathF.Min(1f, stick.Length());

        if (def.Targeting == Targeting.SelectedTarget)
        {
            // Stick aim snaps to the best hostile within 25 degrees, with the same 1.5 m slack as
            // IsUsableTarget.
            _soft = BestInCone(me, dir, def.Range + 1.5f, MathHelper.ToRadians(25f));
            _aim = Find(_soft) is { } t ? t.Position.ToXna() : GroundAt(me + new Vector3(dir.X, 0, dir.Y) * def.Range);
            return;
        }

        // Ground shapes scale their reach with stick deflection: a light push
        // lands close (1.5 m), a full push at the full ability range.
        float dist = def.Targeting == Targeting.GroundTarget && def.Effect != AbilityEffect.Dash
            ? MathHelper.Lerp(1.5f, def.Range, push) : def.Range;
        _aim = GroundAt(me + new Vector3(dir.X, 0, dir.Y) * dist);
    }

    /// <summary>Angle between xz directions, radians in [0, pi].</summary>
    private static float AngleTo(Vector3 from, Vector2 dir, Vector3 to)
    {
        Vector2 to2 = new(to.X - from.X, to.Z - from.Z);
        // A target on top of the player counts as dead ahead, which also avoids normalizing a zero
        // vector.
        if (to2.LengthSquared() < 1e-4f) return 0;
        to2.Normalize();
        return MathF.Acos(MathHelper.Clamp(Vector2.Dot(to2, dir), -1f, 1f));
    }

    /// <summary>
    /// Nearest living hostile within a cone, scored by angle first and
    /// distance second. Stick-aim only - mouse precision is ground-anchored,
    /// never auto-snapped.
    /// </summary>
    private uint BestInCone(Vector3 me, Vector2 dir, float range, float halfAngle)
    {
        uint best = 0;
        float bestScore = float.MaxValue;
        foreach (var e in _client.InterpolatedEntities())
        {
            if (e.Id == _client.LocalId || e.Dead || !HostileToMe(e)) continue;
            var pos = e.Position.ToXna();
            float d = Vector2.Distance(new Vector2(pos.X, pos.Z), new Vector2(me.X, me.Z));
            if (d > range) continue;
            float a = AngleTo(me, dir, pos);
            if (a > halfAngle) continue;
            // Angle dominates: 0.1 rad adds 0.3, while distance adds at most 1 at full range.
            float score = a * 3f + d / range;
            if (score < bestScore) { bestScore = score; best = e.Id; }
        }
        return best;
    }

    private uint PickEntity(Ray ray)
    {
        uint best = 0;
        float bestT = float.MaxValue;
        System.Numerics.Vector3 rayStart = ray.Position.ToSys();
        System.Numerics.Vector3 rayEnd = (ray.Position + ray.Direction * 300).ToSys();
        foreach (var e in _client.InterpolatedEntities())
        {
            if (e.Id == _client.LocalId || e.Dead) continue;
            // Each entity is a vertical segment from 0.4 to 1.5 m above its feet; a ray passing
            // within 0.75 m of it is a hit.
            System.Numerics.Vector3 c = e.Position + new System.Numerics.Vector3(0, 0.4f, 0);
            System.Numerics.Vector3 d = e.Position + new System.Numerics.Vector3(0, 1.5f, 0);
            Geometry.ClosestPointsSegmentSegment(ref rayStart, ref rayEnd, ref c, ref d, out var rp, out var ep);
            if (System.Numerics.Vector3.DistanceSquared(rp, ep) > 0.75f * 0.75f) continue;
            // Among hits, the one nearest the ray start wins, so a nearer body occludes one behind
            // it.
            float t = System.Numerics.Vector3.Distance(rayStart, rp);
            if (t < bestT) { bestT = t; best = e.Id; }
        }
        return best;
    }

    private NEntity? Find(uint id)
        => id == 0 ? null : _client.TryInterpolate(id, out var e) ? e : null;

    private NEntity? Me => _client.Latest is { } s ? _client.FindLocal(s) : null;

    private bool HostileToMe(NEntity e)
    {
        var me = Me;
        // No local entity or map yet: fall back to faction alone.
        if (me is null || _client.Map is null) return e.Faction != Faction.Player;
        // Yourself and the dead are never hostile once the full rules are available.
        if (e.Id == me.Value.Id || e.Dead) return false;
        // Faction, party, private-instance and zone rules decide.
        return Hostility.Evaluate(
            me.Value.Faction, me.Value.PartyId, (me.Value.Flags & EntityFlags.PrivateInstance) != 0, _client.Predicted.Position,
            e.Faction, e.PartyId, (e.Flags & EntityFlags.PrivateInstance) != 0, e.Position,
            _client.Map.Zones);
    }

    private void HandleCombatInput()
    {
        if (_input.Pressed(GameAction.Jump))
        {
            _pJump = true;
            if (_client.Predicted.Grounded)
                Audio?.Play("jump", 0.5f);
        }
        if (_input.Pressed(GameAction.HealthPotion)) _pItem = 1;
        if (_input.Pressed(GameAction.ManaPotion)) _pItem = 2;

        if (_input.Pressed(GameAction.Stop))
        {
            _pStop = true;
            _aimingSlot = -1;
            _moveTarget = null;
            _lootTarget = 0;
            _lootSweep = false;
        }

        if (_input.Pressed(GameAction.Loot)) StartSweep();

        if (_input.Pressed(GameAction.ClearTarget))
        {
            // With an ability armed, the first press only disarms it; the next press clears the
            // targeting state.
            if (_aimingSlot >= 0) _aimingSlot = -1;
            else
            {
                _locked = 0; _pStop = true; _moveTarget = null; _chaseTarget = 0;
                _soft = 0; _softPinned = false;   // clears the whole stack, not just the lock
                _pendingInteract = 0;
                _lootTarget = 0; _lootSweep = false;
            }
        }
        if (_aimingSlot >= 0 && _input.Pressed(GameAction.CancelAim))
        {
            _aimingSlot = -1;               // no cast queued
            _armedByHold = false;
        }

        if (_input.Pressed(GameAction.CycleTarget)) CycleTarget(1);
        if (_input.Pressed(GameAction.CycleTargetBack)) CycleTarget(-1);

        // Slot 0 is not scanned here; only slots 1 to 5 map to ability actions.
        for (int i = 1; i < 6; i++)
        {
            var action = SlotActions[i];
            if (_input.Pressed(action))
            {
                var def = AbilityDefs.Get(_client.LocalKit[i]);
                // Self abilities never enter the aiming state.
                if (def.Targeting == Targeting.Self)
                {
                    if (CheckReady(i, def))
                    {
                        if (_input.Device == InputDevice.Gamepad) GamepadSelfCast(i, def);
                        else QueueCast(i);
                    }
                }
                else if (_input.Device == InputDevice.KeyboardMouse)
                {
                    // Click-to-aim: pressing the armed slot again cancels.
                    _aimingSlot = _aimingSlot == i && !_armedByHold ? -1 : i;
                    _armedByHold = false;
                }
                else if (CheckReady(i, def))
                {
                    _aimingSlot = i;
                    _armedByHold = true;
                    // Anchors the tap/hold test.
                    _holdStart = _time;
                    _precisionSeeded = false;
                }
            }
            // Releasing a hold-armed slot casts: precision aim uses the
            // reticle, otherwise SmartAim decides.
            if (_armedByHold && _aimingSlot == i && _input.Released(action))
            {
                var def = AbilityDefs.Get(_client.LocalKit[i]);
                if (GamepadPrecisionAiming)
                    QueueCastAt(i, _aim, def.Targeting == Targeting.SelectedTarget ? _soft : 0);
                else if (SmartAim(def, out var a, out var t))
                    QueueCastAt(i, a, t);
                else
                    _hud.Warn("No target");
                _aimingSlot = -1;
                _armedByHold = false;
            }
        }

        if (_input.Device == InputDevice.KeyboardMouse)
        {
            HandleLeftClick();
            HandleRightClick();
        }
        if (_input.Pressed(GameAction.Attack) && _input.Device == InputDevice.Gamepad)
        {
            bool pad = _input.Device == InputDevice.Gamepad;

            // Hovered loot is picked up first - keyboard only, where the
            // cursor really points at it.
            if (!pad && _hovered == 0 && _hoveredLoot != 0)
            {
                GoLoot(_hoveredLoot);
                return;
            }

            uint attackTarget = pad
                ? (_softPinned || _locked == 0 ? _soft : _locked)
                : _hovered != 0 ? _hovered : NearestHostileTo(_aim, 1.5f);
            if (attackTarget != 0 && attackTarget == _locked
                && Find(attackTarget) is { Kind: EntityKind.Player } mine
                && !HostileToMe(mine))
            {
                // Locked on a friendly player: open the player menu instead
                // of swinging at them.
                OpenPlayerMenu(mine);
                return;
            }

            // Reached only for a hostile or non-player lock, because a friendly player lock
            // returned above.
            if (attackTarget != 0 && attackTarget == _locked)
            {
                // Attack on the current lock releases it.
                _locked = 0;
                _pRelease = true;
            }
            else if (Find(attackTarget) is { } hostile && HostileToMe(hostile))
            {
                _locked = attackTarget;
                _pAttack = true;
                // A lock cancels any pending interaction.
                _pendingInteract = 0;
                if (pad)
                {
                    _soft = attackTarget;   // keep the highlight under the swing
                    _softPinned = true;
                }
            }
            else if (pad && Find(attackTarget) is { } npc && npc.IsNpc)
                RequestInteract(attackTarget);
            else if (!pad && Find(attackTarget) is { Kind: EntityKind.Player })
            {
                // Keyboard over a friendly player: lock marker only, no attack.
                _locked = attackTarget;
            }
            else
            {
                // A friendly player on the pad becomes the lock and the
                // pinned soft selection.
                if (pad && Find(attackTarget) is { Kind: EntityKind.Player })
                {
                    _locked = attackTarget;
                    _soft = attackTarget;
                    _softPinned = true;
                    return;
                }
                // Otherwise talk to an NPC: the hovered one, else one near the
                // aim point (pad: near you), else one right beside you.
                if (_hovered != 0 && Find(_hovered) is { IsNpc: true })
                {
                    RequestInteract(_hovered);
                    return;
                }
                uint npcId = NearestNpcTo(_input.Device == InputDevice.Gamepad
                    ? LocalRenderPos
                    : _aim, 2.5f);
                if (npcId == 0) npcId = NearestNpcTo(LocalRenderPos, 3f);
                if (npcId != 0) RequestInteract(npcId);
            }
        }
    }

    /// Which party frame (if any) the cursor sits on. Mouse-only.
    private uint? PartyFrameUnderMouse()
    {
        // The preview roster, when set, replaces the live one; the live roster excludes yourself
        // so frame indices match the drawn frames.
        var peers = _previewParty
            ?? _client.PartyRoster.Where(p => p.EntityId != _client.LocalId).ToList();
        var mouse = _input.MousePosition;
        for (int i = 0; i < peers.Count; i++)
            if (Hud.PartyFrameRect(i, _showDebug).Contains(mouse))
                return peers[i].EntityId;
        return null;
    }

    /// The target menu for another player: name, level, whether they share
    /// my party, and whether I am in a party at all.
    private void OpenPlayerMenu(NEntity p)
    {
        // A party id of 0 means no party, so two party-less players are never reported as sharing
        // one.
        uint pid = Me is { } me ? me.PartyId : 0;
        PendingPlayerMenu = (p.Name, p.Level, pid != 0 && p.PartyId == pid, pid != 0);
    }
}
