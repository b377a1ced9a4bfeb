/*
 * Highlights, every 250 ms while the held baton is bound to a subject, the subject's points, its
 * bed and the legs between the points, coloured by whether each leg is planned, pending or failed.
 * Each tick snapshots what it reads into Inputs and skips the rebuild when that snapshot and the
 * route are unchanged. The server's answer arrives through OnRoute, which stores it statically and
 * sets dirty to force the next redraw. Ask requests a plan for each new point key and repeats it
 * on a timer. The batch is serialised to a string, and it is sent only when that string differs
 * from the one last shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace PelsaBex;

/// <summary>
/// While a baton is selected, highlight the bound subject's points, its bed, and the route
/// the server planned between the points.
/// 
/// <para>Client-side and display-only, every 250 ms. The only wire traffic is a small
/// <see cref="RouteReq"/> asking the server to plan, once per change.</para>
/// 
/// <para>The server sends the cells it walked, and for each leg the index where it ends. A leg
/// not planned yet is drawn as a faint straight line, a failed leg as a red one.</para>
/// </summary>
public class BatonHighlighter
{
    // Planned legs, the closing leg, legs not yet planned, failed legs.
    private static readonly int CRoute = ColorUtil.ColorFromRgba(90, 190, 255, 80);
    private static readonly int CRouteBack = ColorUtil.ColorFromRgba(90, 190, 255, 40);
    private static readonly int CPending = ColorUtil.ColorFromRgba(200, 200, 200, 25);
    private static readonly int CFailed = ColorUtil.ColorFromRgba(235, 70, 55, 90);

    /// <summary>What a highlight is built from, so a tick can tell that nothing changed.</summary>
    private sealed class Inputs
    {
        public long Eid;
        public int Dim;
        public int[] Pts;               // the points, packed xyz
        public int[] Waits;
        public RouteMsg Route;
        public bool HasBed;
        public int BedX, BedY, BedZ;
        public string Key;

        /// <summary>
        /// Static, so it is shared by every call. Only the most recent snapshot is ever compared
        /// for key reuse.
        /// </summary>
        private static Inputs lastMade; // see Of

        /// <summary>
        /// Three ints per point, so a trailing partial triple is dropped, and a missing array
        /// counts as zero points.
        /// </summary>
        public int PointCount => (Pts?.Length ?? 0) / 3;

        public static Inputs Of(EntitySubject s, RouteMsg r)
        {
            ITreeAttribute tree = s.Data;
            Inputs m = new()
            {
                Eid = s.EntityId,
                Dim = s.Pos.Dimension,
                Route = r,
                Pts = (tree["points"] as IntArrayAttribute)?.value,
                Waits = (tree["pw"] as IntArrayAttribute)?.value,
            };
            BlockPos bed = s.BedPos;
            if (bed != null) { m.HasBed = true; m.BedX = bed.X; m.BedY = bed.Y; m.BedZ = bed.Z; }

            // The key is reused while the same entity's points array is unchanged, and
            // computed anew otherwise.
            Inputs last = lastMade;
            // Pts is compared by reference, so a new array with the same contents still recomputes
            // the key. That is slower but never stale.
            m.Key = last != null && last.Eid == m.Eid && last.Dim == m.Dim
                    && last.Pts == m.Pts ? last.Key : RoutePreview.KeyOf(s.Points);

            return lastMade = m;
        }

        /// <summary>Whether nothing tick() reads has changed since <paramref name="o"/> — which
        /// means this would build the very same batch, and should not.</summary>
        public bool Same(Inputs o) => o != null
            && o.Eid == Eid && o.Dim == Dim
            && o.Pts == Pts && o.Waits == Waits
            && ReferenceEquals(o.Route, Route)
            && o.HasBed == HasBed && o.BedX == BedX && o.BedY == BedY && o.BedZ == BedZ;
    }

    private Inputs inputs;

    private const int SlotId = 7351;       // own highlight slot
    private const int Budget = 6000;       // route cells drawn at most
    private const long AskEveryMs = 3000;  // re-sent while unchanged, in case the answer was lost

    /// <summary>
    /// Static and shared by every highlighter, and it may belong to another entity or an older key.
    /// Route filters it before use.
    /// </summary>
    private static RouteMsg route;    // newest (client)
    /// <summary>
    /// Set by a differing route and cleared only after a highlight is sent. It forces a redraw even
    /// when the serialised batch is unchanged.
    /// </summary>
    private static bool dirty;

    private readonly ICoreClientAPI capi;
    private string shown = "";
    /// <summary>
    /// askedKey and askedMs hold the key last requested and the world time it was sent, for the
    /// throttle in Ask.
    /// </summary>
    private string askedKey;
    private long askedMs;

    public BatonHighlighter(ICoreClientAPI capi)
    {
        this.capi = capi;
        capi.Event.RegisterGameTickListener(_ => Tick(), 250);
    }

    /// <summary>The newest route the server has sent; mismatched ones are ignored in <see cref="Route"/>.
    /// An identical route changes nothing.</summary>
    public static void OnRoute(RouteMsg m)
    {
        // SameRoute is false when either side is null, so the first route is always stored and
        // marks the view dirty.
        if (SameRoute(route, m)) return;
        route = m;
        dirty = true;
    }

    private static bool SameRoute(RouteMsg a, RouteMsg b) => a != null && b != null
        && a.Entity == b.Entity && a.Key == b.Key && a.Done == b.Done
        && SameList(a.Xyz, b.Xyz) && SameList(a.LegEnd, b.LegEnd) && SameList(a.Failed, b.Failed);

    /// <summary>
    /// A null list and an empty list count as equal.
    /// </summary>
    private static bool SameList(List<int> a, List<int> b) =>
        a == null || b == null ? (a?.Count ?? 0) == (b?.Count ?? 0)
        : a.Count == b.Count && a.SequenceEqual(b);

    // ----- planning -------------------------------------------------------

    /// <summary>The cells on the straight line between two points, both ends left out, one step
    /// along the longest axis at a time.</summary>
    private static void Straight(BlockPos a, BlockPos b, int col, List<BlockPos> pos, List<int> c, HashSet<BlockPos> taken, ref int budget)
    {
        int dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        // The step count is the largest axis difference. For example, (0,0,0) to (4,1,0) gives n =
        // 4, and with Math.Round's round-half-to-even the cells are (1,0,0), (2,0,0) and (3,1,0).
        int n = System.Math.Max(System.Math.Abs(dx), System.Math.Max(System.Math.Abs(dy), System.Math.Abs(dz)));
        // The endpoints are excluded, so adjacent or equal points add nothing.
        for (int k = 1; k < n && budget > 0; k++)
        {
            double t = (double)k / n;
            BlockPos p = new(a.X + (int)System.Math.Round(dx * t), a.Y + (int)System.Math.Round(dy * t), a.Z + (int)System.Math.Round(dz * t), a.dimension);
            // The taken set drops cells already drawn, so overlapping legs cost budget only once.
            if (taken.Add(p)) { pos.Add(p); c.Add(col); budget--; }
        }
    }

    /// <summary>One cell of route, unless it is already taken or the budget is spent.</summary>
    private static void Cell(BlockPos p, int col, List<BlockPos> pos, List<int> c, HashSet<BlockPos> taken, ref int budget)
    { if (budget > 0 && taken.Add(p)) { pos.Add(p); c.Add(col); budget--; } }

    private void Tick()
    {
        var plr = capi.World.Player;
        if (plr?.Entity == null) return;

        ItemStack held = plr.InventoryManager.ActiveHotbarSlot?.Itemstack;
        bool active = held?.Collectible is ItemBaton;
        // A bound entity that is missing or not an EntitySubject gives null, the same as holding
        // no baton.
        EntitySubject s = active ? capi.World.GetEntityById(ItemBaton.BoundEntity(held)) as EntitySubject : null;

        // Nothing to show, nothing shown and no pending route, so there is no work to do.
        if (s == null && shown.Length == 0 && !dirty)
        {
            inputs = null; // cheap in idle: nothing drawn, nothing to clear
            return;
        }

        if (s != null)
        {
            Inputs now = Inputs.Of(s, route);

            // Ask for a route for each new key, and again every few seconds while it stays.
            if (now.PointCount >= 2) Ask(s, now.Key);

            // Without a new route or changed inputs the batch would be the same.
            if (!dirty && now.Same(inputs)) return;
            // Stored before Route runs, which reads inputs.Key.
            inputs = now;
        }
        else inputs = null; // became active again next time from scratch

        List<BlockPos> pos = new();
        List<int> col = new();

        if (s != null)
        {
            List<BlockPos> pts = s.Points;
            for (int i = 0; i < pts.Count; i++)
            {
                pos.Add(pts[i]);
                bool pass = s.IsPassPoint(i);
                // Pass points are blue and the rest green. The first point is more opaque so the
                // loop's start stands out.
                col.Add(pass
                    ? ColorUtil.ColorFromRgba(70, 200, 235, i == 0 ? 150 : 100)
                    : i == 0
                        ? ColorUtil.ColorFromRgba(60, 230, 90, 140)
                        : ColorUtil.ColorFromRgba(60, 190, 90, 90));
            }

            // The bed is added after the route cells, outside the taken set.
            if (pts.Count >= 2) Route(s, pts, pos, col);

            BlockPos bed = s.BedPos;
            if (bed != null) { pos.Add(bed); col.Add(ColorUtil.ColorFromRgba(230, 170, 60, 90)); }
        }

        // Only send the highlight when it differs from the one shown.
        StringBuilder sb = new();
        // Positions and then colours are serialised, so a change in either changes the string.
        foreach (BlockPos p in pos) sb.Append(p.X).Append(',').Append(p.Y).Append(',').Append(p.Z).Append(';');
        foreach (int c in col) sb.Append(c).Append(';');
        string batch = sb.ToString();
        // With the baton put away the lists are empty, so the string differs from a non-empty
        // shown and the empty batch is sent, which clears the slot.
        if (batch == shown && !dirty) return;

        shown = batch;
        dirty = false;
        capi.World.HighlightBlocks(plr, SlotId, pos, col, EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary, 1f);
    }

    /// <summary>One request per change — and while the key stays the same, re-asked after
    /// <see cref="AskEveryMs"/> at most. The WORLD's clock, so it cannot pile up while paused.</summary>
    private void Ask(EntitySubject s, string key)
    {
        // World time, as the existing comment notes. A new key sends at once, and the same key
        // resends only after more than 3000 ms, for example at 13250 for a request at 10000 with
        // 250 ms ticks.
        long now = capi.World.ElapsedMilliseconds;
        if (key == askedKey && now - askedMs <= AskEveryMs) return;

        askedKey = key; askedMs = now;
        // askedKey is updated even when there is no channel, so the timer still limits attempts.
        SubjectsSystem.ClientChannel?.SendPacket(new RouteReq { Entity = s.EntityId });
    }

    /// <summary>The legs between the points: the server's route where it matches these points,
    /// a faint straight line where no leg is planned yet, and a red one where a leg failed.</summary>
    private void Route(EntitySubject s, List<BlockPos> pts, List<BlockPos> pos, List<int> col)
    {
        string key = inputs?.Key ?? RoutePreview.KeyOf(pts);
        // A route for another entity or another key is ignored, and every leg is then drawn as
        // pending.
        RouteMsg r = route != null && route.Entity == s.EntityId && route.Key == key ? route : null;

        List<int> xyz = r?.Xyz, legEnd = r?.LegEnd, failed = r?.Failed;
        // Seeded with the points so route cells never overwrite a point's own colour.
        HashSet<BlockPos> taken = new(pts);
        int budget = Budget;
        int dim = pts[0].dimension;

        for (int i = 0; i < pts.Count && budget > 0; i++)
        {
            // The modulo wraps the last leg back to the first point, closing the loop.
            BlockPos a = pts[i], b = pts[(i + 1) % pts.Count];
            bool last = i == pts.Count - 1;

            if (legEnd == null || i >= legEnd.Count) Straight(a, b, CPending, pos, col, taken, ref budget);
            else if (failed != null && failed.Contains(i)) Straight(a, b, CFailed, pos, col, taken, ref budget);
            else
            {
                // Leg i covers cells legEnd[i-1] up to legEnd[i]-1. For example, legEnd [5, 9]
                // gives cells 0–4 for leg 0 and cells 5–8 for leg 1.
                int from = i == 0 ? 0 : legEnd[i - 1], to = legEnd[i];
                int colr = last ? CRouteBack : CRoute;

                // Each cell of the leg, with the gaps between consecutive cells filled in.
                BlockPos prev = null;
                // The check on 3k+2 stops at a short Xyz rather than reading past it.
                for (int k = from; k < to && xyz != null && 3 * k + 2 < xyz.Count; k++)
                {
                    BlockPos p = new(xyz[3 * k], xyz[3 * k + 1], xyz[3 * k + 2], dim);
                    // Straight fills any gap between consecutive cells so the drawn leg stays
                    // continuous.
                    if (prev != null) Straight(prev, p, colr, pos, col, taken, ref budget);
                    Cell(p, colr, pos, col, taken, ref budget);
                    prev = p;
                }
            }
        }
    }
}
