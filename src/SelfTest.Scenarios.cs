/*
 * Scripted self-test scenarios stage small fights and a work run in the live world, and log each
 * outcome through Check as a pass or a fail. Every arena scenario follows the same order on an
 * ArenaBench: pick a Site, raise Walls, Hire subjects and spawn Mobs, run a Fight for a fixed
 * number of ticks, read the per-fighter and per-bout tallies it returns, then Clear the entities.
 * The small scenario classes carry one parameter each, a distance or a pursue mode, so one Run
 * body can cover several cases. WorkBench, MillerState and MillerTrace hold shared state and
 * predicates for a miller work run. UnloadBench places a miller on far land, waits for that land
 * to unload, advances the calendar, then asks for the land to load back, handing each step to the
 * main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

public static partial class SelfTest
{
    // ---------------------------------------------------------------- arena scenarios

    private sealed partial class ArenaBench
    {
        /// <summary>An enemy on a pillar nobody can reach: the warrior must not loop in pursuit.</summary>
        internal void EnemyOnPillar()
        {
            var at = Site(32, 32);
            Wall(at, 15, 0, 15, 17, 4, 17);
            var warrior = Hire("warrior", at, new Vec3d(9.5, 0, 16.5), sword, 0);
            var foe = Mob(drifterT, at, new Vec3d(16.5, 5, 16.5), 200f);
            // Routes is read as a static running total and Requests from this warrior's own seek
            // task, defaulting to 0 when there is no such task. Both are snapshots, so only the
            // difference after the bout counts.
            int routes = AiTaskSubjectSeek.Routes;
            int requests = warrior.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.AllTasks
                .OfType<AiTaskSubjectSeek>().FirstOrDefault()?.Requests ?? 0;
            // 750 ticks is the "25 s" in the search message below, at the 30 ticks per second that
            // the messages use to convert ticks to seconds.
            var bout = Fight("ратник, враг на столбе", new[] { warrior }, new[] { foe }, 750, null, null, new[] { foe }, double.NaN);
            var seek = warrior.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.AllTasks
                .OfType<AiTaskSubjectSeek>().FirstOrDefault();
            api.Logger.Notification("[pelsabex] арена: враг на столбе — путей погони {0}, погоня: {1}", AiTaskSubjectSeek.Routes - routes, seek?.Trace);
            // 180 ticks of idle seeking is 6 s; for example, an IdleSeekMax of 150 logs as 5.0 s
            // and passes.
            Check(bout[warrior].IdleSeekMax < 180, "арена: враг недосягаем — ратник не стоит в погоне (" + (bout[warrior].IdleSeekMax / 30d).ToString("0.0") + " с)");
            // If the seek task is gone after the bout, its count is taken as 0, and the difference
            // can come out negative.
            int searches = (seek?.Requests ?? 0) - requests;
            Check(searches <= 10, "арена: враг недосягаем — поиски пути редеют (" + searches + " за 25 с)");
            // The foe is not cleared after the warrior's bout, so the archer shoots at the same
            // drifter, still on the pillar.
            var archer = Hire("archer", at, new Vec3d(1.5, 0, 6.5), bow, 20);
            var volley = Fight("лучник, враг на столбе", new[] { archer }, new[] { foe }, 450, null, null, new[] { foe }, double.NaN);
            Check(volley[foe].RangedHits > 0, "арена: лучник достаёт врага на столбе (" + volley[foe].RangedHits + " из " + volley.ArrowsFired + ")");
            Clear(new Entity[] { warrior, archer, foe });
        }

        /// <summary>An enemy behind a wall: the archer must not waste arrows into it.</summary>
        internal void EnemyBehindWall()
        {
            var at = Site(32, 32);
            Wall(at, 16, 0, 10, 16, 3, 22);
            var archer = Hire("archer", at, new Vec3d(10.5, 0, 16.5), bow, 20);
            var foe = Mob(drifterT, at, new Vec3d(22.5, 0, 16.5), 200f);
            // Here the last argument is the wall's centre X, at.X + 16.5, where other bouts pass
            // NaN; ArrowsInWall is read from the result afterwards.
            var bout = Fight("лучник, враг за стеной", new[] { archer }, new[] { foe }, 750, null, null, new[] { foe }, at.X + 16.5);
            Check(bout.ArrowsInWall == 0, "арена: в стену стрелы не летят (" + bout.ArrowsInWall + " из " + bout.ArrowsFired + ")");
            Clear(new Entity[] { archer, foe });
        }

        /// <summary>A chasing archer steps out from behind the wall to get a shot.</summary>
        internal void ChasingArcherBehindWall()
        {
            var at = Site(32, 32);
            Wall(at, 16, 0, 10, 16, 3, 22);
            var archer = Hire("archer", at, new Vec3d(12.5, 0, 16.5), bow, 20);
            // The chase mode is set before the bout and Assist points the archer at the foe, so
            // the bout starts with a target already on the far side of the wall.
            archer.Pursue = "chase";
            var foe = Mob(drifterT, at, new Vec3d(20.5, 0, 16.5), 200f);
            archer.Assist(foe);
            var bout = Fight("лучник «догонять», враг за стеной", new[] { archer }, new[] { foe }, 600, null, null, new[] { foe }, double.NaN);
            Check(bout.ArrowsFired > 0, "арена: лучник «догонять» выходит из-за стены и стреляет (стрел " + bout.ArrowsFired + ", сдвиг " + bout[archer].MaxFromPost.ToString("0.0") + ")");
            Clear(new Entity[] { archer, foe });
        }

        /// <summary>A fleeing enemy: the warrior follows up to the leash and returns to the post.</summary>
        internal void Leash()
        {
            var at = Site(44, 32);
            var warrior = Hire("warrior", at, new Vec3d(2.5, 0, 16.5), sword, 0);
            var runner = Mob(drifterT, at, new Vec3d(7.5, 0, 16.5), 500f);
            double leash = SubjectsConfig.Current.LeashRange;
            var bout = Fight("поводок", new[] { warrior }, new[] { runner }, 1050, null, t =>
            {
                // The runner is moved by hand each tick at 0.1 block per tick from x 7.5, capped
                // at 42.5. It reaches the cap at t = 350 and stands there for the remaining 700
                // ticks, 40 blocks from the warrior's starting x of 2.5.
                double x = Math.Min(42.5, 7.5 + t * 0.1);
                runner.Pos.SetPos(at.X + x, at.Y, at.Z + 16.5);
            }, new[] { runner }, double.NaN);
            // Distance is horizontal and measured to the centre of the post block, because PostPos
            // is a block position; it is taken only after the bout has ended.
            double fromPost = warrior.Pos.HorDistanceTo(warrior.PostPos.ToVec3d().Add(0.5, 0, 0.5));
            // A 2.5-block margin past the leash is allowed. The lower bound in the next check caps
            // the leash at 16, so with a leash of 20 the warrior must have gone at least 13
            // blocks.
            Check(bout[warrior].MaxFromPost <= leash + 2.5, "арена: за беглецом — не дальше поводка " + leash + " (" + bout[warrior].MaxFromPost.ToString("0.0") + ")");
            Check(bout[warrior].MaxFromPost >= Math.Min(leash, 16) - 3, "арена: за беглецом идёт (" + bout[warrior].MaxFromPost.ToString("0.0") + ")");
            Check(fromPost < 3, "арена: беглец ушёл — вернулся к посту (" + fromPost.ToString("0.0") + ")");
            Clear(new Entity[] { warrior, runner });
        }

        /// <summary>A warrior dies in battle: bed and record are gone, the sword lies on the ground.</summary>
        internal void DeathInBattle()
        {
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(10.5, 0, 16.5), sword, 0);
            var mate = Hire("warrior", at, new Vec3d(10.5, 0, 26.5), null, 0);
            // With health forced down to 3, the wolf can kill the warrior within the bout.
            warrior.GetBehavior<EntityBehaviorHealth>().Health = 3f;
            var rec = Registry.Get(warrior.Uid);
            // The bed position is copied out before the fight, because the record is expected to
            // be gone afterwards and the check below needs the spot where the bed stood.
            var bedPos = rec.BedPos;
            var wolf = Mob(wolfT, at, new Vec3d(14.5, 0, 16.5), -1f);
            // The stop predicate ends the bout as soon as the warrior dies, so the position used
            // for the sword search below is where it fell.
            Fight("смерть в бою", new[] { warrior, mate }, new[] { wolf }, 900, t => !warrior.Alive, null, null, double.NaN);
            Check(!warrior.Alive, "арена: ратник с 3 здоровья пал от волка");
            Check(Registry.Get(rec.Uid) == null && ba.GetBlock(bedPos).Id == 0, "арена: пал в бою — койки и записи нет");
            // The sword must lie as a live item entity within 4 blocks of the fallen warrior's
            // position.
            Check(w.LoadedEntities.Values.Any(e =>
                    e is EntityItem item && item.Alive && item.Itemstack?.Collectible == sword
                    && item.Pos.DistanceTo(warrior.Pos.XYZ) < 4),
                "арена: пал — меч из рук на земле");
            Clear(new Entity[] { warrior, mate, wolf });
        }
    }

    /// <summary>Whether another fighter of the opposite side stands within striking reach.</summary>
    private sealed class Reach
    {
        public Fighter f;
        public Entity e;

        internal bool IsFoeInReach(Fighter o)
        {
            // Sides are told apart only by whether an entity is an EntitySubject. A subject and a
            // drifter 3 blocks apart are in reach, while two subjects never are, whatever the
            // distance. The 3.2 limit is a full 3D distance, so a height gap counts too.
            return o != f && o.E.Alive && (o.E is EntitySubject) != (e is EntitySubject) && o.E.Pos.DistanceTo(e.Pos.XYZ) < 3.2;
        }
    }

    /// <summary>
    /// Puts one archer and one drifter dist blocks apart on a straight line and checks hit rate at
    /// that range.
    /// </summary>
    private sealed class AccuracyScenario
    {
        public int dist;
        public ArenaBench arena;

        internal void Run()
        {
            var at = arena.Site(32, 32);
            var archer = arena.Hire("archer", at, new Vec3d(4.5, 0, 16.5), arena.bow, 30);
            var foe = arena.Mob(arena.drifterT, at, new Vec3d(4.5 + dist, 0, 16.5), 500f);
            var bout = arena.Fight("меткость, " + dist + " бл.", new[] { archer }, new[] { foe }, 600, null, null, new[] { foe }, double.NaN);
            // At least 5 arrows are required, and hits must reach half of them using integer
            // division. With 7 arrows fired, 3 hits pass.
            Check(bout.ArrowsFired >= 5 && bout[foe].RangedHits >= bout.ArrowsFired / 2,
                "арена: в " + dist + " бл. попадает хотя бы через раз (" + bout[foe].RangedHits + " из " + bout.ArrowsFired + ")");
            arena.Clear(new Entity[] { archer, foe });
        }
    }

    /// <summary>
    /// The main wall spans heights 0 to 2 with its top at at.Y + 3 where the warrior stands. The
    /// two shorter walls at x 12 and 13 form steps down toward the foe at x 17.5.
    /// </summary>
    private sealed class WallDescentScenario
    {
        public string mode;
        public ArenaBench arena;

        internal void Run()
        {
            var at = arena.Site(32, 32);
            arena.Wall(at, 8, 0, 4, 11, 2, 28);
            arena.Wall(at, 12, 0, 26, 12, 1, 28);
            arena.Wall(at, 13, 0, 26, 13, 0, 28);
            var warrior = arena.Hire("warrior", at, new Vec3d(10.5, 3, 12.5), arena.sword, 0);
            warrior.Pursue = mode;
            var foe = arena.Mob(arena.drifterT, at, new Vec3d(17.5, 0, 12.5), 200f);
            var bout = arena.Fight("ратник на стене (" + mode + "), враг внизу", new[] { warrior }, new[] { foe }, 750, null, null, new[] { foe }, double.NaN);
            // Drop is how far below the wall top the warrior ever went. Reaching the ground at
            // at.Y gives -3.
            double drop = bout[warrior].MinY - (at.Y + 3);
            // In chase mode, dropping more than 2 blocks passes, and so does having dealt damage
            // to the foe, which may happen without leaving the top. Every other mode must never
            // drop a full block.
            if (mode == "chase")
                Check(drop < -2 || bout[foe].Taken > 0, "арена: «преследовать» — спускается к врагу (ниже на " + (-drop).ToString("0.0") + ")");
            else
                Check(drop > -1, "арена: «" + mode + "» — со стены не сходит (ниже на " + (-drop).ToString("0.0") + ")");
            arena.Clear(new Entity[] { warrior, foe });
        }
    }

    /// <summary>
    /// Has no steps down from the wall, unlike the wall descent scenario, and calls the warrior in
    /// through Assist to test answering an ally's call while keeping its post.
    /// </summary>
    private sealed class AllyCallScenario
    {
        public string mode;
        public ArenaBench arena;

        internal void Run()
        {
            var at = arena.Site(32, 32);
            arena.Wall(at, 8, 0, 4, 11, 2, 28);
            var warrior = arena.Hire("warrior", at, new Vec3d(10.5, 3, 12.5), arena.sword, 0);
            warrior.Pursue = mode;
            var foe = arena.Mob(arena.drifterT, at, new Vec3d(20.5, 0, 12.5), 200f);
            warrior.Assist(foe);
            var bout = arena.Fight("зов своих (" + mode + ")", new[] { warrior }, new[] { foe }, 180, null, null, new[] { foe }, double.NaN);
            // All three conditions must hold: the warrior stays within 1 block of the wall top and
            // within 2.5 of its post, and no task whose key contains "seek" ever recorded a tick.
            Check(bout[warrior].MinY - (at.Y + 3) > -1 && bout[warrior].MaxFromPost < 2.5
                    && !bout[warrior].TaskTicks.Keys.Any(k => k.Contains("seek")),
                "арена: «" + mode + "» по зову своих — со стены не бежит (сдвиг " + bout[warrior].MaxFromPost.ToString("0.0") + ", ниже на " + (at.Y + 3 - bout[warrior].MinY).ToString("0.0") + ")");
            arena.Clear(new Entity[] { warrior, foe });
        }
    }

    // ---------------------------------------------------------------- work bench

    private sealed class WorkBench
    {
        public SubjectsConfig cfg;
        public Dictionary<string, float> oldCycles;
        public IServerWorldAccessor w;
        public IBlockAccessor ba;
        public Action done;

        /// <summary>Puts the cycle settings back the way the config had them.</summary>
        internal void RestoreCycles()
        {
            // Clearing first also drops any cycle keys added during the run that oldCycles does
            // not hold.
            cfg.CycleSeconds.Clear();
            foreach (var kv in oldCycles)
                cfg.CycleSeconds[kv.Key] = kv.Value;
        }

        internal EntitySubject? HireAt(BlockPos p, string role)
        {
            // The bed block code is built from the role, and the role is set on the block entity
            // before Hire. A null return means either no bed block entity or no registry record.
            var block = w.GetBlock(new AssetLocation("pelsabex", "bed-" + role + "-north"));
            ba.SetBlock(block.Id, p);
            if (ba.GetBlockEntity(p) is not BESubjectBed be) return null;
            be.Role = role;
            be.Hire(WorkOwner, "Работа", null);
            var rec = Registry.Get(be.Uid);
            if (rec == null) return null;
            // PaidUntil is in calendar hours because it is added to TotalHours.
            rec.PaidUntil = w.Calendar.TotalHours + 87600;    // the bench does not pay daily wages
            return w.GetEntityById(rec.EntityId) as EntitySubject;
        }

        internal int Drop(Vec3d at, CollectibleObject c, bool remove = true)
        {
            int n = 0;
            // Searches 6 blocks horizontally and 4 vertically around the point for live item
            // entities of this exact collectible.
            foreach (var e in w.GetEntitiesAround(at, 6, 4, x =>
                x is EntityItem ei && ei.Alive && ei.Itemstack?.Collectible == c))
            {
                n += ((EntityItem)e).Itemstack.StackSize;
                // With remove left true, counted stacks are despawned, so a second call at the
                // same spot counts only items dropped since.
                if (remove) e.Die(EnumDespawnReason.Removed, null);
            }
            return n;
        }

        internal void Finish()
        {
            // Cycles are restored before done runs, so whatever runs next sees the config's own
            // settings.
            RestoreCycles();
            done();
        }
    }

    private sealed class MillerState
    {
        public IInventory outInv;
        public ItemStack flour;
        public int perGrain;
        public EntitySubject miller;
        public AiTaskDuty md;
        public BlockPos qp;
        public BlockPos r0;
        public Item grain;

        internal bool AllGround()
        {
            // Done means the output holds at least six grains' worth of flour, and the miller
            // carries nothing and holds nothing made. For example, with perGrain 2 the output
            // needs 12 flour.
            return CountIn(outInv, flour.Collectible) >= 6 * perGrain && Work.Carry(miller).Empty && Work.Made(miller) == null;
        }

        /// <summary>
        /// The open and shut predicates all read the same LidOpenAt field; a non-null value counts
        /// as open.
        /// </summary>
        internal bool LidOpen() => md.LidOpenAt != null;
        internal bool LidOpenAgain() => md.LidOpenAt != null;
        internal bool LidShut() => md.LidOpenAt == null;
        internal bool LidOpenThird() => md.LidOpenAt != null;
        internal bool LidShutAgain() => md.LidOpenAt == null;
        internal bool LidOpenLast() => md.LidOpenAt != null;

        internal bool IsGrain(ItemSlot x)
        {
            return x?.Itemstack?.Collectible == grain;
        }

        internal bool CaughtUpWorking()
        {
            // Catching up alone is not enough here; the miller's status must also be "st-working".
            return md.CaughtUp && miller.Status == "st-working";
        }

        internal bool CaughtUp()
        {
            return md.CaughtUp;
        }
    }

    private sealed class MillerTrace
    {
        public bool lidSeen;
        public bool grindSeen;
        public HashSet<string> statuses;
        public StringBuilder trace;
        public MillerState state;

        internal void Observe(int t)
        {
            // The seen flags latch: once set they stay true for the rest of the run, even if the
            // lid shuts or grinding stops.
            if (state.md.LidOpenAt != null) lidSeen = true;
            if (StationFx.GrindingAt(state.qp)) grindSeen = true;
            if (state.miller.Status != null) statuses.Add(state.miller.Status);
            // Every 60 ticks one entry is appended, with the miller's X and Z offsets from r0, its
            // status, what it carries and the stack size of what it has made.
            if (t % 60 == 0)
                trace.Append($"[{t}] {state.miller.Pos.X - state.r0.X:0.0},{state.miller.Pos.Z - state.r0.Z:0.0} {state.miller.Status} несёт {Work.Carrying(state.miller)} сделано {Work.Made(state.miller)?.StackSize ?? 0} | ");
        }
    }

    // ---------------------------------------------------------------- unload bench

    /// <summary>A miller on far land keeps its work going while the land is unloaded and loaded back.</summary>
    private sealed partial class UnloadBench
    {
        public Action done;
        public IServerWorldAccessor w;
        public int cx;
        public int cs;
        public int cz;
        public BlockPos ip;
        public BlockPos qp;
        public BlockPos op;
        public int grains;
        public string uid;
        public long eid;
        public double mark;
        public float added;

        internal void Fail(string what)
        {
            // Logs a failed check and calls done, which ends the run; callers return right after.
            Check(false, what);
            done();
        }

        internal void OnMainThread(Action step)
        {
            // Each step is wrapped in a MainThreadStep bound to this bench and queued under one
            // task name.
            var task = new MainThreadStep { bench = this, step = step };
            api.Event.EnqueueMainThreadTask(task.Run, "pelsabex-selftest-work");
        }

        internal void PlaceSoon()
        {
            OnMainThread(Place);
        }

        internal void Place()
        {
            var poll = new LoadPoll { bench = this };
            var ba = w.BlockAccessor;
            // Origin is 8 blocks into chunk column cx, cz, in basePos's dimension, one block above
            // the terrain height there.
            var origin = new BlockPos(cx * cs + 8, 0, cz * cs + 8, basePos.dimension);
            origin.Y = ba.GetTerrainMapheightAt(origin) + 1;
            var chest = w.GetBlock(new AssetLocation("game:chest-east"));
            // The first registered block in the game domain whose path starts with "quern-" is
            // taken.
            var quern = w.Blocks.First(b => b?.Code != null && b.Code.Domain == "game" && b.Code.Path.StartsWith("quern-"));
            var spelt = w.GetItem(new AssetLocation("game:grain-spelt"));
            // Replaces every block with id 0 in a box 15 by 11 by 4 around the station, from one
            // block before the origin to 13 and 9 past it.
            for (int dx = -1; dx < 14; dx++)
                for (int dz = -1; dz < 10; dz++)
                    for (int dy = 0; dy < 4; dy++)
                        ba.SetBlock(0, origin.AddCopy(dx, dy, dz));
            // Input chest, quern and output chest stand 3 blocks apart in a row along X, and the
            // bed stands 4 blocks to the side of the quern.
            ip = origin.AddCopy(2, 0, 2);
            qp = origin.AddCopy(5, 0, 2);
            op = origin.AddCopy(8, 0, 2);
            ba.SetBlock(chest.Id, ip);
            ba.SetBlock(quern.Id, qp);
            ba.SetBlock(chest.Id, op);
            var input = Work.InvAt(w, ip);
            // The whole grain supply goes into the input chest's first slot as one stack of spelt.
            input[0].Itemstack = new ItemStack(spelt, grains);
            input[0].MarkDirty();
            var bedPos = origin.AddCopy(5, 0, 6);
            ba.SetBlock(w.GetBlock(new AssetLocation("pelsabex", "bed-miller-north")).Id, bedPos);
            if (ba.GetBlockEntity(bedPos) is not BESubjectBed bed)
            {
                Fail("выгрузка: нет койки на дальней земле");
                return;
            }
            bed.Role = "miller";
            bed.Hire(WorkOwner, "Работа", null);
            var rec = Registry.Get(bed.Uid);
            var miller = rec == null ? null : w.GetEntityById(rec.EntityId) as EntitySubject;
            if (miller == null)
            {
                Fail("выгрузка: мельник не появился на дальней земле");
                return;
            }
            // rec is non-null here, because a null rec would have left miller null and returned
            // above.
            rec!.PaidUntil = w.Calendar.TotalHours + 87600;    // the bench does not pay daily wages
            // Uid and EntityId are kept because the entity object itself leaves the world when the
            // land unloads.
            uid = miller.Uid;
            eid = miller.EntityId;
            miller.SetPos("station", qp);
            miller.SetPos("in", ip);
            miller.SetPos("out", op);
            miller.Mode = "work";
            // One timestamp becomes both the bench's mark and the miller's last work time, so
            // later progress can be measured from the same instant.
            mark = miller.LastWorkHours = w.Calendar.TotalHours;
            // Integer division maps block X and Z to chunk columns. With cs 32 and cx 10, an X of
            // 328 gives 10 and passes.
            Check(miller.Pos.AsBlockPos.X / cs == cx && miller.Pos.AsBlockPos.Z / cs == cz, "выгрузка: мельник стоит на дальней земле");
            poll.waited = 0;
            poll.Next();
        }

        internal void CheckUnloaded()
        {
            // A lookup that returns nothing and an entity still found but marked despawned both
            // count as gone.
            bool gone = w.GetEntityById(eid) == null || w.GetEntityById(eid).State == EnumEntityState.Despawned;
            bool unloaded = w.BlockAccessor.GetChunkAtBlockPos(ip) == null;
            Check(gone && unloaded, "выгрузка: земля выгружена, мельника в мире нет (" + (unloaded ? "земли нет" : "земля есть") + ", " + (gone ? "ушёл" : "в мире") + ")");
            var calendar = w.Calendar;
            // Twelve is scaled by SpeedOfTime and CalendarSpeedMul and divided by 3600 to give
            // hours. With 60 and 0.5 that is 360 / 3600 = 0.1 hours added while the land is away.
            added = 12 * calendar.SpeedOfTime * calendar.CalendarSpeedMul / 3600;
            calendar.Add(added);
            // The reload is requested 5000 ms later and runs through the main-thread queue.
            api.Event.RegisterCallback(_ => OnMainThread(RequestLoad), 5000);
        }

        internal void RequestLoad()
        {
            api.Logger.Notification("[pelsabex] стенд выгрузки: прошу загрузку, земля {0}", w.BlockAccessor.GetChunkAtBlockPos(ip) != null ? "есть" : "нет");
            api.WorldManager.LoadChunkColumnPriority(cx, cz, new ChunkLoadOptions
            {
                OnLoaded = () => OnMainThread(() => AfterLoad(0))
            });
        }
    }
}
