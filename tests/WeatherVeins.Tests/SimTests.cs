/*
 * Checks the simulation by itself, without server or client: the mover against walls, jumps, steps
 * and cliffs, path finding round obstacles, collision queries on a built map, and the content and
 * map tables. Movement tests build a small collision mesh with Floor and Wall and advance Mover
 * with Run at the simulation tick rate. They then compare the end state with bounds taken from the
 * same default tuning. Map tests load maps through MapRegistry, build their collision, and probe
 * ground, ray hits and body fit at spawns and named spots.
 */
using System.Numerics;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using Xunit;

namespace Cross_platform.Tests;

public sealed class SimTests
{
    /// <summary>
    /// Default tuning both drives Mover in Run and supplies the expected bounds, so the assertions
    /// follow changes to body radius, step height or slope limit.
    /// </summary>
    private static readonly MoveTuning Tuning = MoveTuning.Default;

    /// <summary>A 40 m square floor at Y 0 plus whatever <paramref name="add"/> builds on it.</summary>
    private static CollisionWorld Floor(Action<MeshBuilder> add)
    {
        // The floor spans X and Z from 0 to 40 with an upward normal. Extras are added to the same
        // builder, so they become one collision mesh.
        var mb = new MeshBuilder();
        mb.Quad(new(0, 0, 0), new(40, 0, 0), new(40, 0, 40), new(0, 0, 40), Vector3.UnitY, SurfaceType.Grass);
        add(mb);
        return new CollisionWorld(mb.Build());
    }

    /// <summary>
    /// Builds a 3 m tall stone box from (x0, 0, z0) to (x1, 3, z1).
    /// </summary>
    private static void Wall(MeshBuilder mb, float x0, float z0, float x1, float z1)
        => mb.Box(new(x0, 0, z0), new(x1, 3, z1), SurfaceType.Stone, SurfaceType.Stone);

    /// <summary>Runs the mover for <paramref name="seconds"/> at 30 ticks a second; returns the highest feet Y reached.</summary>
    private static float Run(CollisionWorld w, ref MoverState s, Vector2 move, float seconds, bool jump = false)
    {
        float top = s.Position.Y;
        // Steps once per tick: at 30 ticks a second, 2 s gives (int)(2 * 30) = 60 steps. Jump is
        // pressed only on the second step (i == 1), and the peak feet height is tracked across all
        // steps.
        for (int i = 0; i < (int)(seconds * SimConfig.TickRate); i++)
        {
            Mover.Step(ref s, move, jump && i == 1, 1f, w, Tuning, 1f / SimConfig.TickRate);
            top = MathF.Max(top, s.Position.Y);
        }
        return top;
    }

    [Fact]
    public void WalkingIntoAWallStopsAtIt()
    {
        var w = Floor(mb => Wall(mb, 20, 0, 21, 40));
        var s = MoverState.At(new Vector3(15, 0, 20));
        Run(w, ref s, new Vector2(1, 0), 2f);
        // Starting at X 15 and moving +X, the body stops a radius short of the wall face at X 20,
        // allowing 0.05 m before that point and 0.01 m past it. Z stays at 20 and the body is
        // still on the floor.
        Assert.InRange(s.Position.X, 20 - Tuning.BodyRadius - 0.05f, 20 - Tuning.BodyRadius + 0.01f);
        Assert.Equal(20f, s.Position.Z, 0.01f);
        Assert.True(s.Grounded);
    }

    [Fact]
    public void AJumpLandsBackOnTheGround()
    {
        var w = Floor(_ => { });
        var s = MoverState.At(new Vector3(10, 0, 10));
        // With no horizontal input, 1.5 s is long enough to rise above 1 m and come back to rest
        // exactly on the floor.
        float top = Run(w, ref s, Vector2.Zero, 1.5f, jump: true);
        Assert.True(top > 1f, $"peak {top}");
        Assert.True(s.Grounded);
        Assert.Equal(0f, s.Position.Y, 0.001f);
    }

