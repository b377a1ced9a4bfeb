/*
 * The client windows and held items, driven through the start as a player does: the recruiter
 * window, the subject window (orders, gear, workplace binding), the subjects list on N, the
 * subjects book, the baton on blocks and its route highlight, and the client's handling of the
 * list, route, friends and door-group packets.
 */
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class WindowTests
{
    static LhDialog Window(Game g) => g.Host.Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();

    static string Text(Game g) => string.Join("\n", Window(g)?.TextLines() ?? []);

    static void Hold(Game g, string code)
    {
        g.Host.Give(code);
        var inv = (PlayerInventoryManager)g.Player.InventoryManager;
        inv.ActiveSlot = inv.Hotbar.ToList().FindIndex(s => s.Itemstack?.Collectible.Code.ToString() == code);
    }

    [Fact]
    public void TheRecruiterWindowListsRolesAndHireGivesTheBed()
    {
        using var game = Game.Start();
        game.Chat("/subjects recruiter");
        var recruiter = game.World.LoadedEntities.Values.OfType<EntityRecruiter>().Single();
        game.Host.Interact(recruiter.EntityId);

        Assert.IsType<GuiRecruiter>(Window(game));
        Assert.Contains("Archer", Text(game));
        Assert.True(Window(game).Click("Hire", 1));
        var hotbar = ((PlayerInventoryManager)game.Player.InventoryManager).Hotbar;
        Assert.Contains(hotbar, s => s.Itemstack?.Collectible.Code.ToString() == "pelsabex:bed-archer-north");
    }

    [Fact]
    public void TheFighterOrdersTabSendsOrdersAndShowsTheirEffect()
    {
        using var game = Game.Start();
        game.Host.Server.PlayerGroupsById[7] = new PlayerGroup { Uid = 7, Name = "Guards" };
        game.Player.PlayerGroupMemberships[7] = new PlayerGroupMembership { GroupUid = 7, GroupName = "Guards" };
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Host.Interact(s.EntityId);

        Assert.True(Window(game).Click("Stand here"));
        Assert.True(Window(game).Click("Hold"));
        Assert.True(Window(game).TypeText("Bob", submit: true));
        Assert.True(Window(game).TypeText("Guards", submit: true, index: 1));
        game.Host.Tick(600);

        Assert.Equal("stand", s.Mode);
        Assert.Equal("hold", s.Pursue);
        string text = Text(game);
        Assert.Contains("[*Hold*]", text);
        Assert.Contains("| Bob  [Remove]", text);
        Assert.Contains("| Guards  [Remove]", text);
    }

    [Fact]
    public void TheCrafterBindsItsWorkplaceByTheNextClickAndIsSentToWork()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        Assert.True(game.Host.Place("game:quern-granite", new BlockPos(5, 1, 5), "north", out var fail), fail);
        Assert.True(game.Host.Place("game:chest-east", new BlockPos(6, 1, 5), "north", out _));

        foreach (var pos in new[] { new BlockPos(5, 1, 5), new BlockPos(6, 1, 5), new BlockPos(6, 1, 5) })
        {
            game.Host.Interact(s.EntityId);
            Assert.True(Window(game).Click("Set"));
            Assert.Null(Window(game));
            game.Player.CurrentBlockSelection = new BlockSelection { Position = pos, Face = BlockFacing.UP };
            Assert.Equal(EnumHandling.PreventDefault, game.Host.Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true));
        }
        Assert.Equal(new BlockPos(5, 1, 5), s.StationPos);
        Assert.Equal(new BlockPos(6, 1, 5), s.OutPos);

        game.Host.Interact(s.EntityId);
        Assert.True(Window(game).Click("Work"));
        Assert.Equal("work", s.Mode);
    }
}
