/*
 * Retreat task for armed subjects. When a targetable agent comes within 3.5 blocks, it picks a
 * standable spot away from that agent and runs there along a planned route. ShouldExecute finds
 * the enemy and the spot, and StartExecute requests the route. ContinueExecute waits for the route
 * and hands it to the path traverser. FinishExecute stops everything and sets a 4 s cooldown.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace PelsaBex;

public class AiTaskSubjectKite : AiTaskBase
{
    readonly PathPlanner planner;
    readonly float moveSpeed;
    Entity? enemy;
    Vec3d? spot;
    long startMs;
    long nextMs;
    bool done;
    bool following;
    const float Close = 3.5f;
    internal static int Runs;

    public AiTaskSubjectKite(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        planner = new PathPlanner(entity);
        moveSpeed = taskConfig["movespeed"].AsFloat(0.042f);
    }

    internal Vec3d? LastSpot => spot;

    public override bool ShouldExecute()
    {
        long now = entity.World.ElapsedMilliseconds;
        if (now < nextMs || entity is not EntitySubject s || !s.Alive || !AiTaskSubjectShoot.Armed(entity))
            return false;
        enemy = entity.World.GetNearestEntity(entity.Pos.XYZ, Close, 2f,
            (Entity e) => e is EntityAgent && Targets.Ok(entity, e));
        if (enemy == null)
            return false;
        // Once an enemy is found, the next check waits 600 ms whether or not a spot exists.
        nextMs = now + 600;
        spot = FindSpot(s);
        return spot != null;
    }

    /// <summary>
    /// Samples directions in 30° steps up to ±120° from straight away, at 4, 6 and 8 blocks,
    /// leaving out ±120° on the 4-block ring. Each column takes the highest standable block from 4
    /// above to 2 below foot level whose head is not in liquid.
    /// </summary>
    Vec3d? FindSpot(EntitySubject s)
    {
        IBlockAccessor ba = entity.World.BlockAccessor;
        Vec3d me = entity.Pos.XYZ;
        double ex = me.X - enemy!.Pos.X, ez = me.Z - enemy.Pos.Z;
        double away = Math.Atan2(ez, ex);
        var cands = new List<Vec3d>();
        int dim = entity.Pos.Dimension;
        int yb = (int)Math.Floor(me.Y + 0.01);
        foreach (double d in new[] { 4.0, 6.0, 8.0 })
        for (int i = -4; i <= 4; i++)
        {
            if (d < 5 && Math.Abs(i) == 4)
                continue;
            double a = away + i * Math.PI / 6;
            int bx = (int)Math.Floor(me.X + Math.Cos(a) * d);
            int bz = (int)Math.Floor(me.Z + Math.Sin(a) * d);
            for (int dy = 4; dy >= -2; dy--)
            {
                var p = new BlockPos(bx, yb + dy, bz, dim);
                if (!Ground.Standable(ba, p) || Ground.HeadInLiquid(ba, p))
                    continue;
                var candidate = new Vec3d(bx + 0.5, yb + dy, bz + 0.5);
                // The first standable height decides the column; if it lies outside the leash, the
                // column is dropped instead of trying lower blocks.
                if (!s.WithinLeash(candidate))
                    break;
                cands.Add(candidate);
                break;
            }
        }
        // RouteLogic.PickRetreat chooses among the candidates, with a flag that is true in "hold"
        // mode.
        return RouteLogic.PickRetreat(me, enemy.Pos.XYZ, cands, s.Pursue == "hold");
    }

    public override void StartExecute()
    {
        base.StartExecute();
        startMs = entity.World.ElapsedMilliseconds;
        done = false;
        following = false;
        Runs++;
        (entity as EntitySubject)?.MarkFight(enemy);
        // A refused route request ends the task on its first ContinueExecute.
        if (!planner.Request(spot!, deep: false))
            done = true;
        entity.AnimManager.StartAnimation(Targets.Anim(entity, "run")!);
    }

    public override bool ContinueExecute(float dt)
    {
        long now = entity.World.ElapsedMilliseconds;
        // The task ends after 5 s in total. Arrival and stalls end it too, because both Follow
        // callbacks set done.
        if (done || now - startMs > 5000 || !entity.Alive)
            return false;
        (entity as EntitySubject)?.MarkFight(enemy);
        // While a route is being followed, only done, the timeout or death end the run.
        if (following)
            return true;
        if (!planner.Busy)
            return false;
        List<Vec3d>? r;
        // A pending route is waited for at most 2 s.
        if (!planner.Poll(out r))
            return now - startMs < 2000;
        if (r == null || !PathPlanner.Follow(pathTraverser, r, moveSpeed, 0.45f,
            () => done = true, () => done = true))
            return false;
        following = true;
        return true;
    }

    public override void FinishExecute(bool cancelled)
    {
        planner.Cancel();
        pathTraverser.Stop();
        following = false;
        entity.AnimManager.StopAnimation("run");
        // A 4 s cooldown follows every run, whether it finished or was cancelled.
        nextMs = entity.World.ElapsedMilliseconds + 4000;
        base.FinishExecute(cancelled);
    }
}
