/*
 * Draws the gameplay screen's world overlays: minimap markers, dungeon portals and their labels,
 * loot drops, the sky backdrop, selection and target rings, enemy cast telegraphs, projectiles and
 * the local player's aim preview. Entity data comes from the client's interpolated entities and
 * predicted local position. 3D shapes go through _prims, while text and the minimap go through _sb
 * and _hud. The methods share two cached pieces of state: _portalLabels, which is filled lazily
 * per zone and level, and _skyTex, which is created on first use. DrawSky opens and closes its own
 * sprite batch.
 */
using Cross_platform.Game.Capture;
using Cross_platform.Game.Camera;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.World;

namespace Cross_platform.Game.Gameplay;

public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    void DrawMinimap(Viewport vp)
    {
        // Markers are collected in world space and handed to the minimap together with the local
        // render position and camera yaw, so this method never converts them to screen coordinates
        // itself.
        var area = MinimapRect(vp);
        var markers = new List<Minimap.Marker>();
        {
            // Quest areas set Area instead of Size, so their marker is sized by the world radius
            // rather than by a fixed dot size.
            foreach (var (pos, radius, _) in QuestAreas())
                markers.Add(new Minimap.Marker { World = pos, Color = new Color(255, 214, 110), Area = radius });
        }
        foreach (var e in _client.InterpolatedEntities())
        {
            // The local player is skipped here because it gets its own marker at the end, built
            // from LocalRenderPos and carrying its facing.
            if (e.Dead || e.Id == _client.LocalId) continue;
            Color col;
            if (e.IsNpc)
            {
                var mk = MarkerFor(e);
                // An NPC that offers a quest or has one in progress gets a gold dot of size 8. Any
                // other NPC gets a green dot of size 5.
                bool quest = mk is NpcMarker.Available or NpcMarker.InProgress;
                markers.Add(new Minimap.Marker
                {
                    World = VecConv.ToXna(e.Position),
                    Color = quest ? Hud.QuestGold : new Color(150, 230, 150),
                    Size = quest ? 8f : 5f,
                });
            }
            else
            {
                // The colour is picked in order: projectiles first, then hostiles, then everything
                // else in blue. An entity that is both a projectile and hostile is therefore drawn
                // as a projectile.
                col = e.Kind == EntityKind.Projectile ? new Color(230, 200, 90)
                    : HostileToMe(e) ? new Color(230, 70, 60)
                    : new Color(110, 170, 240);
                markers.Add(new Minimap.Marker { World = VecConv.ToXna(e.Position), Color = col, Size = e.Kind == EntityKind.Player ? 6f : 4f });
            }
        }
        foreach (var d in _lootDrops.Values)
            markers.Add(new Minimap.Marker { World = new Vector3(d.PosX, d.PosY, d.PosZ), Color = RarityColor(d.Rarity), Size = 5f });
        markers.Add(new Minimap.Marker { World = LocalRenderPos, Color = new Color(255, 215, 120), Size = 12f, Yaw = _localYaw });

        // The HUD's minimap alpha fades both the map and the area label beneath it, so the two
        // always appear and disappear together.
        float alpha = _hud.MinimapAlpha;
        _minimap.Alpha = alpha;
        _minimap.Draw(_sb, area, LocalRenderPos, 40f, markers, _cam.Yaw);
        // The area name is drawn centred 14 pixels below the minimap's bottom edge.
        _hud.Centered(_sb, CurrentArea().ToUpperInvariant(),
            new Vector2(area.Center.X, area.Bottom + 14), new Color(235, 225, 200) * alpha, 0.6f);
    }

    void DrawPortals()
    {
        var w = _client.Map?.World;
        // With no map loaded, no portals are drawn.
        if (w is null) return;
        float t = (float)_time;
        foreach (var p in w.DungeonEntrances)
        {
            if (!NearView(VecConv.ToXna(p.Position))) continue;
            var at = VecConv.ToXna(p.Position) + new Vector3(0, 0.05f, 0);
            var col = PortalColor(p);
            // Three rings are stacked 0.35 apart, shrinking and dimming with height: radii 1.6,
            // 1.25 and 0.9 at strength 0.8, 0.6 and 0.4. Each bobs with a phase offset of i, so
            // they ripple instead of moving together.
            for (int i = 0; i < 3; i++)
                _prims.Ring(at + new Vector3(0, i * 0.35f + 0.15f * MathF.Sin(t * 2f + i), 0), 1.6f - i * 0.35f, 0.07f, col * (0.8f - i * 0.2f));
            _prims.Beam(at, at + new Vector3(0, 3.2f, 0), 0.5f + 0.08f * MathF.Sin(t * 3f), col * 0.35f);
        }
    }
    /// <summary>
    /// Squared distances are compared so no square root is needed. A point exactly at ViewRadius
    /// counts as out of view.
    /// </summary>
    bool NearView(Vector3 at) => Vector3.DistanceSquared(at, LocalRenderPos) < ViewRadius * ViewRadius;
    static Color PortalColor(DungeonEntranceSpawn p)
        => p.TargetZoneId == "sunken_crypt" ? new Color(120, 190, 255) : new Color(180, 255, 200);

    string PortalLabel(DungeonEntranceSpawn p)
    {
        // Labels are cached per target zone and minimum level, so MapRegistry.Load runs only on
        // the first request for each pair.
        var key = (p.TargetZoneId, p.MinLevel);
        if (_portalLabels.TryGetValue(key, out var l)) return l;

        var loaded = MapRegistry.Load(p.TargetZoneId);
        // If the target zone has spawns and MinLevel is above 0, the label names the zone and the
        // level, for example "Sunken crypt (level 5+)". Otherwise it reads "Exit to …".
        l = loaded.World.Spawns.Count > 0 && p.MinLevel > 0
            ? $"{Cap(loaded.World.DisplayName)} (level {p.MinLevel}+)"
            : "Exit to " + Cap(loaded.World.DisplayName);
        return _portalLabels[key] = l;
    }
    /// <summary>
    /// A leading "the " is dropped and the next letter is capitalised, so "the sunken crypt"
    /// becomes "Sunken crypt". Any other non-empty string only has its first letter capitalised,
    /// and an empty string is returned unchanged.
    /// </summary>
    static string Cap(string s) => s.StartsWith("the ") ? char.ToUpper(s[4]) + s[5..] : s.Length > 0 ? char.ToUpper(s[0]) + s[1..] : s;

    void DrawPortalLabels()
    {
        var w = _client.Map?.World;
        if (w is null) return;
        foreach (var p in w.DungeonEntrances)
        {
            // The label is anchored 3.6 above the portal, just over the 3.2-high beam. It is
            // skipped when WorldToScreen returns null or when the player is 35 or more units away,
            // a limit separate from ViewRadius.
            var sp = _cam.WorldToScreen(VecConv.ToXna(p.Position) + new Vector3(0, 3.6f, 0), _gd.Viewport);
            if (sp is { } s && Vector3.Distance(VecConv.ToXna(p.Position), LocalRenderPos) < 35f)
                _hud.Centered(_sb, PortalLabel(p).ToUpperInvariant(), s, PortalColor(p), 0.7f);
        }
    }

    void DrawLootDrops()
    {
        float t = (float)_time;
        foreach (var d in _lootDrops.Values)
        {
            var at = new Vector3(d.PosX, d.PosY, d.PosZ);
            if (!NearView(at)) continue;
            var col = RarityColor(d.Rarity);
            // DropId serves as the phase of the bob, so neighbouring drops don't bounce in unison.
            // The gem hovers at 0.5 ± 0.08 above the ground.
            _prims.Gem(at + new Vector3(0, 0.5f + MathF.Sin(t * 2.5f + d.DropId) * 0.08f, 0), 0.22f, col);
            _prims.Ring(at, 0.5f, 0.05f, col * 0.6f);
            // Only drops above Common get a light beam. Its height grows by 0.4 per step of the
            // rarity's underlying value, and its strength flickers between 0.35 and 0.55.
            if (d.Rarity > ItemRarity.Common)
                _prims.Beam(at, at + new Vector3(0, 2.6f + (int)d.Rarity * 0.4f, 0), 0.05f, col * (0.45f + 0.1f * MathF.Sin(t * 3f + d.DropId)));
        }
    }

    /// <summary>
    /// Common and any rarity not listed here fall back to white.
    /// </summary>
    static Color RarityColor(ItemRarity r) => r switch
    {
        ItemRarity.Uncommon => new Color(110, 220, 120),
        ItemRarity.Rare => new Color(110, 170, 255),
        ItemRarity.Epic => new Color(200, 120, 255),
        ItemRarity.Legendary => Color.Gold,
        _ => Color.White,
    };

    SnapshotEntity? NearestBoss()
    {
        SnapshotEntity? nearest = null;
        // Starting best at LabelRange means a boss at or beyond that horizontal distance is never
        // returned. With no living boss in range, the result is null.
        float best = LabelRange;
        foreach (var e in _client.InterpolatedEntities())
        {
            if (!e.IsBoss || e.Dead) continue;
            float d = SimWorld.HorizontalDistance(e.Position, _client.Predicted.Position);
            if (d < best) { best = d; nearest = e; }
        }
        return nearest;
    }

    void DrawSky()
    {
        // Indoor maps get no sky. When no map is loaded, the comparison with true fails, so the
        // sky is still drawn.
        if (_client.Map?.World.Indoor == true) return;
        if (_skyTex is null)
        {
            // The texture is a 1×4 strip built once; the palette is chosen by IsEmber at that
            // moment. Stretched over the screen with LinearClamp sampling, the four rows blend
            // into a vertical gradient.
            _skyTex = new Texture2D(_gd, 1, 4);
            _skyTex.SetData(IsEmber
                ? new[] { new Color(48, 30, 32), new Color(96, 52, 40), new Color(150, 88, 58), new Color(168, 104, 70) }
                : new[] { new Color(92, 132, 182), new Color(140, 176, 210), new Color(186, 206, 222), new Color(196, 212, 222) });
        }
        var vp = _gd.Viewport;
        // The batch draws opaque and without a depth test, so the full-screen quad paints over
        // anything drawn earlier in the frame.
        _sb.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
        _sb.Draw(_skyTex, new Rectangle(0, 0, vp.Width, vp.Height), Color.White);
        _sb.End();
    }

    void DrawRings()
    {
        var feet = LocalRenderPos;
        _prims.Ring(feet, 0.55f, 0.06f, Palette.LocalPlayer * 0.7f);
        if (_moveTarget is { } t)
        {
            // The move-target ring pulses between radius 0.19 and 0.31.
            float pulse = 0.25f + 0.06f * MathF.Sin((float)_time * 8f);
            _prims.Ring(t, pulse, 0.05f, Palette.LocalPlayer * 0.8f, 24);
            // Path dots run from the current _pathIndex up to the second-to-last waypoint, since
            // the final point already carries the target ring.
            if (_movePath is not null)
                for (int i = _pathIndex; i < _movePath.Count - 1; i++)
                    _prims.Disc(_movePath[i], 0.09f, Palette.LocalPlayer * 0.6f, 10);
        }

        // While ShowRanges is held, a ring shows the range of kit slot 0, or 2 if that ability is
        // not defined.
        if (_input.Held(GameAction.ShowRanges))
            _prims.Ring(feet, AbilityDefs.Get(_client.LocalKit[0])?.Range ?? 2f, 0.06f, Color.White * 0.5f, 96);

        // The attack target comes from the latest snapshot's owner data. With no snapshot or
        // owner, the id is 0.
        uint target = _client.Latest?.Owner is { } o ? o.AttackTarget : 0u;
        if (Find(target) is { } tgt && !tgt.Dead)
        {
            var tp = VecConv.ToXna(tgt.Position);
            var col = LineOfSightTo(tgt) ? Palette.AttackRing : Color.Gray;
            // When the target is out of reach, a ring marks the player's own attack range and the
            // target's colour pulses between 0.25 and 0.85 strength.
            if (OutOfAttackRange(tgt))
            {
                _prims.Ring(feet, AttackRange, 0.05f, col * 0.35f, 96);
                col *= 0.55f + 0.3f * MathF.Sin((float)_time * 7f);
            }
            const float rr = 0.8f;

            _prims.Ring(tp, rr, 0.16f, col, 48);
            // Four discs orbit at radius 1.12 (0.8 + 0.32), a quarter turn apart, rotating at 1.6
            // radians per second.
            float rot = (float)_time * 1.6f;
            for (int i = 0; i < 4; i++)
            {
                float a = rot + i * MathF.PI / 2f;
                _prims.Disc(tp + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * (rr + 0.32f), 0.12f, col, 10);
            }
            _prims.Ring(tp, rr, 0.06f, col * 0.7f, 32, true);
        }
        // Rings follow a priority: attack target, then locked, then hovered, then soft target.
        // Each lower ring is skipped when its id matches a higher one, so an entity never gets two
        // ring styles at once.
        if (_locked != target && Find(_locked) is { } lk)
        {
            var c = HostileToMe(lk) ? Palette.HostileRing : lk.IsNpc ? Palette.NeutralRing : Palette.FriendlyRing;
            if (!LineOfSightTo(lk)) c = Color.Gray;
            _prims.Ring(VecConv.ToXna(lk.Position), 0.75f, 0.09f, c * 0.9f);
            _prims.Ring(VecConv.ToXna(lk.Position), 0.75f, 0.04f, c * 0.5f, 32, true);
        }
        if (_hovered != 0 && _hovered != _locked && _hovered != target && Find(_hovered) is { } hv)
            _prims.Ring(VecConv.ToXna(hv.Position), 0.7f, 0.035f,
                (HostileToMe(hv) ? Palette.HostileRing : hv.IsNpc ? Palette.NeutralRing : Palette.FriendlyRing) * 0.5f);
        if (_soft != 0 && _soft != _locked && _soft != target && _soft != _hovered && Find(_soft) is { } soft)
        {
            float pulse = 0.55f + 0.2f * MathF.Sin((float)_time * 6f);
            var c = HostileToMe(soft) ? Palette.HostileRing : soft.IsNpc ? Palette.NeutralRing : Palette.FriendlyRing;
            _prims.Ring(VecConv.ToXna(soft.Position), 0.75f, 0.08f, c * pulse);
        }
        // Only on gamepad, and only when nothing is hovered, the nearest NPC within 2.5 of the
        // feet gets a faint ring. If none is found, the search widens to 3.
        if (_hovered == 0 && _input.Device == InputDevice.Gamepad)
        {
            var npc = NearestNpcTo(_input.Device == InputDevice.Gamepad ? feet : _aim, 2.5f);
            if (npc == 0) npc = NearestNpcTo(feet, 3f);
            if (npc != 0 && Find(npc) is { } s)
                _prims.Ring(VecConv.ToXna(s.Position), 0.7f, 0.05f, Palette.NeutralRing * 0.5f);
        }
    }

    float AttackRange
    {
        get
        {
            var a = AbilityDefs.Get(_client.LocalKit[0]);
            // Melee abilities get 0.7 extra units of slack. For example, a melee Range of 2 gives
            // an AttackRange of 2.7. If slot 0 has no ability, the value is 2.
            return a is null ? 2f : a.Range + (a.IsMelee ? 0.7f : 0f);
        }
    }
    bool OutOfAttackRange(SnapshotEntity t)
    {
        // This is true only for a living, hostile entity that is the current attack target and
        // lies beyond reach.
        if (t.Dead || !HostileToMe(t)) return false;
        uint? cur = _client.Latest?.Owner is { } o ? o.AttackTarget : null;
        return cur == t.Id && OutOfReach(t);
    }
    bool OutOfReach(SnapshotEntity t)
    {
        var a = AbilityDefs.Get(_client.LocalKit[0]);
        if (a is null) return false;
        var me = _client.Predicted.Position;
        // Distance is measured on the horizontal XZ plane only. For melee, both body radii are
        // subtracted so the test runs edge to edge. For example, a centre distance of 3 with radii
        // of 0.5 and 0.5 leaves 2, which is not out of reach at Range 2.
        float d = new Vector2(t.Position.X - me.X, t.Position.Z - me.Z).Length();
        if (a.IsMelee) d -= Archetypes.BodyRadius(ArchetypeOf(_client.LocalId)) + Archetypes.BodyRadius(t.Archetype);
        return d > a.Range;
    }
    /// <summary>
    /// When the entity is not found, archetype 0 is used.
    /// </summary>
    ushort ArchetypeOf(uint id) => Find(id) is { } e ? e.Archetype : (ushort)0;

    bool LineOfSightTo(SnapshotEntity t)
    {
        var me = _client.Predicted.Position;
        var eye = me + new System.Numerics.Vector3(0f, 1.5f, 0f);
        float max = System.MathF.Max(me.Y, t.Position.Y) + 2.2f;
        // Sight is traced from an eye 1.5 above the player to two heights on the target, 1.1 and
        // 1.6, and either clear segment is enough. The max argument is the higher of the two Y
        // values plus 2.2.
        return _client.Collision.SegmentClear(eye, t.Position + new System.Numerics.Vector3(0f, 1.1f, 0f), max)
            || _client.Collision.SegmentClear(eye, t.Position + new System.Numerics.Vector3(0f, 1.6f, 0f), max);
    }

    void DrawTelegraphs()
    {
        foreach (var e in _client.InterpolatedEntities())
        {
            // Telegraphs show only during the cast-point phase and only for abilities that are not
            // basic attacks.
            if (e.ActionPhase != ActionPhase.CastPoint) continue;
            var a = AbilityDefs.Get(e.ActionAbility);
            if (a is null || a.IsAttack) continue;
            var col = Palette.ForAbility(a.Id);
            if (a.Targeting == Targeting.Ground && a.Radius > 0)
            {
                // The ground circle uses the same ClampPointAim as the simulation, so it sits
                // where the cast will actually land.
                var center = VecConv.ToXna(SimWorld.ClampPointAim(_client.Collision, e.Position, e.ActionAim, a.Range));
                _prims.Ring(center, a.Radius, 0.1f, col * 0.7f);
            }
            else if (a.Targeting == Targeting.SelfAoE && a.Radius > 0 && a.Damage > 0)
            {
                // Fill is the elapsed ticks divided by CastPointTicks, clamped to 0..1. For
                // example, 5 of 10 ticks gives a disc at half the radius. Max(1, …) keeps a zero
                // tick count from dividing by zero.
                float fill = Math.Clamp((float)((_client.RenderServerTime - e.ActionStartTick) / Math.Max(1, a.CastPointTicks)), 0f, 1f);
                var center = VecConv.ToXna(e.Position);
                _prims.Ring(center, a.Radius, 0.12f, col * 0.8f, 64);
                _prims.Disc(center, a.Radius * fill, col * 0.22f, 48);
            }
            else if (a.Targeting == Targeting.Skillshot && e.Faction == Faction.Monster)
            {
                var from = VecConv.ToXna(e.Position);
                var d = new Vector2(e.ActionAim.X - from.X, e.ActionAim.Z - from.Z);
                // An aim point on the caster's position has no direction, so no ribbon is drawn.
                // The ribbon is the projectile's diameter plus 0.4 wide; the default radius of 0.3
                // gives 1.0.
                if (d.LengthSquared() > 0.001f)
                {
                    d.Normalize();
                    var to = from + new Vector3(d.X, 0f, d.Y) * a.Range;
                    _prims.GroundRibbon(from, to, (a.Projectile?.Radius ?? 0.3f) * 2f + 0.4f, new Color(255, 60, 40) * 0.25f, 24);
                }
            }
        }
    }

    void DrawProjectiles()
    {
        double now = _client.RenderServerTime;
        foreach (var p in _client.InterpolatedProjectiles())
        {
            var pos = VecConv.ToXna(p.Position);
            var dir = VecConv.ToXna(p.Direction);
            var col = Palette.ForAbility(p.Ability);
            // Projectile kinds not handled below are not drawn.
            switch (p.Kind)
            {
                case ProjectileKind.Volley:
                    _prims.Gem(pos, 0.1f, Color.White);
                    _prims.Beam(pos - dir * 0.7f, pos, 0.08f, col * 0.6f);
                    break;
                case ProjectileKind.Skillshot:
                    _prims.Gem(pos, 0.2f, Color.White);
                    break;
                case ProjectileKind.Wall:
                    var face = new Vector3(dir.X, 0f, dir.Z);
                    // The direction is flattened onto the ground. The ribbon runs from 0.7 behind
                    // to 0.15 ahead, and a cross beam spans the perpendicular (-z, x) at height
                    // 0.3.
                    _prims.GroundRibbon(pos - face * 0.7f, pos + face * 0.15f, p.Radius * 2f, col * 0.75f, 4);
                    var side = new Vector3(-face.Z, 0f, face.X) * p.Radius;
                    _prims.Beam(pos - side + Vector3.Up * 0.3f, pos + side + Vector3.Up * 0.3f, 0.5f, col * 0.6f);
                    break;
                case ProjectileKind.Delayed:
                    var def = AbilityDefs.Get(p.Ability);
                    // The window is the ability's delay in ticks, at least 1. Fill reaches 1 at
                    // the detonation tick: with a window of 20 and 5 ticks left, fill is 0.75. The
                    // gem descends from 9.3 up, and 1.5 units off in -X and -Z, down to 0.3 above
                    // the centre.
                    float win = MathF.Max(1f, Sim.Core.SimConfig.Ticks(def?.Delay ?? 1f));
                    float fill = (float)Math.Clamp(1.0 - (p.DetonateTick - now) / win, 0, 1);
                    _prims.Disc(pos, p.Radius * fill, col * 0.28f, 40);
                    _prims.Ring(pos, p.Radius, 0.12f, col * 0.85f, 48);
                    _prims.Gem(pos + Vector3.Up * (9f * (1f - fill) + 0.3f) + new Vector3(-1.5f, 0, -1.5f) * (1f - fill), 0.45f, new Color(90, 60, 50));
                    break;
            }
        }
    }

    void DrawAimIndicator()
    {
        if (_aimingSlot < 0 || !_aimValid) return;
        // Nothing is drawn without a chosen slot and a valid aim, or when the slot was armed by
        // holding the button without precision aiming.
        if (_armedByHold && !GamepadPrecisionAiming) return;
        var ability = AbilityDefs.Get(_client.LocalKit[_aimingSlot]);
        if (ability is null) return;

        var me = _client.Predicted.Position;
        var origin = VecConv.ToXna(me);
        var col = Palette.ForAbility(ability.Id);

        if (ability.Range > 0) _prims.Ring(origin, ability.Range, 0.05f, col * 0.35f, 96);

        switch (ability.Targeting)
        {
            case Targeting.Skillshot:
                if (ability.Projectile is { Kind: ProjectileKind.Volley } line)
                {
                    var start = new System.Numerics.Vector3(me.X, me.Y + 1.1f, me.Z);
                    var dir = SimWorld.SkillshotDirection(start, VecConv.ToSys(_aim));
                    float blockLen = line.MaxRange;
                    // The line starts at chest height, 1.1 up, and is cut at the first collision
                    // within MaxRange. A red ring then marks the blocking point.
                    bool blocked = _client.Collision.RayCast(start, dir, blockLen, out var blockHit);
                    if (blocked) blockLen = blockHit.Distance;
                    var end = start + dir * blockLen;
                    _prims.Beam(VecConv.ToXna(start), VecConv.ToXna(end), line.Radius * 2f, col * 0.45f);
                    _prims.GroundRibbon(origin, new Vector3(end.X, origin.Y, end.Z), line.Radius * 2f, col * 0.18f, 16);
                    if (blocked) _prims.Ring(VecConv.ToXna(end), 0.3f, 0.08f, new Color(255, 80, 60), 16, true);
                }
                else if (ability.Projectile is { Kind: ProjectileKind.Wall } cone)
                {
                    // If the aim sits on the player, there is no direction and nothing is drawn.
                    var dir2 = new Vector2(_aim.X - origin.X, _aim.Z - origin.Z);
                    if (dir2.LengthSquared() >= 0.0001f)
                    {
                        dir2.Normalize();
                        var end = origin + new Vector3(dir2.X, 0f, dir2.Y) * cone.MaxRange;
                        _prims.GroundRibbon(origin, end, cone.Radius * 2f, col * 0.3f, 32);
                    }
                }
                else if (ability.Projectile is null)
                {
                    var dir2 = new Vector2(_aim.X - origin.X, _aim.Z - origin.Z);
                    if (dir2.LengthSquared() >= 0.0001f)
                    {
                        dir2.Normalize();
                        _prims.GroundRibbon(origin, origin + new Vector3(dir2.X, 0f, dir2.Y) * ability.Range, 1f, col * 0.3f, 24);
                    }
                }
                break;
            case Targeting.SelfAoE:
                if (ability.Radius > 0) _prims.Ring(origin, ability.Radius, 0.1f, col * 0.7f, 64);
                break;
            case Targeting.Ground:
                // A dash previews only the landing spot FindBlinkLanding accepts. If no landing is
                // found, only the range ring is shown.
                if (ability.Effect == AbilityEffect.Dash)
                {
                    var want = SimWorld.ClampPointAim(_client.Collision, me, VecConv.ToSys(_aim), ability.Range);
                    if (SimWorld.FindBlinkLanding(_client.Collision, _client.Tuning, me, want, out var land))
                    {
                        _prims.Ring(VecConv.ToXna(land), 0.5f, 0.1f, col, 48);
                        _prims.Beam(origin + Vector3.Up * 0.2f, VecConv.ToXna(land) + Vector3.Up * 0.2f, 0.05f, col * 0.4f);
                    }
                }
                else
                {
                    var center = VecConv.ToXna(SimWorld.ClampPointAim(_client.Collision, me, VecConv.ToSys(_aim), ability.Range));
                    _prims.Disc(center, ability.Radius, col * 0.22f, 40);
                    _prims.Ring(center, ability.Radius, 0.08f, col * 0.8f, 48);
                }
                break;
        }
    }
}
