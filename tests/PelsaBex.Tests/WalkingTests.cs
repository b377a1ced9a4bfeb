/*
 * A shot over the stand-in game's ground as the start runs it: an archer that sees a wolf as far
 * as her bow reaches.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class WalkingTests
{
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
