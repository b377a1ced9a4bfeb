/*
 * Stand-in for the game's path finding (Vintagestory.Essentials): a search task over the cells a
 * body can stand in, the system that runs such tasks, and the traverser that walks an entity
 * along the found waypoints. No physics: the traverser moves the entity's position itself.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public enum EnumAICreatureType { Default, Humanoid = 2 }
}

namespace Vintagestory.GameContent
{
    /// <summary>One search from a start cell to a target cell; the system fills waypoints and sets Finished.</summary>
    public class PathfinderTask
    {
        public BlockPos startBlockPos, targetBlockPos;
        /// <summary>How far from the start the search may roam horizontally; negative for no limit.</summary>
        public float maxRange;
        public int maxFallHeight;
        public float stepHeight;
        public Cuboidf collisionBox;
        public int searchDepth;
        public int mhdistanceTolerance;
        public EnumAICreatureType CreatureType;

        /// <summary>Cell centres from after the start to the goal, or null when no path was found.</summary>
        public List<Vec3d> waypoints;
        public volatile bool Finished;
        /// <summary>How many cells the search looked at.</summary>
        public int NodesChecked;

        public PathfinderTask(BlockPos startBlockPos, BlockPos targetBlockPos, float maxRange, int maxFallHeight, float stepHeight,
            Cuboidf collisionBox, int searchDepth, int mhdistanceTolerance = 0, EnumAICreatureType creatureType = EnumAICreatureType.Default)
        {
            this.startBlockPos = startBlockPos; this.targetBlockPos = targetBlockPos; this.maxRange = maxRange;
            this.maxFallHeight = maxFallHeight; this.stepHeight = stepHeight; this.collisionBox = collisionBox;
            this.searchDepth = searchDepth; this.mhdistanceTolerance = mhdistanceTolerance; CreatureType = creatureType;
        }
    }
}

namespace Vintagestory.Essentials
{
    /// <summary>The count the last search of a PathfindSystem looked at.</summary>
    public class AStar
    {
        public int NodesChecked;
    }

    /// <summary>Path search on the calling thread, as waypoints.</summary>
    public class PathfindSystem : ModSystem
    {
        ICoreAPI api;
        public readonly AStar astar = new();

        public override void Start(ICoreAPI api) { this.api = api; }

        public List<Vec3d> FindPathAsWaypoints(BlockPos start, BlockPos end, float maxRange, int maxFallHeight, float stepHeight, Cuboidf entityCollBox,
            int searchDepth = 9999, int mhdistanceTolerance = 0, EnumAICreatureType creatureType = EnumAICreatureType.Default)
        {
            var task = new PathfinderTask(start, end, maxRange, maxFallHeight, stepHeight, entityCollBox, searchDepth, mhdistanceTolerance, creatureType);
            var path = PathfindingAsync.FindPath(api.World.BlockAccessor, task);
            astar.NodesChecked = task.NodesChecked;
            return path;
        }
    }

    /// <summary>
    /// Runs enqueued path searches. Here each search runs at once when it is enqueued, so a task
    /// is Finished when EnqueuePathfinderTask returns; callers poll it as they would the game's.
    /// </summary>
    public class PathfindingAsync : ModSystem
    {
        ICoreAPI api;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override void Start(ICoreAPI api) { this.api = api; }

        public void EnqueuePathfinderTask(PathfinderTask task)
        {
            task.waypoints = FindPath(api.World.BlockAccessor, task);
            task.Finished = true;
        }

        /// <summary>
        /// A cell stops a body when its block has collision boxes, or the block below reaches into
        /// it (a fence, 1.5 high); doors let a humanoid through.
        /// </summary>
        static bool Free(IBlockAccessor ba, BlockPos p, bool humanoid)
        {
            var b = ba.GetBlock(p);
            if (Top(ba, p.DownCopy()) > 1) return false;
            if (b.GetCollisionBoxes(ba, p) is not { Length: > 0 }) return true;
            return humanoid && (b is BlockBaseDoor || ba.GetBlockEntity(p)?.GetBehavior<BEBehaviorDoor>() != null);
        }

        static bool Solid(IBlockAccessor ba, BlockPos p) => ba.GetBlock(p).GetCollisionBoxes(ba, p) is { Length: > 0 };

        /// <summary>The top of the cell's collision boxes above its floor, 0 for none.</summary>
        static double Top(IBlockAccessor ba, BlockPos p) => ba.GetBlock(p).GetCollisionBoxes(ba, p) is { Length: > 0 } bs ? bs.Max(b => b.Y2) : 0;

        /// <summary>Where a body standing in the cell has its feet: on the boxes below, or at the cell's floor in liquid.</summary>
        static double Feet(IBlockAccessor ba, BlockPos p) => Solid(ba, p.DownCopy()) ? p.Y - 1 + Top(ba, p.DownCopy()) : p.Y;

        /// <summary>Solid floor below and room for the body's height.</summary>
        static bool Standable(IBlockAccessor ba, BlockPos p, int height, bool humanoid)
        {
            if (!Solid(ba, p.DownCopy()) && !ba.GetBlock(p, BlockLayersAccess.Fluid).IsLiquid()) return false;
            for (int i = 0; i < height; i++) if (!Free(ba, p.UpCopy(i), humanoid)) return false;
            return true;
        }

        static int Dist(BlockPos a, BlockPos b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Z - b.Z);

        /// <summary>A* over standable cells: 4 directions, up no more than the step height, down as far as maxFallHeight.</summary>
        public static List<Vec3d> FindPath(IBlockAccessor ba, PathfinderTask t)
        {
            int height = Math.Max(1, (int)Math.Ceiling(t.collisionBox.Y2 - t.collisionBox.Y1 - 0.01));
            bool humanoid = t.CreatureType == EnumAICreatureType.Humanoid;
            int up = Math.Max(1, (int)t.stepHeight), fall = Math.Max(1, t.maxFallHeight);
            var start = t.startBlockPos.Copy();
            var came = new Dictionary<BlockPos, BlockPos> { [start] = null };
            var cost = new Dictionary<BlockPos, int> { [start] = 0 };
            var open = new PriorityQueue<BlockPos, int>();
            open.Enqueue(start, Dist(start, t.targetBlockPos));
            int expanded = 0;
            while (open.TryDequeue(out var cur, out _) && expanded++ < t.searchDepth)
            {
                t.NodesChecked = expanded;
                if (Dist(cur, t.targetBlockPos) <= t.mhdistanceTolerance) return Trace(came, cur);
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    for (int dy = up; dy >= -fall; dy--)
                    {
                        var n = cur.AddCopy(dx, dy, dz);
                        if (t.maxRange >= 0 && Math.Abs(n.X - start.X) + Math.Abs(n.Z - start.Z) > t.maxRange) break;
                        // Rising needs head room above the current cell; a drop ends at the first cell that is not free.
                        if (dy > 0)
                        {
                            if (!Free(ba, cur.UpCopy(height), humanoid) || !Standable(ba, n, height, humanoid)
                                || Feet(ba, n) - Feet(ba, cur) > t.stepHeight) continue;
                        }
                        else if (!Free(ba, n, humanoid)) break;
                        else if (!Standable(ba, n, height, humanoid)) continue;
                        int c = cost[cur] + 1 + Math.Abs(dy);
                        if (!cost.TryGetValue(n, out int old) || c < old)
                        {
                            cost[n] = c; came[n] = cur;
                            open.Enqueue(n, c + Dist(n, t.targetBlockPos));
                        }
                        if (dy <= 0) break;
                    }
                }
            }
            return null;
        }

        static List<Vec3d> Trace(Dictionary<BlockPos, BlockPos> came, BlockPos end)
        {
            var path = new List<Vec3d>();
            for (var p = end; p != null && came[p] != null; p = came[p]) path.Add(new Vec3d(p.X + 0.5, p.Y, p.Z + 0.5));
            if (path.Count == 0) path.Add(new Vec3d(end.X + 0.5, end.Y, end.Z + 0.5));
            path.Reverse();
            return path;
        }
    }

    /// <summary>Walks an entity toward a target; the task AI ticks it.</summary>
    public abstract class PathTraverserBase
    {
        protected EntityAgent entity;
        public Vec3d CurrentTarget = new();
        public bool Active;

        protected PathTraverserBase(EntityAgent entity) { this.entity = entity; }

        public abstract bool WalkTowards(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck);
        public abstract void FollowRoute(List<Vec3d> route, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck);
        public abstract void OnGameTick(float dt);
        public virtual void Stop() { Active = false; }
    }

    /// <summary>
    /// Moves the entity's position toward each waypoint in turn at its speed (blocks per 1/60 s).
    /// A step into a wall is refused, a rise up to the step height is climbed; two seconds without
    /// progress count as stuck.
    /// </summary>
    public class WaypointsTraverser : PathTraverserBase
    {
        private List<Vec3d> waypoints = new();
        private Vec3d desiredTarget;
        int index;
        float movingSpeed, targetDistance;
        Action onGoal, onStuck;
        double bestDist;
        float stuckSec;

        public WaypointsTraverser(EntityAgent entity) : base(entity) { }

        public override bool WalkTowards(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck)
        {
            desiredTarget = target.Clone();
            FollowRoute(new List<Vec3d> { target.Clone() }, movingSpeed, targetDistance, OnGoalReached, OnStuck);
            return true;
        }

        public override void FollowRoute(List<Vec3d> route, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck)
        {
            waypoints = route;
            desiredTarget ??= route[^1];
            index = 0;
            this.movingSpeed = movingSpeed; this.targetDistance = targetDistance;
            onGoal = OnGoalReached; onStuck = OnStuck;
            CurrentTarget.Set(route[0].X, route[0].Y, route[0].Z);
            bestDist = double.MaxValue; stuckSec = 0;
            Active = true;
        }

        public override void Stop()
        {
            Active = false;
            desiredTarget = null;
            entity.Controls.WalkVector.Set(0, 0, 0);
        }

        public override void OnGameTick(float dt)
        {
            if (!Active) return;
            var pos = entity.Pos;
            // As the game's traverser: the waypoint to reach, or one of the two after it, counts as
            // reached within targetDistance across, forgiving up to 1 block above it or 0.5 below.
            for (int k = 0; k < 3 && index + k < waypoints.Count; k++)
            {
                if (Near(waypoints[index + k]) >= Math.Max(targetDistance, 0.05) * Math.Max(targetDistance, 0.05)) continue;
                index += k + 1;
                if (index >= waypoints.Count) { var g = onGoal; Stop(); g?.Invoke(); return; }
                CurrentTarget.Set(waypoints[index].X, waypoints[index].Y, waypoints[index].Z);
                bestDist = double.MaxValue; stuckSec = 0;
                break;
            }
            double dx = CurrentTarget.X - pos.X, dy = CurrentTarget.Y - pos.Y, dz = CurrentTarget.Z - pos.Z;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double step = movingSpeed * dt * 60 * GlobalConstants.OverallSpeedMultiplier;
            double f = Math.Min(1, step / dist);
            // A wall met at a slant is slid along, one axis kept, as the game's physics does.
            entity.CollidedHorizontally = !Move(pos.X + dx * f, pos.Y + dy * f, pos.Z + dz * f)
                && !Move(pos.X + dx * f, pos.Y + dy * f, pos.Z) && !Move(pos.X, pos.Y + dy * f, pos.Z + dz * f);
            pos.Yaw = (float)Math.Atan2(dx, dz);
            entity.Controls.WalkVector.Set(dx * f, 0, dz * f);

            double near = Near(CurrentTarget);
            if (near < bestDist - 0.01) { bestDist = near; stuckSec = 0; }
            else if ((stuckSec += dt) > 2)
            {
                var s = onStuck; Stop(); s?.Invoke();
            }
        }

        /// <summary>The game's squared distance to a waypoint: across, plus what of the height lies beyond 1 above it or 0.5 below.</summary>
        double Near(Vec3d t)
        {
            var pos = entity.Pos;
            double dy2 = (t.Y - pos.Y) * (t.Y - pos.Y);
            return (t.X - pos.X) * (t.X - pos.X) + (t.Z - pos.Z) * (t.Z - pos.Z) + Math.Max(0, dy2 - (pos.Y > t.Y ? 1 : 0.5));
        }

        /// <summary>
        /// Takes the new position unless the body would stand in a block's box there; a rise up to
        /// the entity's step height is stepped onto (a fence, 1.5 high, is not). An open door lets
        /// the body through.
        /// </summary>
        bool Move(double x, double y, double z)
        {
            var ba = entity.World.BlockAccessor;
            double height = entity.CollisionBox.Y2 - entity.CollisionBox.Y1;
            float stepHeight = entity.GetBehavior<EntityBehaviorControlledPhysics>()?.StepHeight ?? 0.6f;
            var boxes = new List<(double lo, double hi)>();
            for (int cy = (int)Math.Floor(y) - 1; cy <= (int)Math.Floor(y + height + stepHeight); cy++)
            {
                var p = new BlockPos((int)Math.Floor(x), cy, (int)Math.Floor(z), entity.Pos.Dimension);
                if (ba.GetBlockEntity(p)?.GetBehavior<BEBehaviorDoor>() is { Opened: true } || ba.GetBlock(p) is BlockBaseDoor door && door.IsOpened()) continue;
                foreach (var b in ba.GetBlock(p).GetCollisionBoxes(ba, p) ?? Array.Empty<Cuboidf>())
                    if (x - p.X >= b.X1 && x - p.X <= b.X2 && z - p.Z >= b.Z1 && z - p.Z <= b.Z2) boxes.Add((p.Y + b.Y1, p.Y + b.Y2));
            }
            bool Hits(double at) => boxes.Any(b => b.lo < at + height && b.hi > at + 0.01);
            if (Hits(y))
            {
                double top = boxes.Where(b => b.lo < y + height && b.hi > y + 0.01).Max(b => b.hi);
                if (top - entity.Pos.Y > stepHeight || Hits(top)) return false;
                y = top;
            }
            entity.Pos.SetPos(x, y, z);
            return true;
        }
    }
}