    [Theory]
    [InlineData(0.3f, true)]   // a step: climbed
    [InlineData(1.2f, false)]  // a cliff: stopped at its foot
    public void AStepIsClimbedACliffIsNot(float height, bool climbed)
    {
        // The box starts at X 20 across the walk line at Z 20. A 0.3 m box is mounted and walked
        // onto past X 20.5. A 1.2 m box leaves the feet at 0, between X 19 and the face minus the
        // radius.
        var w = Floor(mb => mb.Box(new(20, 0, 10), new(24, height, 30), SurfaceType.Stone, SurfaceType.Stone));
        var s = MoverState.At(new Vector3(15, 0, 20));
        Run(w, ref s, new Vector2(1, 0), 1f);
        if (climbed)
        {
            Assert.Equal(height, s.Position.Y, 0.001f);
            Assert.True(s.Position.X > 20.5f);
        }
        else
        {
            Assert.Equal(0f, s.Position.Y, 0.001f);
            Assert.InRange(s.Position.X, 19f, 20f - Tuning.BodyRadius + 0.01f);
        }
    }

    [Fact]
    public void PathFinderGoesRoundAWallAndGivesUpOnAnEnclosedGoal()
    {
        var w = Floor(mb =>
        {
            Wall(mb, 20, 0, 21, 30);              // open past z = 30
            // Four walls enclose the square from X/Z 28 to 36, so the goal (32, 32) inside it has
            // no way in.
            Wall(mb, 28, 28, 36, 29); Wall(mb, 28, 35, 36, 36); Wall(mb, 28, 29, 29, 35); Wall(mb, 35, 29, 36, 35);
        });
        var from = new Vector3(15, 0, 20);
        // The goal sits straight across the first wall, so the path must go round its open end
        // past Z 30.
        var path = PathFinder.Find(w, Tuning, from, new Vector3(26, 0, 20), 20000);
        Assert.NotNull(path);
        Assert.True(path.Count >= 2);
        Assert.Equal(new Vector3(26, 0, 20), path[^1]);
        var chest = new Vector3(0, 1, 0);
        // Each leg is tested 1 m above the ground, from the start for the first leg and from the
        // previous point otherwise.
        for (int i = 0; i < path.Count; i++)
            Assert.True(w.SegmentClear((i == 0 ? from : path[i - 1]) + chest, path[i] + chest, 10f), $"leg {i} crosses the wall");

        // An unreachable goal yields null rather than a partial path.
        Assert.Null(PathFinder.Find(w, Tuning, from, new Vector3(32, 0, 32), 20000));
    }

    [Fact]
    public void CollisionQueriesOnTheProvingGrounds()
    {
        var w = MapRegistry.Load("proving_grounds").CreateCollision();
        // Ground below: a 0.45 m step; the bridge deck, or the ground under it when starting below the deck.
        Assert.True(w.GroundBelow(ProvingGrounds.StepX(2), 10f, 5f, 10f, out float step, out var n));
        Assert.Equal(0.45f, step, 0.001f);
        Assert.Equal(1f, n.Y, 0.001f);
        Assert.True(w.GroundBelow(72f, 22f, 5f, 10f, out float deck, out _));
        Assert.Equal(2.6f, deck, 0.001f);
        Assert.True(w.GroundBelow(72f, 22f, 1.5f, 10f, out float under, out _));
        Assert.Equal(0f, under, 0.001f);
        Assert.False(w.GroundBelow(-50f, -50f, 5f, 10f, out _, out _));
        Assert.Equal(3f, w.TopHeightAt(66f, 66f, -1f), 0.001f);

        // Ray casts, in both forms: down onto the deck, sideways into a pillar's face, up into the open sky.
        RayHit hit = default;
        Assert.True(w.RayCast(new Vector3(72f, 10f, 22f), -Vector3.UnitY, 400f, ref hit));
        // A ray from Y 10 straight down meets the deck after 10 - 2.6 = 7.4 m.
        Assert.Equal(7.4f, hit.Distance, 0.001f);
        Assert.Equal(2.6f, hit.Point.Y, 0.001f);
        var pillar = ProvingGrounds.PillarCenter(1, 1);
        Assert.True(w.RayCast(pillar + new Vector3(-5f, 1f, 0f), Vector3.UnitX, 20f, out RayHit side));
        // The ray starts 5 m short of the pillar centre, so a hit at 4.2 m puts the facing side
        // 0.8 m from the centre. Its normal points along -X, back towards the ray's origin.
        Assert.Equal(4.2f, side.Distance, 0.001f);
        Assert.Equal(-1f, side.Normal.X, 0.001f);
        Assert.False(w.RayCast(new Vector3(30f, 0.5f, 40f), Vector3.UnitY, 50f, out _));
        // A segment through the pillar, from 3 m on one side to 3 m on the other, is blocked.
        Assert.False(w.SegmentClear(pillar + new Vector3(-3f, 1f, 0f), pillar + new Vector3(3f, 1f, 0f), 10f));
    }

