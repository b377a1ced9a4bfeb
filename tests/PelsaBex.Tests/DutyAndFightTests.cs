/*
 * The subject's AI tasks as the host runs them every tick, started through the loader and
 * ordered by packets from the client: duty (home, post, patrol, station work), melee with the
 * held weapon and the archer's bow, walking by the path planner over the stand-in's A*.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class DutyAndFightTests
{
    static void Order(EntitySubject s, string action, BlockPos at = null, int value = 0)
        => SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = s.EntityId, Action = action, X = at?.X ?? 0, Y = at?.Y ?? 0, Z = at?.Z ?? 0, Value = value });

    /// <summary>The player hands the subject a stack through the "hand" order.</summary>
    static void Hand(Game game, EntitySubject s, string code, int n = 1)
    {
        game.Player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(GameHost.Collectible(game.World, code), n);
        Order(s, "hand");
    }

    static string Status(EntitySubject s) => Registry.Get(s.Uid).Status;

    static float Health(Entity e) => e.GetBehavior<EntityBehaviorHealth>().Health;

    [Fact]
    public void StandWalksToThePostAndHomeBackToTheBed()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Player.Entity.Pos.SetPos(9.5, 1, 6.5);
        Order(s, "stand");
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
        Order(s, "pointat", new BlockPos(9, 1, 8), 1);
        Order(s, "pointat", new BlockPos(9, 1, 3));
        Order(s, "patrol");
        var reached = new Dictionary<int, int>();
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
    public void MillerGrindsGrainFromTheInputChestIntoTheOutputChest()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        BlockPos inPos = new(6, 1, 6), quern = new(8, 1, 6), outPos = new(10, 1, 6);
        Assert.True(game.Host.Place("game:chest-north", inPos, "north", out _));
        Assert.True(game.Host.Place("game:quern-granite", quern, "north", out _));
        Assert.True(game.Host.Place("game:chest-north", outPos, "north", out _));
        Work.InvAt(game.World, inPos)[0].Itemstack = new ItemStack(GameHost.Collectible(game.World, "game:grain-spelt"), 2);
        Order(s, "bind-station", quern);
        Order(s, "bind-in", inPos);
        Order(s, "bind-out", outPos);
        Order(s, "work");
        game.Host.Tick(40000);

        var flour = Work.InvAt(game.World, outPos).Select(sl => sl.Itemstack).Single(st => st != null);
        Assert.Equal("game:flour-spelt", flour.Collectible.Code.ToString());
        Assert.Equal(2, flour.StackSize);
        Assert.Contains(game.World.Log, l => l.StartsWith("sound game:sounds/block/chestopen at 6, 1, 6"));

        Assert.True(game.Host.Break(inPos));
        game.Host.Tick(6000);
        Assert.Equal("st-noinput", Status(s));
    }

    [Fact]
    public void WarriorStrikesAWolfWithTheSwordsPower()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        Hand(game, s, "game:blade-falx-iron");
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        var wolf = game.Host.Spawn("game:wolf-adult-male", new BlockPos(6, 1, 2));
        game.Host.Tick(2500);
        float lost = 25 - Health(wolf);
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
        // A wolf that stays where it is: its own tasks taken away.
        var wolf = game.Host.Spawn("game:wolf-adult-male", new BlockPos(3, 1, 11));
        wolf.GetBehavior<EntityBehaviorTaskAI>().TaskManager.AllTasks.Clear();
        game.Host.Tick(12000);
        Assert.Equal(3, game.World.Log.Count(l => l.StartsWith("sound game:sounds/bow-release")));
        Assert.True(s.Inv[17].Empty);
        Assert.Equal(25 - 3 * 5.5f, Health(wolf), 3);
    }
}
