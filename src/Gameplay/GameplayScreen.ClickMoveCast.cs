/*
 * Turns mouse clicks into target locks, ability casts, loot pickups and move goals, steers
 * click-to-move along planned paths, and packs each tick's intent into an input command. The click
 * handlers and CycleTarget write shared fields: the lock (_locked), the aimed slot (_aimingSlot),
 * the move goal (_moveTarget) and one-shot latches such as _pCast and _pAttack. BuildInput reads
 * these once per tick and clears the latches. Move goals go through SetMoveGoal, which throttles
 * path planning, and SteerToMoveTarget walks the path node by node, replanning when progress
 * stalls. Server events come back through OnSimEvents as floating text, effects and HUD messages,
 * while UpdateViews and Draw present the world each frame.
 */
using System.Runtime.CompilerServices;
using Cross_platform.Game.App;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Gameplay;

public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    /// <summary>
    /// Acts only on the frame CastOrMove is pressed; later held frames fall through to the early
    /// return further down. On a press, the order of precedence is a party frame under the mouse,
    /// then a pending aimed ability, then loot under the cursor, and finally locking or opening a
    /// menu on the hovered entity.
    /// </summary>
    void HandleLeftClick()
    {
        if (!_input.Held(GameAction.CastOrMove))
        {
            // Releasing clears both flags, so nothing else happens until a fresh press.
            _castClickHeld = false;
            _lmbInWorld = false;
            return;
        }
        if (_input.Pressed(GameAction.CastOrMove))
            _lmbInWorld = true;
        if (!_lmbInWorld) return;
        if (_input.Pressed(GameAction.CastOrMove))
        {
            // A party frame under the mouse wins over anything picked in the world behind it.
            uint? friendly = PartyFrameUnderMouse();
            if (friendly is uint f)
            {
                _castClickHeld = true;
                var d = _aimingSlot >= 0 ? AbilityDefs.Get(_client.LocalKit[_aimingSlot]) : null;
                // An ability aimed with a Friendly filter is cast straight at the clicked member.
                // If CheckReady warns and returns false, the click falls through and just locks
                // the member instead.
                if (d is { Filter: TargetFilter.Friendly } && CheckReady(_aimingSlot, d))
                {
                    int slot = _aimingSlot;
                    var member = Find(f);
                    // Aims at the member's snapshot position when Find returns one, otherwise at
                    // the current ground aim point.
                    QueueCastAt(slot, member is { } m ? m.Position.ToXna() : _aim, f);
                    // Clearing _aimingSlot leaves aiming mode, so the next click does not cast the
                    // same slot again.
                    _aimingSlot = -1;
                    return;
                }
                SnapshotEntity? tgt = Find(f);
                if (tgt is not null)
                {
                    _locked = f;
                    return;
                }

                // the member's row is still on the board but they've walked out of this zone —
                // tell the player rather than vanishing silently
                _hud.Warn("Too far away to target");
                return;
            }
        }
        // With an ability aimed and no party frame hit, the press casts at the world aim.
        // _castClickHeld is set even when the ability is not ready, and the method returns either
        // way, so the press never also locks a target.
        if (_input.Pressed(GameAction.CastOrMove) && _aimingSlot >= 0)
        {
            _castClickHeld = true;
            var def = AbilityDefs.Get(_client.LocalKit[_aimingSlot]);
            if (def != null && CheckReady(_aimingSlot, def))
            {
                QueueCast(_aimingSlot);
                _aimingSlot = -1;
                // Clearing the move goal stops click-to-move, so the character does not keep
                // walking toward an old destination after casting.
                _moveTarget = null;
            }
            return;
        }
        if (_castClickHeld || _aimingSlot >= 0 || !_input.Pressed(GameAction.CastOrMove)) return;
        // A _hovered of 0 means no entity is under the cursor; loot is only picked in that case.
        if (_hovered == 0 && _hoveredLoot != 0)
        {
            GoLoot(_hoveredLoot);
            return;
        }
        var t = Find(_hovered);
        // Clicking a player who is already locked and not hostile opens their menu; any other
        // hovered entity becomes the lock. When Find returns nothing, the lock is left unchanged.
        if (t is { } e && e.Id == _locked && e.Kind == EntityKind.Player && !HostileToMe(e))
            OpenPlayerMenu(e);
        else if (t is not null)
            _locked = t.Value.Id;
    }

    /// <summary>
    /// On the press frame this chooses a target: the hovered entity, or else the nearest hostile
    /// within 0.9 units of the aim point. Loot under the cursor wins when no entity is hovered.
    /// While the button stays held over empty ground, the aim point keeps feeding new move goals,
    /// which gives drag-to-move.
    /// </summary>
    void HandleRightClick()
    {
        if (!_input.Held(GameAction.Attack))
        {
            _rmbInWorld = false;
            _rmbOnTarget = false;
            return;
        }

        bool pressed = _input.Pressed(GameAction.Attack);
        if (pressed)
            _rmbInWorld = true;
        if (!_rmbInWorld) return;

        if (pressed)
        {
            // Assumes a target was hit; the else branch below clears the flag again. While the
            // flag is true, holding the button does not drag the move goal.
            _rmbOnTarget = true;
            if (_hovered == 0 && _hoveredLoot != 0) { GoLoot(_hoveredLoot); return; }
            uint tid = _hovered != 0 ? _hovered : NearestHostileTo(_aim, 0.9f);
            if (Find(tid) is { } t)
            {
                // Any new right click cancels a pending NPC interaction.
                _pendingInteract = 0;
                if (HostileToMe(t))
                {
                    _locked = t.Id;
                    // _pAttack is a one-shot latch that the next BuildInput sends and then clears.
                    _pAttack = true;
                    ChaseIntoReach(t.Id);
                }
                else if (t.IsNpc)
                {
                    _locked = t.Id;
                    _chaseTarget = 0;
                    RequestInteract(t.Id);
                }
                else
                {
                    _locked = t.Id;
                    _chaseTarget = 0;
                    // force: true plans the path right away, bypassing the replan throttle in
                    // SetMoveGoal.
                    SetMoveGoal(GroundAt(t.Position.ToXna()), force: true);
                }
            }
            else
            {
                // A click that hits nothing drops the chase, interaction and loot goals, so the
                // hold becomes a plain move.
                _rmbOnTarget = false;
                _chaseTarget = 0;
                _pendingInteract = 0;
                _lootTarget = 0;
                _lootSweep = false;
            }
        }

        if (_rmbOnTarget || !_aimValid) return;
        // 0.04 is a squared distance, so it means 0.2 units. While the button is held, the goal is
        // only moved when the aim drifts further than that; an aim shift of 0.15 gives 0.0225 and
        // is ignored. Only the press frame forces a replan.
        if (pressed || _moveTarget is null || Vector3.DistanceSquared(_moveTarget.Value, _aim) > 0.04f)
            SetMoveGoal(_aim, force: pressed);
    }

    /// <summary>
    /// Sets id as the chase target, which UpdateChase then follows each frame. If the target is
    /// already within reach, the chase and any path are cleared at once, so the attack goes ahead
    /// without walking.
    /// </summary>
    void ChaseIntoReach(uint id)
    {
        _chaseTarget = id;
        var t = Find(id);
        if (t is { } e && !OutOfReach(e))
        {
            _chaseTarget = 0;
            _moveTarget = null;
            _movePath = null;
        }
    }

    /// <summary>
    /// Runs each frame. The chase is dropped when the lock moves elsewhere, the target leaves the
    /// snapshot, or it dies. Once the target is in reach, all movement stops. Otherwise the goal
    /// follows the target's ground position, but is reset only after the target moves more than 1
    /// unit; the replan is forced only when there was no move goal before.
    /// </summary>
    void UpdateChase()
    {
        if (_chaseTarget == 0) return;
        if (_locked != _chaseTarget || Find(_chaseTarget) is not { } t || t.Dead)
        {
            _chaseTarget = 0;
            return;
        }
        if (!OutOfReach(t))
        {
            _chaseTarget = 0;
            _moveTarget = null;
            _movePath = null;
            return;
        }
        var goal = GroundAt(t.Position.ToXna());
        if (_moveTarget is null || Vector3.DistanceSquared(_moveTarget.Value, goal) > 1f)
            SetMoveGoal(goal, _moveTarget is null);
    }

    /// <summary>
    /// A client-side pre-check that warns and returns false for cooldown or low mana. A slot counts
    /// as cooling down while its ready tick lies more than one tick past the estimated server time.
    /// The cooldown check is skipped when there is no owner snapshot or the slot lies outside the
    /// array, and the mana check is skipped when Me has no value.
    /// </summary>
    bool CheckReady(int slot, AbilityDef def)
    {
        var o = _client.Latest?.Owner;
        if (o is { } os && slot < os.CooldownReadyTick.Length && os.CooldownReadyTick[slot] > _client.ServerTimeEstimate + 1)
        {
            _hud.Warn($"{def.Name} is on cooldown");
            return false;
        }
        if (Me is { } me && me.Mana < def.ManaCost)
        {
            _hud.Warn("Not enough mana");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Picks the cast target. Non-directed abilities send 0. Friendly abilities use FriendlyTarget.
    /// Hostile abilities use the soft target on a gamepad, and with a mouse they use the hovered
    /// entity or the nearest hostile within 1.5 units of the aim, a wider radius than the 0.9 used
    /// by right click. The result can still be 0.
    /// </summary>
    void QueueCast(int slot)
    {
        var def = AbilityDefs.Get(_client.LocalKit[slot]);
        uint target = def is not { Targeting: TargetingShape.Directed }
            ? 0
            : def.Filter == TargetFilter.Friendly
                ? FriendlyTarget(_input.Device == InputDevice.Gamepad)
                : _input.Device == InputDevice.Gamepad
                    ? _soft
                    : _hovered != 0 ? _hovered : NearestHostileTo(_aim, 1.5f);
        QueueCastAt(slot, _aim, target);
    }

    /// <summary>
    /// Latches the slot, aim and target for the next BuildInput. The target is zeroed again for
    /// non-directed abilities, whichever caller supplied it. Apart from heals and on-hit effects,
    /// the character is then made to face the aim point for 0.5 seconds through _faceAimUntil,
    /// which UpdateViews reads.
    /// </summary>
    void QueueCastAt(int slot, Vector3 aim, uint target)
    {
        var def = AbilityDefs.Get(_client.LocalKit[slot]);
        _pCast = slot;
        _pCastAim = aim;
        _pCastTarget = def is not { Targeting: TargetingShape.Directed } ? 0 : target;
        if (def?.Effect is not (AbilityEffect.Heal or AbilityEffect.OnHit))
            _faceAimUntil = _time + 0.5;
    }

    /// <summary>
    /// Measures horizontal (X, Z) distance only and requires it to be strictly below radius. Ties
    /// keep the first entity found, and the result is 0 when no living hostile other than self
    /// qualifies.
    /// </summary>
    uint NearestHostileTo(Vector3 p, float radius)
    {
        uint best = 0;
        float bd = radius;
        foreach (var e in _client.InterpolatedEntities())
        {
            if (e.Id == _client.LocalId || e.Dead) continue;
            if (!HostileToMe(e)) continue;
            float d = Vector2.Distance(new Vector2(e.Position.X, e.Position.Z), new Vector2(p.X, p.Z));
            if (d < bd) { bd = d; best = e.Id; }
        }
        return best;
    }

    /// <summary>
    /// The same scan as NearestHostileTo, but restricted to living NPCs whatever their hostility.
    /// </summary>
    uint NearestNpcTo(Vector3 p, float radius)
    {
        uint best = 0;
        float bd = radius;
        foreach (var e in _client.InterpolatedEntities())
        {
            if (e.Id == _client.LocalId || e.Dead || !e.IsNpc) continue;
            float d = Vector2.Distance(new Vector2(e.Position.X, e.Position.Z), new Vector2(p.X, p.Z));
            if (d < bd) { bd = d; best = e.Id; }
        }
        return best;
    }

    /// <summary>
    /// Candidates are living hostiles within 25 horizontal units, ordered nearest first. An empty
    /// list clears the lock.
    /// </summary>
    void CycleTarget(int dir)
    {
        var me = LocalRenderPos;
        var hostiles = _client.InterpolatedEntities()
            .Where(e => e.Id != _client.LocalId && !e.Dead && HostileToMe(e) &&
                        Vector2.Distance(new Vector2(e.Position.X, e.Position.Z), new Vector2(me.X, me.Z)) < 25f)
            .OrderBy(e => Vector2.Distance(new Vector2(e.Position.X, e.Position.Z), new Vector2(me.X, me.Z)))
            .Select(e => e.Id).ToList();
        if (hostiles.Count == 0) { _locked = 0; return; }
        // cycle by ARRAY INDEX, never by angle. Start from the locked target's index, or from
        // the edge of the list on first use.
        int at = hostiles.IndexOf(_locked);
        // When the current lock is not in the list, a forward step starts from -1 and lands on
        // index 0, the nearest; a backward step starts from 0 and lands on the last, the farthest.
        if (at < 0) at = dir > 0 ? -1 : 0;
        // The double modulo keeps negative steps in range: with 3 candidates, at = 0 and dir = -1
        // gives (-1 % 3 + 3) % 3 = 2.
        _locked = hostiles[((at + dir) % hostiles.Count + hostiles.Count) % hostiles.Count];
        // The cycled target also becomes the pinned soft target, which QueueCast uses for hostile
        // casts on a gamepad.
        _soft = _locked;
        _softPinned = true;
    }

    /// <summary>
    /// The goal and the stall tracking reset on every call, even when planning is skipped below.
    /// Steering then keeps following the old path's nodes but treats the new goal as the final
    /// point.
    /// </summary>
    void SetMoveGoal(Vector3 goal, bool force)
    {
        _moveTarget = goal;
        _moveBestDist = float.MaxValue;
        _moveStallTicks = 0;
        // replan at most every 200 ms, and not for goal jitter under 0.75 units — the aim
        // point drifts with mouse noise, and replanning on each drift made the path flicker.
        if (!force && _time - _lastPathAt < 0.2) return;
        if (!force && _movePath is not null && Vector3.DistanceSquared(goal, _plannedGoal) < 0.75f * 0.75f)
            return;
        // Resetting _replans gives each freshly planned goal the full MaxReplans budget.
        _plannedGoal = goal;
        _lastPathAt = _time;
        _replans = 0;
        Plan(goal);
    }

    /// <summary>
    /// Without a collision world the path is null, and SteerToMoveTarget heads straight for the
    /// goal. The found nodes are converted to XNA vectors, and steering restarts at the first one.
    /// </summary>
    void Plan(Vector3 goal)
    {
        var cw = _client.Collision;
        var raw = cw != null
            ? PathFinder.Find(cw, _client.Tuning, _client.Predicted.Position, goal.ToSys(), 4000)
            : null;
        _movePath = raw?.ConvertAll(static p => p.ToXna());
        _pathIndex = 0;
    }

    /// <summary>
    /// Returns a unit direction in the X/Z plane, with world Z stored in the Vector2's Y, or zero
    /// when stopping. The final leg means there is no path or the index is at the last node; the
    /// aim is then the last node, or the goal itself when no node is left.
    /// </summary>
    Vector2 SteerToMoveTarget(Vector3 goal)
    {
        var p = _client.Predicted.Position;
        bool finalLeg = _movePath == null || _pathIndex >= _movePath.Count - 1;
        var aim = _movePath != null && _pathIndex < _movePath.Count ? _movePath[_pathIndex] : goal;
        var d = new Vector2(aim.X - p.X, aim.Z - p.Z);
        float len = d.Length();
        // intermediate nodes are bends: advance to the next one once within reach
        if (!finalLeg && len <= WaypointReach)
        {
            // The recursion skips every node already within WaypointReach in one call. It ends at
            // the last node, because finalLeg is true there.
            _pathIndex++;
            _moveBestDist = float.MaxValue;
            _moveStallTicks = 0;
            return SteerToMoveTarget(goal);  // re-evaluate against the advanced aim
        }
        if (finalLeg && len <= MoveArriveRadius)
        {
            _moveTarget = null;
            _movePath = null;
            return Vector2.Zero;
        }
        // re-plan, or give up, only when progress toward the current node has stopped
        if (len < _moveBestDist - 0.05f) { _moveBestDist = len; _moveStallTicks = 0; }
        else if (++_moveStallTicks > MoveStallLimitTicks)
        {
            if (_replans < MaxReplans)
            {
                _replans++;
                Plan(goal);
                _moveBestDist = float.MaxValue;
                _moveStallTicks = 0;
                return Vector2.Zero;          // one cold frame; the new nodes steer next tick
            }
            _moveTarget = null;
            _movePath = null;
            return Vector2.Zero;
        }
        return d / len;
    }

    /// <summary>
    /// The client's tick callback: packs this tick's movement and the one-shot latches set by the
    /// input handlers into a command, then clears the latches so each fires once.
    /// </summary>
    private InputCmd BuildInput(int tick)
    {
        // Direct movement input takes precedence over path steering. It does not clear
        // _moveTarget, so steering resumes once that input stops.
        Vector2 move = _input.Move != Vector2.Zero ? CameraToWorld(_input.Move)
            : _moveTarget is { } goal ? SteerToMoveTarget(goal) : Vector2.Zero;
        // Only vectors longer than 1 are clamped; shorter analog input keeps its magnitude.
        if (move.LengthSquared() > 1f) move.Normalize();
        var cmd = new InputCmd
        {
            Tick = (uint)tick,
            Move = new System.Numerics.Vector2(move.X, move.Y),
            Yaw = _localYaw,
            Jump = _pJump,
            Stop = _pStop,
            Attack = _pAttack,
            AttackTarget = _locked,
            ReleaseTarget = _pRelease,
            Item = _pItem,
            CastSlot = (sbyte)_pCast,
            CastAim = _pCastAim.ToSys(),
            CastTarget = _pCastTarget,
        };
        // Clearing the latches here sends each action in exactly one command. The lock, cast aim
        // and cast target are left as they are; a CastSlot of -1 means no cast.
        _pJump = _pStop = _pAttack = _pRelease = false;
        _pItem = 0;
        _pCast = -1;
        return cmd;
    }

    /// <summary>
    /// Each event goes first to EventVfx and FeedbackEvent, then gets per-type text, effects and
    /// HUD output. For damage and death, A is the dealer and B the receiver.
    /// </summary>
    private void OnSimEvents(IReadOnlyList<SimEvent> events)
    {
        uint me = _client.LocalId;
        foreach (var ev in events)
        {
            EventVfx(in ev);
            FeedbackEvent(in ev);
            switch (ev.Type)
            {
                case SimEventType.Damage:
                    // Numbers are red when the local player is hit, white when the local player
                    // dealt them and dimmed grey otherwise. Numbers involving the local player are
                    // also drawn larger, at 1.05 against 0.75.
                    var dc = ev.B == me ? new Color(255, 80, 70) : ev.A == me ? Color.White : new Color(200, 200, 200) * 0.8f;
                    float ds = ev.B == me || ev.A == me ? 1.05f : 0.75f;
                    if (SettingsStore.Current.ShowDamageNumbers) _fx.FloatText(ev.Position.ToXna(), $"{ev.Value:0}", dc, ds);
                    if (_views.Get(ev.B) is { } hf) hf.HitFlash = 1f;
                    _fx.Ring(ev.Position.ToXna() - new Vector3(0, 1.8f, 0), Palette.ForAbility(ev.Ability), 0.8f, 0.25f);
                    break;
                case SimEventType.CastFailed:
                    if (ev.A != me) break;
                    // Only the local player's own failures are shown; reason codes not listed fall
                    // back to a generic warning.
                    _hud.Warn((CastFailReason)ev.Reason switch
                    {
                        CastFailReason.OutOfRange => "Out of range",
                        CastFailReason.NoLineOfSight => "No line of sight",
                        CastFailReason.OnCooldown => "Not ready",
                        CastFailReason.NotEnoughMana => "Not enough mana",
                        CastFailReason.NoTarget => "Invalid target",
                        CastFailReason.NeedsTarget => "Need a target",
                        _ => "Can't do that",
                    });
                    break;
                case SimEventType.Death:
                    string victim = NameOf(ev.B);
                    string killer = NameOf(ev.A);
                    if (ev.B == me)
                    {
                        _hud.Message($"You were killed by {killer}.", new Color(255, 110, 100));
                        // Records the killer's name and the respawn tick, which is the event tick
                        // plus PlayerRespawnTicks.
                        _death = (killer, ev.Tick + SimWorld.PlayerRespawnTicks, 0);
                    }
                    else if (ev.A == me)
                        _hud.Message($"You killed {victim}.", new Color(255, 220, 120));
                    _fx.Flash(ev.Position.ToXna(), new Color(120, 20, 20), 1.2f, 0.6f);
                    // Drops the lock when the locked entity dies.
                    if (_locked == ev.B) _locked = 0;
                    break;
                case SimEventType.Dash:
                    _fx.Flash(ev.Position.ToXna(), Palette.ForAbility(6), 1.0f, 0.3f);
                    break;
                case SimEventType.Blink:
                    _fx.Flash(ev.Position.ToXna(), Palette.ForAbility(ev.Ability), ev.Value, 0.45f);
                    _fx.Ring(ev.Position.ToXna(), Palette.ForAbility(ev.Ability), ev.Value, 0.5f);
                    break;
                case SimEventType.AreaImpact:
                    // Only the ability with id 5 draws an impact ring, sized from its definition's
                    // Radius.
                    if (ev.Ability == 5)
                        _fx.Ring(ev.Position.ToXna(), Palette.ForAbility(ev.Ability),
                            AbilityDefs.Get(ev.Ability).Radius, 0.4f);
                    break;
                case SimEventType.PortalUsed:
                    // Only portal uses with Reason 1 draw a ring.
                    if (ev.Reason == 1)
                        _fx.Ring(ev.Position.ToXna(), Palette.ForAbility(ev.Ability) * 0.8f, 0.6f, 0.3f);
                    break;
                case SimEventType.Respawn:
                    if (ev.A == me)
                        _hud.Message("You respawned in the safe zone.", new Color(140, 220, 160));
                    break;
                case SimEventType.Resource:
                    // Gains below 1 are skipped. Gains involving the local player are drawn at
                    // full brightness and size, while others are drawn at 0.75.
                    if (ev.Value < 1f) break;
                    bool mine = ev.A == me || ev.B == me;
                    _fx.FloatText(ev.Position.ToXna() + Vector3.Up * 0.3f, $"+{ev.Value:0}",
                        new Color(110, 240, 140) * (mine ? 1f : 0.75f), scale: mine ? 1f : 0.75f);
                    _fx.Ring(ev.Position.ToXna() - new Vector3(0, 1.8f, 0), new Color(110, 240, 160), 0.7f, 0.35f);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns "the world" for id 0 and "you" for the local id. Otherwise it uses the entity's name
    /// from the latest snapshot, falling back to "#id" when there is no snapshot, no match or an
    /// empty name.
    /// </summary>
    private string NameOf(uint id) => id == 0 ? "the world" : id == _client.LocalId ? "you" :
        _client.Latest?.Entities.FirstOrDefault(x => x.Id == id).Name is { Length: > 0 } n ? n : $"#{id}";

    void OnSystemMessage(string text) => _hud.Message(text, new Color(255, 220, 120));

    void OnChat(string from, string text)
    {
    }

    /// <summary>
    /// Incoming shop and dialog packets are stored in PendingShop and PendingNpcDialog.
    /// </summary>
    void OnShopOpened(StcShopOpenPacket p) => PendingShop = p;
    void OnNpcDialogOpened(StcNpcDialogPacket p) => PendingNpcDialog = p;

    /// <summary>
    /// Works out the local yaw first. While an action runs, an ability is aimed or the face-aim
    /// window is open, the character faces the locked target if the current action targets it, and
    /// the aim point otherwise. Failing that, it faces its horizontal velocity once the speed
    /// exceeds 0.5 (0.25 squared). When neither applies, the yaw is left as it is.
    /// </summary>
    void UpdateViews(float dt)
    {
        var me = Me;
        bool aiming = me is { ActionPhase: not ActionPhase.Idle } || _aimingSlot >= 0 || _time < _faceAimUntil;
        var vel = _client.Predicted.Velocity;
        if (aiming && _aimValid)
        {
            var self = LocalRenderPos;
            Vector3 tgt = _locked != 0 && me is { ActionPhase: not ActionPhase.Idle } && Find(_locked) is { } t && me.Value.ActionTarget == _locked
                ? t.Position.ToXna() : _aim;
            // The 0.04 squared threshold (0.2 units) skips turning when the target lies almost
            // under the character, where atan2 would swing wildly.
            if (Vector2.DistanceSquared(new Vector2(tgt.X, tgt.Z), new Vector2(self.X, self.Z)) > 0.04f)
                _localYaw = MathF.Atan2(tgt.X - self.X, tgt.Z - self.Z);
        }
        else if (vel.X * vel.X + vel.Z * vel.Z > 0.25f)
            _localYaw = MathF.Atan2(vel.X, vel.Z);
        // Each interpolated entity's view is touched between BeginFrame and EndFrame.
        _views.BeginFrame();
        foreach (var e in _client.InterpolatedEntities())
        {
            bool self = e.Id == _client.LocalId;
            var v = _views.Touch(e.Id, LookFor(e, self));
            // Tint priority is self, then training dummy, then monster faction, then hostile
            // player, then friendly player.
            v.Tint = self ? Palette.LocalPlayer : e.Kind == EntityKind.Dummy ? Palette.Dummy : e.Faction == Faction.Monster ? Palette.Monster : HostileToMe(e) ? Palette.HostilePlayer : Palette.FriendlyPlayer;
            // While acting, the accent takes the ability's colour; otherwise it is the tint
            // blended 60% toward white.
            v.Accent = e.ActionPhase != ActionPhase.Idle ? Palette.ForAbility(e.ActionAbility) : Color.Lerp(v.Tint, Color.White, 0.6f);
            // The local player is drawn at the predicted position and grounded state and uses the
            // yaw computed above, rather than snapshot values.
            if (self)
                // the brief aim-beat keeps the marker yaw while standing still — without this it
                // flashed back to the last travel heading the instant a cast animation finished
                v.Update(dt, LocalRenderPos, _localYaw, _client.Predicted.Grounded, e.Dead, e);
            else
                v.Update(dt, e.Position.ToXna(), e.Yaw, e.Grounded, e.Dead, e);
        }
        _views.EndFrame();
    }

    /// <summary>
    /// Unhooks the handlers attached to the client, then disposes the rendering resources; _water
    /// may be null.
    /// </summary>
    public void Dispose()
    {
        _client.SimEvents -= OnSimEvents;
        _client.InventoryChanged -= OnCharacterChanged;
        _client.SystemMessage -= OnSystemMessage;
        _client.ChatMessage -= OnChat;
        _client.LootSpawned -= OnLootSpawned;
        _client.LootRemoved -= OnLootRemoved;
        _client.ShopOpened -= OnShopOpened;
        _client.NpcDialogOpened -= OnNpcDialogOpened;
        _views.Dispose(); _cutaway.Dispose(); _vfx.Dispose(); _minimap.Dispose(); _icons.Dispose();
        _water?.Dispose();
        _props.Dispose();
        // the model cache is only disposed when this screen owns it
        if (_ownsModels) _models.Dispose();
        _terrain.Dispose();
        _sb.Dispose();
    }

    /// <summary>
    /// Indoor maps use a near-black sky and the "ember" atmosphere a reddish one; with no map
    /// loaded, the sky is OutdoorSky.
    /// </summary>
    Color Sky => _client.Map?.World.Indoor ?? false ? new(10, 11, 16)
        : IsEmber ? new(70, 44, 40) : OutdoorSky;
    bool IsEmber => _client.Map?.World.Atmosphere == "ember";

    /// <summary>
    /// When the render target has a stencil, a base pass first draws terrain, entities and water.
    /// The main pass then draws sky, terrain, props, entities and water. Afterwards the cutaway's
    /// Apply gets a callback that redraws terrain and entities with NoColor and RelayDepth,
    /// anchored 1.1 units above the local player and given the camera position. Prof.Begin labels
    /// each timed segment.
    /// </summary>
    public void Draw(GameTime gt)
    {
        Prof.Frame();
        var view = _cam.View;
        var proj = _cam.Projection;
        float now = (float)gt.TotalGameTime.TotalSeconds;
        bool cutaway = _cutaway.TargetHasStencil();
        if (cutaway)
        {
            Prof.Begin("cutaway-base");
            _cutaway.BeginBase(Sky);
            _terrain.Draw(_gd, view, proj);
            _views.Draw(view, proj, _prims, p => GroundUnder(p), LocalRenderPos);
            _water?.Draw(_gd, view, proj, now, _terrain.Light);
            _cutaway.EndBase();
        }
        // The main pass clears to the same sky colour the base pass used.
        _gd.Clear(Sky);
        DrawSky();
        Prof.Begin("terrain");
        _terrain.Draw(_gd, view, proj);
        Prof.Begin("props");
        _props.Draw(_gd, view, proj, _terrain.Light);
        Prof.Begin("entities");
        _views.Draw(view, proj, _prims, p => GroundUnder(p));
        Prof.Begin("water");
        _water?.Draw(_gd, view, proj, now, _terrain.Light);
        Prof.Begin("cutaway");
        if (cutaway)
        {
            var anchor = LocalRenderPos + new Vector3(0, 1.1f, 0);
            _cutaway.Apply(view, proj, anchor, _cam.Position, () =>
            {
                _terrain.Draw(_gd, view, proj, OccluderCutaway.NoColor, OccluderCutaway.RelayDepth);
                _views.Draw(view, proj, _prims, p => GroundUnder(p), LocalRenderPos, OccluderCutaway.NoColor, OccluderCutaway.RelayDepth);
            });
        }
        Prof.Begin("rings");
        DrawRings();
        Prof.Begin("telegraphs");
        DrawTelegraphs();
        Prof.Begin("projectiles");
        DrawProjectiles();
        DrawAimIndicator();
        Prof.Begin("loot");
        DrawLootDrops();
        Prof.Begin("portals");
        DrawPortals();
        Prof.Begin("fxworld");
        _fx.DrawWorld(_prims);
        if (_showDebug) DrawDebug();
        Prof.Begin("flush");
        // Rings, telegraphs, projectiles, the aim indicator, loot, portals and world effects all
        // queue into _prims, so they must be drawn before this single flush.
        _prims.Flush(view, proj);
        Prof.Begin("vfx");
        _vfx.Draw(view, proj);
        Prof.Begin("screen");
        // The screen overlay is drawn last, so it sits on top of the world.
        DrawScreen();
    }

    /// <summary>
    /// The side is a fifth of the viewport height, clamped to 150–260 pixels, with a 12 pixel
    /// margin from the top-right corner. At a height of 1080 that gives 216, placed at x = width −
    /// 228.
    /// </summary>
    static Rectangle MinimapRect(Viewport vp)
    {
        int size = System.Math.Clamp(vp.Height / 5, 150, 260);
        return new Rectangle(vp.Width - size - 12, 12, size, size);
    }
}