    [Fact]
    public void EveryContentIdTheClientNamesResolves()
    {
        foreach (var key in new[] { "dummy", "dummy-hostile", "hare", "fowl", "slime", "bog_frog", "mushnub", "armabee", "sparring_bot",
                     "keeper", "blacksmith", "vampire_lord" })
            Assert.True(Archetypes.Get(key) is { } a && Archetypes.Get(a.Id) == a, key);
        Assert.Equal("Keeper", Archetypes.Get("keeper")!.DisplayName);
        Assert.NotNull(Shops.Get(Archetypes.Get("blacksmith")!.ShopId));
        foreach (VocationId v in Enum.GetValues<VocationId>())
            Assert.Equal(EntityKind.Player, Archetypes.Get(Archetypes.ForVocation(v))!.Kind);

        foreach (var key in new[] { "iron_sword", "hunters_bow", "apprentice_staff", "bandit_dagger", "worked_iron_dagger", "vampiric_fang",
                     "leather_vest", "orcish_plate", "iron_helm", "travel_boots", "jade_amulet", "spirit_ward_charm", "minor_elixir",
                     "greater_elixir", "mana_draught", "iron_ore", "spirit_dust", "herb", "wolf_pelt", "rough_hide", "feather", "slime_gel",
                     "warden_bonecleaver", "warden_ribcage", "drowned_crown", "tidecaller_staff", "ember_core", "drakescale_boots",
                     "cinderforged_blade", "magma_plate", "warlords_helm", "pearl_of_the_deep" })
            Assert.True(Items.Get(key) is { } i && Items.Get(i.Id) == i, key);
        foreach (var key in new[] { "iron_sword", "warden_bonecleaver", "bandit_dagger", "hunters_bow", "apprentice_staff" })
            Assert.True(Items.Get(key) is { Kind: ItemKind.Gear, Weapon: not WeaponKind.None }, key);
        Assert.Equal(ItemRarity.Common, Items.Get("iron_ore")!.Rarity);
        Assert.Equal(ItemRarity.Uncommon, Items.Get("wolf_pelt")!.Rarity);
        Assert.Equal(ItemRarity.Rare, Items.Get("jade_amulet")!.Rarity);
        Assert.True(Items.Get("minor_elixir") is { Kind: ItemKind.Consumable, HealFraction: > 0f });
        Assert.True(Items.Get("travel_boots") is { Kind: ItemKind.Gear, Slot: EquipmentSlot.Feet, RequiredLevel: <= 1 });

        var craft = Recipes.Get("craft_elixir_batch")!;
        Assert.True(craft.RequiredLevel <= 1 && craft.ResultCount >= 1 && Items.Get(craft.ResultItemId)!.Key == "minor_elixir");
        // Every ingredient stack is spirit_dust with a count of at most 2.
        Assert.All(craft.Ingredients, s => Assert.True(s is { ItemId: "spirit_dust", Count: <= 2 }));

        foreach (var id in new[] { "meet_the_merchant", "bandit_cleanup", "gather_pelts", "restless_spirits", "the_warden_below" })
            Assert.NotNull(Quests.Get(id));
        Assert.True(Quests.Get("meet_the_merchant") is { GiverNpcKey: "keeper", RequiredLevel: 1, RequiresQuestId: "" });
        Assert.Equal(2, Quests.Get("restless_spirits")!.Objectives.Length);
        // Preview progress 3 and 3: exactly one of the two is complete.
        Assert.Single(new[] { "bandit_cleanup", "gather_pelts" }, id => Quests.Get(id)!.Objectives is [{ Count: <= 3 }]);
        // Every quest's giver is an archetype and its item rewards exist. Gather objectives name
        // items, while other objective types name archetypes.
        foreach (var q in Quests.All)
        {
            Assert.NotNull(Archetypes.Get(q.GiverNpcKey));
            Assert.All(q.ItemRewards, r => Assert.NotNull(Items.Get(r.ItemId)));
            Assert.All(q.Objectives, o => Assert.True(o.Type == QuestObjectiveType.Gather ? Items.Get(o.Target) != null : Archetypes.Get(o.Target) != null, o.Target));
        }

        foreach (ushort id in new ushort[] { 2, 4, 5, 6, 8 }) Assert.NotNull(AbilityDefs.Get(id));
        Assert.True(AbilityDefs.Get(5)!.Radius > 0f);
        // Slots 1, 2, 3 and 5 of the proving grounds kit name these abilities, in this order.
        Assert.Equal(new[] { "Arcane Bolt", "Earth Wave", "Meteor", "Tumble" },
            new[] { 1, 2, 3, 5 }.Select(slot => AbilityDefs.Get(AbilityDefs.ProvingGroundsKit[slot])!.Name));
        // All kit abilities of every archetype, and every item's BasicAttack, must resolve. Zero
        // basic-attack ids are left out of the check.
        Assert.All(Archetypes.All.SelectMany(a => a.Kit).Concat(Items.All.Select(i => i.BasicAttack).Where(b => b != 0)),
            id => Assert.NotNull(AbilityDefs.Get(id)));
    }

