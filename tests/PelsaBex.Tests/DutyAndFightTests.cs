/*
 * The subject's AI tasks as the host runs them every tick, started through the loader and
 * ordered by packets from the client: duty (home, post, patrol and its turn-back, squad slots,
 * a miller's station work with the quern shown grinding, paid-only catch-up), the fight tasks
 * (melee with the held weapon, bow, kite, flee, chase within the leash), and walks planned over
 * the stand-in's A* that open doors on the way.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class DutyAndFightTests
{
    /// <summary>
    /// Every order goes through the client channel as an OrderMsg, the same path a player's order
    /// takes. When no position is given, 0, 0, 0 is sent.
    /// </summary>
    static void Order(EntitySubject s, string action, BlockPos at = null, int value = 0)
        => SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = s.EntityId, Action = action, X = at?.X ?? 0, Y = at?.Y ?? 0, Z = at?.Z ?? 0, Value = value });

    /// <summary>The player hands the subject a stack through the "hand" order.</summary>
    static void Hand(Game game, EntitySubject s, string code, int n = 1)
    {
        // The stack is put in the player's active hotbar slot just before the "hand" order is
        // sent. Later asserts find the handed tool in the subject's hand.
        game.Player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(GameHost.Collectible(game.World, code), n);
        Order(s, "hand");
    }

    /// <summary>
    /// Status codes such as st-stand are read from the registry record looked up by Uid, not from
    /// the entity.
    /// </summary>
    static string Status(EntitySubject s) => Registry.Get(s.Uid).Status;

    static float Health(Entity e) => e.GetBehavior<EntityBehaviorHealth>().Health;

    /// <summary>A wolf that stays where it is: its own tasks taken away.</summary>
    static Entity StillWolf(Game game, BlockPos at)
    {
        var wolf = game.Host.Spawn("game:wolf-adult-male", at);
        // With its task list cleared the wolf stays put. Distances in the asserts then depend only
        // on how the subject moves.
        wolf.GetBehavior<EntityBehaviorTaskAI>().TaskManager.AllTasks.Clear();
        return wolf;
    }

    /// <summary>
    /// The input chest, quern and output chest stand in a row along z = 6, two blocks apart, east
    /// of where the subjects are hired.
    /// </summary>
    static readonly BlockPos InPos = new(6, 1, 6), Quern = new(8, 1, 6), OutPos = new(10, 1, 6);

    /// <summary>Input chest (the grain put in by the player), quern and output chest placed and bound; the miller sent to work.</summary>
    static void Mill(Game game, EntitySubject s, int grain)
    {
        game.Host.Give("game:chest-north");
        // Each placement is asserted, so a failed Place stops the test here instead of showing up
        // later as a missing product.
        Assert.True(game.Host.Place("game:chest-north", InPos, "north", out _));
        game.Host.Give("game:quern-granite");
        Assert.True(game.Host.Place("game:quern-granite", Quern, "north", out _));
        game.Host.Give("game:chest-north");
        Assert.True(game.Host.Place("game:chest-north", OutPos, "north", out _));
        game.Host.Give("game:grain-spelt", grain);
        // Put returns how many items went into the chest, and every grain given must go in.
        Assert.Equal(grain, game.Host.Put(InPos));
        // The quern is bound by its own position. The two chests are told apart only by which bind
        // order names them.
        Order(s, "bind-station", Quern);
        Order(s, "bind-in", InPos);
        Order(s, "bind-out", OutPos);
        Order(s, "work");
    }

    /// <summary>
    /// Only non-empty slots are kept, and SingleOrDefault expects at most one stack. The result is
    /// null while nothing has been made.
    /// </summary>
    static ItemStack Output(Game game) => Work.InvAt(game.World, OutPos).Select(sl => sl.Itemstack).SingleOrDefault(st => st != null);

    [Fact]
    public void StandWalksToThePostAndHomeBackToTheBed()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        // The assert below expects the subject within 1.5 blocks of this spot, so "stand" posts
        // her where the player stands.
        game.Player.Entity.Pos.SetPos(9.5, 1, 6.5);
        Order(s, "stand");
        // Tick takes milliseconds: 15000 is fifteen seconds of server ticks.
        game.Host.Tick(15000);
        Assert.Equal("st-stand", Status(s));
        Assert.True(s.Pos.HorDistanceTo(game.Player.Entity.Pos) < 1.5, s.Pos.XYZ.ToString());

        Order(s, "home");
        game.Host.Tick(15000);
        Assert.Equal("st-home", Status(s));
        // The bed's own cell is no standing place for the stand-in's path search, so the subject
        // settles within the reach widened after a failed plan.
        Assert.True(s.Pos.XYZ.HorizontalSquareDistanceTo(new Vec3d(3.5, 1, 2.5)) < 4.1 * 4.1, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void PatrolWaitsAtStopsAndWalksThroughPassPoints()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(6.5, 1, 6.5);
        Order(s, "pointat", new BlockPos(3, 1, 8));
        // Value 1 marks this point as a pass point, walked through without pausing. The other two
        // points are stops.
        Order(s, "pointat", new BlockPos(9, 1, 8), 1);
        Order(s, "pointat", new BlockPos(9, 1, 3));
        Order(s, "patrol");
        var reached = new Dictionary<int, int>();
        // This records the first second at which each PatrolIndex is seen. The loop ends once
        // index 3 is reached or after 45 seconds.
        for (int t = 0; t < 45 && s.PatrolIndex < 3; t++)
        {
            game.Host.Tick(1000);
            reached.TryAdd(s.PatrolIndex, t);
        }
        Assert.Equal("st-patrol", Status(s));
        Assert.Equal(3, s.PatrolIndex);
        // Ten seconds at the first stop; the six blocks past the pass point take no pause.
        Assert.True(reached[2] - reached[1] < 9, string.Join(",", reached));
    }

    [Fact]
    public void APatrolTurnsBackAfterFourFailuresToReachAPoint()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(6.5, 1, 6.5);
        Order(s, "pointat", new BlockPos(3, 1, 8));
        Order(s, "pointat", new BlockPos(10, 1, 8));
        Order(s, "pointat", new BlockPos(9, 1, 3));
        // The second point walled in, room around it included: no path leads near it.
        int rock = game.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
        // Walls on the edges of x 6 to 14 and z 4 to 12, three blocks high, enclose the point at
        // (10, 1, 8) with room to spare inside.
        for (int x = 6; x <= 14; x++)
            for (int z = 4; z <= 12; z++)
                for (int y = 1; y <= 3; y++)
                    if (x is 6 or 14 || z is 4 or 12) game.World.SetBlock(rock, new BlockPos(x, y, z));
        Order(s, "patrol");
        // The loop runs at most 3600 ticks of 33 ms, about two minutes, and stops as soon as
        // PatrolDir leaves 1.
        for (int t = 0; t < 3600 && s.PatrolDir == 1; t++) game.Host.Tick(33);
        // Turned back from the walled-in second point toward the first.
        Assert.Equal(-1, s.PatrolDir);
        // After turning back, the index points at the first point again.
        Assert.Equal(0, s.PatrolIndex);
    }

    [Fact]
    public void MillerGrindsGrainFromTheInputChestIntoTheOutputChest()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        // Two grain should give two flour. Twelve seconds in, the quern should already show as
        // grinding.
        Mill(game, s, 2);
        game.Host.Tick(12000);
        Assert.Equal("st-working", Status(s));
        var tree = new TreeAttribute();
        game.World.BlockAccessor.GetBlockEntity(Quern).ToTreeAttributes(tree);
        // The quern's clientIdsGrinding attribute lists who is turning it. A missing attribute
        // counts as empty.
        Assert.NotEmpty((tree["clientIdsGrinding"] as IntArrayAttribute)?.value ?? new int[0]);
        // A further 28 seconds, 40 in all since the work order, grinds both grains.
        game.Host.Tick(28000);

        var flour = Output(game);
        Assert.Equal("game:flour-spelt", flour.Collectible.Code.ToString());
        Assert.Equal(2, flour.StackSize);
        // The log records the input chest opening at its own position (6, 1, 6), so the miller
        // took the grain from it.
        Assert.Contains(game.World.Log, l => l.StartsWith("sound game:sounds/block/chestopen at 6, 1, 6"));

        // With the input chest broken, the miller has nothing to take and must report st-noinput
        // within six seconds.
        Assert.True(game.Host.Break(InPos));
        game.Host.Tick(6000);
        Assert.Equal("st-noinput", Status(s));
    }

    static int[] Grinding(Game game)
    {
        var tree = new TreeAttribute();
        game.World.BlockAccessor.GetBlockEntity(Quern).ToTreeAttributes(tree);
        return (tree["clientIdsGrinding"] as IntArrayAttribute)?.value ?? new int[0];
    }

    /// <summary>A crafter hired at row z, bound to its station between an input chest holding one log and an output chest, given the tool, at work.</summary>
    static EntitySubject SetToWork(Game game, string role, string station, string tool, int z)
    {
        var s = game.Hire(role, new BlockPos(3, 1, z));
        // This is the same layout as Mill, placed on row z, so two crafters in one game use
        // separate chests.
        var (input, at, output) = (new BlockPos(6, 1, z), new BlockPos(8, 1, z), new BlockPos(10, 1, z));
        foreach (var (code, pos) in new[] { ("game:chest-north", input), (station, at), ("game:chest-north", output) })
        {
            game.Host.Give(code);
            Assert.True(game.Host.Place(code, pos, "north", out _));
        }
        game.Host.Give("game:log-placed-oak-ud");
        // The input chest holds exactly one log, so a single product is expected in the output
        // chest's first slot.
        Assert.Equal(1, game.Host.Put(input));
        Order(s, "bind-station", at);
        Order(s, "bind-in", input);
        Order(s, "bind-out", output);
        // The tool is handed after the binds and before "work".
        Hand(game, s, tool);
        Order(s, "work");
        return s;
    }

    [Fact]
    public void WoodcutterSplitsAndSawyerSawsLogsWithTheToolInHand()
    {
        using var game = Game.Start();
        foreach (var (role, station, tool, product, z) in new[]
                 { (Roles.Woodcutter, "immersivewoodworking:choppingblock", "game:axe-felling-copper", "game:firewood", 6),
                   (Roles.Sawyer, "immersivewoodworking:sawhorse", "game:saw-copper", "game:plank-oak", 10) })
        {
            SetToWork(game, role, station, tool, z);
            game.Host.Tick(60000); // the sawyer's cycle is 40 s
            Assert.Equal(product, Work.InvAt(game.World, new BlockPos(10, 1, z))[0].Itemstack?.Collectible.Code.ToString());
        }
    }

    [Fact]
    public void WithImmersiveWoodworkingInstalledALogWearsTheAxeByThatModsNumber()
    {
        // Starting the game with this mod id turns on immersivewoodworking, whose durability cost
        // per log is checked below.
        using var game = Game.Start("immersivewoodworking");
        var s = SetToWork(game, Roles.Woodcutter, "immersivewoodworking:choppingblock", "game:axe-felling-copper", 6);
        game.Host.Tick(30000);
        Assert.Equal("game:firewood", Work.InvAt(game.World, new BlockPos(10, 1, 6))[0].Itemstack?.Collectible.Code.ToString());
        var axe = s.RightHandItemSlot.Itemstack;
        // One log was split, and the axe shows exactly three points less than its full durability.
        Assert.Equal(axe.Collectible.Durability - 3, axe.Collectible.GetRemainingDurability(axe));
    }

    [Fact]
    public void TheQuernStopsAtOnceWhenItsMillerIsGone()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        Mill(game, s, 4);
        game.Host.Tick(12000);
        Assert.NotEmpty(Grinding(game));
        // His despawn reaches the duty task, which stops the quern at once.
        s.Die();
        // A 100 ms tick is enough, because the quern stops on the despawn and not at the end of a
        // later cycle.
        game.Host.Tick(100);
        Assert.Empty(Grinding(game));
    }

    [Fact]
    public void MissedCyclesAreCaughtUpOnlyForPaidTimeWhenTheColumnLoadsAgain()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        Mill(game, s, 20);
        // This is the game time in hours when work began. The paid window set below is measured
        // from it.
        double left = s.LastWorkHours;
        // The player walks off, and the miller's column unloads.
        game.Player.Entity.Pos.SetPos(1000.5, 1, 3.5);
        game.Host.Tick(100);
        // The entity is gone from the world, so no cycles run while the player is away.
        Assert.Null(game.World.GetEntityById(s.EntityId));

        // An hour away, paid for its first quarter: 900 game s at 30x are 30 real s, three 10 s cycles.
        game.World.HostCalendar.Add(1);
        var rec = Registry.Get(s.Uid);
        // Paid time ends 0.25 h after the last work, and with Balance at 0 no further day can be
        // drawn. The other 0.75 h of the hour away therefore make nothing.
        rec.PaidUntil = left + 0.25;
        rec.Balance = 0;
        game.Player.Entity.Pos.SetPos(9.5, 1, 3.5);
        game.Host.Tick(100);
        // Three flour means only the three paid cycles were run, out of the twenty grain.
        Assert.Equal(3, Output(game).StackSize);
        Assert.Equal("st-unpaid", rec.Status);
    }

    [Fact]
    public void AMillerBeyondThePlayersRangeRestsThenCatchesUpWhenActiveAgain()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        Mill(game, s, 20);
        game.Host.Tick(12000);
        Assert.Equal("st-working", Status(s));
        int made = Output(game)?.StackSize ?? 0;
        // 140 blocks off: the column stays loaded, the miller turns inactive and is not ticked.
        game.Player.Entity.Pos.SetPos(143.5, 1, 3.5);
        game.Host.Tick(100);
        // The miller is inactive but still exists. He is not unloaded the way he is at 1000
        // blocks.
        Assert.Equal(EnumEntityState.Inactive, s.State);
        // The quern stops showing as grinding while its miller is inactive.
        Assert.Empty(Grinding(game));

        // A quarter hour passes (30 real s, three 10 s cycles); back in range he catches them up.
        game.World.HostCalendar.Add(0.25f);
        game.Player.Entity.Pos.SetPos(9.5, 1, 3.5);
        game.Host.Tick(100);
        // Within 100 ms of the player returning, the three missed cycles are already in the output
        // chest.
        Assert.Equal(made + 3, Output(game).StackSize);
    }

    [Fact]
    public void WarriorStrikesAWolfWithTheSwordsPower()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        Hand(game, s, "game:blade-falx-iron");
        // The player is moved away to a corner, leaving the wolf as the only creature near the
        // subject.
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        var wolf = game.Host.Spawn("game:wolf-adult-male", new BlockPos(6, 1, 2));
        game.Host.Tick(2500);
        // The wolf's health is taken as 25 at spawn, so the difference is the damage it took.
        float lost = 25 - Health(wolf);
        // The damage must be above zero and a whole multiple of 3.5. Every hit therefore used the
        // held falx's power, and at least one landed.
        Assert.True(lost > 0 && lost % 3.5f == 0, "lost " + lost);
    }

    [Fact]
    public void ArcherShootsOneArrowAShotAndNoneWithoutArrows()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        Hand(game, s, "game:bow-recurve");
        Hand(game, s, "game:arrow-flint", 3);
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        var wolf = StillWolf(game, new BlockPos(3, 1, 11));
        game.Host.Tick(12000);
        // Three bow-release sounds for three arrows: one arrow per shot, and no shot once the
        // arrows run out.
        Assert.Equal(3, game.World.Log.Count(l => l.StartsWith("sound game:sounds/bow-release")));
        Assert.True(s.Inv[InventorySubject.Ammo].Empty);
        // Three hits of 5.5 each leave 25 − 16.5 = 8.5 health, compared to three decimal places.
        Assert.Equal(25 - 3 * 5.5f, Health(wolf), 3);
        game.Host.Tick(2000);
        // Two more seconds with no arrows, and the bowhit animation is not running.
        Assert.False(s.AnimManager.IsAnimationActive("bowhit"));
    }

    [Fact]
    public void ArcherKeepsHerDistanceFromAWolfCloseBy()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        Hand(game, s, "game:bow-recurve");
        Hand(game, s, "game:arrow-flint", 10);
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        game.Host.Tick(500);
        // The wolf appears one block from the archer after she has had half a second to settle.
        var wolf = StillWolf(game, new BlockPos(3, 1, 4));
        game.Host.Tick(3000);
        // Three seconds later she has moved to at least four blocks from it.
        Assert.True(s.Pos.HorDistanceTo(wolf.Pos) >= 4, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void ACrafterFleesAWolf()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        game.Host.Tick(500);
        // A miller carries no weapon. The wolf at (5, 1, 1) starts about 2.8 blocks from her
        // hiring spot, and she must end more than five blocks away.
        var wolf = StillWolf(game, new BlockPos(5, 1, 1));
        game.Host.Tick(3000);
        Assert.True(s.Pos.HorDistanceTo(wolf.Pos) > 5, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void AWarriorChasesAnEnemyOnlyWithinTheLeash()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        // The wolf stands eleven blocks south of the warrior's start.
        var wolf = StillWolf(game, new BlockPos(3, 1, 14));
        SubjectsConfig.Current.LeashRange = 8;
        game.Host.Tick(4000);
        // With a leash of 8 she does not chase a wolf eleven blocks off, so she stays more than
        // ten blocks from it.
        Assert.True(s.Pos.HorDistanceTo(wolf.Pos) > 10, s.Pos.XYZ.ToString());

        // Raising the leash to 24 while the game runs lets the same warrior reach the wolf. The
        // leash is read from the current config as she runs.
        SubjectsConfig.Current.LeashRange = 24;
        game.Host.Tick(8000);
        Assert.True(s.Pos.HorDistanceTo(wolf.Pos) < 3, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void ACarefulChaseStopsEightBlocksFromItsStartThoughAnotherWolfIsNoticedOnTheWay()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        // Pursue mode 2 is the careful chase named in the test.
        Order(s, "pursue", value: 2);
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        var wolf = StillWolf(game, new BlockPos(3, 1, 9));
        game.Host.Tick(500);
        // A notice of a wolf too far for a careful chase arrives while this one runs.
        s.Notify("seekEntity", StillWolf(game, new BlockPos(3, 1, 30)));
        // The first wolf is moved to z 20.5, about seventeen blocks from her start.
        wolf.Pos.SetPos(3.5, 1, 20.5);
        game.Host.Tick(6000);
        // Z below 13 means she went about ten blocks or less from her start at z 3.5, in line with
        // the eight-block stop. She went neither after the moved wolf nor after the one at z 30.
        Assert.True(s.Pos.Z < 13, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void AChaseOfNineSecondsStillWaitsForTheRouteItAsksFor()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        var wolf = StillWolf(game, new BlockPos(3, 1, 8));
        // For nine seconds (90 ticks of 100 ms) the wolf is kept four blocks ahead of her, so the
        // chase lasts that long.
        for (int i = 0; i < 90; i++)
        {
            wolf.Pos.SetPos(s.Pos.X, 1, s.Pos.Z + 4);
            game.Host.Tick(100);
        }
        // The wolf is now on a pillar no route reaches: the first search asks again with a longer fall.
        int rock = game.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
        var top = new BlockPos((int)s.Pos.X, 1, (int)s.Pos.Z + 4);
        // Three rock blocks from y 1 to y 3 form the pillar, and the wolf is set on top at y 4.
        for (int y = 1; y <= 3; y++) game.World.SetBlock(rock, top.AddCopy(0, y - 1, 0));
        wolf.Pos.SetPos(top.X + 0.5, 4, top.Z + 0.5);
        game.Host.Tick(300);
        // 300 ms later the seek task is still active: it waits for the route it asked for rather
        // than giving up.
        Assert.Contains(s.GetBehavior<EntityBehaviorTaskAI>().TaskManager.ActiveTasksBySlot, t => t is AiTaskSubjectSeek);
    }

    [Fact]
    public void FollowersTakeTheirSlotsBehindTheLeader()
    {
        using var game = Game.Start();
        var leader = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var follower = game.Hire(Roles.Warrior, new BlockPos(-3, 1, 3));
        // The join names both subjects by Uid, not by entity id.
        SubjectsSystem.ClientChannel.SendPacket(new RemoteMsg { Action = "join", Uid = follower.Uid, Leader = leader.Uid });
        game.Player.Entity.Pos.SetPos(8.5, 1, 10.5);
        Order(leader, "stand");
        // The leader is posted at the player's spot, and both get twenty seconds to get there.
        game.Host.Tick(20000);
        Assert.Equal("st-group", Status(follower));
        // The follower ends within four blocks of the leader, in its slot behind him.
        Assert.True(follower.Pos.HorDistanceTo(leader.Pos) < 4, follower.Pos.XYZ.ToString());
    }

    [Fact]
    public void TheWalkOpensADoorOnTheWayAndShutsItBehind()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        int rock = game.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
        // A wall runs along z = 6 from x −20 to 20, three blocks high. At x 3 it leaves a gap one
        // block wide and two high for the door, with rock filled in above it.
        for (int x = -20; x <= 20; x++)
            for (int y = 1; y <= 3; y++)
                if (x != 3 || y == 3) game.World.SetBlock(rock, new BlockPos(x, y, 6));
        var door = new BlockPos(3, 1, 6);
        // The lower and upper halves of a closed plank door fill the gap.
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:door-plank-north-down-closed-left")).Id, door);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:door-plank-north-up-closed-left")).Id, door.UpCopy());
        // The player stands beyond the wall, so the subject's post lies behind the door.
        game.Player.Entity.Pos.SetPos(3.5, 1, 12.5);
        Order(s, "stand");
        bool opened = false;
        for (int i = 0; i < 40; i++)
        {
            game.Host.Tick(500);
            // An open door at any half-second sample counts, because the door must be shut again
            // by the end.
            opened |= Doors.IsOpen(game.World, door);
        }
        Assert.True(opened);
        Assert.Equal("st-stand", Status(s));
        Assert.False(Doors.IsOpen(game.World, door));
    }

    [Fact]
    public void AtHerPostSheGreetsTheOwnerThenIdlesAndLoopsColdIdleInTheCold()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(9.5, 1, 6.5);
        Order(s, "stand");
        var seen = new List<string>();
        for (int i = 0; i < 600; i++)
        {
            game.Host.Tick(100);
            // This collects every animation code that is active at any 100 ms sample over sixty
            // seconds.
            seen.AddRange(s.AnimManager.ActiveAnimationsByAnimCode.Keys.Except(seen));
        }
        // A warrior bows to her owner; each one-shot ends, so further ones from the post's pool follow.
        Assert.Contains("bow", seen);
        Assert.True(seen.Count(c => c is "lookaround" or "headscratch" or "cough" or "stretch" or "nod") >= 2, string.Join(",", seen));
        Assert.DoesNotContain("coldidle", seen);

        // Below freezing, the asserts expect coldidle to be running within 31 seconds.
        game.World.Temperature = -5;
        game.Host.Tick(31000);
        Assert.True(s.AnimManager.IsAnimationActive("coldidle"));
    }
}
