/*
 * Provides the geometry rules for moving subjects along routes. It records a leader's trail and
 * rejoins it, places followers in slots behind the leader, and spreads crowded subjects apart. It
 * also picks retreat spots, checks that routes have no drop over 1.4 blocks, and turns raw
 * pathfinder waypoints into standable cell centres. Lowering a point by Sink and then reading its
 * cell back through CellY are meant to be used together, so a lowered point still maps to its own
 * cell.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace PelsaBex;

public static class RouteLogic {
    public const double TrailStep = 0.7;
    public const double TrailJump = 4;
    public const int TrailMax = 48;
    public const double Personal = 1.25;
    public const double Sink = 0.3;
    public static int PanelRejects;
    public static int DoorPasses;

    public static bool Arrived(Vec3d pos, Vec3d target, double reach, double maxDy = 0.9) =>
        pos.HorizontalSquareDistanceTo(target) <= reach * reach && Math.Abs(pos.Y - target.Y) < maxDy;

    public static bool Stalled(Vec3d before, Vec3d now, double min = 0.2) {
        if (before == null) return false;
        double dy = now.Y - before.Y;
        return now.HorizontalSquareDistanceTo(before) + dy * dy < min * min;
    }

    public static bool FellOff(List<Vec3d>? route, Vec3d pos) {
        if (route == null) return false;
        Vec3d? best = null;
        double bestSq = double.MaxValue;
        foreach (var p in route) {
            double sq = pos.HorizontalSquareDistanceTo(p);
            if (sq < bestSq) { bestSq = sq; best = p; }
        }
        return best != null && bestSq < 2.25 && pos.Y < best.Y - 1.4;
    }

    /// <summary>
    /// The count is clamped to at least 1. With noPath 4, a non-follower waits 12000 ms (the cap is
    /// 30000). A follower would wait 4000 ms but is capped at 3000.
    /// </summary>
    public static long NoPathDelayMs(int noPath, bool follower) {
        noPath = Math.Max(1, noPath);
        return !follower ? Math.Min(30000, 3000L * noPath) : Math.Min(3000, 1000L * noPath);
    }

    /// <summary>
    /// The first two failures wait a flat 800 ms. With noPath 5 the wait is 2000 × 3 = 6000 ms,
    /// which a follower then caps at 3000.
    /// </summary>
    public static long StuckDelayMs(int noPath, bool follower = false) {
        long d = noPath <= 2 ? 800 : Math.Min(15000, 2000L * (noPath - 2));
        return follower ? Math.Min(3000, d) : d;
    }

    /// <summary>
    /// Adding Sink plus 0.05 keeps a point lowered by Sink in its original cell. A point at 64.0
    /// lowered to 63.7 gives floor(64.05) = 64, while y = 63.6 gives 63.
    /// </summary>
    public static int CellY(double y) => (int)Math.Floor(y + Sink + 0.05);

    public static bool TrailAdd(List<Vec3d> trail, Vec3d p) => TrailAdd(trail, p.X, p.Y, p.Z);

    /// <summary>
    /// Returns false only when the point is under TrailStep (0.7) from the newest entry. A move of
    /// more than TrailJump (4) clears the trail first, so it restarts at the new point. The oldest
    /// point is dropped once the trail passes TrailMax, so it holds at most 48 points.
    /// </summary>
    public static bool TrailAdd(List<Vec3d> trail, double x, double y, double z) {
        if (trail.Count > 0) {
            var l = trail[^1];
            double dx = l.X - x, dy = l.Y - y, dz = l.Z - z;
            double dSq = dx * dx + dy * dy + dz * dz;
            if (dSq < TrailStep * TrailStep) return false;
            if (dSq > TrailJump * TrailJump) trail.Clear();
        }
        trail.Add(new Vec3d(x, y, z));
        if (trail.Count > TrailMax) trail.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// Makes up to four tries. Each try takes the nearest unskipped point in indices 0..upto that
    /// is within 2.5 horizontally and 1.1 vertically. If the reachable callback rejects it, the
    /// point is skipped and the next nearest is tried. An empty trail clamps upto to -1, so the
    /// search finds nothing and returns -1.
    /// </summary>
    public static int TrailEntry(List<Vec3d>? trail, Vec3d me, int upto, Func<Vec3d, Vec3d, bool>? reachable) {
        if (trail == null || upto < 0) return -1;
        upto = Math.Min(upto, trail.Count - 1);
        var skip = new List<int>();
        for (int k = 0; k < 4; k++) {
            int best = -1;
            double bd = 2.5 * 2.5;
            for (int h = 0; h <= upto; h++) {
                if (skip.Contains(h)) continue;
                double d = me.HorizontalSquareDistanceTo(trail[h]);
                if (d < bd && Math.Abs(trail[h].Y - me.Y) < 1.1) { bd = d; best = h; }
            }
            if (best < 0) return -1;
            if (reachable == null || reachable(me, trail[best])) return best;
            skip.Add(best);
        }
        return -1;
    }

    /// <summary>
    /// The route starts after index from. A point more than 0.5 below its predecessor is lowered by
    /// Sink. The target is appended unless it lies within 0.2 (squared 0.04) of the trail point at
    /// upto.
    /// </summary>
    public static List<Vec3d> TrailRoute(List<Vec3d> trail, int from, int upto, Vec3d? target) {
        var route = new List<Vec3d>();
        for (int k = from + 1; k <= upto && k < trail.Count; k++)
            route.Add(k > 0 && trail[k - 1].Y - trail[k].Y > 0.5
                ? trail[k].AddCopy(0, -Sink, 0)
                : trail[k].Clone());
        bool tnear = target != null && upto < trail.Count && target.SquareDistanceTo(trail[Math.Min(upto, trail.Count - 1)]) <= 0.04;
        if (target != null && !tnear) route.Add(target.Clone());
        return route;
    }

    /// <summary>
    /// Any step down of more than 1.4 fails the route. When a BoxesAt is given, each segment must
    /// also pass the floor sampling check.
    /// </summary>
    public static bool TrailSafe(List<Vec3d> route, Vec3d from, BoxesAt? at = null, int dim = 0) {
        var prev = from;
        foreach (var p in route) {
            if (prev.Y - p.Y > 1.4) return false;
            if (at != null && !SegmentFloored(at, dim, prev, p)) return false;
            prev = p;
        }
        return true;
    }

    /// <summary>
    /// Samples the horizontal segment every 0.35, with the last sample taken exactly at len. For
    /// len 1.0 the samples are at 0.35, 0.70 and 1.0. A zero-length segment gets a single sample at
    /// t = 0. Each sample starts at the cell of the higher endpoint and searches downward for
    /// ground.
    /// </summary>
    private static bool SegmentFloored(BoxesAt at, int dim, Vec3d a, Vec3d b) {
        double dx = b.X - a.X, dz = b.Z - a.Z;
        double len = Math.Sqrt(dx * dx + dz * dz);
        double floor = Math.Max(a.Y, b.Y);
        for (double s = Math.Min(0.35, len); ; s = Math.Min(s + 0.35, len)) {
            double t = len < 1e-6 ? 0 : s / len;
            var p = new BlockPos((int)Math.Floor(a.X + dx * t), CellY(floor), (int)Math.Floor(a.Z + dz * t), dim);
            // Descends at most three cells while the cell is passable and has no floor, so a
            // deeper hole ends the search on an empty cell.
            for (int i = 0; i < 3 && Ground.Passable(at, p) && !Ground.Floor(at, p); i++) p.Down(1);
            // A sample still not passable after the search is skipped rather than failed, so only
            // measured drops can reject the segment.
            if (!Ground.Passable(at, p)) {
                if (s >= len) break;
                continue;
            }
            if (floor - (p.Y + Ground.FeetTop(at, p)) > 1.4) return false;
            if (s >= len) break;
        }
        return true;
    }

    /// <summary>
    /// The back offset grows by 1.8 per row, and odd and even indices alternate sides at ±1.4.
    /// Index 1 gives row 1 on the +1.4 side, index 2 gives row 1 on the -1.4 side, and index 3
    /// gives row 2 at 3.6 back. Index values under 1 are treated as 1.
    /// </summary>
    public static Vec3d FormationPoint(Vec3d at, float yaw, int idx) {
        idx = Math.Max(1, idx);
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);
        int row = (idx + 1) / 2;
        double back = 1.8 * row;
        double side = idx % 2 == 1 ? 1.4 : -1.4;
        return new Vec3d(at.X - sin * back + cos * side, at.Y, at.Z - cos * back - sin * side);
    }

    /// <summary>
    /// Walks the trail from its newest point backwards, adding horizontal plus vertical distance
    /// from the leader. It stops at the first node whose walked distance reaches the slot's back
    /// distance. It then offsets that node sideways, at right angles to the direction toward the
    /// following node, and falls back to the bare node if the offset spot fails standAt or clear.
    /// If the trail is too short, it tries the formation point, then a point 1.2 behind the leader,
    /// then the newest trail point, then the leader's own position. trailIdx stays -1 unless a
    /// trail node is used.
    /// </summary>
    public static Vec3d Slot(List<Vec3d> trail, Vec3d lp, float yaw, int idx,
            Func<Vec3d, bool> standAt, Func<Vec3d, Vec3d, bool> clear, out int trailIdx) {
        trailIdx = -1;
        idx = Math.Max(1, idx);
        int row = (idx + 1) / 2;
        double back = 1.8 * row;
        double side = idx % 2 == 1 ? 1.4 : -1.4;
        double walked = 0;
        var prev = lp;
        for (int h = trail.Count - 1; h >= 0; h--) {
            walked += Math.Sqrt(prev.HorizontalSquareDistanceTo(trail[h])) + Math.Abs(prev.Y - trail[h].Y);
            prev = trail[h];
            if (walked < back) continue;
            var node = trail[h];
            trailIdx = h;
            var next = h + 1 < trail.Count ? trail[h + 1] : lp;
            double dx = next.X - node.X, dz = next.Z - node.Z;
            double dl = Math.Sqrt(dx * dx + dz * dz);
            // A following node under 0.05 away gives no usable direction, so the node itself is
            // returned.
            if (dl > 0.05) {
                dx /= dl; dz /= dl;
                var off = new Vec3d(node.X + dz * side, node.Y, node.Z - dx * side);
                if (standAt(off) && clear(node, off)) return off;
            }
            return node.Clone();
        }
        var form = FormationPoint(lp, yaw, idx);
        if (standAt(form) && clear(lp, form)) return form;
        var behind = new Vec3d(lp.X - Math.Sin(yaw) * 1.2, lp.Y, lp.Z - Math.Cos(yaw) * 1.2);
        if (standAt(behind) && clear(lp, behind)) return behind;
        if (trail.Count > 0) {
            trailIdx = trail.Count - 1;
            return trail[^1].Clone();
        }
        return lp.Clone();
    }

    /// <summary>
    /// Returns null when no other subject is closer than min horizontally within 1.2 vertically.
    /// Otherwise each close neighbour pushes away with weight (min − d)/min, and the summed push is
    /// normalised, so the step is always exactly step long. One neighbour 0.5 away on −X gives
    /// weight 0.6 and moves me +0.9 in X. Neighbours closer than 0.05, or pushes that cancel out,
    /// fall back to the yaw-derived direction.
    /// </summary>
    public static Vec3d? Spread(Vec3d? me, IList<Vec3d>? others, float yaw, double min = Personal, double step = 0.9) {
        if (me == null || others == null) return null;
        double px = 0, pz = 0;
        bool crowded = false;
        foreach (var o in others) {
            if (o == null || Math.Abs(o.Y - me.Y) > 1.2) continue;
            double dx = me.X - o.X, dz = me.Z - o.Z;
            double d = Math.Sqrt(dx * dx + dz * dz);
            if (d >= min) continue;
            crowded = true;
            if (d < 0.05) {
                px += Math.Cos(yaw);
                pz -= Math.Sin(yaw);
            } else {
                double w = (min - d) / min;
                px += dx / d * w;
                pz += dz / d * w;
            }
        }
        if (!crowded) return null;
        double len = Math.Sqrt(px * px + pz * pz);
        if (len < 1e-6) {
            px = Math.Cos(yaw);
            pz = -Math.Sin(yaw);
            len = 1;
        }
        return new Vec3d(me.X + px / len * step, me.Y, me.Z + pz / len * step);
    }

    /// <summary>
    /// Only spots at least 2 farther from the enemy than me, and less than 3 lower, are kept. hold
    /// also drops spots more than 0.5 lower. The score rewards distance from the enemy and climbing
    /// (2.5 per block), penalises descending (1.5 per block), and subtracts travel distance
    /// weighted by 0.3. For mine 5, far 9, dy +1 and a 4-block move, the score is 9 + 2.5 − 1.2 =
    /// 10.3.
    /// </summary>
    public static Vec3d? PickRetreat(Vec3d? me, Vec3d? enemy, IEnumerable<Vec3d>? spots, bool hold) {
        if (me == null || enemy == null || spots == null) return null;
        double mine = Math.Sqrt(me.HorizontalSquareDistanceTo(enemy));
        Vec3d? best = null;
        double bestScore = double.MinValue;
        foreach (var s in spots) {
            if (s == null) continue;
            double far = Math.Sqrt(s.HorizontalSquareDistanceTo(enemy));
            double dy = s.Y - me.Y;
            if (far < mine + 2 || dy <= -3) continue;
            if (hold && dy < -0.5) continue;
            double score = far + 2.5 * Math.Max(0, dy) - 1.5 * Math.Max(0, -dy) - 0.3 * Math.Sqrt(s.HorizontalSquareDistanceTo(me));
            if (score > bestScore) { bestScore = score; best = s; }
        }
        return best;
    }

    /// <summary>
    /// Snaps each waypoint to its cell centre and walks the cells in order. A climb is aborted with
    /// headroom set when Ground.FreeBelow fails two cells above the previous cell. A one-cell
    /// orthogonal step for which Ground.BodyCrosses holds must be approved by door. Rejections
    /// increment PanelRejects and return null, and approvals increment DoorPasses.
    /// </summary>
    public static List<Vec3d>? Finish(BoxesAt at, int dim,
            List<Vec3d> wp, Vec3d? target, Vec3d from, out bool headroom,
            Func<BlockPos, BlockPos, bool>? door = null) {
        headroom = false;
        var fwd = new List<Vec3d>(wp.Count + 2);
        int uy = (int)Math.Floor(from.Y + 0.01), ux = (int)Math.Floor(from.X), uz = (int)Math.Floor(from.Z);
        foreach (var p in wp) {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y + 0.01), z = (int)Math.Floor(p.Z);
            if (y > uy && !Ground.FreeBelow(at, new BlockPos(ux, uy + 2, uz, dim), 0.9f)) { headroom = true; return null; }
            if (Math.Abs(x - ux) + Math.Abs(z - uz) == 1 && Ground.BodyCrosses(at, new BlockPos(ux, uy, uz, dim), new BlockPos(x, y, z, dim))) {
                if (door == null || !door(new BlockPos(ux, uy, uz, dim), new BlockPos(x, y, z, dim))) {
                    PanelRejects++;
                    return null;
                }
                DoorPasses++;
            }
            // Descending points keep their exact Y minus Sink, so CellY still maps them back to
            // the waypoint's cell.
            fwd.Add(new Vec3d(x + 0.5, y < uy ? p.Y - Sink : p.Y, z + 0.5));
            ux = x; uy = y; uz = z;
        }
        var last = fwd.Count > 0 ? fwd[^1] : from;
        if (target != null && fwd.Count > 0 && last.HorizontalSquareDistanceTo(target) <= 1.0 && Math.Abs(last.Y - target.Y) < 0.6)
            fwd.Add(target.Clone());
        // An empty input yields a single point: the target if given, otherwise a copy of from.
        if (fwd.Count == 0 && target != null) fwd.Add(target.Clone());
        if (fwd.Count == 0) fwd.Add(last.Clone());
        var tail = fwd[^1];
        var prev = fwd.Count > 1 ? fwd[^2] : from;
        // If the final step drops more than 0.5, a point 0.6 further along the travel direction is
        // added when that cell is standable.
        if (prev.Y - tail.Y > 0.5) {
            double dx = tail.X - prev.X, dz = tail.Z - prev.Z, cl = Math.Sqrt(dx * dx + dz * dz);
            if (cl > 0.01) {
                var over = new Vec3d(tail.X + dx / cl * 0.6, tail.Y, tail.Z + dz / cl * 0.6);
                var ext = new BlockPos((int)Math.Floor(over.X), CellY(tail.Y), (int)Math.Floor(over.Z), dim);
                if (Ground.Standable(at, ext)) fwd.Add(over);
            }
        }
        return fwd;
    }
}
