/*
 * Chase task for subjects that decides when pursuit is allowed and moves toward the target by
 * walking straight or by following routes from a PathPlanner. Within 6 blocks and with a clear,
 * level line, it walks straight. Otherwise it requests a route, polls for it on each tick and
 * follows it with the path traverser. Stalls and route failures raise noPath, which blocks retries
 * on the same target and lengthens the delay after the task ends. CountQuickExit also pauses a
 * target that ended the task quickly several times in a row; ShouldExecute and Notify both check
 * Paused.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace PelsaBex;

public class AiTaskSubjectSeek : global::Vintagestory.GameContent.AiTaskSeekEntity
{
    /// <summary>
    /// Timestamp state passed by reference to Ground.StepAssist.
    /// </summary>
    long stepMs;

    /// <summary>
    /// Starting position in "careful" mode. The chase ends when the subject drops 0.9 below it or
    /// strays more than 8 blocks from it horizontally.
    /// </summary>
    Vec3d? carefulFrom;
    readonly PathPlanner planner;
    /// <summary>
    /// Target position of the last route request. A new route is requested once the target is more
    /// than RepathMove blocks from it.
    /// </summary>
    Vec3d? routeGoal;
    long nextPlanMs;
    long startMs;
    /// <summary>When the route request being waited for was accepted.</summary>
    long requestMs;
    long progressMs;
    Vec3d? progressPos;
    /// <summary>
    /// Count of route failures and stalls for the current target. A followed route or a different
    /// target resets it.
    /// </summary>
    int noPath;
    bool direct;
    bool following;
    float stopDist;
    const long RepathMs = 1000;
    const double RepathMove = 2.0;
    const float RouteTraverseDist = 0.45f;

    long directMs;
    int conts;
    int reqs;
    int reqFails;
    internal static int Routes;
    /// <summary>
    /// Diagnostic summary of the chase state, including the exitAt checkpoint and planner counters.
    /// </summary>
    internal string Trace => $"busy{(planner.Busy ? 1 : 0)} fol{(following ? 1 : 0)} dir{(direct ? 1 : 0)} np{noPath} act{(pathTraverser.Active ? 1 : 0)} stop{stopDist:0.0} c{conts} r{reqs}/{reqFails} at{exitAt} def{PathPlanner.Deferred} t{entity.World.ElapsedMilliseconds - nextPlanMs}";
    internal int Requests => reqs;

    public AiTaskSubjectSeek(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        planner = new PathPlanner(entity);
    }

    /// <summary>
    /// Stays at −1 until the first StartExecute saves the configured extraTargetDistance, so the
    /// polearm adjustment never compounds.
    /// </summary>
    float baseExtra = -1;

    public override bool IsTargetableEntity(Entity e, float range)
        => Targets.Ok(entity, e) && CanSense(e, range);

    public override bool IsTargetableEntityNoTagsAll(Entity e, float range)
        => Targets.Ok(entity, e) && CanSense(e, range);

    public override bool ShouldExecute()
    {
        if ((entity as EntitySubject)?.Pursue == "hold")
            return false;
        bool should = base.ShouldExecute();
        // When the base search finds nothing but the subject is in a fight, it searches itself at
        // most every 300 ms. It prefers the focus target, otherwise the nearest targetable agent
        // within seekingRange horizontally and half that vertically.
        if (!should && entity is EntitySubject own && own.InFight
            && entity.World.ElapsedMilliseconds - ownSearchMs > 300)
        {
            ownSearchMs = entity.World.ElapsedMilliseconds;
            Entity? cur = own.FocusTarget;
            targetEntity = cur != null && IsTargetableEntity(cur, seekingRange) ? cur
                : entity.World.GetNearestEntity(entity.Pos.XYZ, seekingRange, seekingRange / 2,
                    (Entity e) => e is EntityAgent && IsTargetableEntity(e, seekingRange));
            if (targetEntity != null)
            {
                targetPos = targetEntity.Pos.XYZ.Clone();
                should = true;
            }
        }
        if (!should)
            return false;
        if (targetEntity == null)
            return true;
        // A different target clears the failure history. The same failed target is refused until
        // nextPlanMs.
        if (targetEntity.EntityId != failTargetId)
            noPath = 0;
        else if (noPath > 0 && entity.World.ElapsedMilliseconds < nextPlanMs)
            return false;
        if (Paused(targetEntity))
            return false;
        return Gate(targetEntity);
    }

    /// <summary>
    /// True when an armed subject is within FireRange − 1 and has direct contact, so no chase is
    /// needed. For example, FireRange 20 requires a distance of at most 19.
    /// </summary>
    bool ShooterInPosition(Entity target)
    {
        if (entity is not EntitySubject s || !AiTaskSubjectShoot.Armed(entity))
            return false;
        float fire = s.FireRange;
        if (entity.Pos.SquareDistanceTo(target.Pos.XYZ) > (fire - 1) * (fire - 1))
            return false;
        return hasDirectContact(target, fire, fire * 0.5f);
    }

    /// <summary>
    /// Also used by Notify. The checks cover hold mode, the leash, a shooter already in position
    /// and the "careful" limits, and a chase starts only when the subject is farther away than the
    /// stop distance.
    /// </summary>
    bool Gate(Entity target)
    {
        EntitySubject? me = entity as EntitySubject;
        if (me?.Pursue == "hold")
            return false;
        if (me != null && !me.WithinLeash(entity.Pos.XYZ))
            return false;
        if (ShooterInPosition(target))
            return false;
        if (me?.Pursue == "careful")
        {
            if (target.Pos.Y < entity.Pos.Y - 1.2) return false;
            // 64 is 8 blocks squared on the horizontal plane.
            if (target.Pos.XYZ.HorizontalSquareDistanceTo(entity.Pos.XYZ) > 64.0) return false;
        }
        // Example: a bare hand (reach 1.5) gives 1.2 blocks, and a polearm with reach 4 gives 3.
        double stop = Targets.Polearm(entity) ? Targets.Reach(entity) * 0.75 : Targets.Reach(entity) * 0.6 + 0.3;
        return entity.Pos.SquareDistanceTo(target.Pos.XYZ) > stop * stop;
    }

    public override bool Notify(string key, object data)
    {
        // Seek notifications reach the base only when the target is alive, not paused and passes
        // Gate.
        if (key == "seekEntity" && data is Entity target && target.Alive
            && !Paused(target) && Gate(target))
            return base.Notify(key, data);
        return false;
    }


    public override void StartExecute()
    {
        (entity as EntitySubject)?.MarkFight();
        (entity as EntitySubject)?.CallHelp(targetEntity);
        if (baseExtra < 0) baseExtra = extraTargetDistance;
        // Polearms keep an extra distance of at least 0.65 × reach − 0.6, for example 2.0 for
        // reach 4.
        extraTargetDistance = Targets.Polearm(entity)
            ? Math.Max(baseExtra, Targets.Reach(entity) * 0.65f - 0.6f) : baseExtra;
        // Non-polearms stop at no less than 0.6 × reach, while polearms rely only on
        // MinDistanceToTarget.
        stopDist = Math.Max(MinDistanceToTarget(), Targets.Polearm(entity) ? 0 : Targets.Reach(entity) * 0.6f);
        // The base and local chase state are reset here by hand, because base StartExecute is not
        // called.
        stopNow = false;
        active = true;
        currentFollowTime = 0;
        long now = entity.World.ElapsedMilliseconds;
        startMs = progressMs = now;
        // The careful anchor is where this chase starts; a notice during the chase leaves it.
        carefulFrom = (entity as EntitySubject)?.Pursue == "careful" ? entity.Pos.XYZ.Clone() : null;
        progressPos = entity.Pos.XYZ.Clone();
        routeGoal = null;
        following = false;
        direct = false;
        nextPlanMs = 0;
        if (animMeta != null)
            entity.AnimManager.StartAnimation(animMeta);
    }

    /// <summary>
    /// Always true; every exit condition is in ContinueExecute.
    /// </summary>
    public override bool CanContinueExecute() => true;

    /// <summary>
    /// Direct walking needs a height difference of at most 0.6 and a clear line according to
    /// Ground.ClearLine.
    /// </summary>
    bool ClearLine(Vec3d to)
    {
        Vec3d from = entity.Pos.XYZ;
        if (Math.Abs(to.Y - from.Y) > 0.6)
            return false;
        return Ground.ClearLine(Ground.Of(entity.World.BlockAccessor), from, to, entity.Pos.Dimension, true);
    }

    /// <summary>
    /// Letter for the last checkpoint reached in ContinueExecute, shown in Trace.
    /// </summary>
    string exitAt = "";
    public override bool ContinueExecute(float dt)
    {
        conts++;
        exitAt = "a";
        if (targetEntity == null || !targetEntity.Alive || stopNow)
            return false;

        long now = entity.World.ElapsedMilliseconds;
        exitAt = "b";

        currentFollowTime += dt;
        if (currentFollowTime > maxFollowTime)
            return false;

        Ground.StepAssist(entity, now, ref stepMs);
        if (entity is EntitySubject leashMe && leashMe.Pursue == "careful" && carefulFrom != null)
        {
            if (entity.Pos.Y < carefulFrom.Y - 0.9
                || entity.Pos.XYZ.HorizontalSquareDistanceTo(carefulFrom) > 64.0)
                return false;
        }
        if (entity is EntitySubject leash)
        {
            if (!leash.WithinLeash(entity.Pos.XYZ))
                return false;
            leash.MarkFight(targetEntity);
        }
        // ShooterInPosition is rechecked at most every 500 ms.
        if (now - losMs > 500)
        {
            losMs = now;
            if (ShooterInPosition(targetEntity))
                return false;
        }
        exitAt = "c";

        Vec3d toTarget = targetEntity.Pos.XYZ;
        double dist = entity.Pos.XYZ.DistanceTo(toTarget);
        // A target beyond 1.5 × seekingRange is abandoned.
        if (dist > seekingRange * 1.5)
            return false;

        if (dist <= stopDist)
            return false;

        // Direct mode cancels any route. WalkTowards is reissued only when the task was not
        // already walking directly, or when 250 ms have passed since both the last issue and the
        // last progress. Otherwise only the current target point is moved.
        if (dist < 6 && ClearLine(toTarget))
        {
            planner.Cancel();
            following = false;
            if (!direct || (now - directMs > 250 && now - progressMs > 250))
            {
                pathTraverser.WalkTowards(toTarget, moveSpeed, stopDist, OnGoal, OnStuckWalk);
                direct = true;
                directMs = now;
            }
            else
                pathTraverser.CurrentTarget.Set(toTarget.X, toTarget.Y, toTarget.Z);
            Progress(now);
            return true;
        }

        direct = false;

        exitAt = "d";
        if (planner.Busy)
        {
            List<Vec3d>? route;
            // Once Poll reports the request finished, a route that Follow accepts resets noPath.
            // If no route is being followed, the third failure marks this target failed and ends
            // the chase, while earlier failures retry after 600 ms.
            if (planner.Poll(out route))
            {
                if (route != null && PathPlanner.Follow(pathTraverser, route, moveSpeed, RouteTraverseDist, OnGoal, OnStuckRoute))
                {
                    following = true;
                    noPath = 0;
                    Routes++;
                    progressMs = now;
                    progressPos = entity.Pos.XYZ.Clone();
                }
                else if (!following && ++noPath >= 3)
                {
                    failTargetId = targetEntity.EntityId;
                    return false;
                }
                else if (!following)
                    nextPlanMs = now + 600;
            }
            else if (now - requestMs > 8000 && !following)
            {
                failTargetId = targetEntity.EntityId;
                noPath = Math.Max(noPath, 3);
                return false;
            }
        }
        else if (now >= nextPlanMs)
        {
            // A new route is requested when there is no goal, the target has moved more than 2
            // blocks from it, or the traverser has stopped. After failures, it passes deep
            // true and pad 2 instead of 1.
            if (routeGoal == null || routeGoal.SquareDistanceTo(toTarget) > RepathMove * RepathMove
                || !pathTraverser.Active)
            {
                reqs++;
                if (planner.Request(toTarget, deep: (noPath > 0), pad: noPath > 0 ? 2 : 1))
                {
                    routeGoal = toTarget.Clone();
                    requestMs = now;
                    nextPlanMs = now + RepathMs;
                }
                else
                {
                    // A refused request is retried after 200 ms; an accepted one waits RepathMs.
                    nextPlanMs = now + 200;
                    reqFails++;
                }
            }
        }

        Progress(now);
        return true;
    }

    /// <summary>
    /// Stall detector: moving more than 0.5 blocks (0.25 squared) restarts the clock. After 2 s
    /// without that, it drops direct and route state, counts a noPath and zeroes nextPlanMs so that
    /// a replan can happen at once.
    /// </summary>
    void Progress(long now)
    {
        if (entity.Pos.XYZ.SquareDistanceTo(progressPos!) > 0.25)
        {
            progressPos = entity.Pos.XYZ.Clone();
            progressMs = now;
            return;
        }
        if (now - progressMs < 2000)
            return;
        progressMs = now;
        progressPos = entity.Pos.XYZ.Clone();
        direct = false;
        following = false;
        routeGoal = null;
        noPath++;
        nextPlanMs = 0;
        pathTraverser.Stop();
    }

    void OnGoal()
    {
        following = false;
        routeGoal = null;
    }

    /// <summary>
    /// A stalled route adds to noPath; a stalled direct walk only clears direct.
    /// </summary>
    void OnStuckRoute()
    {
        following = false;
        routeGoal = null;
        noPath++;
    }

    void OnStuckWalk()
    {
        direct = false;
    }

    long failTargetId;
    long losMs;
    long quickId;
    long quickPauseUntil;
    int quickExits;
    /// <summary>
    /// A run ending within QuickExitMs counts as a quick exit, and QuickExitsMax of them in a row
    /// on one target pause that target.
    /// </summary>
    const int QuickExitMs = 600;
    const int QuickExitsMax = 4;
    long ownSearchMs;

    bool Paused(Entity? t)
    {
        return t != null && t.EntityId == quickId
            && entity.World.ElapsedMilliseconds < quickPauseUntil;
    }

    /// <summary>
    /// A run longer than 600 ms, or a hit or shot in the last 3 s, clears the count. The fourth
    /// quick exit on the same target pauses it for 10 s.
    /// </summary>
    void CountQuickExit()
    {
        long now = entity.World.ElapsedMilliseconds;
        long id = targetEntity?.EntityId ?? 0;
        EntitySubject? me = entity as EntitySubject;
        if (now - startMs > QuickExitMs
            || (me != null && now - Math.Max(me.LastHitMs, me.LastShotMs) < 3000))
        {
            quickExits = 0;
            return;
        }
        if (id != quickId)
        {
            quickId = id;
            quickExits = 0;
        }
        if (++quickExits >= QuickExitsMax)
        {
            quickExits = 0;
            quickPauseUntil = now + 8000 + 2000;
        }
    }

    internal bool PausedFor(Entity? t) => Paused(t);

    public override void FinishExecute(bool cancelled)
    {
        CountQuickExit();
        planner.Cancel();
        following = false;
        direct = false;
        base.FinishExecute(cancelled);
        // Backoff after failed routes is 1500 ms × max(1, noPath − 2), capped at 10 s. noPath 3
        // gives 1.5 s, noPath 5 gives 4.5 s, and noPath 9 or more hits the cap.
        if (noPath > 0)
        {
            const long Cap = 10000;
            nextPlanMs = entity.World.ElapsedMilliseconds
                + Math.Min(Cap, 1500L * Math.Max(1, noPath - 2));
        }
    }
}
