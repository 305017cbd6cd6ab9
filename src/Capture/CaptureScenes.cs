using System;
using System.Collections.Generic;
using Cross_platform.Sim.World;
using MSVector3 = System.Numerics.Vector3;
using XVector2 = Microsoft.Xna.Framework.Vector2;
using XVector3 = Microsoft.Xna.Framework.Vector3;

namespace Cross_platform.Game.Capture;

/// <summary>
/// Curated scenarios. Each poses the player/camera/pads deliberately instead of "recording
/// whatever happens on this seed" — so a capture answers a known question. Clear nearby units
/// first or they photobomb.
/// Zones get their scenes generated from <see cref="WorldDef"/>; add bespoke scenarios below.
/// </summary>
public static class CaptureScenes
{
    /// <summary>
    /// Copies the System.Numerics vector that WorldDef and ProvingGrounds expose into the XNA
    /// vector the capture API takes, component for component.
    /// </summary>
    private static XVector3 V(MSVector3 v) => new(v.X, v.Y, v.Z);

    // ---- per-zone scenes (generated from the WorldDef) ----

    public static IEnumerable<CaptureScene> BuildForWorld(WorldDef world)
    {
        // World bounds are 2D, so Min.Y/Max.Y are the Z extent; the camera target sits at ground
        // level (Y 0) halfway across both. Min (0,0) and Max (400,300) gives (200, 0, 150).
        XVector3 mid = new((world.Min.X + world.Max.X) * 0.5f, 0f, (world.Min.Y + world.Max.Y) * 0.5f);
        // A zone whose X extent is empty or inverted has no meaningful middle, so the spawn point
        // is used instead.
        if (world.Max.X <= world.Min.X) mid = V(world.PlayerSpawn);

        yield return new CaptureScene(
            "zone_overview",
            "Wide shot from the middle of the zone",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(40f);
                // Height is sampled at the placement point and lifted 0.1 m so the player is not
                // placed inside the terrain surface.
                c.PlacePlayer(new XVector3(mid.X, c.TerrainHeightAt(mid.X, mid.Z) + 0.1f, mid.Z));
            },
            settleFrames: 30);

