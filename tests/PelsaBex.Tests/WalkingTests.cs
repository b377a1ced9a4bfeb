/*
 * Walks and shots over the stand-in game's ground as the start runs them: a subject sent to its
 * post down open stairs, past a fence row, and past a tower on a long walk; an archer that sees a
 * wolf as far as her bow reaches.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class WalkingTests
{
    /// <summary>The player stands at the spot and orders the subject to stand there.</summary>
    static void StandAt(Game game, EntitySubject s, double x, double z, double y = 1)
    {
        game.Player.Entity.Pos.SetPos(x, y, z);
        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = s.EntityId, Action = "stand" });
    }

    /// <summary>Rock in every cell of the box, corners included.</summary>
    static void Rock(Game game, int x0, int y0, int z0, int x1, int y1, int z1)
    {
        int rock = game.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
        for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
            game.World.SetBlock(rock, new BlockPos(x, y, z));
    }

    /// <summary>Ticks until the subject is within 1.5 blocks of the spot across, or the time is up; the seconds it took.</summary>
    static int WalkTo(Game game, EntitySubject s, double x, double z, int maxSec, Action<EntitySubject> each = null)
    {
        for (int t = 0; t < maxSec * 10; t++)
        {
            game.Host.Tick(100);
            each?.Invoke(s);
            if (s.Pos.XYZ.HorizontalSquareDistanceTo(new Vec3d(x, 0, z)) < 1.5 * 1.5) return t / 10;
        }
        return maxSec;
    }

    [Fact]
    public void DownOpenStairsTheSubjectWalksWithoutStoppingAtEachStep()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        // Steps with tops at 1..4 along X at z 8, then a landing 4 high.
        for (int i = 1; i <= 4; i++) Rock(game, 3 + i, 1, 8, 3 + i, i, 8);
        Rock(game, 8, 1, 7, 10, 4, 9);
        StandAt(game, s, 9.5, 8.5, 5);
        Assert.True(WalkTo(game, s, 9.5, 8.5, 30) < 30, s.Pos.XYZ.ToString());
        game.Host.Tick(3000);

        StandAt(game, s, 1.5, 8.5);
        Assert.True(WalkTo(game, s, 1.5, 8.5, 20) < 12, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void AFenceRowIsWalkedAroundNotOver()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        int fence = game.World.GetBlock(new AssetLocation("game:woodenfence-oak-ew-free")).Id;
        for (int x = -12; x <= 18; x++) if (x != 12) game.World.SetBlock(fence, new BlockPos(x, 1, 8));
        double top = 0;
        StandAt(game, s, 3.5, 12.5);
        WalkTo(game, s, 3.5, 12.5, 60, e => top = Math.Max(top, e.Pos.Y));
        Assert.True(s.Pos.Z > 9 && top < 1.5, $"{s.Pos.XYZ}, highest {top}");
    }

    [Fact]
    public void ALongWalkGoesAroundATowerWhereItsLegWouldEnd()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(0, 1, 0));
        game.Host.Tick(500);
        double x0 = s.Pos.X, z0 = s.Pos.Z;
        // A leg over 40 blocks is cut 32 blocks along: a tower 5 wide and 8 high stands there.
        int tx = (int)Math.Floor(x0) + 32, tz = (int)Math.Floor(z0);
        Rock(game, tx - 2, 1, tz - 2, tx + 2, 8, tz + 2);
        StandAt(game, s, x0 + 50, z0);
        Assert.True(WalkTo(game, s, x0 + 50, z0, 90) < 90, s.Pos.XYZ.ToString());
    }

    [Fact]
    public void AnArcherShootsAWolfAsFarAsHerBowReaches()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        foreach (var (code, n) in new[] { ("game:bow-recurve", 1), ("game:arrow-flint", 5) })
        {
            game.Player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(GameHost.Collectible(game.World, code), n);
            SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = s.EntityId, Action = "hand" });
        }
        game.Player.Entity.Pos.SetPos(-15.5, 1, -15.5);
        game.Host.Tick(500);
        var wolf = game.Host.Spawn("game:wolf-adult-male", s.Pos.AsBlockPos.AddCopy(0, 0, 22));
        wolf.GetBehavior<EntityBehaviorTaskAI>().TaskManager.AllTasks.Clear();
        game.Host.Tick(6000);
        Assert.Contains(game.World.Log, l => l.StartsWith("sound game:sounds/bow-release"));
    }
}
