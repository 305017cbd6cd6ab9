/*
 * Runs the gameplay screen's client-side loot, minimap and quest presentation, all driven from the
 * `_lootDrops` table and the character state held by `_client`. The sweep, per-frame pickup,
 * hover, label drawing and map pins each read the same drop table. `UpdateLoot` moves
 * `_lootTarget` and the sweep flag across frames, and `UpdateLootHover` sets `_hoveredLoot`, which
 * `DrawLootLabels` highlights. Quest data, or `_previewQuests` when set, feeds the objective
 * areas, the HUD tracker and the NPC markers. `OnCharacterChanged` compares each new character
 * state with the progress kept in `_questSeen` to announce advances and completions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cross_platform.Game.Audio;
using Cross_platform.Game.Camera;
using Cross_platform.Game.Capture;
using Cross_platform.Game.Input;
using Cross_platform.Game.Render;
using Cross_platform.Game.UI;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Gameplay;

public sealed partial class GameplayScreen : ICaptureContext, IDisposable, IWorldMap
{
    // ---- Loot ----

    private void StartSweep()
    {
        // The origin is fixed once here, and `NextSweepDrop` measures the radius from it rather
        // than from the player's current position, so the sweep stays on the area where it began
        // while the player walks between drops.
        _sweepOrigin = LocalRenderPos;
        _lootSweep = true;
        var next = NextSweepDrop();
        if (next == null)
        {
            _lootSweep = false;
            // With no candidate left, the warning tells apart drops in range that `AutoTake`
            // refuses from an empty area.
            if (_lootDrops.Values.Any(d => Vector3.Distance(DropPos(d), _sweepOrigin) <= SweepRadius))
                _hud.Warn("Nothing here you can take");
            else
                _hud.Warn("Nothing to loot nearby");
            return;
        }
        GoLoot(next.Value);
    }

    /// <summary>
    /// Picks the takeable drop inside `SweepRadius` of the sweep origin that is nearest the player
    /// now, or null when there is none. Squared distance keeps the same ordering without a square
    /// root, and the strict `&lt;` means the first of two equally near drops in dictionary order
    /// wins.
    /// </summary>
    private int? NextSweepDrop()
    {
        var me = LocalRenderPos; int? best = null; var bestD = float.MaxValue;
        foreach (var (id, d) in _lootDrops)
        {
            if (!AutoTake(d)) continue;
            if (Vector3.Distance(DropPos(d), _sweepOrigin) > SweepRadius) continue;
            var dist = Vector3.DistanceSquared(DropPos(d), me);
            if (dist < bestD) { bestD = dist; best = id; }
        }
        return best;
    }

    /// <summary>Walk/pickup logic, run every frame after input.</summary>
    private void UpdateLoot()
    {
        // A drop you walk up to is yours: the claim lock means nobody else
        // can take it, so auto-grab inside reach range.
        if (_lootTarget != 0)
        {
            // A target that has left the table (taken or despawned) clears the target. A target
            // still out of reach is also dropped once movement has stopped (`_moveTarget` null),
            // and that ends the sweep too.
            if (!_lootDrops.TryGetValue(_lootTarget, out var d)) _lootTarget = 0;
            else if (DistTo(d) <= ReachPickupRange)
            {
                _moveTarget = null;
                // A negative `_lootReachedAt` marks "not yet in reach", so the stamp is taken on
                // the first frame inside `ReachPickupRange` and kept on later frames.
                if (_lootReachedAt < 0) _lootReachedAt = _time;
                // The request goes out again on every frame the player stands in reach, until the
                // drop leaves the table or the timeout below fires.
                AskFor(_lootTarget);
                // Example: reached at `_time` 10.0, the target is abandoned on the first frame
                // after 12.5. The drop is then stamped in `_lootGaveUp` and the target is cleared,
                // which lets the sweep block below move on in the same frame.
                if (_time - _lootReachedAt > 2.5)
                {
                    _lootGaveUp[_lootTarget] = _time; // unreachable from here; stop asking
                    _lootTarget = 0;
                }
            }
            else if (_moveTarget == null) { _lootTarget = 0; _lootSweep = false; }
        }

        // Sweeping: go to the next grabbable drop in range.
        if (_lootSweep && _lootTarget == 0)
        {
            // The next drop is chosen only when no target is active, so a sweep visits one drop at
            // a time, nearest first.
            var next = NextSweepDrop();
            if (next != null) GoLoot(next.Value);
            else _lootSweep = false;
        }

        // Auto-grab drops we're already next to (not while capturing).
        if (CaptureMode) return;
        // Independent of any target or sweep, every drop inside `AutoPickupRange` that `AutoTake`
        // allows is requested, so several requests can go out in one frame.
        foreach (var (id, d) in _lootDrops)
        {
            if (DistTo(d) > AutoPickupRange) continue;
            if (!AutoTake(d)) continue;
            AskFor(id);
        }
    }

    /// <summary>
    /// End-to-end loot smoke path: a genuine server round trip, no sockets.
    /// Used by the empty-screen CI and teleport-free automation.
    /// </summary>
    public void DropLootNearby(string itemKey)
        => SpawnLoot(LocalRenderPos + new Vector3(3.5f, 0, 0), itemKey);

    /// <summary>Loot button: sweep the drops around you.</summary>
    public void PressLoot() => StartSweep();

    // ---- Auto-quaff ----

    /// <summary>Drinkable bag items that would top up the given need.</summary>
    private int BagDrinks(bool mana)
    {
        // Without a loaded character there is nothing to count.
        var ch = _client.Character;
        if (ch == null) return 0;
        // Sums stack counts, not distinct entries. Example: a stack of 3 and a stack of 2 healing
        // consumables give 5 for `mana` false. An item with both fractions above zero counts
        // toward both needs.
        return ch.Inventory
            .Where(i => Items.Get(i.Id) is { Kind: ItemKind.Consumable } d &&
                        (mana ? d.ManaFraction > 0 : d.HealFraction > 0))
            .Sum(i => i.Count);
    }

    /// <summary>"Gold Ring" / "Wild Pear x143" style label: the count after
    /// the name, so big stacks read cleanly.</summary>
    private string LootLabel(StcLootSpawnedPacket d)
        => d.Count > 1 ? $"{d.ItemName} x{d.Count}" : d.ItemName;

    /// <summary>
    /// Anchors the label 1.05 units above the drop. A null screen point makes every caller skip the
    /// drop.
    /// </summary>
    private Vector2? LootScreenPos(StcLootSpawnedPacket d)
        => _cam.WorldToScreen(DropPos(d) + new Vector3(0, 1.05f, 0), _gd.Viewport);

    /// <summary>Hover = the name you can see, no buttons: the icon carries it.
    /// True hit rectangles decide; a small point-distance fallback keeps
    /// sub-pixel mouse slop from missing.</summary>
    private void UpdateLootHover()
    {
        // Cleared first, so leaving every hit area, or switching device, removes the hover.
        _hoveredLoot = 0;
        // On other input devices nothing is ever hovered.
        if (_input.Device != InputDevice.KeyboardMouse) return; // mouse-only hover
        var m = _input.MousePosition;
        var me = LocalRenderPos;
        float bestD = float.MaxValue;
        foreach (var (id, d) in _lootDrops)
        {
            // Uses the same `LabelRange` cut as `DrawLootLabels`, so only drops with a visible
            // label can be hovered.
            if (Vector3.Distance(DropPos(d), me) > LabelRange) continue;
            var s = LootScreenPos(d);
            if (s == null) continue;
            var rect = _hud.LootLabelRect(s.Value, LootLabel(d));
            // A second point, 0.5 units above the drop, backs the label rectangle as a hit target.
            var dot = _cam.WorldToScreen(DropPos(d) + new Vector3(0, 0.5f, 0), _gd.Viewport);
            // A hit is the mouse inside the label rectangle or within 26 pixels of that point,
            // compared squared against 676.
            bool hit = rect.Contains(m)
                || (dot is Vector2 v && Vector2.DistanceSquared(v, m.ToVector2()) < 26f * 26f);
            if (!hit) continue;
            // When several labels are hit, the drop nearest the player in world space wins.
            var dist = Vector3.DistanceSquared(DropPos(d), me);
            if (dist < bestD) { bestD = dist; _hoveredLoot = id; }
        }
    }

    private void DrawLootLabels()
    {
        var me = LocalRenderPos;
        // Ordered farthest first, so the nearest labels are issued last.
        foreach (var (id, d) in _lootDrops.OrderByDescending(
                     kv => Vector3.DistanceSquared(DropPos(kv.Value), me)))
        {
            if (Vector3.Distance(DropPos(d), me) > LabelRange) continue;
            var s = LootScreenPos(d);
            if (s == null) continue;
            // A drop reserved for someone else, and one the bag has no room for, is drawn dimmed.
            bool reserved = ReservedForOther(d);
            // A reserved drop gets its owner's name when `Find` returns the `ProtectedFor` entity,
            // otherwise the generic " (reserved)". Unreserved drops get no suffix.
            var who = reserved ? Find(d.ProtectedFor) is { } p ? $" ({p.Name}'s)" : " (reserved)" : "";
            // Highlighted when it is either the hovered drop or the current walk target. Dimmed
            // when reserved or when `BagHasRoom` says the bag cannot take it.
            _hud.LootLabel(_sb, s.Value, LootLabel(d) + who, RarityColor(d.Rarity),
                ItemIcon(d.ItemKey), id == _hoveredLoot || id == _lootTarget,
                reserved || !BagHasRoom(d));
        }
    }

    public Texture2D MapTexture => _minimap.Texture;
    public Vector2 ToUv(Vector3 world) => _minimap.ToUv(world);
    /// <summary>
    /// The map's size is taken as the larger of its two extent axes.
    /// </summary>
    public float MapMetres => MathHelper.Max(_minimap.Extent.X, _minimap.Extent.Y);
    /// <summary>
    /// Gives an empty name while no map is loaded.
    /// </summary>
    public string ZoneName => _client.Map?.World.DisplayName ?? "";

    /// <summary>
    /// Where the untargeted incomplete objectives are, as minimap areas.
    /// Kills/gathers/talks read as "roughly here" - the spawn's own radius,
    /// so the promised area is exactly where the game will put them.
    /// </summary>
    private List<(Vector3 Position, float Radius, string Label)> QuestAreas()
    {
        // Stays empty without a character or a map.
        var list = new List<(Vector3, float, string)>();
        var ch = _client.Character;
        var world = _client.Map?.World;
        if (ch == null || world == null) return list;
        // The designer sandbox previews the quest on hand; it isn't this
        // character's journal.
        foreach (var aq in _previewQuests ?? ch.ActiveQuests)
        {
            var def = Quests.Get(aq.QuestId);
            if (def == null || IsComplete(def, aq)) continue;
            for (int i = 0; i < def.Objectives.Length; i++)
            {
                var o = def.Objectives[i];
                // Finished objectives add no area, even while the quest as a whole is still open.
                if (Progress(aq, i) >= o.Count) continue;
                switch (o.Type)
                {
                    case QuestObjectiveType.Kill:
                        // Set once any overworld spawn of the target kind is found. Only when none
                        // is found are the dungeon entrances searched.
                        bool wild = false;
                        foreach (var s in world.Spawns.Where(s =>
                                     string.Equals(s.Kind, o.Target, StringComparison.OrdinalIgnoreCase)))
                        { list.Add((VecConv.ToXna(s.Position), s.Radius + 4f, def.Name)); wild = true; }
                        if (!wild)
                            // Dungeon-only monsters: point at the dungeons holding them.
                            foreach (var e in world.DungeonEntrances)
                            {
                                // Each entrance's interior map is loaded every time the areas are
                                // built, and `Pins` rebuilds them on each call. An entrance is
                                // marked with a fixed radius of 4 when its interior spawns the
                                // target.
                                var interior = MapRegistry.Load(e.TargetZoneId);
                                if (interior.World.Spawns.Any(s =>
                                        string.Equals(s.Kind, o.Target, StringComparison.OrdinalIgnoreCase)))
                                    list.Add((VecConv.ToXna(e.Position), 4f, def.Name));
                            }
                        break;
                    case QuestObjectiveType.Gather:
                        // An unknown item leaves the objective without an area.
                        var item = Items.Get(o.Target);
                        if (item == null) break;
                        // Loot drops where its dropper dies; nodes where they grow.
                        var droppers = Archetypes.All
                            .Where(a => a.LootTable.Any(l => l.ItemId == item.Id))
                            .Select(a => a.Key).ToHashSet();
                        // Marks each spawn whose archetype carries the item in its loot table,
                        // with the same 4-unit margin on the spawn radius used for kills.
                        foreach (var s in world.Spawns.Where(s => droppers.Contains(s.Kind)))
                            list.Add((VecConv.ToXna(s.Position), s.Radius + 4f, def.Name));
                        // Resource definitions that yield the item select which world nodes get a
                        // 3-unit area.
                        var nodes = Resources.All.Where(r => r.YieldItemId == item.Id)
                            .Select(r => r.Key).ToHashSet();
                        foreach (var n in world.ResourceNodes.Where(r => nodes.Contains(r.DefKey)))
                            list.Add((VecConv.ToXna(n.Position), 3f, def.Name));
                        break;
                    case QuestObjectiveType.Talk:
                        // Uses the live interpolated entities, so a talk target appears only while
                        // the client currently knows about that NPC. Objective types other than
                        // the three handled add nothing.
                        foreach (var e in _client.InterpolatedEntities())
                            if (e.IsNpc && Archetypes.Get(e.Archetype)?.Key == o.Target)
                                list.Add((VecConv.ToXna(e.Position), 3f, def.Name));
                        break;
                }
            }
        }
        return list;
    }

    public IReadOnlyList<MapPin> Pins()
    {
        // Pins are appended in a fixed sequence: world features, quest areas, loot, other
        // entities, then the player.
        var pins = new List<MapPin>();
        var world = _client.Map?.World;
        if (world != null)
        {
            // The world tells you where things are.
            foreach (var lm in world.Landmarks)
                pins.Add(new MapPin(VecConv.ToXna(lm.Position), MapPinKind.Landmark, lm.Name, Color.White));
            foreach (var n in world.ResourceNodes)
                pins.Add(new MapPin(VecConv.ToXna(n.Position), MapPinKind.Resource,
                    Resources.Get(n.DefKey)?.DisplayName ?? "", new Color(150, 200, 140)));
            foreach (var e in world.DungeonEntrances)
                pins.Add(new MapPin(VecConv.ToXna(e.Position), MapPinKind.Dungeon, PortalLabel(e),
                    new Color(200, 120, 255)));
        }
        // Goals: untargeted objectives show where their area is.
        foreach (var (pos, radius, label) in QuestAreas())
            pins.Add(new MapPin(pos, MapPinKind.QuestArea, label, QuestAreaColor, radius));
        // Loot pins use the packet's raw position fields rather than `DropPos`.
        foreach (var it in _lootDrops.Values)
            pins.Add(new MapPin(new Vector3(it.PosX, it.PosY, it.PosZ), MapPinKind.Loot,
                it.ItemName, RarityColor(it.Rarity)));
        var me = Me;
        foreach (var e in _client.InterpolatedEntities())
        {
            // The local player and dead entities get no pin.
            if (e.Id == _client.LocalId || e.Dead) continue;
            if (e.IsNpc)
            {
                var marker = MarkerFor(e);
                // `InProgress` and `None` both fall through to the plain NPC pin.
                var kind = marker switch
                {
                    NpcMarker.Available => MapPinKind.QuestAvailable,
                    NpcMarker.TurnIn => MapPinKind.QuestTurnIn,
                    NpcMarker.Vendor => MapPinKind.Vendor,
                    _ => MapPinKind.Npc,
                };
                pins.Add(new MapPin(VecConv.ToXna(e.Position), kind, e.Name, QuestAreaColor));
            }
            else if (e.Kind == EntityKind.Player && me is { } m && e.PartyId != 0 && e.PartyId == m.PartyId)
                pins.Add(new MapPin(VecConv.ToXna(e.Position), MapPinKind.Party, e.Name,
                    new Color(120, 230, 140)));
        }
        // The player pin carries `_localYaw` as its heading and a zero radius.
        pins.Add(new MapPin(LocalRenderPos, MapPinKind.Player, "You", new Color(255, 215, 120), 0f, _localYaw));
        return pins;
    }

    /// <summary>The nearest named region you're standing in, falling back to the map name.</summary>
    private string CurrentArea()
    {
        var world = _client.Map?.World;
        if (world == null) return "";
        var p = LocalRenderPos;
        // Nearest landmark that actually contains us.
        var best = "";
        var bestR = float.MaxValue;
        foreach (var lm in world.Landmarks)
        {
            // Distance is taken in the XZ plane, so height is ignored.
            float d = Vector2.Distance(new Vector2(lm.Position.X, lm.Position.Z), new Vector2(p.X, p.Z));
            // A landmark must contain the player, and among those the nearest centre wins.
            // Example: A (radius 20) at 12 and B (radius 50) at 30 both contain the player, so A
            // is chosen.
            if (d <= lm.Radius && d < bestR) { bestR = d; best = lm.Name; }
        }
        // An empty name, meaning no landmark contains the player, falls back to the map's display
        // name.
        return best.Length > 0 ? best : world.DisplayName;
    }

    /// <summary>Active quests with per-objective progress, for the HUD tracker.</summary>
    private List<Hud.TrackedQuest> TrackedQuests()
    {
        var res = new List<Hud.TrackedQuest>();
        var ch = _client.Character;
        if (ch == null) return res;
        // The designer sandbox swaps in the quest on hand - work the state
        // machine mid-quest without playing there.
        foreach (var aq in _previewQuests ?? ch.ActiveQuests)
        {
            var def = Quests.Get(aq.QuestId);
            if (def == null) continue;
            var t = new Hud.TrackedQuest
            {
                Name = def.Name,
                Ready = IsComplete(def, aq),
            };
            // A ready quest shows one completed "Return to" line, using the giver's display name
            // or a generic fallback, instead of its objectives.
            if (t.Ready)
                t.Lines.Add(($"Return to {Archetypes.Get(def.GiverNpcKey)?.DisplayName ?? "the quest giver"}", true));
            else
                for (int i = 0; i < def.Objectives.Length; i++)
                    t.Lines.Add((def.Objectives[i].Track(Progress(aq, i)), Progress(aq, i) >= def.Objectives[i].Count));
            res.Add(t);
        }
        // Ready quests first: a finished turn-in is what you came for.
        res.Sort((a, b) => b.Ready.CompareTo(a.Ready));
        return res;
    }

    private void OnCharacterChanged(CharacterFullStateDto ch)
    {
        // Rebuilds the progress snapshot from scratch, so quests no longer active drop out when it
        // replaces `_questSeen`.
        var next = new Dictionary<string, int[]>();
        foreach (var aq in ch.ActiveQuests)
        {
            var def = Quests.Get(aq.QuestId);
            if (def == null) continue;
            var cur = new int[def.Objectives.Length];
            for (int i = 0; i < cur.Length; i++) cur[i] = Progress(aq, i);
            next[aq.QuestId] = cur;
            // With no earlier snapshot (the first state), or for a newly accepted quest, nothing
            // is announced and only the baseline is recorded.
            if (_questSeen != null && _questSeen.TryGetValue(aq.QuestId, out var prev))
            {
                bool advanced = false;
                for (int i = 0; i < cur.Length; i++)
                    if (cur[i] > prev[i])
                    {
                        advanced = true;
                        _hud.Message(def.Name + ": " + def.Objectives[i].Track(cur[i]), new Color(255, 214, 110));
                    }
                // The completion message needs an advance in this same update, so a quest that was
                // already complete is not announced again on later updates.
                if (advanced && IsComplete(def, aq))
                {
                    _hud.Message($"{def.Name} complete - return to the " +
                        $"{Archetypes.Get(def.GiverNpcKey)?.DisplayName ?? "quest giver"}.",
                        new Color(140, 220, 140));
                    Audio?.Play("level_up", 0.6f);
                }
            }
        }
        _questSeen = next;
    }

    public void TalkTo(uint npc) => RequestInteract(npc);

    private NpcMarker MarkerFor(SnapshotEntity npc)
    {
        // Non-NPCs and NPCs with unknown archetypes get no marker.
        if (!npc.IsNpc || Archetypes.Get(npc.Archetype) is not { } def) return NpcMarker.None;
        var ch = _client.Character;
        // Without a character only the shop check applies. A non-empty `ShopId` marks a vendor.
        if (ch == null) return def.ShopId.Length > 0 ? NpcMarker.Vendor : NpcMarker.None;

        // Priority runs turn-in (a finished quest from this giver, or an open talk objective
        // naming this NPC), then available, then in progress, then vendor, then none.
        bool inProgress = false;
        foreach (var aq in ch.ActiveQuests)
        {
            var q = Quests.Get(aq.QuestId);
            if (q == null) continue;
            if (q.GiverNpcKey == def.Key)
            {
                if (IsComplete(q, aq)) return NpcMarker.TurnIn;
                inProgress = true;
            }
            // Talk objectives: the speaker shows the turn-in marker so the
            // player knows to open them (interaction only; the server checks
            // range and claims the progress).
            for (int i = 0; i < q.Objectives.Length; i++)
            {
                var o = q.Objectives[i];
                if (o.Type == QuestObjectiveType.Talk && o.Target == def.Key && Progress(aq, i) < o.Count)
                    return NpcMarker.TurnIn;
            }
        }
        // `IsAvailable` decides whether anything this NPC offers can be accepted now.
        if (Quests.OfferedBy(def.Key).Any(d => IsAvailable(d, ch))) return NpcMarker.Available;
        if (inProgress) return NpcMarker.InProgress;
        return def.ShopId.Length > 0 ? NpcMarker.Vendor : NpcMarker.None;
    }

    /// <summary>
    /// Progress is keyed by the objective index as a string, so index 2 is looked up as "2". A
    /// missing key counts as 0.
    /// </summary>
    private static int Progress(ActiveQuestDto aq, int i)
        => aq.ObjectiveProgress.TryGetValue(i.ToString(), out var v) ? v : 0;
    /// <summary>
    /// A quest with no objectives counts as complete.
    /// </summary>
    private static bool IsComplete(QuestDef def, ActiveQuestDto aq)
    {
        for (int i = 0; i < def.Objectives.Length; i++)
            if (Progress(aq, i) < def.Objectives[i].Count) return false;
        return true;
    }
    /// <summary>
    /// A quest is available when it is neither completed nor active, the character's level is at
    /// least the required level, and any prerequisite is completed. An empty `RequiresQuestId`
    /// means there is no prerequisite.
    /// </summary>
    private static bool IsAvailable(QuestDef d, CharacterFullStateDto ch)
        => !ch.CompletedQuestIds.Contains(d.Id)
           && !ch.ActiveQuests.Exists(q => q.QuestId == d.Id)
           && d.RequiredLevel <= ch.Level
           && (d.RequiresQuestId.Length == 0 || ch.CompletedQuestIds.Contains(d.RequiresQuestId));

    private void InitVfx()
        => _vfx = new Particles(_gd);

    // Particle texture per ability; anything else gets the generic spark.
    private static string TexFor(ushort ability) => ability switch
    {
        2 => "magic_04",
        4 => "fire_01",
        5 => "spark_05",
        8 => "magic_02",
        6 => "star_06",
        _ => "spark_04",
    };
}
