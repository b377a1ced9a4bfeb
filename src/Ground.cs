/*
 * Answers movement questions about terrain from collision boxes alone. Every test reads a cell's
 * boxes through a `BoxesAt` callback, which `Of` builds over a block accessor so that hot loops
 * build it once. `Passable`, `FeetTop` and `FreeBelow` read one cell, and `BodyFits`, `Floor` and
 * `Standable` combine them into "a 1.85-block body can stand here". `Stand` and `StandNear` settle
 * a requested position onto such a spot, and `ClearLine` and `ClearLineStep` sample straight
 * walks. The two assists give a moving entity a vertical hop, throttled by a timestamp the caller
 * keeps and passes by ref.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace PelsaBex;

// The terrain vocabulary: what the world is made of. The vehicles don't reason about terrain
// themselves — they ask the Ground, and the Ground answers.
public static class Ground
{
    // The body height the tests work to, in blocks.
    public const float Body = 1.85f;

    /// <summary>
    /// The lambda calls `GetBlock` on every query, so nothing is cached; a null block yields null
    /// boxes, which `Passable` reads as open and `Floor` as no ground.
    /// </summary>
    public static BoxesAt Of(IBlockAccessor ba) => new BoxesAt(p => ba.GetBlock(p)?.GetCollisionBoxes(ba, p));

    // A cell is passable when no part of it stands above the half-block line. Torches, flowers, saplings
    // and slabs only take the lower part of the cell, so standing in one is legal — body-fit
    // decides whether the cell also has head room.
    public static bool Passable(BoxesAt at, BlockPos p)
    {
        var boxes = at(p);
        if (boxes == null || boxes.Length == 0) return true;
        // Only each box's top edge is tested: a bottom slab topping at exactly 0.5 passes, while
        // any box reaching higher blocks the cell, wherever it starts.
        foreach (var b in boxes) if (b.Y2 > 0.5f) return false;
        return true;
    }

    // Where the model's feet rest in this cell, in blocks above its floor: the top of what stands here
    // up to the half-block line, else 0.
    public static float FeetTop(BoxesAt at, BlockPos p)
    {
        var boxes = at(p);
        float foot = 0f;
        if (boxes != null)
        {
            foreach (var b in boxes)
            {
                // Example: a slab top at 0.5 and a carpet top at 0.0625 give 0.5. Boxes above the
                // line are skipped here; they already make the cell impassable.
                if (b.Y2 <= 0.5f && b.Y2 > foot) foot = b.Y2;
            }
        }
        return foot;
    }

    // Whether nothing in this cell starts below `upTo` (blocks above the cell's floor).
    public static bool FreeBelow(BoxesAt at, BlockPos p, float upTo)
    {
        if (upTo <= 0f) return true;
        var boxes = at(p);
        if (boxes == null) return true;
        foreach (var b in boxes)
        {
            // Zero-height boxes are skipped. Only a box's start matters: with `upTo` 0.85, a box
            // from 0.9 upward leaves the cell free.
            if (b.Y1 < upTo && b.Y2 > b.Y1) return false;
        }
        return true;
    }

    // Whether a body can stand in this cell: passable, and head room above its feet.
    public static bool BodyFits(BoxesAt at, BlockPos p)
    {
        if (!Passable(at, p)) return false;
        float foot = FeetTop(at, p);
        // Worked: feet at 0 need the cell above free below min(1, 0.85) = 0.85, and the second
        // test gets -0.15, which is always true. Feet on a 0.5 slab need the cell above free below
        // 1 and the one two up free below 0.35.
        return FreeBelow(at, p.UpCopy(1), Math.Min(1f, foot + Body - 1f))
            && FreeBelow(at, p.UpCopy(2), foot + Body - 2f);
    }

    // Whether the cell BELOW holds ground to stand on: something above the half-block line, and nothing
    // taller than a block (a fence or a wall isn't ground). Every box the cell holds is read, not just
    // the topmost one.
    public static bool Floor(BoxesAt at, BlockPos p)
    {
        var boxes = at(p.DownCopy(1));
        if (boxes == null) return false;
        bool ground = false;
        foreach (var b in boxes)
        {
            // One tall box rejects the cell at once, whatever else it holds; 1.05 leaves a little
            // tolerance above a full block.
            if (b.Y2 > 1.05f) return false; // a barrier, not ground
            if (b.Y2 > 0.5f) ground = true;
        }
        return ground;
    }

    /// <summary>
    /// `Floor` reads the cell below `p`, and `BodyFits` reads `p` and the two cells above it.
    /// </summary>
    public static bool Standable(BoxesAt at, BlockPos p) => Floor(at, p) && BodyFits(at, p);

    // The first true standing position at-or-below `p`: climb the feet out of whatever blocks the spot
    // (up to 3 blocks), then settle down while there is no floor — and only for 6 blocks.
    public static BlockPos Stand(BoxesAt at, BlockPos p)
    {
        if (at == null || p == null) return p;
        // A copy, because `Up` and `Down` move `c` in place; the caller's `p` is left untouched.
        var c = p.Copy();
        // If the cell is still blocked after three climbs, settling carries on from there and the
        // final `Standable` test decides.
        for (int up = 0; up < 3 && !Passable(at, c); up++) c.Up();
        // Example: a spot over a 4-block drop lands on the ground, while over an 8-block drop it
        // stops after 6 steps and fails below.
        for (int dn = 0; dn < 6 && !Floor(at, c); dn++) c.Down();
        // Failure hands back the caller's own instance, unsettled.
        if (!Standable(at, c)) return p; // nowhere to put this body
        return c;
    }

    // The settled position handed to a caller to route at: `Stand`, then — if that cell
    // isn't a spot anyone can stand — the nearest good one in square rings, leaning toward the desired level.
    // `dry`, when given, is a second condition each candidate must clear.
    public static BlockPos? StandNear(BoxesAt at, BlockPos p, Func<BlockPos, bool>? dry = null)
    {
        bool Good(BlockPos j) => Standable(at, j) && (dry == null || dry(j));
        if (at == null || p == null) return p;
        var got = Stand(at, p);
        // The first settle is kept only when it is good and within two levels of the request.
        if (Good(got) && Math.Abs(got.Y - p.Y) <= 2) return got;
        BlockPos? best = null;
        double bestScore = double.MaxValue;
        // Ring 1 is the 8 cells around `p` and ring 2 the 16 on the border of the 5×5 square; any
        // hit in ring 1 ends the search, so ring 2 is never preferred over it.
        for (int ring = 1; ring <= 2 && best == null; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    var o = Stand(at, p.AddCopy(dx, 0, dz));
                    if (!Good(o) || Math.Abs(o.Y - p.Y) > 2) continue;
                    // Level difference weighs half: one cell over and one level up scores 1 + 0.5
                    // = 1.5, beating a diagonal on the same level at 2. On equal scores the first
                    // one found stays, because the test is strict.
                    double score = dx * dx + dz * dz + (o.Y - p.Y) * (o.Y - p.Y) * 0.5;
                    if (score < bestScore) { bestScore = score; best = o; }
                }
            }
        }
        // With no candidate, the result is the first settle, which may be unstandable or `p`
        // itself.
        return best ?? got;
    }

    // Every cell a body steps through on the straight line between two points fits the body;
    // with `noHoles`, no cell along the way may be an open drop.
    public static bool ClearLine(BoxesAt at, Vec3d a, Vec3d b, int dim, bool noHoles)
    {
        double dx = b.X - a.X, dz = b.Z - a.Z;
        double dist = Math.Sqrt(dx * dx + dz * dz);
        // The layer a body would stand in, floored for a point a hair inside its own cell.
        int y = (int)Math.Floor(a.Y + 0.1);
        // Samples run about every 0.4 blocks, strictly before the end point, so a walk shorter
        // than 0.4 checks nothing and passes. A cell can be sampled more than once.
        for (double t = 0.4; t < dist; t += 0.4)
        {
            var p = new BlockPos(
                (int)Math.Floor(a.X + dx * t / dist), y,
                (int)Math.Floor(a.Z + dz * t / dist), dim);
            if (!BodyFits(at, p)) return false;
            // A hole is a cell with no floor whose cell below is also passable. A blocked cell
            // below that isn't a floor does not count as a drop.
            if (noHoles && !Floor(at, p) && Passable(at, p.DownCopy(1))) return false;
        }
        return true;
    }

    // The same walk, following the ground one level at a time toward the end point's level: a step down
    // while above it, a step up (`StepUpAhead`) while below it.
    public static bool ClearLineStep(BoxesAt at, Vec3d a, Vec3d b, int dim)
    {
        double dx = b.X - a.X, dz = b.Z - a.Z;
        double dist = Math.Sqrt(dx * dx + dz * dz);
        int y = (int)Math.Floor(a.Y + 0.1);
        int goal = (int)Math.Floor(b.Y + 0.1);
        // The starting cell counts as already visited.
        var prev = new BlockPos((int)Math.Floor(a.X), y, (int)Math.Floor(a.Z), dim);
        for (double t = 0.4; t < dist; t += 0.4)
        {
            var p = new BlockPos(
                (int)Math.Floor(a.X + dx * t / dist), y,
                (int)Math.Floor(a.Z + dz * t / dist), dim);
            // Repeat samples inside one cell are skipped, so each cell is stepped into once.
            if (p.Equals(prev)) continue;
            // A step down is taken only while above the goal level, and only onto a standable cell
            // directly below. A cell that fits is otherwise accepted here without a floor test.
            if (y > goal && !Floor(at, p) && Standable(at, p.DownCopy(1)))
            {
                y--;
                p = p.DownCopy(1);
            }
            else if (!BodyFits(at, p))
            {
                // A blocked cell ends the line unless the walk is below the goal and `StepUpAhead`
                // allows the climb from the last accepted cell.
                if (y >= goal || !StepUpAhead(at, prev, p)) return false;
                y++;
                p = p.UpCopy(1);
            }
            // `prev` keeps the level after any step, so the next step-up is judged from there.
            prev = p;
        }
        return true;
    }

    // Whether the body's crossing volume between two adjacent cells hits anything: a column
    // around the seam, starting a hair above the higher side's feet and reaching up a body's height.
    public static bool BodyCrosses(BoxesAt at, BlockPos a, BlockPos b)
    {
        // For cells at x 0 and 1 and z 0, this gives cx = 1.0 (their shared face) and cz = 0.5
        // (the middle). The box is 0.6 blocks wide each way.
        double cx = (a.X + b.X) / 2.0 + 0.5, cz = (a.Z + b.Z) / 2.0 + 0.5;
        // The 0.05 lift keeps a floor box ending exactly at foot level from counting as a hit.
        double y1 = Math.Max(a.Y + FeetTop(at, a), b.Y + FeetTop(at, b)) + 0.05;
        double x1 = cx - 0.3, x2 = cx + 0.3, z1 = cz - 0.3, z2 = cz + 0.3;
        double y2 = y1 + Body - 0.1;
        foreach (var p in new[] { a, b })
        {
            // Each cell and the two above it are read, enough to cover a 1.75-high column starting
            // at either floor.
            for (int dy = 0; dy <= 2; dy++)
            {
                var q = new BlockPos(p.X, p.Y + dy, p.Z, p.dimension);
                var boxes = at(q);
                if (boxes == null) continue;
                foreach (var c in boxes)
                {
                    // Box coordinates are relative to the cell, so the cell's position is added.
                    // Strict comparisons let faces that only touch pass.
                    if (q.X + c.X1 < x2 && q.X + c.X2 > x1
                        && q.Y + c.Y1 < y2 && q.Y + c.Y2 > y1
                        && q.Z + c.Z1 < z2 && q.Z + c.Z2 > z1) return true;
                }
            }
        }
        return false;
    }

    // Whether a step up onto the cell ahead is legitimate: the cell ahead is blocked at this level
    // while the cells above it have the room, and there is head room where the body stands.
    public static bool StepUpAhead(BoxesAt at, BlockPos here, BlockPos front)
    {
        if (Passable(at, front)) return false;          // nothing in the way there
        // Standing on a full block ahead puts the feet at front+1 and the head up to 0.85 into
        // front+2, which matches `BodyFits` with feet at 0.
        if (!Passable(at, front.UpCopy(1)) || !FreeBelow(at, front.UpCopy(2), 0.85f)) return false;
        // Rising one block pushes the head 0.9 into the cell two above the current one.
        return FreeBelow(at, here.UpCopy(2), 0.9f);
    }

    // The same things over a concrete accessor. Hot-path callers build a `BoxesAt` once with `Of` and
    // use the overloads above.
    public static bool Passable(IBlockAccessor ba, BlockPos p) => Passable(Of(ba), p);
    public static bool Floor(IBlockAccessor ba, BlockPos p) => Floor(Of(ba), p);
    public static bool Standable(IBlockAccessor ba, BlockPos p) => Standable(Of(ba), p);
    /// <summary>
    /// The accessor form adds one more rule: the settled cell must not have liquid at head height.
    /// </summary>
    public static BlockPos StandNear(IBlockAccessor ba, BlockPos p)
        => ba == null ? p : StandNear(Of(ba), p, q => !HeadInLiquid(ba, q))!;

    // Whether the cell above the feet holds liquid: a settled cell with the head in water is refused
    // by the accessor `StandNear`.
    public static bool HeadInLiquid(IBlockAccessor ba, BlockPos p) => ba.GetBlock(p.UpCopy(1), BlockLayersAccess.Fluid)?.IsLiquid() == true;
    public static BlockPos Stand(IBlockAccessor ba, BlockPos p) => ba == null ? p : Stand(Of(ba), p);

    // Step assist: a model on the ground that walks into a one-block step gets a small hop onto it.
    public static double StepJump = 0.125;

    public static bool StepAssist(Entity e, long now, ref long lastMs)
    {
        // A hop needs the entity on the ground and pushing sideways, and at least 500 on the `now`
        // clock since the last hop.
        if (e is not EntityAgent a || !e.CollidedHorizontally || !e.OnGround || now - lastMs < 500) return false;
        var w = a.Controls.WalkVector;
        double hl = Math.Sqrt(w.X * w.X + w.Z * w.Z);
        if (hl < 1e-6) return false;
        var pos = e.Pos;
        // The +0.01 keeps feet resting on a block boundary in their own layer despite rounding
        // just below it.
        int y = (int)Math.Floor(pos.Y + 0.01);
        var here = new BlockPos((int)Math.Floor(pos.X), y, (int)Math.Floor(pos.Z), pos.Dimension);
        // Probes 0.65 blocks ahead along the walk direction: walking +X from x 3.5 gives
        // floor(4.15) = 4, the next cell.
        var front = new BlockPos((int)Math.Floor(pos.X + w.X / hl * 0.65), y, (int)Math.Floor(pos.Z + w.Z / hl * 0.65), pos.Dimension);
        if (!StepUpAhead(Of(e.World.BlockAccessor), here, front)) return false;
        lastMs = now;
        // The vertical motion is replaced, not added to; the timestamp above changes only when a
        // hop happens.
        pos.Motion.Y = StepJump;
        return true;
    }

    // Water-exit assist: a swimmer pressing into a bank gets a hop when a standable cell lies one to
    // three blocks up ahead.
    public static double WaterJump = 0.2;

    public static bool WaterExitAssist(Entity e, long now, ref long lastMs)
    {
        if (e is not EntityAgent a || !e.Swimming || !e.CollidedHorizontally || now - lastMs < 600) return false;
        var w = a.Controls.WalkVector;
        double hl = Math.Sqrt(w.X * w.X + w.Z * w.Z);
        if (hl < 1e-6) return false;
        var pos = e.Pos;
        var at = Of(e.World.BlockAccessor);
        int x = (int)Math.Floor(pos.X + w.X / hl * 0.65);
        int z = (int)Math.Floor(pos.Z + w.Z / hl * 0.65);
        int y = (int)Math.Floor(pos.Y);
        // The first standable level among the three above the swimmer's cell in the column ahead
        // triggers the hop, and it is the same hop whichever level it is.
        for (int dy = 1; dy <= 3; dy++)
        {
            if (!Standable(at, new BlockPos(x, y + dy, z, pos.Dimension))) continue;
            lastMs = now;
            pos.Motion.Y = WaterJump;
            return true;
        }
        return false;
    }

    // The surface at a column, as the settled position a body stands on: the terrain map's own
    // top block, then `Stand`'s settling. Null when the map names no land at all.
    public static BlockPos? Surface(IBlockAccessor ba, int x, int z, int dim)
    {
        // Only the column matters to the height map, so Y starts at 0.
        var probe = new BlockPos(x, 0, z, dim);
        int top = ba.GetTerrainMapheightAt(probe);
        if (top <= 0) return null;
        // The cell just above the top block is where a body would stand.
        probe.Y = top + 1;
        var stood = Stand(ba, probe);
        // No floor at the settled spot: look for the nearest good one instead.
        return Standable(ba, stood) ? stood : StandNear(ba, probe);
    }
}
