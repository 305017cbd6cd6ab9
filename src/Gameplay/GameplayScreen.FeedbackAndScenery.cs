using System;
using System.Collections.Generic;
using System.Linq;
using Cross_platform.Game;
using Cross_platform.Game.Assets;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Packets;
using Cross_platform.Shared.Protocol;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Gameplay;

public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    private void DrawDebug()
    {
        // The whole server world, from ground-truth snapshots — the same dots any
        // client renders third-person.
        foreach (var e in _client.InterpolatedEntities())
            _prims.Column(e.Position.ToXna(), 0.45f, 1.8f, Color.Lime * 0.15f, 12);

        // Red ring at the predicted local position; the lime columns above are server positions,
        // so a gap shows prediction drift.
        if (Me is { } me)
            _prims.Ring(me.Position.ToXna(), 0.4f, 0.05f, Color.Red * 0.8f);
        // Beam colour shows line of sight to the locked target: lime if clear, red if blocked.
        if (_locked != 0 && Find(_locked) is { } t)
            _prims.Beam(LocalRenderPos + Vector3.Up * 1.5f,
                t.Position.ToXna() + Vector3.Up * 1.1f,
                0.04f, LineOfSightTo(t) ? Color.Lime * 0.6f : Color.Red * 0.6f);
    }

    // ---------------------------------------------------------------- screen
    private void DrawScreen()
    {
        var vp = _gd.Viewport;
        _sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);

        double now = _client.RenderServerTime;
        // Overhead bars for what's around you — yours, party members', hostiles'.
        foreach (var e in _client.InterpolatedEntities())
        {
            bool mine = e.Id == _client.LocalId;
            // Your own bar follows the locally rendered position, not the server one, so it
            // doesn't lag behind your predicted movement.
            var head = (mine ? LocalRenderPos : e.Position.ToXna()) + new Vector3(0, 2.15f, 0);
            // Entities that don't project onto the screen (for example behind the camera) get no
            // bar.
            if (_cam.WorldToScreen(head, vp) is not { } sp) continue;
            _hud.Overhead(_sb, sp, e, e.Id == _locked, mine, !mine && HostileToMe(e),
                mine ? _client.ServerTimeEstimate : now, e.IsNpc ? MarkerFor(e) : NpcMarker.None);
        }
        _fx.DrawScreen(_sb, _font, _cam, vp);
        DrawLootLabels();
        DrawPortalLabels();
        if (Find(_locked) is { } reachMarker && OutOfAttackRange(reachMarker)
            && _cam.WorldToScreen(reachMarker.Position.ToXna() + new Vector3(0, 2.9f, 0), vp) is { } oorSp)
            _hud.Centered(_sb, "OUT OF RANGE", oorSp, Palette.AttackRing, 0.6f);

        var model = new Hud.Model
        {
            Me = Me,
            CooldownReadyTick = _client.Latest?.Owner?.CooldownReadyTick ?? Array.Empty<int>(),
            Kit = _client.LocalKit,
            Owner = _client.Latest?.Owner,
            Icon = id =>
            {
                var a = AbilityDefs.Get(id);
                return a == null ? null : _icons.Get(a.Name, Palette.ForAbility(id));
            },
            HealthIcon = _icons.Get("Health Potion", new Color(220, 60, 70)),
            ManaIcon = _icons.Get("Mana Potion", new Color(70, 110, 240)),
            Boss = NearestBoss(),
            ServerTime = _client.ServerTimeEstimate,
            AimingSlot = _aimingSlot, Input = _input, ShowHelp = _showHelp, ShowDebug = _showDebug,
            Quests = TrackedQuests(), BagHeals = BagDrinks(false), BagManas = BagDrinks(true),
            Party = _previewParty ?? _client.PartyRoster.Where(p => p.EntityId != _client.LocalId).ToList(),
            DeathBy = _death.killer, DeathXpLost = _death.xp,
            RespawnIn = (float)Math.Max(0, (_death.until - _client.ServerTimeEstimate) / SimConfig.TickRate),
            // No cursor to show when nobody's holding a mouse — a stray click would confirm an
            // aim from somewhere that has nothing to do with where the shot is going.
            Mouse = CaptureMode || _input.Device != InputDevice.KeyboardMouse ? null : _input.MousePosition,
            // The tracker's anchor sits below the minimap.
            TrackerTop = MinimapRect(vp).Bottom + 32,
            MinimapRect = Rectangle.Union(MinimapRect(vp),
                new(MinimapRect(vp).X, MinimapRect(vp).Bottom, MinimapRect(vp).Width, 24)),
            // Recent combat or movement counts as busy.
            Busy = _combatAge < 5f
                || new Vector2(_client.Predicted.Velocity.X, _client.Predicted.Velocity.Z).Length() > 0.5f,
            NetLine = $"{_fps:0} fps   rtt {_client.RoundTripMs} ms   lead {_client.InputLead}"
                      + $"   corrections {_client.Corrections}   resyncs {_client.Resyncs}   tick {_client.ClientTick}",
        };
        // A hard lock wins; on a gamepad the soft target fills in when nothing is locked.
        if (Find(_locked) is { } locked) model.Target = locked;
        else if (_input.Device == InputDevice.Gamepad && Find(_soft) is { } soft) model.Target = soft;
        if (model.Target is { } tgt)
        {
            // Pending means the shown target is only the soft one, not yet locked.
            model.TargetPending = _locked == 0;
            model.TargetInSight = LineOfSightTo(tgt);
            model.TargetDistance = SimWorld.HorizontalDistance(_client.Predicted.Position, tgt.Position);
        }
        // Zone flags are left unset when no map has loaded.
        if (_client.Map != null)
        {
            model.InSafeZone = _client.Map.Zones.IsIn(_client.Predicted.Position, ZoneKind.Safe);
            model.InArena = _client.Map.Zones.IsIn(_client.Predicted.Position, ZoneKind.Arena);
        }
        _hud.Draw(_sb, vp, model);
        DrawMinimap(vp);
        _sb.End();
        // Closes a profiling section; it must pair with a matching Prof begin for this frame.
        Prof.End();
    }

    // ---------------------------------------------------------------- ICaptureContext
    public bool WantsEscape => _aimingSlot >= 0 || _locked != 0;

    // ------------------------------------------------------------------ feedback

    // Audio is an optional extra: if the device is missing or the content wasn't
    // generated, everything still works in silence.
    private static AudioSystem? Audio => AudioSystem.Instance;

    /// <summary>A sound suited to what was just cast — attack school if it's a weapon swing,
    /// fire/frost/arcane for spells, one for each movement move.</summary>
    private static string CastCue(AbilityDef def)
    {
        // Matching is by substring in a fixed order, so the first hit wins: a name with both
        // "fire" and "arrow" plays the fire cue.
        var n = def.Name.ToLowerInvariant();
        if (n.Contains("fire") || n.Contains("meteor") || n.Contains("blood")) return "cast_fire";
        if (n.Contains("frost") || n.Contains("nova") || n.Contains("chill")) return "cast_frost";
        if (n.Contains("blink") || n.Contains("fade")) return "blink";
        // Projectile attacks not caught by a school above: arrows sound like bows, anything else
        // like arcane.
        if (def.IsAttack && def.Projectile != null) return n.Contains("arrow") ? "arrow_shoot" : "cast_arcane";
        if (n.Contains("arrow") || n.Contains("shot") || n.Contains("rain")) return "arrow_shoot";
        if (n.Contains("cleave") || n.Contains("bash") || n.Contains("leap") || n.Contains("charge") || n.Contains("cleaver"))
            return "swing_heavy";
        // Any remaining attack falls back to a light swing; non-attacks with no match fall through
        // to arcane.
        if (def.IsAttack || n.Contains("slash") || n.Contains("claw") || n.Contains("bite")) return "swing";
        return "cast_arcane";
    }

    private void FeedbackEvent(in SimEvent e)
    {
        switch (e.Type)
        {
            case SimEventType.AbilityUsed when AbilityDefs.Get(e.Ability) is { } def:
            {
                // The sound comes from the caster, louder for your own casts.
                SnapshotEntity src = default;
                // Prefer the caster's interpolated position so the sound follows what's drawn; if
                // the caster isn't known, use the event position.
                var from = _client.TryInterpolate(e.A, ref src) ? src.Position.ToXna() : e.Position.ToXna();
                Audio?.Play(CastCue(def), from, e.A == _client.LocalId ? 0.9f : 0.6f);
                break;
            }
            case SimEventType.Hit:
                // Being hit or hitting counts as combat; it resets the age the HUD's Busy flag
                // reads.
                if (e.A == _client.LocalId || e.B == _client.LocalId) _combatAge = 0;
                Audio?.Play(e.Reason == 1 ? "hit_metal" : "hit_flesh", e.Position.ToXna(),
                    e.B == _client.LocalId || e.A == _client.LocalId ? 1f : 0.55f);
                break;
            case SimEventType.Section:
                Audio?.Play("explosion", e.Position.ToXna());
                break;
            case SimEventType.Blink:
                Audio?.Play("blink", e.Position.ToXna());
                break;
            case SimEventType.Death:
                SnapshotEntity dead = default;
                // Any monster death plays the growl, not only bosses; an entity no longer known
                // falls back to the plain death sound.
                bool boss = _client.TryInterpolate(e.B, ref dead) && dead.Faction == Faction.Monster;
                Audio?.Play(boss ? "monster_growl" : "death", e.Position.ToXna());
                if (e.B == _client.LocalId) Audio?.Play("defeat");
                break;
            case SimEventType.Deny when e.A == _client.LocalId:
                Audio?.Play("ui_error", 0.5f);
                break;
            case SimEventType.LevelUp:
                bool mine = e.A == _client.LocalId;
                var at = e.Position.ToXna();
                // The hero gets the celebration; nearby players just see it. Everyone sparkles.
                _vfx.Pillar(at, "star_06", new Color(255, 220, 120), 40, 4f, 1.2f, 0.5f);
                _vfx.Ring(at, "spark_05", new Color(255, 220, 120), 3.0f, 30, 0.6f, 0.8f);
                // Other players' level-ups stop here, after the shared sparkle effects.
                if (!mine) break;

                Audio?.Play("level_up");
                _fx.FloatText(at + Vector3.Up * 2.4f, $"LEVEL {e.Value:0}!", new Color(255, 220, 120), 1.6f, 2.2f);
                _hud.Message($"You reached level {e.Value:0}! You feel stronger.", new Color(255, 220, 120));
                break;
            case SimEventType.XpGained:
                if (e.A != _client.LocalId) break;
                if (e.Value >= 0) _fx.FloatText(LocalRenderPos + Vector3.Up * 2.2f,
                    $"+{e.Value:0} XP", new Color(190, 150, 255), 0.8f, 1.2f);
                else
                {
                    _hud.Message($"You lost {-e.Value:0} experience.", new Color(255, 120, 110));
                    // XP lost is added up into the death summary, so several loss events in one
                    // death add together.
                    _death.xp += (int)-e.Value;
                }
                break;
            case SimEventType.GoldGained when e.A == _client.LocalId:
                Audio?.Play("coin", 0.7f);
                _fx.FloatText(LocalRenderPos + Vector3.Up * 2.5f, $"+{e.Value:0} gold",
                    new Color(255, 210, 70), 0.8f, 1.2f);
                break;
            case SimEventType.PotionUsed:
                Audio?.Play("potion", e.Position.ToXna());
                _vfx.Pillar(e.Position.ToXna(), "light_02",
                    e.Reason == 2 ? new Color(110, 150, 255) : new Color(120, 255, 140),
                    14, 2.2f, 0.7f, 0.5f);
                break;
            case SimEventType.StatusApplied when e.Reason is
                (int)StatusType.Stunned or (int)StatusType.Rooted or (int)StatusType.Slowed
                or (int)StatusType.Haste or (int)StatusType.Guard:
            {
                // The case guard limits Reason to five statuses, so the default arm can only be
                // Guard.
                string label = e.Reason switch
                {
                    (int)StatusType.Stunned => "STUNNED", (int)StatusType.Rooted => "ROOTED",
                    (int)StatusType.Slowed => "SLOWED", (int)StatusType.Haste => "HASTE",
                    _ => "GUARD",
                };
                SnapshotEntity st = default;
                // The label only shows if the affected entity can be interpolated; otherwise it is
                // dropped.
                if (_client.TryInterpolate(e.B, ref st))
                    _fx.FloatText(st.Position.ToXna() + Vector3.Up * 2.2f, label, new Color(200, 220, 255), 0.75f, 1.0f);
                break;
            }
            case SimEventType.Jump:
            {
                // Dust where the jumper is reads as "jump".
                SnapshotEntity jumper = default;
                _vfx.Dust(_client.TryInterpolate(e.A, ref jumper) ? jumper.Position.ToXna() : e.Position.ToXna(),
                    new Color(170, 160, 140, 180), 8, 1.0f, 0.6f);
                Audio?.Play("jump", e.Position.ToXna(), 0.6f);
                break;
            }
            case SimEventType.BossPhase:
                _hud.Warn(e.Reason == 1 ? "The Vampire Lord calls the dead!"
                    : e.Reason == 2 ? "The dead rise again!" : "The Vampire Lord is ENRAGED!");
                Audio?.Play("monster_growl", e.Position.ToXna(), 1f, -0.3f);
                // Take the max so a smaller shake never cuts short a stronger one already playing.
                _cameraShake = MathF.Max(_cameraShake, 0.4f); // an enrage should land, not slide past
                break;
        }
    }

    // -------------------------------------------------------------- audio

    /// <summary>Put the listener where the local character is, facing where it looks.</summary>
    private void UpdateListener()
    {
        var ear = LocalRenderPos;
        var fwd = new Vector3(_cam.ForwardXZ.X, 0, _cam.ForwardXZ.Y);
        Audio?.SetListener(ear, fwd);
    }

    private Look LookFor(SnapshotEntity e, bool isMe)
    {
        var def = Archetypes.Get(e.Archetype);
        var model = Archetypes.ModelFor(e.Archetype, e.Appearance);
        // An archetype with no model falls back to the keeper for NPCs and the class model for
        // everyone else.
        if (string.IsNullOrEmpty(model))
            model = e.Kind == EntityKind.Npc
                ? "graveyard-kit/character-keeper"
                : Archetypes.PlayerModel(e.Appearance);
        // Monsters keep their archetype's tint; players wear the colours their appearance
        // picks; NPCs share one warm tone.
        var tint = def != null ? new Color(def.TintR, def.TintG, def.TintB) : Color.White;
        // Player and NPC tints replace the archetype tint, so the archetype colour stays only on
        // monsters.
        if (e.Kind == EntityKind.Player)
        {
            var (r, g, b) = Archetypes.AppearanceTint(e.Appearance);
            tint = new Color(r, g, b);
        }
        if (e.Kind == EntityKind.Npc) tint = new Color(200, 170, 130);
        // Only players carry their equipped weapon.
        return new Look(model, 1.8f * (def?.Scale ?? 1f), tint,
            e.Kind == EntityKind.Player ? e.Weapon : (ushort)0);
    }

    /// <summary>
    /// Decode every model this level may need before the scene builds, and report how long it took.
    /// </summary>
    private void PreloadModels()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The keeper is seeded in because LookFor falls back to it for NPCs with no model.
        var done = new HashSet<string> { "graveyard-kit/character-keeper" };
        foreach (var s in _client.Map.World.Spawns)
        {
            var a = Archetypes.Get(s.Kind);
            if (a != null && a.Kind != EntityKind.Player && a.Model.Length > 0) done.Add(a.Model);
        }
        // Every player class, in each of its appearances.
        foreach (var a in Archetypes.All)
            if (a.Kind == EntityKind.Player)
                for (byte look = 0; look < 12; look++)
                    done.Add(Archetypes.PlayerModel(a.Id, look));
        // Iterate a copy, because the loop adds weapon models to the set it would otherwise be
        // reading.
        foreach (var model in new List<string>(done))
            foreach (var (_, weapon) in Loadouts.For(model).Attach) done.Add(weapon);
        foreach (var weapon in Loadouts.WeaponModels) done.Add(weapon);

        foreach (var m in done)
        {
            // Time EACH model separately → name the culprit, not just the total.
            var before = sw.ElapsedMilliseconds;
            _models.GetAnimated(m);
            // Per-model timings are printed only when WV_MODEL_TIMES is exactly "1".
            if (Environment.GetEnvironmentVariable("WV_MODEL_TIMES") == "1")
                Console.WriteLine($"[Models]   {m}: {sw.ElapsedMilliseconds - before} ms");
        }
        Console.WriteLine($"[Models] preloaded {done.Count} models in {sw.ElapsedMilliseconds} ms");
    }

    public static System.Collections.Generic.List<Cross_platform.Game.Render.ShadowBlob> CanopiesFor(
        System.Collections.Generic.IReadOnlyList<Cross_platform.Sim.World.PropPlacement> props,
        Cross_platform.Game.Assets.ModelLibrary lib)
    {
        var result = new System.Collections.Generic.List<Cross_platform.Game.Render.ShadowBlob>();
        foreach (var p in props)
        {
            var name = p.Model.ToLowerInvariant();
            if (!(name.Contains("tree") || name.Contains("pine") || name.Contains("birch")
                  || name.Contains("bush")))
                continue;
            // Stumps really aren't canopied, and their names ride along.
            if (name.Contains("stump") || name.Contains("trunk")
                || name.Contains("dead") || name.Contains("log")) continue;
            var g = lib.GetStatic(p.Model);
            // Models the library can't load are skipped, not failed.
            if (g == null) continue;
            var b = g.Bounds;
            // Height to where the foliage ends = the bound's top; radius ≈ width / 2.
            var top = (b.Max.Y - b.Min.Y) * p.Scale;
            // Half the wider horizontal extent, cut to 85%: a 4-wide tree at scale 1 gives 1.7.
            var half = MathF.Max(b.Max.X - b.Min.X, b.Max.Z - b.Min.Z) * 0.5f * p.Scale * 0.85f;
            // Canopies narrower than 0.3 are too small to bother shading.
            if (half < 0.3f) continue;
            // Put the pool up into the leaves rather than beside the trunk.
            var y = p.Position.Y + MathF.Max(half, top * 0.62f);
            result.Add(new Cross_platform.Game.Render.ShadowBlob(
                new Vector3(p.Position.X, y, p.Position.Z), MathF.Min(half, top * 0.45f)));
        }
        return result;
    }

    // --------------------------------------------------------------- scenery

    private static IReadOnlyList<PropPlacement> PropsFor(GameClient client) =>
        client.MapName == "proving_grounds" ? ProvingGroundsDressing() : client.Map?.World.Props ?? Array.Empty<PropPlacement>();

    /// <summary>
    /// Set dressing for the proving grounds: trees along the outer walls and a scatter of
    /// ground cover across the open field, keeping the busy areas clear.
    /// </summary>
    private static List<PropPlacement> ProvingGroundsDressing()
    {
        var list = new List<PropPlacement>();
        // A fixed seed makes the layout the same every run and on every client.
        var rng = new Random(11);

        // Trees along all four boundary walls, each spot picking its own species.
        var wall = new[] { "nature/Tree", "nature/Tree_2", "nature/Pine", "nature/Pine_3", "nature/Twisted_Tree" };
        // Trees are spaced 3.5 apart along each wall, 1.6 in from the 0 and 94.4 edges.
        for (float v = 2; v < 94; v += 3.5f)
        {
            foreach (var pos in new System.Numerics.Vector3[] { new(v, 0, 1.6f), new(1.6f, 0, v), new(v, 0, 94.4f), new(94.4f, 0, v) })
            {
                // Each skipped spot still uses up a random number, so later draws stay in step
                // with the seed.
                if (rng.NextDouble() < 0.25d) continue; // a few gaps — a wall with holes reads better
                var kind = wall[rng.Next(wall.Length)];
                list.Add(new PropPlacement(kind, pos, (float)(rng.NextDouble() * Math.PI * 2),
                    (kind.Contains("Twisted") ? 0.45f : 0.9f) + (float)rng.NextDouble() * 0.3f, ColliderShape.Cylinder));
            }
        }

        var ground = new[] { "nature/Bush", "nature/Grass", "nature/Fern", "nature/Flower_Group",
            "nature/Rock_Medium", "nature/Plant_Big", "nature/Bush_with_Flowers" };
        // Ground cover across the whole area, with the busy spots kept clear.
        for (int i = 0; i < 400; i++)
        {
            // Positions fall between 4 and 92 on both axes, inside the tree line.
            var pos = new System.Numerics.Vector3(4f + (float)rng.NextDouble() * 88, 0, 4f + (float)rng.NextDouble() * 88);
            // A point inside any of these boxes is dropped, not moved, so fewer than 400 pieces
            // get placed.
            if (pos.X is > 8 and < 45 && pos.Z is > 8 and < 42) continue;  // bonfire ring
            if (pos.X is > 55 and < 90 && pos.Z is > 15 and < 30) continue; // west lane approach
            if (pos.X is > 10 and < 35 && pos.Z is > 58 and < 82) continue; // both campfires
            if (pos.X is > 46 and < 80 && pos.Z is > 58 and < 82) continue; // dummy row
            if (pos.X is > 74 and < 94 && pos.Z is > 42 and < 88) continue; // north post + ruins
            list.Add(new PropPlacement(ground[rng.Next(ground.Length)], pos,
                (float)(rng.NextDouble() * Math.PI * 2), 0.7f + (float)rng.NextDouble() * 0.5f, ColliderShape.Cylinder));
        }

        // A landmark or two, so "cross the centre" isn't loneliness for its own sake.
        list.Add(new PropPlacement("survival-kit/tent-canvas", new System.Numerics.Vector3(40f, 0, 50f), 0.6f, 2.5f, ColliderShape.Cylinder));
        list.Add(new PropPlacement("nature-kit/campfire_stones", new System.Numerics.Vector3(42.5f, 0, 53f), 0f, 2.5f, ColliderShape.Cylinder));
        // Light at night, two of them.
        list.Add(new PropPlacement("fantasy-town-kit/lantern", new System.Numerics.Vector3(44.5f, 0, 44.5f), 0f, 1.6f, ColliderShape.Cylinder));
        list.Add(new PropPlacement("fantasy-town-kit/lantern", new System.Numerics.Vector3(51.5f, 0, 51.5f), 0f, 1.6f, ColliderShape.Cylinder));
        return list;
    }

    // ---------------------------------------------------------------- loot

    /// <summary>A drop spawned near you: keep its data, nothing else happens yet.</summary>
    private void OnLootSpawned(StcLootSpawnedPacket p) => _lootDrops[p.DropId] = p;

    /// <summary>A drop left the world. If it's one you asked for, claim it and say so.</summary>
    private void OnLootRemoved(int dropId)
    {
        // Only drops this client asked for get the pickup message, so a drop someone else took
        // vanishes silently.
        if (_lootAskedAt.ContainsKey(dropId) && _lootDrops.TryGetValue(dropId, out var d))
        {
            _hud.Message(d.Count > 1 ? $"Picked up {d.ItemName} x{d.Count}" : "Picked up " + d.ItemName,
                RarityColor(d.Rarity));
            _fx.FloatText(new Vector3(d.PosX, d.PosY + 1f, d.PosZ),
                "+" + d.ItemName, RarityColor(d.Rarity), 0.75f, 1.2f);
            Audio?.Play("loot", 0.7f);
        }
        // Every per-drop table is cleared whether or not it was ours, so a reused drop id starts
        // fresh.
        _lootDrops.Remove(dropId);
        _lootAskedAt.Remove(dropId);
        _lootGaveUp.Remove(dropId);
        // Clear the walk target so movement doesn't keep heading for a drop that no longer exists.
        if (_lootTarget == dropId) _lootTarget = 0;
    }

    private static Vector3 DropPos(StcLootSpawnedPacket d) => new(d.PosX, d.PosY, d.PosZ);

    /// <summary>Someone else's personal drop, and our window to take it hasn't passed yet.</summary>
    private bool ReservedForOther(StcLootSpawnedPacket d) =>
        d.ProtectedFor != 0 && d.ProtectedFor != _client.LocalId && _client.ServerTimeEstimate < d.ProtectedUntilTick;

    /// <summary>False if picking this up would overflow your bag. The server is the real gate;
    /// this is so we don't walk to it, queue forever, and give up silently.</summary>
    private bool BagHasRoom(StcLootSpawnedPacket d)
    {
        var c = _client.Character;
        if (c is null) return true;
        // Below 24 distinct stacks there is always a free slot, so any drop fits; at 24 it fits
        // only by merging into an existing stack of the same item.
        if (c.Inventory.Count < 24) return true;
        // Items with no definition count as unstackable (cap 1), so a full bag never merges into
        // them.
        int cap = Items.Get(d.ItemKey)?.MaxStack ?? 1;
        // A merge must fit whole: with a cap of 20, a stack of 15 takes a drop of 5 but not a drop
        // of 6.
        return c.Inventory.Any(i => i.Id == d.ItemKey && i.Count + d.Count <= cap);
    }

    private bool CanTake(StcLootSpawnedPacket d) => !ReservedForOther(d) && BagHasRoom(d);
    /// <summary>
    /// Auto-pickup skips what you dropped yourself, and after a give-up waits 8 seconds of _time
    /// before trying that drop again.
    /// </summary>
    private bool AutoTake(StcLootSpawnedPacket d) =>
        CanTake(d) && d.DroppedBy != _client.LocalId && (!_lootGaveUp.TryGetValue(d.DropId, out var t) || _time - t >= 8d);

    private float DistTo(StcLootSpawnedPacket d)
    {
        var p = _client.Predicted.Position;
        // Distance is measured on the ground plane only, ignoring height, so a drop on a ledge
        // above still counts as close.
        return new Vector2(d.PosX - p.X, d.PosZ - p.Z).Length();
    }

    private void AskFor(int id)
    {
        // Repeat requests for the same drop are throttled to one per RetryEvery; the first ask
        // always goes through.
        if (_lootAskedAt.TryGetValue(id, out var t) && _time - t < RetryEvery) return;
        _lootAskedAt[id] = _time;
        _client.PickupLoot(id);
    }

    /// <summary>Walk to a drop and take it.</summary>
    private void GoLoot(int id)
    {
        if (!_lootDrops.TryGetValue(id, out var d)) return;
        if (ReservedForOther(d)) { _hud.Warn("That loot isn't yours yet"); return; }
        if (!BagHasRoom(d)) { _hud.Warn("Your bag is full"); return; }
        _lootTarget = id;
        // Reset the arrival stamp so arrival timing restarts for this new target.
        _lootReachedAt = -1;
        // Going for loot cancels any pending interaction, so only one goal drives movement.
        _pendingInteract = 0;
        // Already in reach: ask right away instead of setting a move goal.
        if (DistTo(d) <= ReachPickupRange) { AskFor(id); return; }
        SetMoveGoal(GroundAt(DropPos(d)), true);
    }
}