        yield return new CaptureScene(
            "zone_spawn",
            "Player in the spawn plaza with HUD",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
            });

        // Quest-giver areas: the landmarks whose surroundings hold the zone's creatures.
        foreach (Landmark landmark in world.Landmarks)
        {
            // Only these two landmark names get a quest-giver scene; any other landmark is left to
            // the establishing shots at the end.
            if (landmark.Name != "Hunting Camp" && landmark.Name != "The Fen") continue;
            XVector3 at = V(landmark.Position);
            yield return new CaptureScene(
                "area_" + landmark.Name.ToLowerInvariant().Replace(' ', '_'),
                landmark.Name + ": its quest giver and the creatures around it",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(26f);
                    // Offset 3 m in X and 4 m in Z, 5 m in all, so the player stands beside the
                    // landmark rather than on its centre.
                    XVector3 p = at + new XVector3(3f, 0f, 4f);
                    c.PlacePlayer(new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z) + 0.1f, p.Z));
                },
                settleFrames: 60);
        }

        // Each weapon in hand, with its attack landing on a locked dummy right beside the player.
        foreach (string weapon in new[] { "iron_sword", "warden_bonecleaver", "bandit_dagger", "hunters_bow", "apprentice_staff" })
            yield return new CaptureScene(
                "weapon_" + weapon,
                "Player holding " + weapon + " (and its attack hitting a dummy)",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(8f);
                    XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 14f);
                    // Snaps Y to the terrain height; the spawn's own Y may not match the ground 14
                    // m further along Z.
                    p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                    // Clearing runs before placement and spawning, so only the dummy placed below
                    // can take the hit.
                    c.ClearUnitsNear(p, 12f);
                    c.PlacePlayer(p);
                    // Equipping comes after placement, so the shot shows the new weapon in hand
                    // and the attack below uses it.
                    c.EquipItem(weapon);
                    // The dummy is 1.2 m back in both X and Z, about 1.7 m away diagonally.
                    XVector3 at = p + new XVector3(-1.2f, 0f, -1.2f);
                    c.SpawnUnit("dummy-hostile", new XVector3(at.X, c.TerrainHeightAt(at.X, at.Z), at.Z));
                    // Locks onto whatever is nearest to the dummy's ground point and attacks; with
                    // 12 m cleared that is the dummy just spawned.
                    c.LockAndAttackNearest(at);
                },
                settleFrames: 40);

        // Clean ring: dummies 8 m away in each screen direction, player dead centre — a
        // regression guard for the off-centre-player complaint.
        yield return new CaptureScene(
            "fair_framing",
            "Dummies 8 m away in each screen direction: all in view, player centred",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                // The zoom is far past the other scenes' values so that all four dummies, 8 m out,
                // can fit in frame.
                c.SetZoom(1000f);
                XVector3 p = V(world.PlayerSpawn);
                p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                // Cleared to 16 m, twice the 8 m ring radius, so no stray unit sits inside or just
                // outside the ring.
                c.ClearUnitsNear(p, 16f);
                c.PlacePlayer(p);
                // Unit vectors along the two diagonals; with their negations they give four
                // directions 90 degrees apart.
                XVector3 lb = new XVector3(-0.7071f, 0f, -0.7071f), rb = new XVector3(0.7071f, 0f, -0.7071f);
                foreach (XVector3 b in new[] { lb, -lb, rb, -rb })
                {
                    // Each 0.7071 component times 8 gives about 5.66 m on both X and Z, a
                    // straight-line distance of 8 m.
                    XVector3 at = p + b * 8f;
                    c.SpawnUnit("dummy", new XVector3(at.X, c.TerrainHeightAt(at.X, at.Z), at.Z));
                }
            },
            settleFrames: 20);

        // Showcase every fauna archetype side by side.
        yield return new CaptureScene(
            "fauna_lineup",
            "The Verdant Vale fauna side by side: hare, fowl, slime, bog frog, mushnub, armabee",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(16f);
                XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 14f);
                p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                // The 20 m clear radius covers the whole row, whose outermost slots are about 10.3
                // m from the player.
                c.ClearUnitsNear(p, 20f);
                c.PlacePlayer(p);
                // The position of each id in this array sets its place in the row, so reordering
                // the array reorders the lineup.
                string[] ids = { "hare", "fowl", "slime", "bog_frog", "mushnub", "armabee" };
                for (int i = 0; i < ids.Length; i++)
                {
                    // Six slots 3 m apart centred on the player: X runs -7.5, -4.5, -1.5, 1.5,
                    // 4.5, 7.5, all 7 m forward in -Z.
                    XVector3 at = p + new XVector3(-7.5f + i * 3.0f, 0f, -7.0f);
                    c.SpawnUnit(ids[i], new XVector3(at.X, c.TerrainHeightAt(at.X, at.Z), at.Z));
                }
            },
            settleFrames: 8);

        // Indoor-arena readability: a ground-AoE telegraph on top of the floor tiles.
        if (world.Indoor)
            yield return new CaptureScene(
                "indoor_telegraph_on_floor",
                "Indoor floor: the player's ring and a ground AoE telegraph sit on top of the floor tiles",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(14f);
                    XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 3f);
                    c.PlacePlayer(new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z));
                    // Taps hotbar slot 3 aimed 3 m on in X and Z from the player, so the telegraph
                    // falls on the floor beside the player's ring.
                    c.GamepadTap(3, p + new XVector3(3f, 0f, 3f));
                },
                settleFrames: 12);

        // Cutaway coverage: the player under a tree canopy, so the leaves have to fade for
        // the player to be visible.
        yield return new CaptureScene(
            "cutaway_under_foliage",
            "Player under dense tree canopy — checks OccluderCutaway fades the leaves to reveal them",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(12f);
                // Fixed world coordinates, not derived from the WorldDef, so they only hit a
                // canopy in a zone laid out to match.
                XVector3 atPlayer = new(219f, 0f, 55f);
                c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
            },
            settleFrames: 30);

        // Cutaway coverage: a character standing behind a tall occluder relative to the chase
        // camera, so the tent has to fade for the player to be visible.
        yield return new CaptureScene(
            "cutaway_behind_tent",
            "Player behind an orc tent as seen from the camera — checks the tent fades out around them",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(12f);
                // Fixed coordinates like the canopy scene; only Y is taken from the terrain.
                XVector3 atPlayer = new(210f, 0f, 54.2f);
                c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
            },
            settleFrames: 30);

        // Left-click walk: a click on a ground point about 5 m away, caught under way and
        // then arrived.
        foreach ((string id, int frames) in new[] { ("click_move_midway", 12), ("click_move_arrived", 150) })
            yield return new CaptureScene(id,
                "Left-click walk from the spawn plaza toward a ground point 5 m away",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(15f);
                    XVector3 start = V(world.PlayerSpawn);
                    c.PlacePlayer(start);
                    // 3.5 m along both X and -Z, about 4.95 m, the "5 m" in the description.
                    XVector3 point = start + new XVector3(3.5f, 0f, -3.5f);
                    c.ClickMove(new XVector3(point.X, c.TerrainHeightAt(point.X, point.Z), point.Z));
                },
                settleFrames: frames);

        // Gamepad assist: a hostile dummy off to the side, then a ground-AoE tap aimed near
        // (not at) it.
        yield return new CaptureScene(
            "gamepad_tap_aoe_snaps",
            "Gamepad tap of a ground AoE while facing near (not at) an enemy — the telegraph lands on the enemy",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 14f);
                p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                c.ClearUnitsNear(p, 15f);
                c.PlacePlayer(p);
                // The hostile is 6 m along +X, while the tap below aims at (5.2, 3) from the
                // player, near the hostile but not on it.
                XVector3 inZone = p + new XVector3(6f, 0f, 0f);
                c.SpawnUnit("dummy-hostile", new XVector3(inZone.X, c.TerrainHeightAt(inZone.X, inZone.Z), inZone.Z));
                c.GamepadTap(3, p + new XVector3(5.2f, 0f, 3f));
            },
            settleFrames: 45);

        // Strafing: three hostiles lined up along one diagonal bearing, then one right-stick
        // flick to hop the pre-selection.
        yield return new CaptureScene(
            "gamepad_flick_hops",
            "Gamepad right-stick flick hopping the pre-selection from the nearest of three enemies to the middle one",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 14f);
                p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                c.ClearUnitsNear(p, 15f);
                c.PlacePlayer(p);
                for (int i = 1; i <= 3; i++)
                {
                    // The distances 3.2, 5.4 and 7.6 m, that is 2.2·i + 1, put all three on one
                    // diagonal bearing from the player, nearest first.
                    XVector3 at = p + new XVector3(0.707f, 0f, -0.707f) * (2.2f * i + 1f);
                    c.SpawnUnit("dummy-hostile", new XVector3(at.X, c.TerrainHeightAt(at.X, at.Z), at.Z));
                }
                // One right-stick flick to +X; the description expects this to hop the
                // pre-selection from the nearest enemy to the middle one.
                c.GamepadFlick(new XVector2(1f, 0f), 1);
            },
            settleFrames: 40);

        // Rolling: a hostile pre-selected next to the player, then a gamepad Tumble (slot 5);
        // the roll has to go away from it.
        yield return new CaptureScene(
            "gamepad_dash_flees",
            "Gamepad Tumble with a hostile pre-selected behind you — the roll goes away from it",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                XVector3 p = V(world.PlayerSpawn) + new XVector3(0f, 0f, 14f);
                p = new XVector3(p.X, c.TerrainHeightAt(p.X, p.Z), p.Z);
                c.ClearUnitsNear(p, 15f);
                c.PlacePlayer(p);
                // The hostile is 4 m along +X; the tumble below is aimed 5 m along -X, the
                // opposite way.
                XVector3 behind = p + new XVector3(4f, 0f, 0f);
                c.SpawnUnit("dummy-hostile", new XVector3(behind.X, c.TerrainHeightAt(behind.X, behind.Z), behind.Z));
                c.GamepadTap(5, p + new XVector3(-5f, 0f, 0f)); // toward -X, well away from the hostile
            },
            settleFrames: 40);

        // Dialog overlay: the keeper's greeting, and the first quest's offer page.
        foreach ((string id, int option) in new[] { ("npc_dialog_keeper", -1), ("npc_dialog_quest_offer", 0) })
            yield return new CaptureScene(
                id,
                "Conversation with the Keeper: greeting, options, portrait" + (option >= 0 ? " — first quest's offer page" : ""),
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(13f);
                    // Fixed coordinates beside the keeper, so TalkToNearestNpc picks the keeper
                    // and not another NPC.
                    XVector3 atPlayer = new(185f, 0f, 168.5f);
                    c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
                    c.TalkToNearestNpc(option);
                },
                settleFrames: 45);

        // Shop window: open the smith's shop with the first ware's card showing.
        yield return new CaptureScene(
            "shop_blacksmith_card",
            "Blacksmith's shop with the item card for the first ware",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(13f);
                // Placed beside the blacksmith, so the nearest-NPC talk opens the shop rather than
                // another conversation.
                XVector3 atPlayer = new(203.5f, 0f, 180.5f);
                c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
                c.TalkToNearestNpc(chooseOption: -1);
            },
            settleFrames: 45);

        // Panel tabs: the inventory panel with the tab strip across the top.
        yield return new CaptureScene(
            "panel_inventory_tabs",
            "Inventory panel with the panel tab strip across the top",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                c.OpenPanel(0); // I
            },
            settleFrames: 20);

        // Quest tracker under the minimap: one quest ready to hand in, two in progress.
        yield return new CaptureScene(
            "hud_quest_tracker",
            "Quest tracker under the minimap: one ready to hand in, two in progress",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                // Each tuple is a quest id with its progress values; the scene text expects one
                // quest ready to hand in and two in progress.
                c.PreviewQuests(
                    ("bandit_cleanup", new[] { 3 }),
                    ("gather_pelts", new[] { 3 }),
                    ("restless_spirits", new[] { 2, 0 }));
            },
            settleFrames: 5);

        // Ability tooltips over the hotbar while that slot is aimed.
        foreach (int slot in new[] { 1, 3 })
            yield return new CaptureScene(
                $"hud_ability_tooltip_{slot}",
                "Ability tooltip over the bar while that slot is aimed",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(15f);
                    XVector3 atPlayer = V(world.PlayerSpawn);
                    c.PlacePlayer(atPlayer);
                    c.AimAbility(slot, atPlayer + new XVector3(4f, 0f, 4f));
                },
                settleFrames: 5);

        // World map panel: NPC badges + quest wayfinding areas.
        yield return new CaptureScene(
            "world_map",
            "World map panel: landmarks, NPC badges, quest areas for bandits/pelts/ghosts",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                c.PreviewQuests(
                    ("bandit_cleanup", new[] { 2 }),
                    ("gather_pelts", new[] { 1 }),
                    ("restless_spirits", new[] { 0 }));
                // Quests are set up first so the map's quest areas have something to show when
                // panel 6 (the M key) opens.
                c.OpenPanel(6); // M
            },
            settleFrames: 20);

        // Minimap: the same wayfinding circles + the rim pointer when one is off-map.
        yield return new CaptureScene(
            "minimap_quest_areas",
            "Minimap with quest areas in view / rim pointer, area name under it",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                c.PreviewQuests(
                    ("bandit_cleanup", new[] { 2 }),
                    ("gather_pelts", new[] { 1 }));
            },
            settleFrames: 5);

        // Party frames top-left: the leader, a hurt member and a dead member.
        yield return new CaptureScene(
            "party_frames",
            "Party frames top-left (leader, hurt member, dead member)",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                // Each tuple is name, level, the health fraction from 0 to 1, and whether the
                // member leads; 0f is the dead member.
                c.PreviewParty(
                    ("Sylwen", 9, 1f, true),      // the leader
                    ("Aldric", 7, 0.42f, false),  // hurt member: bar at 42%
                    ("Morrigan", 8, 0f, false)    // dead member
                );
            },
            settleFrames: 5);
        yield return new CaptureScene(
            "player_menu",
            "Right-click menu for another player",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                // The name matches a party member set up in the previous scene's preview.
                c.OpenPlayerMenu("Sylwen");
            },
            settleFrames: 15);

        // Dungeon-entrance portals: one capture per entrance; the first is the dungeon
        // entrance, the rest are named after their target zone.
        for (int i = 0; i < world.DungeonEntrances.Count; i++)
        {
            DungeonEntranceSpawn de = world.DungeonEntrances[i];
            XVector3 door = V(de.Position);
            // The first entrance always keeps the fixed id; later ones take their target zone id
            // in theirs.
            string id = i == 0
                ? "dungeon_entrance"
                : $"portal_{de.TargetZoneId}";
            yield return new CaptureScene(
                id,
                $"Portal to {de.TargetZoneId}, with its label",
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(15f);
                    // Placed 4.5 m in X and 2 m in Z off the door so the portal and its label stay
                    // in frame.
                    XVector3 atDoor = door + new XVector3(4.5f, 0f, 2f);
                    c.PlacePlayer(new XVector3(atDoor.X, c.TerrainHeightAt(atDoor.X, atDoor.Z), atDoor.Z));
                    // With this quest in progress, the portal can show its link to the quest.
                    c.PreviewQuests(("the_warden_below", new[] { 0 }));
                },
                settleFrames: 10);
        }

        // Trade window: our locked offer, theirs agreed.
        yield return new CaptureScene(
            "trade_window",
            "Trade window: our locked offer, theirs accepted",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(15f);
                c.PlacePlayer(V(world.PlayerSpawn));
                c.PreviewTrade();
            },
            settleFrames: 15);

        // NPC placement checks: the player simply standing near the keeper and the blacksmith.
        yield return new CaptureScene(
            "npc_keeper_nearby",
            "Player standing near the keeper NPC — checks the proximity hint ring renders without precise hover",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(13f);
                // Half a metre from the dialog scene's spot, near the keeper but with no talk
                // issued, to check the hint ring alone.
                XVector3 atPlayer = new(185f, 0f, 168f);
                c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
            },
            settleFrames: 10);
        yield return new CaptureScene(
            "npc_blacksmith_nearby",
            "Player standing near the new blacksmith NPC — checks placement isn't inside a wall/prop",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(13f);
                XVector3 atPlayer = new(203.5f, 0f, 182f);
                c.PlacePlayer(new XVector3(atPlayer.X, c.TerrainHeightAt(atPlayer.X, atPlayer.Z), atPlayer.Z));
            },
            settleFrames: 10);

        // Ground loot look: the persistent per-item drops, one per rarity.
        yield return new CaptureScene(
            "loot_ground_drops",
            "Three ground-loot drops (common/uncommon/rare) near the player, with the minimap corner visible",
            c =>
            {
                c.ResetInput();
                c.ShowHelp(false);
                c.SetZoom(14f);
                XVector3 atPlayer = V(world.PlayerSpawn);
                // Clearing to 10 m keeps units off the drops, which lie between 2.2 and 2.5 m from
                // the player.
                c.ClearUnitsNear(atPlayer, 10f);
                c.PlacePlayer(atPlayer);
                c.SpawnLoot(atPlayer + new XVector3(2f, 0f, 1f), "iron_ore"); // common
                c.SpawnLoot(atPlayer + new XVector3(-2f, 0f, 1.5f), "wolf_pelt"); // uncommon
                c.SpawnLoot(atPlayer + new XVector3(0f, 0f, -2.5f), "jade_amulet"); // rare
            },
            settleFrames: 20);

        // Establishing shots: one per landmark, the player standing on it.
        foreach (Landmark landmark in world.Landmarks)
        {
            XVector3 at = V(landmark.Position);
            yield return new CaptureScene(
                "zone_" + landmark.Name.ToLowerInvariant().Replace(' ', '_'),
                "Establishing shot: " + landmark.Name,
                c =>
                {
                    c.ResetInput();
                    c.ShowHelp(false);
                    c.SetZoom(21f);
                    // Lifted 0.1 m above the terrain, as in the overview, since the landmark's own
                    // position may not lie on the ground.
                    c.PlacePlayer(new XVector3(at.X, c.TerrainHeightAt(at.X, at.Z) + 0.1f, at.Z));
                },
                settleFrames: 60);
        }
    }

    // ---- Proving Grounds scenes ----

    public static IEnumerable<CaptureScene> BuildDefault()
    {
        // The controls overlay on the spawn pad.
        yield return new CaptureScene(
            "help_overlay",
            "Spawn pad with the controls overlay — first thing a new player sees",
            c =>
            {
                // The help overlay is turned on last, after reset and placement, because it is the
                // subject of this shot.
                c.ResetInput();
                c.SetZoom(15f);
                c.PlacePlayer(V(ProvingGrounds.Spawn));
                c.ShowHelp(true);
            });

        // Proving Grounds — a movement bench: step heights, ramps, a bridge and a plateau.
        yield return new CaptureScene(
            "pg_spawn",
            "Spawn pad, training dummies to the north, HUD",
            c =>
            {
                // Unlike the other scenes this one has no ResetInput call, so input state left by
                // an earlier scene is kept.
                c.ShowHelp(false);
                c.SetZoom(16f);
                c.PlacePlayer(V(ProvingGrounds.Spawn));
            });
        yield return new CaptureScene(
            "pg_movement_lab",
            "Step row (0.20/0.35/0.45/0.60) and ledge row (0.5–1.2 m)",
            c =>
            {
                c.SetZoom(19f);
                // Positions use Y 0 and skip the terrain lookup; the Proving Grounds ground is
                // taken as level at 0 here.
                c.PlacePlayer(new XVector3(ProvingGrounds.StepX(1), 0f, 10f));
            });
        yield return new CaptureScene(
            "pg_ramps",
            "Ramp row 20/35/45/50° with platforms",
            c =>
            {
                c.SetZoom(19f);
                c.PlacePlayer(new XVector3(ProvingGrounds.RampX(1), 0f, 27f));
            });
        yield return new CaptureScene(
            "pg_bridge",
            "Player under the 2.6 m bridge deck",
            c =>
            {
                c.SetZoom(17f);
                c.PlacePlayer(new XVector3(72f, 0f, 22f));
            });
        yield return new CaptureScene(
            "pg_plateau_high_ground",
            "Player on the 3 m plateau overlooking the low ground",
            c =>
            {
                c.SetZoom(18f);
                // Y is set to the 3 m plateau height directly, not sampled from the terrain.
                c.PlacePlayer(new XVector3(61.5f, 3.0f, 66f));
            });

        // Targeting through a crowd: one dummy locked with three between it and the player,
        // the attack flying over the standing three.
        yield return new CaptureScene(
            "combat_lock_behind_crowd",
            "Locked onto a ghoul standing behind three others; tracking attack flying over the crowd",
            c =>
            {
                c.ResetInput();
                c.SetZoom(15f);
                XVector3 atPlayer = new(40f, 0f, 70f);
                c.ClearUnitsNear(atPlayer, 15f);
                c.PlacePlayer(atPlayer);
                for (int i = 1; i <= 3; i++)
                    c.SpawnUnit("dummy-hostile", atPlayer + new XVector3(-1.2f * i - 1f, 0f, -1.2f * i - 1f));
                XVector3 target = atPlayer + new XVector3(-6.5f, 0f, -6.5f);
                c.SpawnUnit("dummy-hostile", target);
                // With 160 settle frames the tracking attack has time to fly over the crowd and
                // reach the target.
                c.LockAndAttackNearest(target);
            },
            settleFrames: 160);

        // Skillshot: the aim preview stopping at the rim of the LOS pillar — the red end marker.
        yield return new CaptureScene(
            "aim_skillshot_blocked",
            "Arcane Bolt aim preview stopping at an LOS pillar (red end marker)",
            c =>
            {
                c.ResetInput();
                c.SetZoom(16f);
                XVector3 pillar = V(ProvingGrounds.PillarCenter(1, 1));
                c.PlacePlayer(pillar + new XVector3(4f, 0f, 4f));
                // The aim point is on the far side of the pillar from the player, so the preview
                // has to stop at the pillar.
                c.AimAbility(1, pillar + new XVector3(-6f, 0f, -6f)); // aim point behind it
            });

        // Skillshot from high ground, angling down onto the low ground.
        yield return new CaptureScene(
            "aim_skillshot_from_plateau",
            "Bolt aim from the plateau angling down onto the low ground",
            c =>
            {
                c.ResetInput();
                c.SetZoom(18f);
                c.PlacePlayer(new XVector3(61f, 3f, 66f));
                c.AimAbility(1, new XVector3(51f, 0f, 70f));
            });

        // Area indicator on the ground at the foot of the plateau ramp.
        yield return new CaptureScene(
            "aim_meteor_telegraph",
            "Meteor area indicator at the foot of the plateau ramp",
            c =>
            {
                c.ResetInput();
                c.SetZoom(17f);
                c.PlacePlayer(new XVector3(50f, 0f, 62f));
                // Only this aim point takes its Y from the terrain, which here is the slope at the
                // ramp's foot.
                c.AimAbility(3, new XVector3(56f, c.TerrainHeightAt(56f, 66f), 66f));
            });

        // Earth Wave cast along the bumpy strip toward a dummy, caught mid-travel.
        yield return new CaptureScene(
            "earth_wave_in_flight",
            "Earth Wave rolling over the bumpy strip toward dummies",
            c =>
            {
                c.ResetInput();
                c.SetZoom(16f);
                XVector3 atPlayer = new(76f, 0f, 89f);
                c.ClearUnitsNear(atPlayer, 12f);
                c.PlacePlayer(atPlayer);
                XVector3 target = new(86f, 0f, 83f);
                c.SpawnUnit("dummy", target);
                // Slot 2 cast at the dummy 10 m along +X and 6 m back in Z; 40 frames catches it
                // before impact.
                c.CastAbility(2, target); // Earth Wave, aim +X along the bumpy strip
            },
            settleFrames: 40);

        // Bot sparring: the PvP arena's sparring bot engaging the player. The settle budget
        // covers its approach.
        yield return new CaptureScene(
            "arena_duel_bot",
            "PvP arena: the sparring bot engaging the player",
            c =>
            {
                c.ResetInput();
                c.SetZoom(16f);
                // 240 frames gives the bot time to approach; placed 4 m in -X so the arena centre
                // stays in view.
                c.PlacePlayer(V(ProvingGrounds.ArenaCenter) + new XVector3(-4f, 0f, 0f));
            },
            settleFrames: 240);
    }
}
