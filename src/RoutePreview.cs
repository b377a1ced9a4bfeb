/*
 * Builds route previews for subjects' patrol points, with one Job per entity. A Job is identified
 * by the joined point coordinates, and a tick every 100 ms advances it. Leg i runs from point i to
 * point i+1, and the last leg wraps to the first point, so n points give n legs. Each leg either
 * reuses AiTaskDuty's known route or queues a budgeted pathfinder task, with one retry in tall
 * mode after a headroom failure and one with Fall 2 after no waypoints. Results are flattened into
 * cell triples and pushed to watching owners every fourth leg and when finished; Compute runs the
 * same steps synchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

/// <summary>
/// Расчёт маршрута субъекта по его точкам для предпросмотра.
/// </summary>
public class RoutePreview {
    /// <summary>
    /// A finished job is reused for 15 s before a request rebuilds it, and a job not requested for
    /// 60 s is forgotten.
    /// </summary>
    private const long FreshMs = 15_000;
    private const long ForgetMs = 60_000;
    private const long LegTimeoutMs = 8_000;

    private sealed class Job {
        public long Eid;
        public string Key = "";
        public List<BlockPos> Pts = null!;
        public int Leg;
        public PathfinderTask? Task;
        public Vec3d From = null!, To = null!;
        public bool Tall, NoKnown;
        public int Fall = PathPlanner.StepFall;
        public long DoneMs = -1, LegStartMs, TouchMs;
        public bool Done => DoneMs >= 0;
        /// <summary>
        /// Xyz holds flat x, cell-Y, z triples. LegEnd holds, for each leg, the cumulative point
        /// count after that leg. Failed lists the leg indices that produced no route.
        /// </summary>
        public readonly List<int> Xyz = new(), LegEnd = new(), Failed = new();
        public readonly HashSet<IServerPlayer> Watchers = new();
    }

    private readonly ICoreServerAPI sapi;
    private readonly IServerNetworkChannel ch;
    private readonly Dictionary<long, Job> jobs = new();

    public RoutePreview(ICoreServerAPI sapi, IServerNetworkChannel ch) {
        this.sapi = sapi;
        this.ch = ch;
        sapi.Event.RegisterGameTickListener(_ => Tick(), 100);
    }

    /// <summary>
    /// Has no channel and registers no tick listener, so Send does nothing for jobs run through
    /// Compute.
    /// </summary>
    private RoutePreview(ICoreServerAPI sapi) => this.sapi = sapi;

    /// <summary>
    /// Steps the job in a blocking loop, with the clock set to the start time plus elapsed
    /// stopwatch time. The loop sleeps 20 ms between steps so queued path tasks get time to finish.
    /// On timeout it returns whatever legs are complete, with Done false.
    /// </summary>
    internal static RouteMsg Compute(ICoreServerAPI api, EntitySubject s, bool useKnown, int timeoutMs = 15_000) {
        var rp = new RoutePreview(api);
        var j = new Job { Eid = s.EntityId, Key = KeyOf(s.Points),
                          Pts = [.. s.Points.ConvertAll(p => p.Copy())], NoKnown = !useKnown };
        long now = api.World.ElapsedMilliseconds;
        var bench = Stopwatch.StartNew();
        while (!j.Done && bench.ElapsedMilliseconds < timeoutMs) {
            rp.Step(j, s, now + bench.ElapsedMilliseconds);
            if (!j.Done) Thread.Sleep(20);
        }
        return Msg(j);
    }

    /// <summary>
    /// Points (1,64,2) and (5,64,9) give "1,64,2;5,64,9", so any change to the points yields a new
    /// key.
    /// </summary>
    public static string KeyOf(List<BlockPos> pts) => string.Join(";", pts.Select(p => p.X + "," + p.Y + "," + p.Z));

    public void OnRequest(IServerPlayer pl, RouteReq? m) {
        if (m == null) return;
        if (sapi.World.GetEntityById(m.Entity) is not EntitySubject s || !s.Alive || !s.IsOwner(pl)) return;
        var pts = s.Points;
        long now = sapi.World.ElapsedMilliseconds;
        string key = KeyOf(pts);
        // With fewer than two points there is nothing to route, so any old job is dropped and an
        // empty finished result is sent.
        if (pts.Count < 2) {
            jobs.Remove(s.EntityId);
            ch.SendPacket(new RouteMsg { Entity = s.EntityId, Key = key, Done = true }, pl);
            return;
        }
        if (!jobs.TryGetValue(s.EntityId, out var j) || j.Key != key || (j.Done && now - j.DoneMs > FreshMs)) {
            j = new Job { Eid = s.EntityId, Key = key, Pts = [.. pts.ConvertAll(p => p.Copy())] };
            jobs[s.EntityId] = j;
        }
        j.TouchMs = now;
        j.Watchers.Add(pl);
        // A new watcher gets the current partial or finished result at once, rather than waiting
        // for the next four-leg send.
        if (j.Done || j.LegEnd.Count > 0) ch.SendPacket(Msg(j), pl);
    }

    /// <summary>
    /// The lists are copied so that legs appended later cannot change a packet already built.
    /// </summary>
    private static RouteMsg Msg(Job j) => new RouteMsg {
        Entity = j.Eid, Key = j.Key, Done = j.Done,
        Xyz = new List<int>(j.Xyz), LegEnd = new List<int>(j.LegEnd), Failed = new List<int>(j.Failed)
    };

    private void Tick() {
        if (jobs.Count == 0) return;
        long now = sapi.World.ElapsedMilliseconds;
        // Iterates over a copy because jobs are removed inside the loop. An exception drops the
        // job instead of retrying it every tick.
        foreach (var j in new List<Job>(jobs.Values)) {
            if (now - j.TouchMs > ForgetMs) { jobs.Remove(j.Eid); continue; }
            if (j.Done) continue;
            if (sapi.World.GetEntityById(j.Eid) is not EntitySubject s || !s.Alive) { jobs.Remove(j.Eid); continue; }
            try { Step(j, s, now); }
            catch (Exception e) { sapi.Logger.Warning("[pelsabex] предпросмотр маршрута: {0}", e.Message); jobs.Remove(j.Eid); }
        }
    }

    private static Vec3d Center(BlockPos p) => new(p.X + 0.5, p.Y, p.Z + 0.5);

    private void Step(Job j, EntitySubject s, long now) {
        var at = sapi.World.BlockAccessor;

        var beh = s.GetBehavior<EntityBehaviorTaskAI>();
        var duty = beh?.TaskManager?.AllTasks.OfType<AiTaskDuty>().FirstOrDefault();
        int n = j.Pts.Count;
        // Legs with a known route finish within one call and use no budget. When budget is
        // unavailable, Step returns and the same leg is tried again on the next call.
        while (j.Task == null && j.Leg < n) {
            var a = j.Pts[j.Leg];
            var b = j.Pts[(j.Leg + 1) % n];
            var known = !j.NoKnown ? duty?.KnownRoute(a, b) : null;
            if (known is { }) EndLeg(j, known);
            else {
                var from = Ground.StandNear(at, a);
                var to = Ground.StandNear(at, b);
                if (!PathPlanner.TakeBudget(sapi.World)) return;
                j.From = Center(from); j.To = Center(to);
                j.Tall = false; j.Fall = PathPlanner.StepFall; j.LegStartMs = now;
                j.Task = PathPlanner.Enqueue(s, from, to, false, 0, false, PathPlanner.StepFall);
                // A task that cannot be queued counts as a failed leg, and the break leaves the
                // outcome handling to the code below.
                if (j.Task == null) { EndLeg(j, null); break; }
            }
        }
        if (j.Task != null) {
            if (!j.Task.Finished) {
                // A task still running past LegTimeoutMs is abandoned and its leg marked failed.
                if (now - j.LegStartMs > LegTimeoutMs) { j.Task = null; EndLeg(j, null); }
                return;
            }
            var wp = j.Task.waypoints;
            j.Task = null;
            bool headroom = false;
            var fin = wp == null ? null : PathPlanner.Finish(s, wp, j.To, out headroom, j.From);
            // Retries once in tall mode when Finish failed only for headroom. The retry rebuilds
            // block positions from the stored centres, which floor back to the same cells.
            if (fin == null && !j.Tall && headroom && PathPlanner.TakeBudget(sapi.World)) {
                var from = new BlockPos((int)Math.Floor(j.From.X), (int)Math.Floor(j.From.Y), (int)Math.Floor(j.From.Z), s.Pos.Dimension);
                var to = new BlockPos((int)Math.Floor(j.To.X), (int)Math.Floor(j.To.Y), (int)Math.Floor(j.To.Z), s.Pos.Dimension);
                j.Tall = true; j.LegStartMs = now;
                j.Task = PathPlanner.Enqueue(s, from, to, false, 0, true, j.Fall);
                if (j.Task != null) return;
            }
            // Waypoints of null get one more attempt with Fall 2. The tall flag from any earlier
            // retry is kept.
            if (wp == null && j.Fall < PathPlanner.MaxFall && PathPlanner.TakeBudget(sapi.World)) {
                var from = new BlockPos((int)Math.Floor(j.From.X), (int)Math.Floor(j.From.Y), (int)Math.Floor(j.From.Z), s.Pos.Dimension);
                var to = new BlockPos((int)Math.Floor(j.To.X), (int)Math.Floor(j.To.Y), (int)Math.Floor(j.To.Z), s.Pos.Dimension);
                j.Fall = PathPlanner.MaxFall; j.LegStartMs = now;
                j.Task = PathPlanner.Enqueue(s, from, to, false, 0, j.Tall, j.Fall);
                if (j.Task != null) return;
            }
            // Prefixing the start centre makes each leg's drawn route begin at its patrol point.
            if (fin != null) fin.Insert(0, j.From);
            EndLeg(j, fin);
        }

        if (j.Leg >= n && !j.Done) { j.DoneMs = now; Send(j); }
    }

    /// <summary>
    /// A failed leg still appends a LegEnd entry equal to the previous count, so LegEnd stays
    /// indexed by leg. Every fourth leg triggers a send, except when it is the last, because Step
    /// sends the finished result itself.
    /// </summary>
    private void EndLeg(Job j, List<Vec3d>? route) {
        if (route == null) j.Failed.Add(j.Leg);
        else foreach (var p in route) {
            j.Xyz.Add((int)Math.Floor(p.X));
            j.Xyz.Add(RouteLogic.CellY(p.Y));
            j.Xyz.Add((int)Math.Floor(p.Z));
        }
        j.LegEnd.Add(j.Xyz.Count / 3);
        j.Leg++;
        if (j.Leg % 4 == 0 && j.Leg < j.Pts.Count) Send(j);
    }

    private void Send(Job j) {
        if (ch == null) return;
        var msg = Msg(j);
        // Watchers no longer in the Playing state are removed rather than sent to.
        foreach (var w in new List<IServerPlayer>(j.Watchers))
            if (w.ConnectionState != EnumClientState.Playing) j.Watchers.Remove(w);
            else ch.SendPacket(msg, w);
    }
}
