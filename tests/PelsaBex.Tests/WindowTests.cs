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
    /// <summary>
    /// Returns the most recently opened LhDialog among the client's open GUIs, or null when none is
    /// open, which is how the tests assert that a window has closed.
    /// </summary>
    static LhDialog Window(Game g) => g.Host.Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();

    /// <summary>
    /// Joins the window's text lines with newlines so assertions can search for fragments anywhere
    /// in it; with no window open the null-conditional falls back to an empty collection, giving an
    /// empty string instead of throwing.
    /// </summary>
    static string Text(Game g) => string.Join("\n", Window(g)?.TextLines() ?? []);

    /// <summary>
    /// Puts an item in the player's hand by giving it and then making the first hotbar slot whose
    /// stack has that code the active one, so Give must land the item in the hotbar.
    /// </summary>
    static void Hold(Game g, string code)
    {
        g.Host.Give(code);
        var inv = (PlayerInventoryManager)g.Player.InventoryManager;
        inv.ActiveSlot = inv.Hotbar.ToList().FindIndex(s => s.Itemstack?.Collectible.Code.ToString() == code);
    }

    /// <summary>
    /// The chat command spawns the recruiter, and Single also asserts that exactly one exists
    /// before the player interacts with it.
    /// </summary>
    [Fact]
    public void TheRecruiterWindowListsRolesAndHireGivesTheBed()
    {
        using var game = Game.Start();
        game.Chat("/subjects recruiter");
        var recruiter = game.World.LoadedEntities.Values.OfType<EntityRecruiter>().Single();
        game.Host.Interact(recruiter.EntityId);

        Assert.IsType<GuiRecruiter>(Window(game));
        Assert.Contains("Archer", Text(game));
        Assert.Contains("450 coins", Text(game));
        // Hiring is checked in the hotbar rather than in the window, because the outcome is a
        // role-specific bed item handed to the player.
        Assert.True(Window(game).Click("Hire", 1));
        var hotbar = ((PlayerInventoryManager)game.Player.InventoryManager).Hotbar;
        Assert.Contains(hotbar, s => s.Itemstack?.Collectible.Code.ToString() == "pelsabex:bed-archer-north");
    }

    [Fact]
    public void TheFighterOrdersTabSendsOrdersAndShowsTheirEffect()
    {
        using var game = Game.Start();
        // The server-side group and the player's membership share uid 7 so that the door-group
        // field can accept "Guards" by name.
        game.Host.Server.PlayerGroupsById[7] = new PlayerGroup { Uid = 7, Name = "Guards" };
        game.Player.PlayerGroupMemberships[7] = new PlayerGroupMembership { GroupUid = 7, GroupName = "Guards" };
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Host.Interact(s.EntityId);

        // The server answers with the new lists (FriendsMsg, DoorGroupsMsg): the window shows them at once.
        Assert.True(Window(game).TypeText("Bob", submit: true));
        // Index 1 addresses the second text field, the door-group entry, after the friend name has
        // gone into the first.
        Assert.True(Window(game).TypeText("Guards", submit: true, index: 1));
        Assert.Contains("| Bob  [Remove]", Text(game));
        Assert.Contains("| Guards  [Remove]", Text(game));

        Assert.True(Window(game).Click("Stand here"));
        Assert.True(Window(game).Click("Hold"));
        // Ticking lets the order packets reach the server and its reply reach the window before
        // Mode, Pursue and the highlighted Hold button are read.
        game.Host.Tick(600);
        Assert.Equal("stand", s.Mode);
        Assert.Equal("hold", s.Pursue);
        Assert.Contains("[*Hold*]", Text(game));
        // A patrol point's stepper leaves the row's padding and 4 more to the well.
        Assert.Equal(300f - 150f - 6f - 12f, PatrolLayout.StepW(300f, 150f, 6f, false));
    }

    /// <summary>
    /// Each pass opens the subject window, presses Set (which closes it) and right-clicks a block;
    /// the first pass binds the quern as the station, and the chest, clicked twice, ends up as the
    /// output.
    /// </summary>
    [Fact]
    public void TheCrafterBindsItsWorkplaceByTheNextClickAndIsSentToWork()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        game.Host.Give("game:quern-granite");
        Assert.True(game.Host.Place("game:quern-granite", new BlockPos(5, 1, 5), "north", out var fail), fail);
        game.Host.Give("game:chest-east");
        Assert.True(game.Host.Place("game:chest-east", new BlockPos(6, 1, 5), "north", out _));

        foreach (var pos in new[] { new BlockPos(5, 1, 5), new BlockPos(6, 1, 5), new BlockPos(6, 1, 5) })
        {
            game.Host.Interact(s.EntityId);
            Assert.True(Window(game).Click("Set"));
            Assert.Null(Window(game));
            game.Player.CurrentBlockSelection = new BlockSelection { Position = pos, Face = BlockFacing.UP };
            // PreventDefault shows that the pending binding consumed the right-click, so the
            // block's own use did not run.
            Assert.Equal(EnumHandling.PreventDefault, game.Host.Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true));
        }
        Assert.Equal(new BlockPos(5, 1, 5), s.StationPos);
        Assert.Equal(new BlockPos(6, 1, 5), s.OutPos);

        game.Host.Interact(s.EntityId);
        Assert.True(Window(game).Click("Work"));
        Assert.Equal("work", s.Mode);
    }

    /// <summary>
    /// Covers both failure paths of a binding: a block that does not suit the role, and a click
    /// that arrives after the binding has lapsed.
    /// </summary>
    [Fact]
    public void AWorkplaceClickIsRefusedOnAWrongBlockAndIgnoredOnceTheBindingExpired()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, new BlockPos(3, 1, 3));
        game.Host.Interact(s.EntityId);
        Assert.True(Window(game).Click("Set"));
        Assert.Contains("Right-click the workstation.", game.Host.Client.Chat);
        // The block below the floor level is not a quern, so the server answers with a refusal
        // naming the role and leaves StationPos unset.
        game.Player.CurrentBlockSelection = new BlockSelection { Position = new BlockPos(5, 0, 5), Face = BlockFacing.UP };
        game.Host.Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true);
        Assert.Contains(game.Player.Messages, m => m.Contains("not a workstation for a Miller"));
        Assert.Null(s.StationPos);

        game.Host.Give("game:quern-granite");
        Assert.True(game.Host.Place("game:quern-granite", new BlockPos(5, 1, 5), "north", out _));
        game.Host.Interact(s.EntityId);
        Assert.True(Window(game).Click("Set"));
        // Ticking this long lets the pending binding run out, so the later click on a valid quern
        // passes through to the block and binds nothing.
        game.Host.Tick(31000);
        game.Player.CurrentBlockSelection = new BlockSelection { Position = new BlockPos(5, 1, 5), Face = BlockFacing.UP };
        Assert.Equal(EnumHandling.PassThrough, game.Host.Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true));
        Assert.Null(s.StationPos);
    }

    [Fact]
    public void TheListOnNGroupsTwoSubjectsAndLetsTheFollowerLeave()
    {
        using var game = Game.Start();
        var a = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var b = game.Hire(Roles.Archer, new BlockPos(6, 1, 3));
        // N toggles the subjects list; the second press at the end closes it again.
        Assert.True(game.Host.Client.PressKey(GlKeys.N));
        Assert.IsType<GuiSubjects>(Window(game));

        Assert.True(Window(game).Click("Group"));
        Assert.True(Window(game).Click("Join"));
        // Joining puts the archer in the warrior's group, stored as the leader's Uid in the
        // registry entry.
        Assert.Equal(a.Uid, Registry.Get(b.Uid).Group);
        Assert.Contains("-- Squad of " + a.GetName() + " --", Text(game)); // the ListMsg that followed
        Assert.True(Window(game).Click("Done"));

        // Index 1 picks the second Leave button, which belongs to the follower; the list's squad
        // membership is cleared in the registry.
        Assert.True(Window(game).Click("Leave", 1));
        Assert.Null(Registry.Get(b.Uid).Group);
        Assert.True(game.Host.Client.PressKey(GlKeys.N));
        Assert.Null(Window(game));
    }

    /// <summary>
    /// Covers the baton's block actions in order: unbound use, setting points, toggling a pass
    /// point with Ctrl, and clearing with sneak.
    /// </summary>
    [Fact]
    public void TheBatonOnABlockSetsTogglesAndClearsPoints()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        Hold(game, "pelsabex:baton");
        // Before any subject is bound, using the baton only shows a notice and changes no subject.
        game.Host.Use(new BlockPos(5, 0, 5));
        Assert.Contains(LHNotice.Shown, n => n.Text.Contains("not bound"));

        // Interacting with the subject while holding the baton binds it, so the next uses add
        // points to this subject.
        game.Host.Interact(s.EntityId);
        game.Host.Use(new BlockPos(5, 0, 5));
        game.Host.Use(new BlockPos(8, 0, 8));
        // Each point is stored one block above the clicked block, so clicking (5, 0, 5) yields (5,
        // 1, 5).
        Assert.Equal([new BlockPos(5, 1, 5), new BlockPos(8, 1, 8)], s.Points);
        game.Player.Entity.Controls.CtrlKey = true;
        game.Host.Use(new BlockPos(8, 0, 8));
        // Ctrl-use on an existing point marks it as a pass point instead of adding a second point
        // there.
        Assert.True(s.IsPassPoint(1));
        game.Player.Entity.Controls.CtrlKey = false;
        game.Player.Entity.Controls.Sneak = true;
        game.Host.Use(new BlockPos(8, 0, 8));
        // Sneak-use removes every point, not only the one clicked.
        Assert.Empty(s.Points);
    }

    [Fact]
    public void TheHeldBatonHighlightsThePointsAndTheRouteAndClearsWhenPutAway()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        Hold(game, "pelsabex:baton");
        game.Host.Interact(s.EntityId);
        game.Host.Use(new BlockPos(5, 0, 5));
        game.Host.Use(new BlockPos(5, 0, 9));
        game.Host.Tick(1500);

        var log = game.Host.Client.HostWorld.Log;
        // Only the latest highlight line for this id is checked, since earlier ticks log earlier
        // states of the route.
        string shown = log.Last(l => l.StartsWith("highlight 7351"));
        Assert.Contains("(5, 1, 5)", shown);
        // (5, 1, 7) is neither placed point but lies between (5, 1, 5) and (5, 1, 9), so it can
        // only come from the server's route.
        Assert.Contains("(5, 1, 7)#50FFBE5A", shown); // a cell of the server's planned leg

        ((PlayerInventoryManager)game.Player.InventoryManager).ActiveSlot = 5;
        game.Host.Tick(500);
        Assert.Equal("highlight 7351 for Player: ", log.Last(l => l.StartsWith("highlight 7351")));
    }

    [Fact]
    public void TheGearTabShowsTheSubjectsInventoryAndClosesOnDistanceOrDeath()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Host.Interact(s.EntityId);
        // Opening the subject window also opens the subject's inventory for this player, which
        // must be closed along with the window.
        Assert.True(s.Inv.HasOpened(game.Player));
        Assert.True(Window(game).Click("Gear"));
        string gear = Text(game);
        Assert.True(Window(game).Click("Orders")); // the last tab is kept for the next window
        Assert.Contains("[game:clothes-", gear);

        // Moving nine blocks away and ticking makes the client close the window and the server
        // close the inventory.
        game.Player.Entity.Pos.SetPos(s.Pos.X + 9, 1, s.Pos.Z);
        game.Host.Tick(300);
        Assert.Null(Window(game));
        Assert.False(s.Inv.HasOpened(game.Player));

        game.Host.Interact(s.EntityId);
        // Death of the subject closes a freshly opened window in the same way as distance.
        s.Die();
        game.Host.Tick(300);
        Assert.Null(Window(game));
    }

    [Fact]
    public void TheWindowShowsWhatTheServerHandedTheSubject()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        // With sneak held, interacting hands the held item to the subject instead of opening the
        // window.
        game.Player.Entity.Controls.Sneak = true;
        foreach (var code in new[] { "game:bow-recurve", "game:arrow-flint" })
        {
            Hold(game, code);
            game.Host.Interact(s.EntityId);
        }
        game.Player.Entity.Controls.Sneak = false;
        game.Host.Interact(s.EntityId);
        Assert.Contains("In hand: Recurve bow", Text(game));
        Assert.True(Window(game).Click("Gear"));
        string gear = Text(game);
        Assert.True(Window(game).Click("Orders"));
        Assert.Contains("[game:bow-recurve x1]", gear);
        Assert.Contains("Ready: 1 arrows", gear);
    }

    [Fact]
    public void TheBookInHandOpensTheListWithAPagePerSubject()
    {
        using var game = Game.Start();
        // The calendar is advanced so that the wage line has time elapsed to report as paid.
        game.World.HostCalendar.Add(48);
        // The subjects stand far from the spawn, so the bed line shows the spawn-based position,
        // not one near them.
        game.Hire(Roles.Warrior, new BlockPos(515, 1, 515));
        var b = game.Hire(Roles.Woodcutter, new BlockPos(518, 1, 515));
        Hold(game, "pelsabex:subjectsbook");
        game.Host.Use(new BlockPos(512, 0, 512));
        Assert.IsType<GuiSubjectsBook>(Window(game));
        Assert.Contains("Carries nothing.", Text(game));
        // The bed and the wage read by the server's spawn and time.
        Assert.Contains("Bed  3, 1, 2", Text(game));
        Assert.Contains("Wage  paid 1 d", Text(game));

        // Clicking a subject's entry shows its page, marked as selected, and a woodcutter's page
        // has no fighting section.
        Assert.True(Window(game).Click(b.GetName() + " · Woodcutter"));
        Assert.Contains("[*" + b.GetName() + " · Woodcutter*]", Text(game));
        Assert.DoesNotContain("-- Fighting --", Text(game));
        Assert.True(Window(game).Click("All subjects"));
        Assert.IsType<GuiSubjects>(Window(game));
    }

    [Fact]
    public void TheClientDrawsASubjectWithTheModsRendererAndItsHeldItems()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        // Syncing sends the newly hired entity to the client so that a renderer exists for it.
        game.Host.SyncClient();
        // The renderer class is registered under SubjectRenderer.Code, and the entity's own
        // renderer must be that type with held-item drawing on.
        Assert.Equal(typeof(SubjectRenderer), game.Host.Client.EntityRendererClasses[SubjectRenderer.Code]);
        var renderer = Assert.IsType<SubjectRenderer>(game.Host.Client.EntityRenderers[s.EntityId]);
        Assert.True(renderer.DoRenderHeldItem);
    }
}
