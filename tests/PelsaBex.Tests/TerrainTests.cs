/*
 * Ground and RouteLogic on a small rock floor built in the stand-in world: where a body stands
 * and settles, straight walks, the step hop; a leader's trail, follower slots, spreading,
 * retreat, route safety and finishing raw waypoints.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class TerrainTests
{
    /// <summary>
    /// Each test gets its own server and world, so blocks put in one test never reach another.
    /// </summary>
    readonly ServerApi api = Host.NewServer();
    readonly Block rock, slab, fence, panel, water;

    public TerrainTests()
    {
        // Registers a block whose only collision box runs from the cell's corner to (x2, y2, 1),
        // and a liquid code when one is given.
        Block Reg(string code, float x2, float y2, string liquid = null) => api.HostWorld.RegisterBlock(new Block
        {
            Code = new AssetLocation(code), LiquidCode = liquid, CollisionBoxes = new[] { new Cuboidf(0, 0, 0, x2, y2, 1) },
        });
        (rock, slab, fence, panel) = (Reg("rock", 1, 1), Reg("slab", 1, 0.5f), Reg("fence", 1, 1.5f), Reg("door", 0.1f, 1));
        // Water has a zero-size box and a liquid code.
        water = Reg("water", 0, 0, "water");
        // A rock floor at y 0 covers x 0 to 7 and z 0 to 3, so bodies stand at y 1.
        for (int x = 0; x < 8; x++) for (int z = 0; z < 4; z++) Put(rock, x, 0, z);
    }

    void Put(Block b, int x, int y, int z) => api.HostWorld.SetBlock(b.Id, new BlockPos(x, y, z, 0));
    void Clear(int x, int y, int z) => api.HostWorld.SetBlock(0, new BlockPos(x, y, z, 0));
    /// <summary>
    /// A fresh BoxesAt over the current block accessor on each read.
    /// </summary>
    BoxesAt At => Ground.Of(api.World.BlockAccessor);
    static BlockPos P(int x, int y, int z) => new(x, y, z, 0);
    static Vec3d V(double x, double y, double z) => new(x, y, z);
    /// <summary>
    /// Rounded to six places so float results compare exactly.
    /// </summary>
    static (double, double) XZ(Vec3d v) => (Math.Round(v.X, 6), Math.Round(v.Z, 6));

    [Fact]
    public void StandableNeedsGroundAndRoomForTheBody()
    {
        Put(rock, 2, 2, 2);
        Put(fence, 3, 0, 3);
        // The slab at y 1 is half high, so a body on it stands with its head in y 2.
        Put(slab, 1, 1, 3);
        Assert.True(Ground.Standable(At, P(1, 1, 1)));
        Assert.False(Ground.Standable(At, P(1, 2, 1)));      // no ground
        Assert.False(Ground.Standable(At, P(2, 1, 2)));      // no head room
        Assert.False(Ground.Standable(At, P(3, 1, 3)));      // a fence is no ground
        Assert.True(Ground.Standable(At, P(1, 1, 3)));       // on a slab
        Put(rock, 1, 3, 3);
        Assert.False(Ground.Standable(At, P(1, 1, 3)));      // the slab lifts the head into y 3
    }

    [Fact]
    public void StandSettlesAndStandNearFindsTheClosestDryNeighbour()
    {
        // Stand settles a cell onto the floor from below (y 0) or from above (y 5).
        Assert.Equal(P(1, 1, 1), Ground.Stand(At, P(1, 0, 1)));
        Assert.Equal(P(1, 1, 1), Ground.Stand(At, P(1, 5, 1)));
        var high = P(1, 9, 1);
        // At y 9 no ground is found, and the same instance comes back.
        Assert.Same(high, Ground.Stand(At, high));

        // A rock column fills (2, 1..5, 2), so that cell cannot be stood in and a neighbour is
        // sought.
        for (int y = 1; y <= 5; y++) Put(rock, 2, y, 2);
        Assert.Equal(P(1, 1, 2), Ground.StandNear(At, P(2, 1, 2)));
        // Water in the head cell of (1, 1, 2) rules it out, so the dry (2, 1, 1) is chosen.
        Put(water, 1, 2, 2);
        Assert.Equal(P(2, 1, 1), Ground.StandNear(api.World.BlockAccessor, P(2, 1, 2)));
    }

    [Fact]
    public void ClearLineFailsOnAWallAndOnAHoleWhenAsked()
    {
        // A straight walk along z 1.5 from x 0.5 to 6.5.
        Vec3d a = V(0.5, 1, 1.5), b = V(6.5, 1, 1.5);
        Assert.True(Ground.ClearLine(At, a, b, 0, true));
        // Removing the floor under x 3 fails the line only when the last argument asks for ground.
        Clear(3, 0, 1);
        Assert.False(Ground.ClearLine(At, a, b, 0, true));
        Assert.True(Ground.ClearLine(At, a, b, 0, false));
        // A rock at body height fails the line either way.
        Put(rock, 3, 1, 1);
        Assert.False(Ground.ClearLine(At, a, b, 0, false));
    }

    [Fact]
    public void ClearLineStepClimbsAndDescendsTowardTheGoal()
    {
        // A one-high step at x 3: the walk passes when the goal is up on it and fails when the
        // goal stays on the floor.
        Put(rock, 3, 1, 1);
        Assert.True(Ground.ClearLineStep(At, V(0.5, 1, 1.5), V(6.5, 2, 1.5), 0));
        Assert.False(Ground.ClearLineStep(At, V(0.5, 1, 1.5), V(6.5, 1, 1.5), 0));
        // Staying on the step's level would hit the block at y 3; stepping down passes under it.
        Put(rock, 5, 3, 1);
        Assert.True(Ground.ClearLineStep(At, V(3.5, 2, 1.5), V(6.5, 1, 1.5), 0));
        // A second rock makes the step two high, too tall to climb.
        Put(rock, 3, 2, 1);
        Assert.False(Ground.ClearLineStep(At, V(0.5, 1, 1.5), V(6.5, 3, 1.5), 0));
    }

    [Fact]
    public void StepAssistHopsOntoAStepAtMostTwiceASecond()
    {
        // A step block at x 4, with the body at x 3.5 walking east and pushed against it.
        Put(rock, 4, 1, 1);
        var e = new EntityAgent { World = api.World, CollidedHorizontally = true, OnGround = true };
        (e.Pos.X, e.Pos.Y, e.Pos.Z) = (3.5, 1, 1.5);
        e.Controls.WalkVector = V(1, 0, 0);
        long last = 0;
        // The first hop at time 1000 sets the upward motion to StepJump and records 1000 in last.
        Assert.True(Ground.StepAssist(e, 1000, ref last));
        Assert.Equal((Ground.StepJump, 1000L), (e.Pos.Motion.Y, last));
        // At 1400, 400 after the last hop, a hop is refused.
        Assert.False(Ground.StepAssist(e, 1400, ref last));
    }

    [Fact]
    public void TrailSkipsSmallStepsRestartsOnJumpsAndKeepsTheNewest()
    {
        var trail = new List<Vec3d>();
        Assert.True(RouteLogic.TrailAdd(trail, 0, 0, 0));
        // A point 0.5 from the last is skipped.
        Assert.False(RouteLogic.TrailAdd(trail, 0.5, 0, 0));
        // A leap of 10 restarts the trail with that point alone.
        Assert.True(RouteLogic.TrailAdd(trail, 10, 0, 0));
        Assert.Single(trail);
        // Sixty more points one apart push the trail past TrailMax; the oldest go and the newest,
        // x 70, stays last.
        for (int i = 1; i <= 60; i++) RouteLogic.TrailAdd(trail, 10 + i, 0, 0);
        Assert.Equal((RouteLogic.TrailMax, 70.0), (trail.Count, trail[^1].X));
    }

    [Fact]
    public void TrailIsRejoinedAtTheNearestReachablePointAndFollowed()
    {
        var line = Enumerable.Range(0, 6).Select(i => V(i, 0, 0)).ToList();
        // Index 2, at 2.0, is nearest to 2.2.
        Assert.Equal(2, RouteLogic.TrailEntry(line, V(2.2, 0, 0), 5, null));
        // With the point at x 2 ruled unreachable, index 3 at 0.8 beats index 1 at 1.2.
        Assert.Equal(3, RouteLogic.TrailEntry(line, V(2.2, 0, 0), 5, (_, p) => p.X != 2));

        var trail = new List<Vec3d> { V(0, 5, 0), V(1, 5, 0), V(2, 4, 0), V(3, 4, 0) };
        // The route's heights run 5, then 4 lowered by Sink, then 4.
        Assert.Equal(new[] { 5, 4 - RouteLogic.Sink, 4 }, RouteLogic.TrailRoute(trail, 0, 3, V(3, 4, 0.1)).Select(p => p.Y));
        // A goal at x 6, past the trail's end, makes a fourth point at x 6.
        Assert.Equal(6, RouteLogic.TrailRoute(trail, 0, 3, V(6, 4, 0))[3].X);
    }

    [Fact]
    public void TrailSafeRefusesDeepDrops()
    {
        // A drop from height 5 to 3 is refused.
        Assert.False(RouteLogic.TrailSafe(new List<Vec3d> { V(1, 3, 0) }, V(0, 5, 0)));
        List<Vec3d> route = new() { V(6.5, 1, 1.5) };
        // Rock at y -1 under a cleared floor cell leaves a one-block dip.
        Put(rock, 2, -1, 1);
        Clear(2, 0, 1);
        Assert.True(RouteLogic.TrailSafe(route, V(0.5, 1, 1.5), At));    // a one-block dip
        Clear(2, -1, 1);
        Assert.False(RouteLogic.TrailSafe(route, V(0.5, 1, 1.5), At));   // a pit
    }

    [Fact]
    public void FollowersTakeSlotsBehindTheLeader()
    {
        // Slot 3 behind a leader at the origin facing yaw 0 sits at (1.4, -3.6).
        Assert.Equal((1.4, -3.6), XZ(RouteLogic.FormationPoint(V(0, 0, 0), 0, 3)));
        var trail = new List<Vec3d> { V(0, 0, -3), V(0, 0, -2), V(0, 0, -1) };
        var lp = V(0, 0, 0);
        // Slot 1 takes the trail point at z -2, index 1, shifted 1.4 to the side.
        Assert.Equal((1.4, -2.0), XZ(RouteLogic.Slot(trail, lp, 0, 1, _ => true, (_, _) => true, out var idx)));
        Assert.Equal(1, idx);
        // When the side spot is refused, the slot falls back onto the trail point itself.
        Assert.Equal((0.0, -2.0), XZ(RouteLogic.Slot(trail, lp, 0, 1, _ => false, (_, _) => true, out _)));
        // With no trail, slot 2 is placed from the leader alone at (-1.4, -1.8), and the index is
        // -1.
        Assert.Equal((-1.4, -1.8), XZ(RouteLogic.Slot(new List<Vec3d>(), lp, 0, 2, _ => true, (_, _) => true, out idx)));
        Assert.Equal(-1, idx);
    }

    [Fact]
    public void SpreadStepsAwayFromCrowding()
    {
        var me = V(0, 0, 0);
        // A neighbour 0.5 to the west pushes the body 0.9 east.
        Assert.Equal((0.9, 0.0), XZ(RouteLogic.Spread(me, new[] { V(-0.5, 0, 0) }, 0)));
        // A neighbour on the same spot gives no direction, so the step follows the yaw: at yaw
        // pi/2 it goes to z -0.9.
        Assert.Equal((0.0, -0.9), XZ(RouteLogic.Spread(me, new[] { V(0, 0, 0) }, (float)(Math.PI / 2))));
        // Neither neighbour is close enough to crowd, so there is no step.
        Assert.Null(RouteLogic.Spread(me, new[] { V(2, 0, 0), V(0.5, 2, 0) }, 0));
    }

    [Fact]
    public void RetreatPrefersHighGroundFarFromTheEnemy()
    {
        Vec3d me = V(0, 0, 0), enemy = V(-5, 0, 0);
        Vec3d tooNear = V(1, 0, 0), level = V(4, 0, 0), up = V(4, 1, 0), down = V(4, -1, 0);
        // The candidate one block away is too near; of the rest, higher ground wins.
        Assert.Same(up, RouteLogic.PickRetreat(me, enemy, new[] { tooNear, level, up, down }, false));
        Assert.Same(down, RouteLogic.PickRetreat(me, enemy, new[] { tooNear, down }, false));
        // With the last flag set, the lower candidate is refused as well.
        Assert.Null(RouteLogic.PickRetreat(me, enemy, new[] { tooNear, down }, true));
    }

    [Fact]
    public void FinishSnapsToCellCentresSinksDescentsAndCarriesOnPastAnEdge()
    {
        // Waypoints snap to cell centres and the route ends on the exact target; headroom stays
        // false.
        var route = RouteLogic.Finish(At, 0, new List<Vec3d> { V(1.2, 1, 1.7), V(2.3, 1, 1.1) },
            V(2.7, 1, 1.6), V(0.5, 1, 1.5), out var headroom);
        Assert.False(headroom);
        Assert.Equal(new[] { (1.5, 1.5), (2.5, 1.5), (2.7, 1.6) }, route.Select(XZ));

        Put(rock, 0, 1, 1);
        // Starting on a block at y 2, the step down is sunk by Sink, and with no target the route
        // goes on 0.6 past the last waypoint to x 2.1.
        route = RouteLogic.Finish(At, 0, new List<Vec3d> { V(1.5, 1, 1.5) }, null, V(0.5, 2, 1.5), out _);
        Assert.Equal(new[] { (1.5, 1 - RouteLogic.Sink), (2.1, 1 - RouteLogic.Sink) }, route.Select(p => (Math.Round(p.X, 6), p.Y)));
    }

    [Fact]
    public void FinishStopsUnderALowCeilingAndAtAClosedPanel()
    {
        // A rock at y 3 leaves no head room on the way up to y 2, so Finish returns null and sets
        // headroom.
        Put(rock, 0, 3, 1);
        Assert.Null(RouteLogic.Finish(At, 0, new List<Vec3d> { V(1.5, 2, 1.5) }, null, V(0.5, 1, 1.5), out var headroom));
        Assert.True(headroom);

        Clear(0, 3, 1);
        // A thin panel stands in the waypoint's cell.
        Put(panel, 1, 1, 1);
        var wp = new List<Vec3d> { V(1.5, 1, 1.5) };
        // The counters are static and shared, so their change is compared, not their values.
        int rejects = RouteLogic.PanelRejects, passes = RouteLogic.DoorPasses;
        Assert.Null(RouteLogic.Finish(At, 0, wp, null, V(0.5, 1, 1.5), out _));
        // A door check that accepts lets the same route through; each counter goes up by one.
        Assert.NotNull(RouteLogic.Finish(At, 0, wp, null, V(0.5, 1, 1.5), out _, (_, _) => true));
        Assert.Equal((rejects + 1, passes + 1), (RouteLogic.PanelRejects, RouteLogic.DoorPasses));
    }
}
