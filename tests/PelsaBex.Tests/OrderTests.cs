/*
 * The client's packets to a subject, sent through the client channel as the game's windows send
 * them: buying a bed from a recruiter, mode orders, patrol point editing, the baton, handing an
 * item, the subject's inventory, workplace binding, fight settings, the sawyer's mode, wages and
 * the route preview of the patrol points.
 */
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace PelsaBex.Tests;

/// <summary>
/// Each test starts a fresh Game, hires subjects by placing their beds, and sends orders through
/// the client channel as the windows would. Results are read from chat lines, the subject's fields
/// and its registry record.
/// </summary>
public class OrderTests
{
    /// <summary>
    /// The bed cell for the first hire in most tests. Other hires go to (-3,1,3) or (6,1,3) so that
    /// the beds do not share a cell.
    /// </summary>
    static readonly BlockPos Bed = new(3, 1, 3);

    /// <summary>The player steps to the cell and sends the order; the chat lines it brought.</summary>
    static List<string> Order(Game game, EntitySubject s, string action, int value = 0, BlockPos at = null, BlockPos from = null)
    {
        // The default cell (1,1,1) is near the bed and the recruiter spots. Tests pass a far cell
        // such as (20,1,20) to check the distance refusals.
        from ??= new BlockPos(1, 1, 1);
        game.Player.Entity.Pos.SetPos(from.X + 0.5, from.Y, from.Z + 0.5);
        // The count is taken before sending, so only the lines this order brought are returned.
        int before = game.Player.Messages.Count;
        // With no target cell the coordinates go out as zero. Tests that pick a point by index
        // pass it in X, as the pointwait calls do.
        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = s.EntityId, Action = action, Value = value, X = at?.X ?? 0, Y = at?.Y ?? 0, Z = at?.Z ?? 0 });
        return game.Player.Messages.Skip(before).ToList();
    }

    /// <summary>
    /// Gives the item and then makes the first of the ten hotbar slots holding that code the active
    /// one. First throws if the item did not land in the hotbar.
    /// </summary>
    static ItemSlot Held(Game game, string code)
    {
        game.Host.Give(code);
        var inv = (Vintagestory.StandIn.PlayerInventoryManager)game.Player.InventoryManager;
        inv.ActiveSlot = Enumerable.Range(0, 10).First(i => inv.Hotbar[i].Itemstack?.Collectible.Code.ToString() == code);
        return inv.ActiveHotbarSlot;
    }

    [Fact]
    public void ARecruiterSellsABedWithinTenBlocks()
    {
        using var game = Game.Start();
        // The recruiter stands at (2,1,2). The player at (4.5,1,4.5) is within range, while the
        // later spot at (20.5,1,20.5) is well outside ten blocks.
        var rec = game.Host.Spawn("pelsabex:recruiter-male", new BlockPos(2, 1, 2));
        game.Player.Entity.Pos.SetPos(4.5, 1, 4.5);
        SubjectsSystem.ClientChannel.SendPacket(new BuyMsg { Recruiter = rec.EntityId, Role = Roles.Woodcutter });
        SubjectsSystem.ClientChannel.SendPacket(new BuyMsg { Recruiter = rec.EntityId, Role = Roles.Archer });
        game.Player.Entity.Pos.SetPos(20.5, 1, 20.5);
        SubjectsSystem.ClientChannel.SendPacket(new BuyMsg { Recruiter = rec.EntityId, Role = Roles.Warrior });

        var hotbar = ((Vintagestory.StandIn.PlayerInventoryManager)game.Player.InventoryManager).Hotbar;
        // Of the three requests only the archer bed arrives, with a single chat line. The far
        // warrior request adds neither an item nor a message.
        Assert.Equal(new[] { "pelsabex:bed-archer-north" }, hotbar.Where(sl => !sl.Empty).Select(sl => sl.Itemstack.Collectible.Code.ToString()));
        Assert.Equal("Bought: Archer bed for 450 coins. Place it to hire.", Assert.Single(game.Player.Messages));

        // Nine batons join the archer bed in the hotbar. The warrior bed then bought in range is
        // looked for among the world's item entities, not in the hotbar.
        game.Host.Give("pelsabex:baton", 9);
        game.Player.Entity.Pos.SetPos(4.5, 1, 4.5);
        SubjectsSystem.ClientChannel.SendPacket(new BuyMsg { Recruiter = rec.EntityId, Role = Roles.Warrior });
        Assert.Contains(game.World.LoadedEntities.Values, e => e is EntityItem d && d.Itemstack.Collectible.Code.ToString() == "pelsabex:bed-warrior-north");
    }

    [Fact]
    public void ModeOrdersHomeStandPatrolAndWork()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        // With no points set, patrol is refused with a chat line.
        Assert.Contains("A patrol needs at least two points.", Order(game, s, "patrol"));
        Assert.Contains(s.GetName() + " takes up the post here.", Order(game, s, "stand", from: new BlockPos(6, 4, 6)));
        // The player stood at (6,4,6), yet the post is recorded at (6,1,6). The mode change also
        // shows in the registry record below.
        Assert.Equal(("stand", new BlockPos(6, 1, 6)), (s.Mode, s.PostPos));
        Assert.Equal(("stand", true), (Registry.Get(s.Uid).Mode, Registry.Get(s.Uid).HasPost));
        Order(game, s, "pointat", at: new BlockPos(5, 1, 5));
        Order(game, s, "pointat", at: new BlockPos(1, 1, 5));
        Assert.Contains(s.GetName() + " starts the patrol.", Order(game, s, "patrol"));
        // Two points are set, so patrol starts at index 0 moving forward (direction 1).
        Assert.Equal(("patrol", 0, 1), (s.Mode, s.PatrolIndex, s.PatrolDir));
        Order(game, s, "home");
        Assert.Equal("home", s.Mode);

        // This sets the shared config's radius to 4. The bed at (3,1,3) and the cell (-10,1,-10)
        // are 13 blocks apart on each axis, so stand is refused.
        SubjectsConfig.Current.WorkRadius = 4;
        Assert.Contains("Too far from the bed. Keep within 4 blocks of it.", Order(game, s, "stand", from: new BlockPos(-10, 1, -10)));
        var miller = game.Hire(Roles.Miller, new BlockPos(-3, 1, 3));
        // A miller with nothing bound refuses work and stays in home mode.
        Assert.Contains("Set the workstation, the input chest and the output chest first.", Order(game, miller, "work"));
        Assert.Equal("home", miller.Mode);
    }

    [Fact]
    public void PatrolPointsAreAddedToggledTimedAndRemoved()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        // Value 0 gives a stop point with a 10 s wait, and value 1 below gives a pass point. The
        // point sent at Y 4 is stored at Y 1, as the next assert shows.
        Assert.Contains("Point 1 added: stop for 10 s.", Order(game, s, "pointat", at: new BlockPos(5, 4, 5)));
        Assert.Contains("Point 2 added: pass through (wait 0 s).", Order(game, s, "pointat", 1, new BlockPos(1, 1, 5)));
        Assert.Equal(new[] { new BlockPos(5, 1, 5), new BlockPos(1, 1, 5) }, s.Points);
        // pointtype sent at an existing point's cell flips that point's kind.
        Assert.Contains("Point 1 is now a pass point (wait 0 s).", Order(game, s, "pointtype", at: new BlockPos(5, 1, 5)));
        // The point's zero-based index goes in X. Sending 180 to the second point and 7 to the
        // first, which is a pass point, leaves the waits at {0, 180}.
        Order(game, s, "pointwait", 180, new BlockPos(1, 0, 0));
        Order(game, s, "pointwait", 7, new BlockPos(0, 0, 0));
        Assert.Equal(new[] { 0, 180 }, s.PointWaits);
        // A point at (20,1,20) is dropped without any chat line.
        Assert.Empty(Order(game, s, "pointat", at: new BlockPos(20, 1, 20)));

        SubjectsConfig.Current.MaxPatrolPoints = 2;
        // With the cap at 2 and two points already held, a third is refused.
        Assert.Contains("A route holds at most 2 points.", Order(game, s, "pointat", at: new BlockPos(3, 1, 6)));
        Order(game, s, "patrol");
        // pointat on an existing point's cell removes it. The patrol started just before ends, and
        // the subject goes home because one point is too few. The remaining point keeps its 180 s
        // wait.
        Assert.Contains("Point 1 removed.", Order(game, s, "pointat", at: new BlockPos(5, 1, 5)));
        Assert.Equal("home", s.Mode);
        Assert.Equal(new[] { 180 }, s.PointWaits);
        Order(game, s, "removelast");
        Assert.Empty(s.Points);
        Order(game, s, "pointat", at: new BlockPos(5, 1, 5));
        Assert.Contains("All points cleared.", Order(game, s, "clearpoints"));
        Assert.Empty(s.Points);
    }

    [Fact]
    public void TheBatonIsBoundToAFighterOnly()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        var miller = game.Hire(Roles.Miller, new BlockPos(-3, 1, 3));
        var slot = Held(game, "pelsabex:baton");
        // The baton order to a miller brings no chat line and does not bind.
        Assert.Empty(Order(game, miller, "baton"));
        Assert.Contains("The baton is bound to " + s.GetName() + ".", Order(game, s, "baton"));
        var attrs = slot.Itemstack.Attributes;
        // Binding writes the subject's entity id, uid and name into the held baton's attributes.
        Assert.Equal((s.EntityId, s.Uid, s.GetName()), (attrs.GetLong("lhsubjEid"), attrs.GetString("lhsubjUid"), attrs.GetString("lhsubjName")));
    }

    [Fact]
    public void HandedArrowsGoToTheQuiverAndABladeSwapsWithTheRightHand()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        var slot = Held(game, "game:arrow-flint");
        // Handed arrows leave the held slot empty and land in the subject's ammo slot.
        Order(game, s, "hand");
        Assert.True(slot.Empty);
        Assert.Equal("game:arrow-flint", s.Inv[InventorySubject.Ammo].Itemstack?.Collectible.Code.ToString());

        slot = Held(game, "game:blade-falx-iron");
        var before = s.RightHandItemSlot.Itemstack;
        Order(game, s, "hand");
        Assert.Equal("game:blade-falx-iron", s.RightHandItemSlot.Itemstack?.Collectible.Code.ToString());
        // The blade swaps with the right hand: whatever the subject held before, possibly nothing,
        // comes back into the player's slot.
        Assert.Equal(before?.Collectible.Code, slot.Itemstack?.Collectible.Code);
    }

    [Fact]
    public void TheSubjectsInventoryOpensNearAndCloses()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        // An open request from 20 blocks away is ignored. A close request from the same distance
        // still closes.
        Order(game, s, "openinv", from: new BlockPos(20, 1, 20));
        Assert.False(s.Inv.HasOpened(game.Player));
        Order(game, s, "openinv");
        Assert.True(s.Inv.HasOpened(game.Player));
        Order(game, s, "closeinv", from: new BlockPos(20, 1, 20));
        Assert.False(s.Inv.HasOpened(game.Player));
    }

    [Fact]
    public void AMillerIsBoundToAQuernAndTwoChestsThenWorks()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Miller, Bed);
        BlockPos quern = new(5, 1, 1), chestIn = new(5, 1, 3), chestOut = new(5, 1, 5);
        game.Host.Give("game:quern-granite");
        Assert.True(game.Host.Place("game:quern-granite", quern, "north", out _));
        game.Host.Give("game:chest-north");
        Assert.True(game.Host.Place("game:chest-north", chestIn, "north", out _));
        game.Host.Give("game:chest-north");
        Assert.True(game.Host.Place("game:chest-north", chestOut, "north", out _));

        // A chest is refused as a miller workstation, and the cell (4,0,4) is refused as a
        // container. Neither refusal binds anything.
        Assert.Contains("That is not a workstation for a Miller.", Order(game, s, "bind-station", at: chestIn));
        Assert.Contains("That is not a container.", Order(game, s, "bind-in", at: new BlockPos(4, 0, 4)));
        Assert.Contains("Workstation set.", Order(game, s, "bind-station", at: quern));
        Assert.Contains("Input chest set.", Order(game, s, "bind-in", at: chestIn));
        Assert.Contains("Output chest set.", Order(game, s, "bind-out", at: chestOut));
        Assert.Equal((quern, chestIn, chestOut), (s.StationPos, s.InPos, s.OutPos));
        // Once the quern and both chests are bound, work is accepted, and the record reports the
        // subject ready for work.
        Assert.Contains(s.GetName() + " goes to work.", Order(game, s, "work"));
        Assert.Equal(("work", true), (s.Mode, Registry.Get(s.Uid).WorkReady));
    }

    [Fact]
    public void FightSettingsAreSetAndCycled()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        var archer = game.Hire(Roles.Archer, new BlockPos(-3, 1, 3));
        // Values map to settings: pursue 3 gives Hold, breakin 2 gives false. A firerange of 8
        // sent to the warrior leaves its range at 24, while the archer takes 8.
        Order(game, s, "pursue", 3);
        Order(game, s, "people");
        Order(game, s, "breakin", 2);
        Order(game, s, "firerange", 8);
        Assert.Contains(archer.GetName() + " now shoots up to 8 blocks.", Order(game, archer, "firerange", 8));
        // people cycles one step past Defend through three stances, wrapping around. For example,
        // if Defend sits at index 2, the expected stance is All[0].
        Assert.Equal((Pursuit.Hold, PeopleStance.All[(Array.IndexOf(PeopleStance.All, PeopleStance.Defend) + 1) % 3], false, 24, 8),
            (s.Pursue, s.People, s.BreakIn, s.FireRange, archer.FireRange));
    }

    [Fact]
    public void OnlyASawyerTogglesPlanksAndBeams()
    {
        using var game = Game.Start();
        var sawyer = game.Hire(Roles.Sawyer, Bed);
        var mode = sawyer.SawMode;
        // With value 0 the mode toggles, and value 2 sets beams. The same order to a woodcutter
        // leaves it at planks.
        Order(game, sawyer, "sawmode");
        Assert.NotEqual(mode, sawyer.SawMode);
        Order(game, sawyer, "sawmode", 2);
        Assert.Equal("beams", sawyer.SawMode);

        var woodcutter = game.Hire(Roles.Woodcutter, new BlockPos(6, 1, 3));
        Order(game, woodcutter, "sawmode", 2);
        Assert.Equal("planks", woodcutter.SawMode);
    }

    [Fact]
    public void WagesForUpToThirtyDaysArePaidIntoTheRecord()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        // Asking for 99 days pays 30, for 300 coins, which is 10 per day under this config.
        // paidUntil then lies at least 720 hours past the current time.
        var lines = Order(game, s, "wage", 99);
        var rec = Registry.Get(s.Uid);
        Assert.Contains(s.GetName() + " is paid 300 coins for 30 day(s).", lines);
        Assert.Equal(Registry.PaidThrough(rec, SubjectsConfig.Current.DailyWage), s.Data.GetDouble("paidUntil"));
        Assert.True(s.Data.GetDouble("paidUntil") >= game.World.Calendar.TotalHours + 24 * 30);
    }

    [Fact]
    public void TheRoutePreviewReachesTheClient()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Bed);
        // Reads the private static route preview on the client side through reflection.
        var route = typeof(BatonHighlighter).GetField("route", BindingFlags.NonPublic | BindingFlags.Static);
        SubjectsSystem.ClientChannel.SendPacket(new RouteReq { Entity = s.EntityId });
        // Requested before any points exist, the preview is already marked done.
        Assert.True(((RouteMsg)route.GetValue(null)).Done);

        Held(game, "pelsabex:baton");
        Order(game, s, "baton");
        Order(game, s, "pointat", at: new BlockPos(5, 1, 5));
        Order(game, s, "pointat", at: new BlockPos(-2, 1, 5));
        RouteMsg Got() => (RouteMsg)route.GetValue(null);
        // Ticks in 100 ms steps, at most 100 times, until the preview is done with a non-empty
        // key, so the route reflects the two new points.
        for (int i = 0; i < 100 && !(Got().Done && Got().Key != ""); i++) game.Host.Tick(100);
        var msg = Got();
        Assert.True(msg.Done);
        // The key is the points as x,y,z joined by semicolons, in the order they were added. There
        // is one leg end per point and no failed legs.
        Assert.Equal("5,1,5;-2,1,5", msg.Key);
        Assert.Equal(2, msg.LegEnd.Count);
        Assert.Empty(msg.Failed);
        game.Host.Tick(300);
        // After 300 ms more the client world's log should hold a highlight line with this prefix
        // that includes the cell (4, 1, 5).
        Assert.Contains(game.Host.Client.HostWorld.Log, l => l.StartsWith("highlight 7351") && l.Contains("(4, 1, 5)"));
    }
}
