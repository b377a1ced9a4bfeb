/*
 * Plans an agent's walks by queuing background searches with the game's async pathfinder, under a
 * per-second budget shared by every planner. Request spends budget and queues a task. Poll is
 * called until that task finishes, then Finish checks the waypoints. A route refused for head-room
 * is asked again with a taller box, and a search with no waypoints is asked again with a longer
 * fall, both reusing the stored parameters. Follow hands the result to a WaypointsTraverser,
 * setting its private target by reflection. Static counters tally requests, deferrals, fallbacks
 * and refusals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Essentials;
using Vintagestory.GameContent;

namespace PelsaBex;

public class PathPlanner
{
    /// <summary>
    /// The budget counts whole seconds of world time and is static, so all entities share it.
    /// </summary>
    private static long budgetSecond;
    private static int usedThisSecond;
    private static int deepThisSecond;   // how many of the above were deep
    private const int PerSecond = 10;    // across everyone
    private const int DeepPerSecond = 2;

    public const int DepthNormal = 4000;
    public const int DepthDeep = 12000;
    public const float BodyHeight = 1.95f;   // collision box
    public const float TallHeight = 2.95f;   // one block more: the retry when the normal box finds no head-room
    public const int MaxFall = 2;
    public const int StepFall = 1;

    /// <summary>
    /// Cached with the world it came from, and looked up again when the world differs.
    /// </summary>
    private static PathfindingAsync async;
    private static IWorldAccessor asyncWorld;
    private readonly EntityAgent entity;
    private PathfinderTask task;           // created on the game thread, in Request
    private Vec3d taskTarget;
    private bool taskTall;   // asked with the tall box
    private bool taskDeep;
    private int taskTol;
    private int taskFall;
    public static int Deferred;
    public static int TallFallbacks;
    public static bool DebugLog;

    /// <summary> Routes refused for head-room, for the next auto-test read-out. </summary>
    public static int RejectedHeadroom;
    public static int Requests;
    public static int DeepRequests;

    /// <summary> Routes refused for any other reason, for the next auto-test read-out. </summary>
    public static int RejectedPanel;

    /// <summary>
    /// Drops the cached pathfinding system so the next Enqueue looks it up again. The counters are
    /// kept.
    /// </summary>
    internal static void ResetStatics()
    {
        async = null;
        asyncWorld = null;
    }

    public PathPlanner(EntityAgent entity)
    {
        this.entity = entity;
    }

    /// <summary> True while a search is in progress — so a reader of the state can hold off rather than ask again. </summary>
    public bool Busy => task != null;

    internal static bool TakeBudget(IWorldAccessor w, bool deep = false)
    {
        // For example, after 10 requests in second 42 the 11th is deferred until
        // ElapsedMilliseconds reaches 43000. Deep requests also count toward the general limit.
        long second = w.ElapsedMilliseconds / 1000;
        if (second != budgetSecond) (budgetSecond, usedThisSecond, deepThisSecond) = (second, 0, 0);
        if (usedThisSecond >= PerSecond || (deep && deepThisSecond >= DeepPerSecond)) { Deferred++; return false; }
        usedThisSecond++; if (deep) deepThisSecond++;
        return true;
    }

    public bool Request(Vec3d target, bool deep, int pad = 1)
    {
        return Request(target, deep, pad, false, StepFall);
    }

    private bool Request(Vec3d target, bool deep, int tolerance, bool tall, int fall)
    {
        // Budget is spent before queuing, so a null Enqueue still uses up a slot.
        if (!TakeBudget(entity.World, deep)) return false;

        // The target, floored to a block, becomes the search's end cell, and the start comes from
        // StartPos.
        BlockPos end = new((int)Math.Floor(target.X), (int)Math.Floor(target.Y), (int)Math.Floor(target.Z), entity.Pos.Dimension);
        // Replaces any running task, whose answer is then never read.
        task = Enqueue(entity, StartPos(entity), end, deep, tolerance, tall, fall);
        if (task == null) return false;
        Requests++; if (deep) DeepRequests++;
        // Kept so Poll can ask the same question again with a taller box or a longer fall.
        taskTall = tall; taskDeep = deep; taskTol = tolerance; taskFall = fall; taskTarget = target.Clone();
        return true;
    }

    /// <summary> Queues a background search from start to end, sized for the entity's body. </summary>
    internal static PathfinderTask Enqueue(EntityAgent e, BlockPos start, BlockPos end,
                                                  bool deep, int tolerance, bool tall,
                                                  int fall = StepFall)
    {
        if (async == null || !ReferenceEquals(asyncWorld, e.World))
        {
            async = e.World.Api.ModLoader.GetModSystem<PathfindingAsync>(true);
            asyncWorld = e.World;
        }
        if (async == null) return null;

        Cuboidf size = e.CollisionBox.Clone();
        // A tall box is 2.95 above its bottom. Otherwise the box is at least 1.95, so a box from 0
        // to 1.2 becomes 0 to 1.95.
        size.Y2 = size.Y1 + (tall ? TallHeight : Math.Max(BodyHeight, size.Y2 - size.Y1));
        float step = e.GetBehavior<EntityBehaviorControlledPhysics>()?.StepHeight ?? 1f;

        PathfinderTask t = new(start, end, -1f, fall, step, size, deep ? DepthDeep : DepthNormal, tolerance, EnumAICreatureType.Humanoid);
        async.EnqueuePathfinderTask(t);
        return t;
    }

    /// <summary>Drops the running search; its answer is no longer read.</summary>
    public void Cancel() => task = null;

    internal static BlockPos StartPos(Entity e)
    {
        // While swimming, the start is raised up to three blocks out of liquid.
        BlockPos start = e.Pos.AsBlockPos;

        if (e.Swimming)
        {
            IBlockAccessor ba = e.World.BlockAccessor;
            for (int tries = 0; tries < 3 && ba.GetBlock(start, BlockLayersAccess.Fluid)?.IsLiquid() == true; tries++)
                start.Up();
        }

        return start;
    }

    /// <summary>
    /// Takes the finished search, if there is one. False while it runs, or when it was asked
    /// again with a taller box or a longer fall; true with <paramref name="route"/> set, or
    /// <c>null</c> when there is no route.
    /// </summary>
    public bool Poll(out List<Vec3d> route)
    {
        route = null;

        // Nothing is taken before the search finishes, and the task stays set meanwhile, so Busy
        // remains true.
        if (task == null || !task.Finished) return false;

        List<Vec3d> wp = task.waypoints;
        if (DebugLog) entity.World.Logger.Notification("[pelsabex] план: {0} → {1}, высокий {2}, узлов {3}: {4}",
                task.startBlockPos, task.targetBlockPos, taskTall, wp?.Count ?? -1,
                wp == null ? "" : string.Join(" ", wp.ConvertAll(v => $"{v.X:0.0},{v.Y:0.0},{v.Z:0.0}")));
        // Cleared before any retry so Request can store the new task.
        task = null;

        bool headroom = false;
        if (wp != null) route = Finish(entity, wp, taskTarget, out headroom);

        // Refused for head-room with the low box: ask again with the tall one.
        if (route == null && !taskTall && headroom && Request(taskTarget, taskDeep, taskTol, true, taskFall))
        { TallFallbacks++; return false; }   // same token — the whole question, asked again

        // No waypoints at all: ask again allowing the longer fall.
        if (wp == null && taskFall < MaxFall && Request(taskTarget, taskDeep, taskTol, taskTall, MaxFall))
        { FallFallbacks++; return false; }

        return true;
    }

    /// <summary>Searches asked again with the longer fall.</summary>
    public static int FallFallbacks;

    /// <summary>
    /// Turns the waypoints into the route to walk, checked for head-room, with doors the
    /// subject may use counted as passable.
    /// </summary>
    /// <param name="wp">The waypoints, in order.</param>
    /// <param name="from">Where the route really starts, if it is not the entity's position.</param>
    /// <param name="headroom">
    /// Whether the route was refused for its height. <c>null</c> with this false is every other failure.
    /// </param>
    public static List<Vec3d> Finish(Entity e, List<Vec3d> wp, Vec3d target, out bool headroom, Vec3d from = null)
    {
        IWorldAccessor w = e.World;
        string owner = e is EntitySubject sub ? sub.OwnerUid : null;

        // A step counts as passable when either of its ends holds a door that Doors.Usable accepts
        // for this owner.
        List<Vec3d> route = RouteLogic.Finish(Ground.Of(w.BlockAccessor), e.Pos.Dimension, wp, target, from ?? e.Pos.XYZ, out headroom,
            (a, b) => Doors.Usable(w, a, owner) != null || Doors.Usable(w, b, owner) != null);

        // Tallies for the auto-test read-out.
        if (headroom) RejectedHeadroom++;
        if (route == null && !headroom) RejectedPanel++;
        return route;
    }

    /// <summary>Whether the traverser's target field was found, so <see cref="Follow"/> can work.</summary>
    public static bool Ready => fDesired != null;
    /// <summary>
    /// Looked up once. If the field is missing it stays null and Follow always returns false.
    /// </summary>
    private static readonly System.Reflection.FieldInfo fDesired =
        typeof(WaypointsTraverser).GetField("desiredTarget", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// Makes the traverser walk the given points, with its target set to the last one. False when
    /// it cannot, and the caller navigates another way.
    /// </summary>
    public static bool Follow(PathTraverserBase pt, List<Vec3d> route, float speed, float near,
                              Action onGoal, Action onStuck)
    {
        if (pt is not WaypointsTraverser wp || fDesired == null || route == null || route.Count == 0) return false;
        // The target is set to the final point before FollowRoute runs, and the route is passed as
        // a new list.
        fDesired.SetValue(wp, route[^1]);
        wp.FollowRoute(new List<Vec3d>(route), speed, near, onGoal, onStuck);
        return true;
    }
}