    [Theory]
    [InlineData("verdant_vale")]
    [InlineData("sunken_crypt")]
    [InlineData("proving_grounds")]
    public void EachMapLoadsAndItsSpawnStandsOnWalkableGround(string name)
    {
        var map = MapRegistry.Load(name);
        // Load hands back the same instance for a repeated name.
        Assert.Same(map, MapRegistry.Load(name));
        var w = map.CreateCollision();
        var p = map.World.PlayerSpawn;
        // Ground is searched from 0.5 m above the spawn over 1 m. It must lie within 0.05 m of the
        // spawn height, be walkable, and leave room for the body from step height up to full
        // height.
        Assert.True(w.GroundBelow(p.X, p.Z, p.Y + 0.5f, 1f, out float g, out var n));
        Assert.Equal(p.Y, g, 0.05f);
        Assert.True(n.Y >= Tuning.MinGroundNormalY);
        Assert.True(w.BodyFits(p with { Y = g }, Tuning.BodyRadius, g + Tuning.StepHeight, g + Tuning.BodyHeight, Tuning.MinGroundNormalY));

        // Everything else the map names resolves too, and every spawn stands on ground (fixed ones with room).
        Assert.All(map.World.Spawns, s =>
        {
            Assert.NotNull(Archetypes.Get(s.Kind));
            Assert.True(w.GroundBelow(s.Position.X, s.Position.Z, s.Position.Y + 0.5f, 1f, out float sy, out _), s.Kind);
            // Spawns with zero radius must also fit a 0.4 m body at their point.
            if (s.Radius == 0f)
                Assert.True(w.BodyFits(s.Position with { Y = sy }, 0.4f, sy + Tuning.StepHeight, sy + Tuning.BodyHeight, Tuning.MinGroundNormalY), s.Kind);
        });
        Assert.All(map.World.ResourceNodes, r => Assert.NotNull(Resources.Get(r.DefKey)));
        // Dungeon targets must load too, while an unknown name throws KeyNotFoundException.
        Assert.All(map.World.DungeonEntrances, d => Assert.NotNull(MapRegistry.Load(d.TargetZoneId)));
        Assert.Throws<KeyNotFoundException>(() => MapRegistry.Load("no_such_map"));
    }

