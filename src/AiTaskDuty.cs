/*
 * Runs every tick as the AI task of a hired character: chooses a target from its mode (stand,
 * patrol, work or home) or from its group leader, walks there, and does the duty once it arrives.
 * An unpaid character is handled as "home". Walk either replays a cached route for a whole patrol
 * leg or asks the background planner for a path, and PollPlan later hands that path to the
 * traverser; WalkToSlot can instead walk the leader's trail directly. Stalls and failed plans
 * raise the shared noPath counter and push nextTryMs back. That counter makes later attempts aim
 * at ring offsets or other station spots, and on patrol, after four failures, reverses the patrol
 * direction. The moving, planning and walkAnim flags are cleared together through StopWalk.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Essentials;

namespace PelsaBex
{
    // Duty of a subject: standing post, patrol, station work or following the group leader.
    // Paths are planned in the background (PathPlanner) and then handed to the traverser.
    public class AiTaskDuty : AiTaskBase
    {
        /// <summary>
        /// Base speed handed to the traverser; running uses 0.0396 (2.2 times this) and the brisker
        /// catch-up walk in Follow uses 0.0216 (1.2 times).
        /// </summary>
        private const float WalkSpeed = 0.018f;
        /// <summary>
        /// Arrival distance passed to the traverser for planned, trail and cached routes alike.
        /// </summary>
        private const float TraverseDist = 0.45f;
        /// <summary>
        /// Target of the walk in progress; Follow compares it with the current formation point to
        /// decide whether to re-path.
        /// </summary>
        private Vec3d goal;
        /// <summary>
        /// True from the moment a walk or a plan request starts, so it is already set while the
        /// planner is still working, until StopWalk, a plan timeout or a failed plan clears it.
        /// </summary>
        private bool moving;
        private bool walkAnim;
        private string walkAnimCode = "walk";
        private long nextRepathMs;
        /// <summary>
        /// Maps a requested block to the standing spot Ground.StandNear found for it; emptied every
        /// 15 s, when it grows past 32 entries, and after a failed plan.
        /// </summary>
        private readonly Dictionary<BlockPos, BlockPos> snapped = new Dictionary<BlockPos, BlockPos>();
        /// <summary>
        /// Walk start time; the stall check and the inactive-traverser check wait for the walk to
        /// be older than their thresholds.
        /// </summary>
        private long walkStartMs;
        /// <summary>
        /// Position sampled every 2.5 s while moving, compared with the next sample to detect a
        /// stall.
        /// </summary>
        private Vec3d progressPos;
        private long progressMs;
        /// <summary>
        /// Set when a stall is detected and cleared when a new walk starts; lets Follow accept a
        /// resting place up to 6 blocks from the leader.
        /// </summary>
        private bool stuckHere;
        /// <summary>
        /// Earliest time for the next walk attempt, and in work mode for the next work tick.
        /// </summary>
        private long nextTryMs;
        /// <summary>
        /// Zero means no pause is running at the current patrol point.
        /// </summary>
        private long waitUntilMs;
        /// <summary>
        /// Seconds of processing gathered toward the role's cycle time.
        /// </summary>
        private float workAcc;
        private bool workAnim;
        private string workAnimCode;

        /// <summary>
        /// Work step last seen from Work.Next; a change resets the work animation and workAcc.
        /// </summary>
        private Work.Step step = Work.Step.Station;
        /// <summary>
        /// Whether Work.CatchUp succeeded since the entity last became active.
        /// </summary>
        private bool caughtUp;

        /// <summary>
        /// Consecutive failures (stalls or missing paths); cleared on arrival. While above zero it
        /// widens the reach, shifts the target to a Ring offset or another work spot, makes plan
        /// requests urgent, and disables leg keys and trail walking.
        /// </summary>
        private int noPath;
        private readonly PathPlanner planner;
        /// <summary>
        /// A plan request is outstanding; PollPlan then starts the traverser with planSpeed and
        /// planAnim.
        /// </summary>
        private bool planning;
        private float planSpeed;
        private string planAnim;

        /// <summary>
        /// Time snapped was last emptied.
        /// </summary>
        private long snappedMs;

        // Standable spots around the station, computed once per station.
        private BlockPos spotsFor;
        private readonly List<BlockPos> spots = new List<BlockPos>();

        /// <summary>
        /// The eight neighbouring columns, sides first, then diagonals, searched by WorkSpot for a
        /// place to stand.
        /// </summary>
        private static readonly int[][] Around = new int[][]
        {
            new int[]{1, 0}, new int[]{-1, 0}, new int[]{0, 1}, new int[]{0, -1},
            new int[]{1, 1}, new int[]{-1, 1}, new int[]{1, -1}, new int[]{-1, -1},
        };

        // Offsets two blocks away, tried in turn when the target cannot be reached.
        private static readonly int[][] Ring = new int[][]
        {
            new int[]{ 2, 0}, new int[]{ 0, 2}, new int[]{-2, 0}, new int[]{ 0, -2},
            new int[]{ 2, 2}, new int[]{-2, 2}, new int[]{-2, -2}, new int[]{ 2, -2},
        };
        /// <summary>
        /// Index on the leader's trail of the current formation slot, or -1 when the slot is a
        /// spread spot off the trail.
        /// </summary>
        private int formTrail = -1;
        /// <summary>
        /// Static counters shared by every instance.
        /// </summary>
        internal static int TrailWalks;

        private long nextLookMs;
        /// <summary>
        /// NaN until Watch first runs and takes the current yaw.
        /// </summary>
        private float lookYaw = float.NaN;

        // Routes the traverser has walked, remembered per patrol leg.
        private readonly Dictionary<string, List<Vec3d>> routes = new Dictionary<string, List<Vec3d>>();

        /// <summary>
        /// Waypoints being walked; FellOffRoute measures the entity against them.
        /// </summary>
        private List<Vec3d> curRoute;
        /// <summary>
        /// Throttles the fall-off check to once every 250 ms.
        /// </summary>
        private long fallCheckMs;
        /// <summary>
        /// Legs longer than 40 blocks are cut to a point this many blocks along the straight line.
        /// </summary>
        private const double LegLength = 32d;
        internal static int PlanTimeouts;

        /// <summary>
        /// Patrol leg key prepared just before Walk; Walk moves it into activeKey and clears it, so
        /// it applies to one walk only.
        /// </summary>
        private string legKey;
        /// <summary>
        /// Key under which the current walk is remembered or replayed; null when the walk does not
        /// cover a whole patrol leg.
        /// </summary>
        private string activeKey;
        /// <summary>
        /// True while the walk under way was started for a patrol point, so PatrolGiveUp leaves
        /// walks home and squad walks alone.
        /// </summary>
        private bool patrolWalk;
        /// <summary>
        /// True when the current walk replays a cached route; RememberRoute then skips it and
        /// ForgetRoute drops it on failure.
        /// </summary>
        private bool onRoute;
        internal int RouteHits;
        internal static int StuckCount;
        internal static int NoPathCount;
        private long stepAssistMs;
        internal static int WaterExits;
        /// <summary>
        /// Mirrors the last value Float wrote to Controls.Jump.
        /// </summary>
        private bool floating;
        /// <summary>
        /// Target and reach of the duty walk, checked again in OnGoal after a detour to a Ring
        /// offset.
        /// </summary>
        private Vec3d dutyTarget;
        private double dutyReach;
        /// <summary>
        /// Block of the current work step (input, output or station); faced while working and
        /// opened during Act.
        /// </summary>
        private BlockPos stepPos;

        /// <summary>
        /// End of the timed interaction in Act; zero when no interaction is running.
        /// </summary>
        private long actUntilMs;
        /// <summary>
        /// Container block whose lid Act opened; CloseLid uses it and clears it.
        /// </summary>
        private BlockPos lidPos;

        /// <summary>
        /// Quern whose grinding effect is on, so StopWorkAnim can turn it off.
        /// </summary>
        private BlockPos grindPos;
        /// <summary>
        /// Seconds since the last hit effect at a non-quern station.
        /// </summary>
        private float fxAcc;

        private EntitySubject Self { get { return entity as EntitySubject; } }

        /// <summary>
        /// Each task owns its own PathPlanner for this entity.
        /// </summary>
        public AiTaskDuty(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
            planner = new PathPlanner(entity);
        }

        /// <summary>
        /// Runs for every live entity of the subject type; payment and mode are decided later,
        /// inside ContinueExecute.
        /// </summary>
        public override bool ShouldExecute()
        {
            return Self != null && entity.Alive;
        }

        /// <summary>
        /// Clears movement state so the first tick starts a fresh walk.
        /// </summary>
        public override void StartExecute()
        {
            base.StartExecute();
            moving = false;
            goal = null;
        }

        /// <summary>
        /// Per tick, in this order: poll the planner; drop walks that are dead, fell off their
        /// route or have stalled; charge pay; catch up missed work; handle a fight, then group
        /// following, then the mode's target; walk or act. It always returns true while the entity
        /// lives, so the task keeps running.
        /// </summary>
        public override bool ContinueExecute(float dt)
        {
            EntitySubject subj = Self;
            if (subj == null || !entity.Alive) return false;
            long now = entity.World.ElapsedMilliseconds;

            if (planning) PollPlan(now);

            // The traverser stopped on its own without reporting.
            if (moving && !planning && !pathTraverser.Active && now - walkStartMs > 1500)
            {
                // Reached only once the walk is over 1.5 s old and no plan is pending, so a
                // freshly started walk is not dropped.
                Dbg("стоп: обходчик неактивен");
                StopWalk();
            }

            // Fell off the remembered route.
            if (moving && !planning && pathTraverser.Active && entity.OnGround
                && curRoute != null && now - fallCheckMs > 250 && FellOffRoute(now))
            {
                // On ground and off the remembered route: the cached route is discarded and a new
                // walk may start at once.
                Dbg("стоп: упал с края");
                ForgetRoute();
                StopWalk();
                nextTryMs = now;
            }

            if (moving && !planning && now - progressMs > 2500)
            {
                Vec3d pos = entity.Pos.XYZ;
                // Both the walk and the last sample must be over 2.5 s old; barely moving in that
                // time (0.2 threshold) counts as a stall, which raises noPath through OnStuck.
                if (now - walkStartMs > 2500 && RouteLogic.Stalled(progressPos, pos, 0.2))
                {
                    OnStuck();
                    stuckHere = true;
                }
                progressPos = pos.Clone();
                progressMs = now;
            }

            // A walk animation still running after movement ended is stopped here.
            if (!moving && walkAnim) StopWalk();

            if (moving) StepAssist(now);

            Float();

            SubjectRecord rec = Registry.Get(subj.Uid);
            // Registry.Charge runs every tick with the calendar hours; with no record the
            // character counts as unpaid.
            bool paid = rec != null && Registry.Charge(rec, entity.World.Calendar.TotalHours);
            string mode = paid ? subj.Mode : "home";
            if (!paid) subj.Status = "st-unpaid";

            // Rules.CatchUpWhileUnpaid decides whether an unpaid worker still books its paid-for
            // backlog; a negative result leaves caughtUp false so the next tick tries again.
            if (Rules.CatchUpWhileUnpaid(caughtUp, paid, subj.Mode == "work") && rec != null)
            {
                int applied = Work.CatchUp(subj);
                if (applied >= 0)
                {
                    caughtUp = true;
                    if (applied > 0) entity.World.Logger.Debug("[pelsabex] {0}: досчитано операций {1} (оплаченная часть, сейчас не оплачен)", subj.Uid, applied);
                    subj.LastWorkHours = entity.World.Calendar.TotalHours;
                }
            }

            // During a fight the duty is suspended: work effects and idle behaviour stop and the
            // task returns early.
            if (subj.InFight)
            {
                StopWorkAnim();
                subj.Idle.Stop();
                // A follower that fell far behind runs back to the leader.
                if (subj.IsFollower && subj.Pursue != "hold")
                {
                    EntitySubject leaderF = subj.GroupLeader();
                    // More than 10 blocks horizontally (100 squared) from the leader: run to the
                    // formation slot unless Pursue is "hold".
                    if (leaderF != null && entity.Pos.XYZ.HorizontalSquareDistanceTo(leaderF.Pos.XYZ) > 100f)
                    {
                        if (!moving && now >= nextTryMs)
                        {
                            WalkToSlot(Slot(leaderF, subj.GroupIndex, out int ti), ti, 2f, 0.0396f, "run");
                        }
                        return true;
                    }
                }
                // Anyone else in a fight stands still.
                StopWalk();
                return true;
            }

            // A follower whose leader is found follows instead of doing its own mode; with no
            // leader it falls through to its own duty.
            if (subj.IsFollower)
            {
                EntitySubject leader = subj.GroupLeader();
                if (leader != null)
                {
                    StopWorkAnim();
                    Follow(subj, leader, now, paid);
                    return true;
                }
            }

            Vec3d target;
            float near;
            switch (mode)
            {
                case "stand":
                    target = Spot(subj.PostPos ?? subj.BedPos);
                    near = 1.2f;
                    break;
                case "patrol":
                    int n = subj.PointCount;
                    if (n == 0)
                    {
                        target = Center(subj.BedPos);
                        near = 1.5f;
                        break;
                    }
                    // GameMath.Mod keeps the index in range even after PatrolDir took it below
                    // zero, e.g. index -1 with 5 points gives point 4.
                    int chosen = GameMath.Mod(subj.PatrolIndex, n);
                    // A pass point is left without pausing once the entity is within 2 blocks
                    // horizontally and 0.9 vertically: the route is cached, the index advances and
                    // any walk or plan is cancelled so this tick aims at the next point.
                    if (subj.IsPassPoint(chosen) && !subj.InFight)
                    {
                        Vec3d there = Spot(subj.PointAt(chosen));
                        if (there != null && entity.Pos.XYZ.HorizontalSquareDistanceTo(there) <= 4 && Math.Abs(entity.Pos.Y - there.Y) < 0.9)
                        {
                            if (moving) RememberRoute();
                            subj.PatrolIndex = chosen + subj.PatrolDir;
                            subj.MarkData();
                            chosen = GameMath.Mod(subj.PatrolIndex, n);
                            noPath = 0;
                            if (planning)
                            {
                                planner.Cancel();
                                planning = false;
                            }
                            if (moving)
                            {
                                pathTraverser.Stop();
                                moving = false;
                            }
                        }
                    }
                    target = Spot(subj.PointAt(chosen));
                    // Pass points accept a looser reach because the entity only walks through
                    // them.
                    near = subj.IsPassPoint(chosen) ? 2f : 1.5f;
                    break;
                case "work":
                    if (subj.StationPos == null)
                    {
                        target = Center(subj.BedPos);
                        near = 1.8f;
                        break;
                    }
                    // Fetch goes to InPos, Deliver to OutPos, and everything else, or a missing
                    // container, to the station itself.
                    Work.Step cur = Work.Next(subj);
                    if (cur != step)
                    {
                        step = cur;
                        StopWorkAnim();
                        workAcc = 0;
                    }
                    BlockPos at = cur == Work.Step.Fetch ? subj.InPos
                        : cur == Work.Step.Deliver ? subj.OutPos
                        : null;
                    if (at == null) at = subj.StationPos;
                    stepPos = at;
                    target = WorkSpot(stepPos);
                    near = 1.2f;
                    break;
                default:
                    target = Center(subj.BedPos);
                    near = 1.8f;
                    break;
            }

            // No target (for example no bed set): nothing to do this tick.
            if (target == null) return true;
            // After a failure the reach widens by 2.2 outside work mode, e.g. a post's 1.2 becomes
            // 3.4; work keeps it tight because WorkSpot moves to another spot instead.
            float reach = noPath > 0 && mode != "work"
                ? near + 2.2f
                : near;

            // Not there yet: stop station effects and idle, and start a new walk only when none is
            // running and the retry delay has passed.
            if (!RouteLogic.Arrived(entity.Pos.XYZ, target, reach, 0.9))
            {
                StopWorkAnim();
                actUntilMs = 0;
                subj.Idle.Stop();
                if (!moving && now >= nextTryMs)
                {
                    legKey = mode == "patrol" ? PatrolLegKey(subj) : null;
                    patrolWalk = mode == "patrol";
                    dutyTarget = target;
                    dutyReach = reach;
                    // Walk receives the mode's own near, not the widened reach.
                    Walk(target, near, WalkSpeed);
                }
                return true;
            }

            // Arrived: the route just walked is cached before the traverser is stopped, and the
            // failure count resets.
            if (moving) RememberRoute();
            StopWalk();
            noPath = 0;
            if (mode != "work") StopWorkAnim();
            switch (mode)
            {
                case "patrol":
                    int n = subj.PointCount;
                    int at = n > 0 ? GameMath.Mod(subj.PatrolIndex, n) : 0;
                    // The first tick at a point arms the pause from PointWait (seconds, e.g. 5
                    // becomes 5000 ms); a later tick past it advances the index, and the next tick
                    // walks on.
                    if (waitUntilMs == 0)
                    {
                        waitUntilMs = now + subj.PointWait(at) * 1000;
                    }
                    else if (now >= waitUntilMs)
                    {
                        waitUntilMs = 0;
                        subj.PatrolIndex = at + subj.PatrolDir;
                        subj.MarkData();
                    }
                    Watch(now);
                    subj.Idle.Tick(now, IdleLife.Place.Post);
                    if (paid) subj.Status = "st-patrol";
                    break;
                case "work":
                    subj.Idle.Stop();
                    if (paid) DoWork(subj, dt, now);
                    break;
                case "stand":
                    Watch(now);
                    subj.Idle.Tick(now, IdleLife.Place.Post);
                    if (paid) subj.Status = "st-stand";
                    break;
                default:
                    subj.Idle.Tick(now, IdleLife.Place.Home);
                    if (paid) subj.Status = "st-home";
                    break;
            }
            return true;
        }

        /// <summary>
        /// Horizontal centre of the block at the block's own Y; null stays null.
        /// </summary>
        private static Vec3d Center(BlockPos p)
        {
            return p == null ? null : p.ToVec3d().Add(0.5, 0, 0.5);
        }

        /// <summary>
        /// Turns a configured block into the standing spot chosen by Ground.StandNear, cached per
        /// block position.
        /// </summary>
        private Vec3d Spot(BlockPos p)
        {
            if (p == null) return null;
            long now = entity.World.ElapsedMilliseconds;
            if (now - snappedMs > 15000)
            {
                snapped.Clear();
                snappedMs = now;
            }
            BlockPos ground;
            if (!snapped.TryGetValue(p, out ground))
            {
                if (snapped.Count > 32) snapped.Clear();
                // The key is a copy, so the caller's position object is not held by the
                // dictionary.
                snapped[p.Copy()] = ground = Ground.StandNear(entity.World.BlockAccessor, p);
            }
            return Center(ground);
        }

        // A standable spot next to the station, at most one block higher or lower.
        // The spots are sorted by distance to the entity and switch on failure.
        internal Vec3d WorkSpot(BlockPos station)
        {
            // The candidate list is rebuilt only when the station changes and is sorted by
            // distance from where the entity stood at that moment. Columns more than one block
            // above or below the station, or not standable, are skipped.
            if (spotsFor == null || !spotsFor.Equals(station))
            {
                spotsFor = station.Copy();
                spots.Clear();
                IBlockAccessor ba = entity.World.BlockAccessor;
                foreach (int[] off in Around)
                {
                    BlockPos cand = Ground.Stand(ba, station.AddCopy(off[0], 0, off[1]));
                    if (Math.Abs(cand.Y - station.Y) > 1) continue;
                    if (!Ground.Standable(ba, cand)) continue;
                    spots.Add(cand);
                }
                Vec3d me = entity.Pos.XYZ;
                spots.Sort((a, b) => Center(a).SquareDistanceTo(me).CompareTo(Center(b).SquareDistanceTo(me)));
            }
            if (spots.Count == 0) return Center(station);
            // noPath rotates through the list, nearest first: with 3 spots, noPath 0 uses the
            // nearest and noPath 4 uses the second.
            return Center(spots[noPath % spots.Count]);
        }

        public static Vec3d FormationPoint(Entity leader, int idx)
        {
            return FormationPoint(leader.Pos.XYZ, leader.Pos.Yaw, idx);
        }

        /// <summary>
        /// Slot for group index idx relative to a leader standing at 'at' and facing yaw.
        /// </summary>
        public static Vec3d FormationPoint(Vec3d at, float yaw, int idx)
        {
            return RouteLogic.FormationPoint(at, yaw, idx);
        }

        private bool StandAt(Vec3d c)
        {
            // Floors the position to its block in the entity's dimension; the 0.01 nudge makes a Y
            // a hair below a whole number floor to the block above.
            return Ground.Standable(entity.World.BlockAccessor, new BlockPos((int)Math.Floor(c.X), (int)Math.Floor(c.Y + 0.01), (int)Math.Floor(c.Z), entity.Pos.Dimension));
        }

        /// <summary>
        /// Line-of-passage test handed to RouteLogic as a predicate; ClearToTrail is the stepping
        /// variant used when joining a trail.
        /// </summary>
        private bool Clear(Vec3d a, Vec3d b)
        {
            return Ground.ClearLine(Ground.Of(entity.World.BlockAccessor), a, b, entity.Pos.Dimension, false);
        }

        private bool ClearToTrail(Vec3d a, Vec3d b)
        {
            return Ground.ClearLineStep(Ground.Of(entity.World.BlockAccessor), a, b, entity.Pos.Dimension);
        }

        /// <summary>
        /// Formation slot from the leader's trail, position and yaw, with StandAt and Clear as
        /// predicates; trailIdx reports where on the trail the slot lies, or a negative value.
        /// </summary>
        internal Vec3d Slot(EntitySubject leader, int idx, out int trailIdx)
        {
            return RouteLogic.Slot(
                leader.Trail, leader.Pos.XYZ, leader.Pos.Yaw, idx, StandAt, Clear, out trailIdx);
        }

        // Walks along the leader's trail when possible, otherwise plans a path.
        private void WalkToSlot(Vec3d target, int trailIdx, float near, float speed, string anim)
        {
            patrolWalk = false;
            // The trail is walked directly only with no recent failures and a slot index inside
            // the trail. There must also be at least one trail step between the entry point and
            // the slot, and the route must pass TrailSafe. Otherwise an ordinary Walk is made.
            List<Vec3d> trail = Self?.GroupLeader()?.Trail;
            if (trail != null && noPath == 0 && trailIdx >= 0 && trailIdx < trail.Count && pathTraverser != null)
            {
                int entry = RouteLogic.TrailEntry(trail, entity.Pos.XYZ, trailIdx, ClearToTrail);
                if (entry >= 0 && trailIdx - entry >= 1)
                {
                    List<Vec3d> wp = RouteLogic.TrailRoute(trail, entry, trailIdx, target);
                    if (RouteLogic.TrailSafe(wp, entity.Pos.XYZ, Ground.Of(entity.World.BlockAccessor), entity.Pos.Dimension)
                        && PathPlanner.Follow(pathTraverser, wp, speed, TraverseDist, OnGoal, OnStuck))
                    {
                        // A trail walk sets the same state Walk would, but with no leg key, so it
                        // is never cached as a patrol route.
                        activeKey = null;
                        legKey = null;
                        goal = target;
                        moving = true;
                        planning = false;
                        long now = entity.World.ElapsedMilliseconds;
                        walkStartMs = now;
                        progressPos = entity.Pos.XYZ.Clone();
                        progressMs = now;
                        stuckHere = false;
                        curRoute = wp;
                        WalkAnim(anim);
                        TrailWalks++;
                        Dbg("по следу: " + string.Join(" ", wp.ConvertAll(v => $"{v.X:0.0},{v.Y:0.0},{v.Z:0.0}")));
                        return;
                    }
                }
            }
            Walk(target, near, speed, anim);
        }

        /// <summary>
        /// Until this time a spread walk runs undisturbed unless the leader starts moving.
        /// </summary>
        private long spreadUntil;

        private Vec3d formAt;
        private Vec3d formTarget;
        /// <summary>
        /// Resting at the formation slot; set and cleared with hysteresis in Follow.
        /// </summary>
        private bool inPlace;
        private long nextSpreadMs;

        private void Follow(EntitySubject s, EntitySubject leader, long now, bool paid)
        {
            if (paid) s.Status = "st-group";

            // The leader counts as moving above 0.02 horizontal motion per tick (0.0004 squared).
            Vec3d ahead = leader.Pos.XYZ;
            Vec3d lvel = leader.Pos.Motion;
            bool lmoving = lvel.X * lvel.X + lvel.Z * lvel.Z > 0.0004;
            // The slot is recomputed only after the leader moves 1.5 blocks horizontally (2.25
            // squared) or 0.6 vertically, so small shuffles do not re-path the group.
            if (formAt == null || formTarget == null || formAt.HorizontalSquareDistanceTo(ahead) > 2.25 || Math.Abs(formAt.Y - ahead.Y) > 0.6)
            {
                formAt = ahead.Clone();
                formTarget = Slot(leader, s.GroupIndex, out formTrail);
            }

            if (now < spreadUntil)
            {
                if (moving && !lmoving) return;
                spreadUntil = 0;
            }

            Vec3d point = formTarget;
            double toPoint = entity.Pos.XYZ.HorizontalSquareDistanceTo(point);
            double vert = Math.Abs(entity.Pos.Y - point.Y);
            double toLeader = entity.Pos.XYZ.HorizontalSquareDistanceTo(ahead);
            bool level = Math.Abs(entity.Pos.Y - ahead.Y) < 1.2;

            // Settles when the leader is still and on roughly the same level and within 3.2 blocks
            // (6 when stuck), or when within 1 block of the slot. It leaves when over 1.6 blocks
            // from the slot while the leader moves or is beyond 4 blocks, or when off level by
            // more than 1.2.
            if (!inPlace && !lmoving && level
                && (toLeader <= 3.2 * 3.2
                    || (stuckHere && toLeader <= 36d)))
                inPlace = true;
            if (inPlace && (toPoint > 1.6 * 1.6 && (lmoving || toLeader > 16d)
                || (!level && vert > 1.2)))  inPlace = false;
            if (!inPlace && toPoint <= 1d && vert < 1.2) inPlace = true;

            // Every 1.5 s a resting follower may step aside from groupmates; the spot must be
            // standable and reachable in a clear line, and the trail index is dropped because the
            // spot is not on it.
            if (inPlace && !lmoving && now >= nextSpreadMs)
            {
                nextSpreadMs = now + 1500;
                Vec3d spot = RouteLogic.Spread(entity.Pos.XYZ, s.GroupmatePositions(), entity.Pos.Yaw, RouteLogic.Personal, 0.9);
                if (spot != null && StandAt(spot) && Clear(entity.Pos.XYZ, spot))
                {
                    inPlace = false;
                    formTarget = spot;
                    formAt = ahead.Clone();
                    formTrail = -1;
                    spreadUntil = now + 1500;
                    patrolWalk = false;
                    Walk(spot, 0.3f, WalkSpeed);
                    return;
                }
            }

            if (inPlace)
            {
                noPath = 0;
                StopWalk();
                if (!s.Idle.Busy())
                {
                    // Turns toward the leader's facing by at most 0.05 rad per tick, unless an
                    // idle action is running.
                    float d = GameMath.AngleRadDistance(entity.Pos.Yaw, leader.Pos.Yaw);
                    entity.Pos.Yaw += Math.Sign(d) * Math.Min(Math.Abs(d), 0.05f);
                }
                s.Idle.Tick(now, IdleLife.Place.Follow);
                return;
            }

            // Runs when more than 8 blocks (64 squared) from the leader.
            bool run = entity.Pos.XYZ.HorizontalSquareDistanceTo(leader.Pos.XYZ) > 64f;
            s.Idle.Stop();
            // Re-paths at most every 700 ms, and only when the slot moved over 1.5 blocks from the
            // walk's goal or the run/walk choice changed.
            if (moving && !planning && goal != null && now >= nextRepathMs
                && (goal.SquareDistanceTo(point) > 2.25 || (walkAnimCode == "run") != run))
            {
                StopWalk();
            }
            if (!moving && now >= nextTryMs)
            {
                nextRepathMs = now + 700;
                // Running 0.0396, walking 0.018 within 3 blocks of the slot, else 0.0216.
                float speed = run ? 0.0396f : toPoint < 9 ? WalkSpeed : 0.0216f;
                WalkToSlot(point, formTrail, 0.8f, speed, run ? "run" : "walk");
            }
        }

        /// <summary>
        /// Looks around at a post: every 3–7 s picks a yaw within about ±0.55π of the current one
        /// and turns toward it by at most 0.04 rad per tick.
        /// </summary>
        private void Watch(long now)
        {
            if (Self?.Idle.Busy() == true) return;
            if (float.IsNaN(lookYaw)) lookYaw = entity.Pos.Yaw;
            if (now >= nextLookMs)
            {
                nextLookMs = now + 3000 + entity.World.Rand.Next(4000);
                lookYaw = entity.Pos.Yaw + (float)((entity.World.Rand.NextDouble() - 0.5) * (float)Math.PI * 1.1);
            }
            float d = GameMath.AngleRadDistance(entity.Pos.Yaw, lookYaw), limit = 0.04f;
            float turn = Math.Sign(d) * Math.Min(Math.Abs(d), limit);
            if (Math.Abs(turn) > 0.001f) entity.Pos.Yaw += turn;
        }

        /// <summary>
        /// Shortens long legs, swaps the target for a Ring offset after failures, resets the stall
        /// timers, then replays a cached route or asks the planner. The prepared legKey is used up
        /// here.
        /// </summary>
        private void Walk(Vec3d target, float near, float speed = WalkSpeed, string anim = "walk")
        {
            activeKey = legKey;
            legKey = null;

            // A long leg is cut down to a surface point about LegLength blocks ahead.
            Vec3d bpos = entity.Pos.XYZ;
            double ddx = target.X - bpos.X, ddz = target.Z - bpos.Z;
            double fullLeg = Math.Sqrt(ddx * ddx + ddz * ddz);
            // E.g. a target 100 blocks away gives k = 0.32, so the walk aims at the surface 32
            // blocks along the line; a partial leg is not cached.
            if (fullLeg > 40d)
            {
                activeKey = null;
                double k = LegLength / fullLeg;
                int tx = (int)Math.Floor(bpos.X + ddx * k);
                int tz = (int)Math.Floor(bpos.Z + ddz * k);
                BlockPos le = Ground.Surface(
                    entity.World.BlockAccessor, tx, tz, entity.Pos.Dimension
                );
                if (le != null) { target = Center(le); near = 2f; }
            }

            if (noPath > 0 && near < 3f && Self?.Mode != "work")
            {
                activeKey = null;
                // The first failure tries +2 on X, the second +2 on Z, and so on; the ninth wraps
                // back to the first. The offset is used only if standable.
                int[] off = Ring[(noPath - 1) % Ring.Length];
                BlockPos alt = Ground.Stand(
                    entity.World.BlockAccessor,
                    new BlockPos((int)Math.Floor(target.X) + off[0], (int)Math.Floor(target.Y), (int)Math.Floor(target.Z) + off[1], entity.Pos.Dimension)
                );
                if (Ground.Standable(entity.World.BlockAccessor, alt)) target = Center(alt);
            }
            goal = target;
            long now = entity.World.ElapsedMilliseconds;
            walkStartMs = now;
            progressPos = entity.Pos.XYZ.Clone();
            progressMs = now;
            stuckHere = false;
            if (TryFollowRoute(target, speed, near))
            {
                moving = true;
                WalkAnim(anim);
                // activeKey is set whenever a replay succeeds, so the cached list becomes curRoute
                // for the fall-off check.
                curRoute = routes.TryGetValue(activeKey ?? "", out List<Vec3d> route) ? route : null;
                return;
            }
            bool urgent = noPath > 0;
            // After failures the request is urgent, with argument 2; a refused request leaves
            // moving false and tries again in 300 ms.
            if (!planner.Request(target, urgent, noPath > 0 ? 2 : 0))
            {
                nextTryMs = now + 300;
                return;
            }
            // moving is already set while planning so no other walk starts and the 8 s timeout in
            // PollPlan applies.
            moving = true;
            planning = true;
            planSpeed = speed;
            planAnim = anim;
        }

        private bool FellOffRoute(long now)
        {
            fallCheckMs = now;
            return RouteLogic.FellOff(curRoute, entity.Pos.XYZ);
        }

        /// <summary>
        /// Logs only when PathPlanner.DebugLog is on, adding the traverser's state and position.
        /// </summary>
        private void Dbg(string m)
        {
            if (PathPlanner.DebugLog)
                entity.World.Logger.Notification("[pelsabex] служба: " + m + $" act{(pathTraverser.Active ? 1 : 0)} pos {entity.Pos.X:0.0},{entity.Pos.Y:0.0},{entity.Pos.Z:0.0}");
        }

        /// <summary>
        /// Switching between walk and run stops the old animation first; asking for the one already
        /// playing does nothing.
        /// </summary>
        private void WalkAnim(string anim)
        {
            if (walkAnim && walkAnimCode != anim)
            {
                entity.AnimManager.StopAnimation(walkAnimCode);
                walkAnim = false;
            }
            if (!walkAnim)
            {
                walkAnimCode = anim;
                entity.AnimManager.StartAnimation(Targets.Anim(entity, anim, 1f));
                walkAnim = true;
            }
        }

        // The planned route is handed to the traverser.
        // If planning takes over 8s it is cancelled and retried later.
        private void PollPlan(long now)
        {
            // The timeout is measured from walkStartMs, which Walk set when the request was made.
            if (!planner.Poll(out List<Vec3d> wp))
            {
                if (now - walkStartMs > 8000)
                {
                    planner.Cancel();
                    planning = false;
                    moving = false;
                    nextTryMs = now + 1000;
                    PlanTimeouts++;
                }
                return;
            }
            planning = false;
            // A null path or a path the traverser refuses counts as no path.
            if (wp == null || !PathPlanner.Follow(pathTraverser, wp, planSpeed, TraverseDist, OnGoal, OnStuck))
            {
                moving = false;
                OnNoPath();
                return;
            }
            WalkAnim(planAnim);
            // The stall timers restart now, so time spent planning does not count as standing
            // still.
            walkStartMs = now;
            progressPos = entity.Pos.XYZ.Clone();
            progressMs = now;
            curRoute = wp;
            Dbg("пошёл по пути из " + wp.Count);
        }

        /// <summary>
        /// A key is made only when this walk covers a whole leg: no failures, at least two points,
        /// and the entity within 3 blocks of the previous point. E.g. with points A, B, direction
        /// +1 and index 1 the key is "A&gt;B" in block coordinates.
        /// </summary>
        private string PatrolLegKey(EntitySubject s)
        {
            if (noPath > 0) return null;
            List<BlockPos> pts = s.Points;
            if (pts.Count < 2) return null;
            int goalIdx = GameMath.Mod(s.PatrolIndex, pts.Count);
            BlockPos from = pts[GameMath.Mod(goalIdx - s.PatrolDir, pts.Count)];
            Vec3d fromSpot = Spot(from);
            if (fromSpot == null || entity.Pos.XYZ.HorizontalSquareDistanceTo(fromSpot) > 9f) return null;
            BlockPos to = pts[goalIdx];
            return from.X + "," + from.Y + "," + from.Z + ">" + to.X + "," + to.Y + "," + to.Z;
        }

        /// <summary>
        /// Replays the route cached for activeKey if it starts within 3 blocks of the entity.
        /// desiredTarget is written through reflection first, and the traverser gets a fresh list
        /// rather than the cached one. Without the reflected field nothing is replayed.
        /// </summary>
        private bool TryFollowRoute(Vec3d target, float speed, float near)
        {
            onRoute = false;
            if (activeKey == null || pathTraverser == null || fDesired == null) return false;
            if (!routes.TryGetValue(activeKey, out List<Vec3d> wp) || wp.Count == 0) return false;
            if (entity.Pos.XYZ.HorizontalSquareDistanceTo(wp[0]) > 9f) return false;
            fDesired.SetValue(pathTraverser, target);
            pathTraverser.FollowRoute(new List<Vec3d>(wp), speed, TraverseDist, OnGoal, OnStuck);
            onRoute = true;
            RouteHits++;
            return true;
        }

        // The route the traverser walked to the end is remembered for the leg.
        private void RememberRoute()
        {
            // Only a newly planned walk with a leg key is cached; routes of under two points are
            // ignored, and at 32 entries the whole cache is emptied.
            if (activeKey == null || onRoute || planning) return;
            List<Vec3d> wp = fWaypoints?.GetValue(pathTraverser) as List<Vec3d>;
            if (wp == null || wp.Count < 2) return;
            if (routes.Count >= 32) routes.Clear();
            routes[activeKey] = new List<Vec3d>(wp);
        }

        private void ForgetRoute()
        {
            // Only a replayed route is dropped, since that is the cached entry that just failed.
            if (activeKey != null && onRoute) routes.Remove(activeKey);
            onRoute = false;
        }

        /// <summary>
        /// Looks up the leg in either direction; a reverse match is returned as a reversed copy, a
        /// forward match as the cached list itself.
        /// </summary>
        internal List<Vec3d> KnownRoute(BlockPos from, BlockPos to)
        {
            string a = from.X + "," + from.Y + "," + from.Z;
            string b = to.X + "," + to.Y + "," + to.Z;
            if (routes.TryGetValue(a + ">" + b, out List<Vec3d> r) && r.Count > 0) return r;
            if (routes.TryGetValue(b + ">" + a, out r) && r.Count > 0)
            {
                List<Vec3d> back = new List<Vec3d>(r);
                back.Reverse();
                return back;
            }
            return null;
        }

        internal int RouteCount { get { return routes.Count; } }

        /// <summary>
        /// Stores the list as given, without copying it.
        /// </summary>
        internal void TestRemember(string key, List<Vec3d> wp) { routes[key] = wp; }

        // The route cache needs the traverser's private waypoints and desiredTarget fields.
        internal static bool CacheReady { get { return fWaypoints != null && fDesired != null; } }

        /// <summary>
        /// True only if the replay was taken and left the traverser active; the walk is stopped and
        /// the key state cleared straight away.
        /// </summary>
        internal bool TestFollow(string key, Vec3d target)
        {
            activeKey = key;
            bool took = TryFollowRoute(target, WalkSpeed, 1.5f);
            bool active = pathTraverser.Active;
            pathTraverser.Stop();
            onRoute = false;
            activeKey = null;
            return took && active;
        }

        /// <summary>
        /// Each part is guarded by its own flag, so calling it every tick is harmless.
        /// </summary>
        private void StopWalk()
        {
            if (planning)
            {
                planner.Cancel();
                planning = false;
            }
            if (moving)
            {
                pathTraverser.Stop();
                moving = false;
            }
            if (walkAnim)
            {
                entity.AnimManager.StopAnimation(walkAnimCode);
                walkAnim = false;
            }
        }

        /// <summary>
        /// A follower that reaches its goal clears its failures outright. Otherwise, after a
        /// detour, still being outside the duty reach counts as one more missing path.
        /// </summary>
        private void OnGoal()
        {
            Dbg("обходчик: пришли");
            RememberRoute();
            StopWalk();
            if (noPath > 0 && Self?.IsFollower == true && Self.GroupLeader() != null)
            {
                noPath = 0;
                return;
            }
            // The traverser considered it arrived, but the entity is still away from the duty target.
            if (noPath > 0 && dutyTarget != null && !RouteLogic.Arrived(entity.Pos.XYZ, dutyTarget, dutyReach, 0.9))
            {
                NoPathCount++;
                noPath++;
                nextTryMs = entity.World.ElapsedMilliseconds + RouteLogic.NoPathDelayMs(noPath, false);
                PatrolGiveUp();
            }
        }

        /// <summary>
        /// Returns the task to its initial walking, patrol, route and formation state.
        /// </summary>
        internal void TestReset()
        {
            StopWalk();
            noPath = 0;
            nextTryMs = 0;
            waitUntilMs = 0;
            snapped.Clear();
            routes.Clear();
            spotsFor = null;
            spots.Clear();
            dutyTarget = null;
            formAt = formTarget = null;
            formTrail = -1;
            inPlace = false;
            curRoute = null;
            activeKey = legKey = null;
            onRoute = false;
        }

        /// <summary>
        /// Drops a failed replay, stops, counts the failure and delays the next try by
        /// RouteLogic.StuckDelayMs, which is told whether this is a follower with a leader.
        /// </summary>
        private void OnStuck()
        {
            StuckCount++;
            Dbg("застрял");
            ForgetRoute();
            StopWalk();
            noPath++;
            nextTryMs = entity.World.ElapsedMilliseconds + RouteLogic.StuckDelayMs(noPath, Self?.IsFollower == true && Self.GroupLeader() != null);
            PatrolGiveUp();
        }

        internal void TestGiveUp(int n) { noPath = n; PatrolGiveUp(); }

        /// <summary>
        /// On patrol with at least two points, four failures reverse the direction and aim at the
        /// neighbour on the other side. E.g. target index 2 with direction +1 becomes direction -1
        /// and index 1. The next try comes 1 s later.
        /// </summary>
        private void PatrolGiveUp()
        {
            EntitySubject s = Self;
            if (s == null || s.Mode != "patrol" || !patrolWalk || noPath < 4) return;
            int n = s.PointCount;
            if (n < 2) return;
            int at = GameMath.Mod(s.PatrolIndex, n);
            s.PatrolDir = -s.PatrolDir;
            s.PatrolIndex = at + s.PatrolDir;
            s.MarkData();
            s.Status = "st-pointblocked";
            noPath = 0;
            nextTryMs = entity.World.ElapsedMilliseconds + 1000;
        }

        // Keeps the entity afloat in water while it is not walking a path.
        private void Float()
        {
            // Jump is held only while swimming without an active path, and is written only when
            // that wanted state changes.
            bool want = entity.Swimming && (!moving || !pathTraverser.Active);
            if (want == floating) return;
            floating = want;
            entity.Controls.Jump = want;
        }

        private void StepAssist(long now)
        {
            // The water-exit assist is tried only when the step assist did not act; both share
            // stepAssistMs.
            if (!Ground.StepAssist(entity, now, ref stepAssistMs) && Ground.WaterExitAssist(entity, now, ref stepAssistMs))
                WaterExits++;
        }

        /// <summary>
        /// Empties the spot cache so the next try looks for standing spots afresh; from the third
        /// failure in a row the status shows no path.
        /// </summary>
        private void OnNoPath()
        {
            snapped.Clear();
            StopWalk();
            noPath++;
            NoPathCount++;
            nextTryMs = entity.World.ElapsedMilliseconds + RouteLogic.NoPathDelayMs(noPath, Self?.IsFollower == true && Self.GroupLeader() != null);
            if (noPath >= 3)
            {
                EntitySubject s = Self;
                if (s != null) s.Status = "st-nopath";
            }
            PatrolGiveUp();
        }

        /// <summary>
        /// Container whose lid is currently open, or null.
        /// </summary>
        internal BlockPos LidOpenAt { get { return lidPos; } }

        // Plays the interaction for a fixed time with the container opened.
        // Returns true once the time is up and the step can be done.
        private bool Act(EntitySubject s, long now, string status)
        {
            // The first call arms a 1.2 s timer, sets the status, plays the interaction and opens
            // the step's container. Calls before the time is up return false. The next call after
            // it closes everything and returns true once. StopWorkAnim clears the timer, so an
            // interrupted action starts over.
            if (actUntilMs == 0)
            {
                actUntilMs = now + 1200;
                s.Status = status;
                entity.AnimManager.StartAnimation(Targets.Anim(entity, "interactstatic", 1f));
                if (stepPos != null)
                {
                    lidPos = stepPos.Copy();
                    StationFx.Lid(s, lidPos, true);
                }
                return false;
            }
            if (now < actUntilMs) return false;

            actUntilMs = 0;
            entity.AnimManager.StopAnimation("interactstatic");
            CloseLid();
            
            return true;
        }

        /// <summary>
        /// Closes the lid opened by Act, if any, and forgets it.
        /// </summary>
        private void CloseLid()
        {
            if (lidPos == null) return;
            EntitySubject s = Self;
            if (s != null) StationFx.Lid(s, lidPos, false);
            lidPos = null;
        }

        /// <summary>
        /// One work tick at the step's block, gated by nextTryMs. A refusal from CanWork or a
        /// blocked result sets that status and waits 5 s.
        /// </summary>
        private void DoWork(EntitySubject s, float dt, long now)
        {
            if (now < nextTryMs) return;

            // Face the station.
            BlockPos facing = stepPos ?? s.StationPos;
            if (facing != null)
            {
                Vec3d pos = Center(facing);
                // Yaw from atan2 of the X and Z offsets, so the entity faces the block's centre.
                entity.Pos.Yaw = (float)Math.Atan2(pos.X - entity.Pos.X, pos.Z - entity.Pos.Z);
            }

            if (!caughtUp)
            {
                int applied = Work.CatchUp(s);
                if (applied >= 0) caughtUp = true;
                if (applied > 0) entity.World.Logger.Debug("[pelsabex] {0}: досчитано операций {1}", s.Uid, applied);
            }
            // LastWorkHours advances only after a successful catch-up.
            if (caughtUp) s.LastWorkHours = entity.World.Calendar.TotalHours;

            // Deliver skips the CanWork check.
            string no = step == Work.Step.Deliver ? null : Work.CanWork(s);
            if (no != null)
            {
                s.Status = no;
                StopWorkAnim();
                workAcc = 0;
                nextTryMs = now + 5000;
                return;
            }

            string blocked = null;

            switch (step)
            {
                case Work.Step.Fetch:
                    if (!Act(s, now, "st-fetching")) return; 
                    blocked = Work.Fetch(s);
                    break;
                case Work.Step.Deliver:
                    if (!Act(s, now, "st-delivering")) return;
                    blocked = Work.Deliver(s);
                    break;
                default:
                    Work.LoadStation(s);
                    s.Status = "st-working";
                    StartWorkAnim(s);
                    // A quern keeps a grinding effect on while working; other stations show a hit
                    // effect every 0.9 s.
                    if (StationFx.IsQuern(entity.World, s.StationPos))
                    {
                        StationFx.Grind(entity.World, s.StationPos, true);
                        grindPos = s.StationPos.Copy();
                    }
                    else if ((fxAcc += dt) >= 0.9f)
                    {
                        fxAcc = 0f;
                        StationFx.Hit(s, Work.Material(s));
                    }
                    workAcc += dt;
                    // One Work.Process call per full cycle of the role's seconds; the animation
                    // stops after each cycle.
                    if (workAcc < Work.CycleSeconds(s.Role)) return;

                    workAcc = 0;
                    blocked = Work.Process(s);
                    StopWorkAnim();
                    break;
            }

            if (blocked != null)
            {
                s.Status = blocked;
                StopWorkAnim();
                nextTryMs = now + 5000;
            }
        }

        // The animation is cosmetic only.
        private void StartWorkAnim(EntitySubject s)
        {
            // A role with no configured animation plays none, and the lookup repeats on later
            // ticks.
            if (workAnim) return;
            string anim;
            SubjectsConfig.Current.WorkAnims.TryGetValue(s.Role, out anim);
            if (string.IsNullOrEmpty(anim)) return;
            workAnimCode = anim;
            entity.AnimManager.StartAnimation(Targets.Anim(entity, anim, 1f));
            workAnim = true;
        }

        /// <summary>
        /// Ends every station effect: grinding, a running interaction, an open lid, then the work
        /// animation.
        /// </summary>
        private void StopWorkAnim()
        {
            if (grindPos != null)
            {
                StationFx.Grind(entity.World, grindPos, false);
                grindPos = null;
            }
            if (actUntilMs != 0)
            {
                actUntilMs = 0;
                entity.AnimManager.StopAnimation("interactstatic");
            }
            CloseLid();
            if (!workAnim) return;
            entity.AnimManager.StopAnimation(workAnimCode);
            workAnim = false;
        }

        /// <summary>
        /// Also releases a held jump and stops walk and run by name, whatever the flags say.
        /// </summary>
        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            StopWorkAnim();
            StopWalk();
            if (floating)
            {
                floating = false;
                entity.Controls.Jump = false;
            }
            walkAnim = false;
            entity.AnimManager.StopAnimation("walk");
            entity.AnimManager.StopAnimation("run");
            workAcc = 0;
        }

        /// <summary>
        /// Closes any open lid and ends grinding when the entity despawns.
        /// </summary>
        public override void OnEntityDespawn(EntityDespawnData reason)
        {
            base.OnEntityDespawn(reason);
            StopWorkAnim();
        }

        public override void OnStateChanged(EnumEntityState beforeState)
        {
            base.OnStateChanged(beforeState);
            // On becoming active again the missed work is caught up anew.
            if (entity.State == EnumEntityState.Active && beforeState != EnumEntityState.Active)
            {
                // Becoming active again requires a fresh catch-up before work continues; leaving
                // the active state stops station effects.
                caughtUp = false;
                return;
            }
            if (entity.State != EnumEntityState.Active) StopWorkAnim();
        }

        internal bool CaughtUp { get { return caughtUp; } }
        /// <summary>
        /// Reflected private fields of WaypointsTraverser; if either is not found it is null,
        /// CacheReady is false and routes are neither replayed nor recorded.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fWaypoints = typeof(WaypointsTraverser).GetField("waypoints", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo fDesired = typeof(WaypointsTraverser).GetField("desiredTarget", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