    [Fact]
    public void VerdantValeHasWhatTheCaptureScenesLookFor()
    {
        var map = MapRegistry.Load("verdant_vale");
        var world = map.World;
        var w = map.CreateCollision();
        // Stands looks for ground from Y 100 down over 200 m, then requires a walkable normal and
        // room for the body there.
        bool Stands(float x, float z) => w.GroundBelow(x, z, 100f, 200f, out float y, out var n) && n.Y >= Tuning.MinGroundNormalY
            && w.BodyFits(new Vector3(x, y, z), Tuning.BodyRadius, y + Tuning.StepHeight, y + Tuning.BodyHeight, Tuning.MinGroundNormalY);
        // Returns the kind of the closest NPC spawn within 6 m horizontally, or an empty string
        // when there is none.
        string NearestNpc(float x, float z) => world.Spawns
            .Where(s => Archetypes.Get(s.Kind)!.Kind == EntityKind.Npc && SimWorld.HorizontalDistance(s.Position, new Vector3(x, 0, z)) < 6f)
            .MinBy(s => SimWorld.HorizontalDistance(s.Position, new Vector3(x, 0, z)))?.Kind ?? "";

        // The Keeper and the blacksmith are the nearest NPCs to the talk spots, which are open ground.
        foreach (var (x, z, npc) in new[] { (185f, 168.5f, "keeper"), (185f, 168f, "keeper"), (203.5f, 180.5f, "blacksmith"), (203.5f, 182f, "blacksmith") })
        {
            Assert.Equal(npc, NearestNpc(x, z));
            Assert.True(Stands(x, z), $"{x},{z}");
        }
        Assert.Contains(Quests.OfferedBy("keeper"), q => q.Id == "meet_the_merchant");

        // Trees close over (219, 55); a tent stands between (210, 54.2) and the camera (+X +Z); both spots are open.
        Assert.True(world.Props.Count(p => p.Model.Contains("Tree") && SimWorld.HorizontalDistance(p.Position, new Vector3(219, 0, 55)) < 3f) >= 3);
        Assert.Contains(world.Props, p => p.Model.Contains("tent") && p.Position.X > 210f && p.Position.Z > 54.2f
            && SimWorld.HorizontalDistance(p.Position, new Vector3(210, 0, 54.2f)) < 3.5f);
        Assert.True(Stands(219f, 55f) && Stands(210f, 54.2f));

        // The spawn plaza: safe, and flat open ground at the spawn and 14 m on, where scenes set out dummies.
        var spawn = world.PlayerSpawn;
        Assert.True(map.Zones.IsIn(spawn, ZoneKind.Safe));
        // The grid covers X -8 to 8 and Z -8 to 22 around the spawn in 2 m steps, 9 × 16 = 144
        // points. Each must be standable and within 0.3 m of the spawn height.
        for (float dx = -8f; dx <= 8f; dx += 2f)
            for (float dz = -8f; dz <= 22f; dz += 2f)
            {
                Assert.True(Stands(spawn.X + dx, spawn.Z + dz), $"{dx},{dz}");
                Assert.Equal(spawn.Y, w.TopHeightAt(spawn.X + dx, spawn.Z + dz, -99f), 0.3f);
            }

        // Landmarks with creatures about them, water, and a way down to the crypt.
        foreach (var name in new[] { "Hunting Camp", "The Fen" })
        {
            var lm = world.Landmarks.Single(l => l.Name == name);
            // A monster spawn must lie within the landmark's radius plus 15 m, and a spot 3 m by 4
            // m off the landmark's centre must be standable.
            Assert.Contains(world.Spawns, s => Archetypes.Get(s.Kind)!.Kind == EntityKind.Monster && SimWorld.HorizontalDistance(s.Position, lm.Position) < lm.Radius + 15f);
            Assert.True(Stands(lm.Position.X + 3f, lm.Position.Z + 4f));
        }
        Assert.All(world.Landmarks, l => Assert.True(Stands(l.Position.X, l.Position.Z), l.Name));
        // The map has a water level, and some terrain vertex lies below it.
        Assert.True(world.WaterLevel is { } water && world.Terrain.Positions.Any(v => v.Y < water));
        Assert.Equal("sunken_crypt", world.DungeonEntrances[0].TargetZoneId);

        // Every quest's kill and gather targets can be found: wild kills and drops here, the Warden only in the crypt.
        var crypt = MapRegistry.Load("sunken_crypt").World;
        foreach (var o in Quests.All.SelectMany(q => q.Objectives))
        {
            if (o.Type == QuestObjectiveType.Kill)
                Assert.Equal(o.Target != "crypt_warden", world.Spawns.Any(s => s.Kind == o.Target));
            if (o.Type == QuestObjectiveType.Gather)
                Assert.Contains(world.Spawns, s => Archetypes.Get(s.Kind)!.LootTable.Any(l => l.ItemId == Items.Get(o.Target)!.Id));
        }
        Assert.Contains(crypt.Spawns, s => s.Kind == "crypt_warden");
    }
}
