/*
 * Builds test stands out of blocks near the world spawn, hires three warriors and walks them over
 * each stand through their normal AI tasks, then turns the recorded tracks into pass/fail checks
 * in the server log. Hook waits for the world to be ready, Load keeps the surrounding chunk
 * columns loaded, and Run fills the shared static state before calling the stands one after
 * another. Each stand builds its own area with Area and Fill, then drives the warrior with Place,
 * Patrol and Leg. Sim advances the entities tick by tick and records metrics into a Tr. A Ctr
 * records how much the shared planner and duty counters changed over the same span.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Essentials;

namespace PelsaBex
{
    // Самопроверка маршрутов: у точки появления строятся стенды, ратники ходят по ним через
    // обычные AI-задания, а трассы проверяются на падения, удары головой, остановки,
    // развороты, плавание и число запросов пути. Итоги — да/нет в журнал.
    internal static class SelfTestRoutes
    {
        /// <summary>
        /// Set by Hook; the remaining fields are filled in Run before any stand runs, and every
        /// helper below reads them.
        /// </summary>
        static ICoreServerAPI api;
        static IWorldAccessor w;
        static IBlockAccessor ba;
        /// <summary>
        /// Check adds failing check descriptions here and counts passing checks in ok. Done reports
        /// both.
        /// </summary>
        static readonly List<string> fails = new List<string>();
        static int ok;
        /// <summary>
        /// Collects one line per Report call so Run can log all stand results together at the end.
        /// </summary>
        static readonly StringBuilder summary = new StringBuilder();
        /// <summary>
        /// Ground origin for all stands: the spawn column one block above the terrain height there.
        /// Area offsets are relative to it.
        /// </summary>
        static BlockPos basePos;
        static Block stone, slabDown, slabUp, fence, water, door;
        /// <summary>
        /// The entity partitioning system and its non-public OnServerTick, found by reflection.
        /// TickAll calls it so that lookups of nearby entities stay current while the test ticks
        /// entities by hand.
        /// </summary>
        static EntityPartitioning partSys;
        static System.Reflection.MethodInfo partTick;

        /// <summary>
        /// The self-test starts 3 seconds after the WorldReady phase, by way of a one-shot
        /// callback.
        /// </summary>
        public static void Hook(ICoreServerAPI sapi)
        {
            api = sapi;
            api.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, delegate
            {
                api.Event.RegisterCallback(delegate { Load(); }, 3000);
            });
        }

        /// <summary>
        /// Records one result: a pass increments ok and a failure stores its text. Both are logged
        /// with a yes/no marker.
        /// </summary>
        static void Check(bool cond, string what)
        {
            if (cond) ok++; else fails.Add(what);
            api.Logger.Notification("[pelsabex] самопроверка: {0} — {1}", cond ? "да" : "НЕТ", what);
        }
        static void Log(string m) { api.Logger.Notification("[pelsabex] маршруты2 " + m); }

        // --- загрузка карты ---

        static void Load()
        {
            // The chunk columns that cover offsets −24..+180 on X and Z around spawn are requested
            // with KeepLoaded. This range spans every stand, from the rest area at −21 to the far
            // route and the group stand. Run is queued only after the last OnLoaded callback.
            BlockPos sp = api.World.DefaultSpawnPosition.AsBlockPos;
            // чанки вокруг точки появления держатся загруженными, прогон идёт после загрузки всех
            const int cs = 32;
            List<Tuple<int, int>> bc = new List<Tuple<int, int>>();
            // Column indices are block coordinates divided by the 32-block column size. For
            // example, spawn X 512 gives columns 488/32 = 15 through 692/32 = 21, which is 7
            // columns per axis and 49 in total.
            for (int a = (sp.X - 24) / cs; a <= (sp.X + 180) / cs; a++)
                for (int z = (sp.Z - 24) / cs; z <= (sp.Z + 180) / cs; z++) bc.Add(Tuple.Create(a, z));
            int left = bc.Count;
            foreach (Tuple<int, int> c in bc)
                api.WorldManager.LoadChunkColumnPriority(c.Item1, c.Item2, new ChunkLoadOptions
                {
                    KeepLoaded = true,
                    OnLoaded = delegate
                    {
                        // Counts down once per loaded column. Only the callback that brings it to
                        // zero queues Run, and it queues Run on the main thread.
                        if (--left == 0)
                            api.Event.EnqueueMainThreadTask(delegate { Run(sp); }, "pelsabex-selftest-routes");
                    }
                });
        }

        // коробка земли и просторное пространство над ней
        static BlockPos Area(int ox, int oz, int sx, int sz, bool walls)
        {
            // Lays a stone floor under the ring from −1 to sx and −1 to sz, then clears 9 layers
            // above it. When walls is set, the outer ring becomes a 4-high stone wall. The
            // walkable interior is 0..sx−1 by 0..sz−1. Because everything is cleared first,
            // calling Area twice at the same offset rebuilds a fresh area.
            BlockPos o = basePos.AddCopy(ox, 0, oz);
            for (int x = -1; x <= sx; x++)
                for (int z = -1; z <= sz; z++)
                {
                    ba.SetBlock(stone.Id, o.AddCopy(x, -1, z));
                    bool edge = x == -1 || z == -1 || x == sx || z == sz;
                    for (int y = 0; y < 9; y++)
                        ba.SetBlock((walls && edge && y < 4) ? stone.Id : 0, o.AddCopy(x, y, z));
                }
            return o;
        }
        /// <summary>
        /// Fills an inclusive box relative to o. Each axis is ordered with Min and Max, so the
        /// corners may be given in either order. An id of 0 clears the box.
        /// </summary>
        static void Fill(BlockPos o, int x0, int y0, int z0, int x1, int y1, int z1, int id)
        {
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        ba.SetBlock(id, o.AddCopy(x, y, z));
        }
        /// <summary>
        /// Returns the first block in the "game" domain that matches f, or null. Blocks without a
        /// code are skipped.
        /// </summary>
        static Block Find(Func<Block, bool> f)
        {
            return w.Blocks.FirstOrDefault(b => b != null && b.Code != null && b.Code.Domain == "game" && f(b));
        }
        /// <summary>
        /// True only when the block has exactly one collision box that covers the full 1×1
        /// footprint and spans y1..y2 within 0.001. This tells a bottom slab (0..0.5) from a top
        /// slab (0.5..1).
        /// </summary>
        static bool OneBox(Block b, float y1, float y2)
        {
            Cuboidf[] bs = b.CollisionBoxes;
            return bs != null && bs.Length == 1
                && Math.Abs(bs[0].X1) < 1e-3 && Math.Abs(bs[0].Z1) < 1e-3
                && Math.Abs(bs[0].X2 - 1f) < 1e-3 && Math.Abs(bs[0].Z2 - 1f) < 1e-3
                && Math.Abs(bs[0].Y1 - y1) < 1e-3 && Math.Abs(bs[0].Y2 - y2) < 1e-3;
        }

        // один такт: разбиение сущностей, тик сущностей, их физика
        static void TickAll(int t, IEnumerable<Entity> es)
        {
            // The partition pass runs every 6th tick and is given 0.2 s, because 6 ticks of 1/30 s
            // add up to 0.2 s. If the reflection lookup failed, partTick is null and the pass is
            // skipped.
            if (t % 6 == 0) partTick?.Invoke(partSys, new object[] { 0.2f });
            Entity[] list = es.ToArray();
            // Every entity gets its game tick before any physics runs. This way all AI decisions
            // of one tick are made from the same positions.
            foreach (Entity e in list) e.OnGameTick(0.033333335f);
            foreach (Entity e in list)
            {
                EntityBehaviorControlledPhysics p = e.GetBehavior<EntityBehaviorControlledPhysics>();
                p?.OnPhysicsTick(0.033333335f);
                p?.AfterPhysicsTick(0.033333335f);
            }
        }

        // замер трасс: до `max` тактов по 1/30 с
        static int Sim(Tr[] ts, int max, Func<int, bool> done, BlockPos o, Func<Tr, bool> moving = null)
        {
            // Runs up to max ticks and updates every track after each one. Tr.Prev gives the path
            // length, air phases give drop height, jumps and head bumps, and the Seg/Win windows
            // give reversals and stalls. It returns the number of ticks simulated, including the
            // tick on which done returned true.
            int t = 0;
            for (; t < max; t++)
            {
                TickAll(t, ts.Select(x => x.E));
                foreach (Tr r in ts)
                {
                    EntitySubject e = r.E;
                    Vec3d p = e.Pos.XYZ;
                    r.Ticks++;
                    r.Len += p.DistanceTo(r.Prev);
                    r.Prev = p;
                    // An air phase is any tick that is neither on the ground nor swimming. It
                    // counts as a jump only if the first airborne tick already has an upward
                    // motion above 0.05.
                    if (!e.OnGround && !e.Swimming)
                    {
                        if (!r.Air) { r.Air = true; r.AirTop = p.Y; if (e.Pos.Motion.Y > 0.05) r.Jumps++; }
                        r.AirTop = Math.Max(r.AirTop, p.Y);
                        // A head bump is a vertical collision while the motion is not downward, so
                        // landing on a floor is never counted.
                        if (e.CollidedVertically && e.Pos.Motion.Y >= 0) r.Head++;
                    }
                    else if (r.Air)
                    {
                        r.Air = false;
                        // The drop is measured from the highest point of the air phase down to the
                        // landing height. A 1-block step down gives about 1.0. A fall from a
                        // 2-high ledge gives about 2.0, which fails the checks that use the 1.3
                        // limit.
                        r.MaxDrop = Math.Max(r.MaxDrop, r.AirTop - p.Y);
                    }
                    if (e.Swimming) r.Swim++;
                    if (e.CollidedHorizontally) r.CollH++;
                    // разворот: каждые полсекунды вектор прогресса сравнивается с прежним
                    if (t - r.SegT >= 15)
                    {
                        double dx = p.X - r.Seg.X, dz = p.Z - r.Seg.Z, len = Math.Sqrt(dx * dx + dz * dz);
                        // Shorter horizontal moves than 0.15 blocks are ignored and do not replace
                        // LastSeg, so small jitter is never compared with anything.
                        if (len > 0.15)
                        {
                            if (r.LastSeg != null)
                            {
                                double ll = Math.Sqrt(r.LastSeg.X * r.LastSeg.X + r.LastSeg.Z * r.LastSeg.Z);
                                // A reversal is a dot product below −0.3 times both lengths. That
                                // means an angle wider than about 107° between two half-second
                                // moves.
                                if (dx * r.LastSeg.X + dz * r.LastSeg.Z < -0.3 * len * ll) r.Rev++;
                            }
                            r.LastSeg = new Vec3d(dx, 0, dz);
                        }
                        r.Seg = p;
                        r.SegT = t;
                    }
                    // Every 90 ticks (3 s), the position is compared with the one from the
                    // previous window. A move of less than 0.3 blocks counts as one stall, but
                    // only while moving(r) holds. Leg uses this so that waiting at the goal is not
                    // counted.
                    if (t - r.WinT >= 90)
                    {
                        if (moving == null || moving(r))
                            if (p.DistanceTo(r.Win) < 0.3) r.Stalls++;
                        r.Win = p;
                        r.WinT = t;
                    }
                    // Every TraceEvery ticks, a trace entry is added with the time, the position
                    // relative to o, the ground/air flag, the wall flag, the entity status and a
                    // swimming mark.
                    if (t % TraceEvery == 0)
                        r.S.Append(string.Format(CultureInfo.InvariantCulture, "[{0:0.0}] {1:0.00} {2:0.00} {3:0.00} {4}{5} {6}{7} | ",
                            t / 30.0, p.X - o.X, p.Y - o.Y, p.Z - o.Z,
                            e.OnGround ? "g" : "a", e.CollidedHorizontally ? "h" : "",
                            e.Status, e.Swimming ? " плыл" : ""));
                }
                if (done(t)) { t++; break; }
                // Pauses 33 ms per tick, so a run also takes roughly its simulated time in real
                // time.
                Thread.Sleep(33);
            }
            return t;
        }

        /// <summary>
        /// Returns the first AiTaskDuty in the entity's task manager, or null when the entity has
        /// no task AI.
        /// </summary>
        static AiTaskDuty Duty(EntitySubject e)
        {
            EntityBehaviorTaskAI ai = e.GetBehavior<EntityBehaviorTaskAI>();
            AiTaskManager tm = ai?.TaskManager;
            return tm == null ? null : tm.AllTasks.OfType<AiTaskDuty>().FirstOrDefault();
        }
        /// <summary>
        /// Resets the warrior before a stand. It stops all AI tasks, clears the duty task's test
        /// state and the path traverser, then teleports the warrior with zero motion and an empty
        /// trail. LastFightMs is moved far into the past, and the state is set to Active.
        /// </summary>
        static void Place(EntitySubject e, Vec3d at)
        {
            EntityBehaviorTaskAI ai = e.GetBehavior<EntityBehaviorTaskAI>();
            ai?.TaskManager?.StopTasks();
            Duty(e)?.TestReset();
            ai?.PathTraverser?.Stop();
            e.Pos.SetPos(at);
            e.Pos.Motion.Set(0, 0, 0);
            e.Trail.Clear();
            e.LastFightMs = -100000;
            e.State = EnumEntityState.Active;
        }
        /// <summary>
        /// Copies the points so the stand's own positions are not shared, and gives every point the
        /// same wait. Index 1 with direction 1 sends the warrior toward the second point first.
        /// </summary>
        static void Patrol(EntitySubject e, int wait, params BlockPos[] pts)
        {
            e.Points = pts.Select(p => p.Copy()).ToList();
            e.PointWaits = pts.Select(delegate (BlockPos _) { return wait; }).ToArray();
            e.Mode = "patrol";
            e.PatrolIndex = 1;
            e.PatrolDir = 1;
        }
        // геометрия цели: центр клетки, как в игре
        static Vec3d C(BlockPos p) { return p.ToVec3d().Add(0.5, 0, 0.5); }
        /// <summary>
        /// Arrival uses the game's own RouteLogic.Arrived with the cell centre, the radius r and
        /// 0.9. The default radius is 1.6 blocks.
        /// </summary>
        static bool At(Entity e, BlockPos p, double r = 1.6)
        {
            return RouteLogic.Arrived(e.Pos.XYZ, C(p), r, 0.9);
        }
        // ванильный A* с обычным и глубоким пределом узлов — для сравнения в журнале
        static string Cost(EntitySubject e, BlockPos a, BlockPos b)
        {
            // Only for the log: runs the vanilla path search twice between the same points, with
            // node limits 4000 and 12000. The collision box is raised to 1.95 above its bottom,
            // and the step height comes from the physics behavior or defaults to 1. NodesChecked
            // is read right after each call, so every entry shows its own search.
            PathfindSystem ps = api.ModLoader.GetModSystem<PathfindSystem>();
            Cuboidf cb = e.CollisionBox.Clone();
            cb.Y2 = cb.Y1 + PathPlanner.BodyHeight;
            float sh = e.GetBehavior<EntityBehaviorControlledPhysics>()?.StepHeight ?? 1f;
            StringBuilder sb = new StringBuilder("A*: ");
            foreach (int lim in new[] { PathPlanner.DepthNormal, PathPlanner.DepthDeep })
            {
                Stopwatch sw = Stopwatch.StartNew();
                List<Vec3d> waypoints = ps.FindPathAsWaypoints(a, b, -1, 1, sh, cb, lim, 0, EnumAICreatureType.Humanoid);
                sw.Stop();
                sb.Append($"{(lim == PathPlanner.DepthNormal ? "обычный" : "глубокий")} {ps.astar.NodesChecked} узлов {sw.Elapsed.TotalMilliseconds:0.0} мс путь {(waypoints == null ? "нет" : waypoints.Count.ToString())}; ");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Logs one summary line with every track's stats, the counter deltas and the path requests
        /// per minute. For example, 12 requests over 40 s give 12·60/40 = 18.0. Runs shorter than 1
        /// s are divided by 1. Each track's full trace follows on its own line.
        /// </summary>
        static void Report(string stand, Ctr c, double seconds, params Tr[] ts)
        {
            string line = $"«{stand}» {seconds:0} с: "
                + string.Join(" | ", ts.Select(t => t.Stats()))
                + "; " + c + $", поисков в минуту {c.Req * 60 / Math.Max(1.0, seconds):0.0}";
            Log(line);
            foreach (Tr t in ts) Log($"«{stand}» трасса {t.N}: {t.S}");
            summary.AppendLine(line);
        }

        // --- общий прогон ---

        static void Run(BlockPos sp)
        {
            try
            {
                w = api.World;
                ba = w.BlockAccessor;
                // Sets up all shared state before any stand is built. An exception anywhere in the
                // run is logged as an error, and Done is then not called.
                int baseY = ba.GetTerrainMapheightAt(sp) + 1;
                basePos = new BlockPos(sp.X, baseY, sp.Z);
                stone = w.GetBlock(new AssetLocation("game:rock-granite"));
                slabDown = Find(b => b.Code.Path.Contains("slab") && OneBox(b, 0f, 0.5f));
                slabUp = Find(b => b.Code.Path.Contains("slab") && OneBox(b, 0.5f, 1f));
                // The east–west fence variant is preferred, because the fence stand lays its row
                // along X. Otherwise any wooden fence is used.
                fence = Find(b => b.Code.Path.StartsWith("woodenfence-") && b.Code.Path.Contains("-ew-")) ?? Find(b => b.Code.Path.StartsWith("woodenfence-"));
                water = w.GetBlock(new AssetLocation("game:water-still-7"));
                // дверь сдвоенная: берём нижнюю половину ванильного образца
                door = w.GetBlock(new AssetLocation("game:door-plank-north-down-closed-left")) ?? Find(b => b is BlockBaseDoor && b.Code.Path.Contains("-down-closed-"));
                Log($"блоки: плита {slabDown?.Code} / {slabUp?.Code}, забор {fence?.Code} {Boxes(fence?.CollisionBoxes)}, вода {water?.Code}, дверь {door?.Code}");
                // The door is left out of this check on purpose; StandDoor reports a missing door
                // itself.
                Check(stone != null && slabDown != null && slabUp != null && fence != null && water != null,
                    "маршруты2: нашлись камень, плиты, забор, вода");

                partSys = api.ModLoader.GetModSystem<EntityPartitioning>();
                // Non-public lookup. A null result only disables the partition pass in TickAll.
                partTick = typeof(EntityPartitioning).GetMethod("OnServerTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // три ратника с балансом 100000, кровати в одной коробке
                List<EntitySubject> men = new List<EntitySubject>();
                // Builds the rest area at (−20, −20) with three warrior beds placed 4 blocks
                // apart. Each bed is hired and its record gets a balance of 100000. The warrior
                // entity is collected only when both the bed and its record resolve.
                BlockPos rest = Area(-20, -20, 14, 6, false);
                for (int i = 0; i < 3; i++)
                {
                    BlockPos p = rest.AddCopy(2 + i * 4, 0, 2);
                    Block b = w.GetBlock(new AssetLocation("pelsabex", "bed-warrior-north"));
                    ba.SetBlock(b.Id, p);
                    BESubjectBed bed = ba.GetBlockEntity(p) as BESubjectBed;
                    if (bed == null) continue;
                    bed.Role = "warrior";
                    bed.Hire("selftest-routes", "Маршруты", null);
                    SubjectRecord rec = Registry.Get(bed.Uid);
                    if (rec != null) rec.Balance = 100000;
                    if (rec is SubjectRecord nr && w.GetEntityById(nr.EntityId) is EntitySubject e) men.Add(e);
                }
                Check(men.Count == 3, "маршруты2: наняты три ратника");
                // If fewer than three warriors resolve, no stand runs and only the totals are
                // reported.
                if (men.Count < 3) { Done(); return; }
                EntitySubject lead = men[0];

                // настройки прогона из переменных окружения
                double wj;
                // The overrides are applied only when the variable parses. LH_SUBJECTS_WATERJUMP
                // is read with the invariant culture. LH_SUBJECTS_ROUTES_TRACE must be a positive
                // integer. The debug flag is on only for the exact value "1".
                if (double.TryParse(Environment.GetEnvironmentVariable("LH_SUBJECTS_WATERJUMP") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out wj))
                    Ground.WaterJump = wj;
                int n;
                if (int.TryParse(Environment.GetEnvironmentVariable("LH_SUBJECTS_ROUTES_TRACE") ?? "", out n) && n > 0)
                    TraceEvery = n;
                PathPlanner.DebugLog = Environment.GetEnvironmentVariable("LH_SUBJECTS_ROUTES_DEBUG") == "1";

                // только часть испытаний: LH_SUBJECTS_ROUTES_ONLY=stairs,door
                string only = Environment.GetEnvironmentVariable("LH_SUBJECTS_ROUTES_ONLY");
                // An unset or empty filter runs every stand. Otherwise the list is split on commas
                // and each entry is compared exactly, with no trimming, against the stand keys
                // below.
                bool Want(string q) { return string.IsNullOrEmpty(only) || only.Split(',').Contains(q); }
                // The stands run one after another on the same lead warrior. Each one places and
                // resets him itself. Only the group stand uses all three warriors.
                if (Want("stairs")) StandStairs(lead);
                if (Want("slabs")) StandSlabStairs(lead);
                if (Want("ceiling")) StandCeiling(lead);
                if (Want("fence")) StandFence(lead);
                if (Want("diag")) StandDiagonal(lead);
                if (Want("water")) StandWater(lead);
                if (Want("zigzag")) StandZigzag(lead);
                if (Want("door")) StandDoor(lead);
                if (Want("far")) StandFar(lead);
                if (Want("group")) StandGroup(men);
                if (Want("post")) StandPost(lead);

                Log("итог:\n" + summary?.ToString());
                Done();
            }
            catch (Exception ex)
            {
                api.Logger.Error("[pelsabex] самопроверка: ошибка {0}", ex);
            }
        }

        /// <summary>
        /// Formats collision boxes as [x1,y1,z1..x2,y2,z2] for the log, or "-" when the array is
        /// null.
        /// </summary>
        static string Boxes(Cuboidf[] bs)
        {
            return bs == null ? "-" : string.Join(" ", bs.Select(b => string.Format("[{0:0.##},{1:0.##},{2:0.##}..{3:0.##},{4:0.##},{5:0.##}]", b.X1, b.Y1, b.Z1, b.X2, b.Y2, b.Z2)));
        }
        /// <summary>
        /// Logs the final pass and fail counts and the text of every failing check.
        /// </summary>
        static void Done()
        {
            api.Logger.Notification("[pelsabex] самопроверка: готово — да {0}, нет {1}{2}", ok, fails.Count,
                fails.Count == 0 ? "" : ": " + string.Join("; ", fails));
        }

        // цикл: туда, разворот, назад; возвращает доехал ли
        static bool Leg(string name, EntitySubject e, BlockPos o,
            BlockPos a, BlockPos b, int maxS, bool back,
            out Tr tr, out Ctr c)
        {
            // The forward trip starts at the centre of a and patrols a↔b. The done callback
            // records the first tick at which the warrior arrives at b and ends 15 ticks later.
            // For example, reaching b at tick 300 ends the run after tick 316, which is 317 ticks
            // or about 10.6 s. Stalls count only before arrival.
            Place(e, C(a));
            Patrol(e, 600, a, b);
            Tr tf = tr = new Tr(e, "туда");
            c = new Ctr();
            int t = Sim(new[] { tf }, maxS * 30,
                delegate (int k)
                {
                    if (tf.Reached < 0 && At(e, b)) tf.Reached = k;
                    return tf.Reached >= 0 && k > tf.Reached + 15;
                }, o, delegate (Tr x) { return x.Reached < 0; });
            bool gone = tf.Reached >= 0;
            Report(name, c, t / 30.0, tf);
            if (!back) return gone;
            // Index 0 turns the patrol back toward a. A new track and a fresh counter snapshot
            // cover the return on its own.
            e.PatrolIndex = 0;
            Tr tb = new Tr(e, "назад");
            Ctr c2 = new Ctr();
            t = Sim(new[] { tb }, maxS * 30,
                delegate (int k)
                {
                    if (tb.Reached < 0 && At(e, a)) tb.Reached = k;
                    return tb.Reached >= 0 && k > tb.Reached + 15;
                }, o, delegate (Tr x) { return x.Reached < 0; });
            Report(name + " (назад)", c2, t / 30.0, tb);
            // The out track becomes the worse of the two trips: the return replaces it if it
            // dropped further, bumped its head more or did not arrive. The out counter c covers
            // only the forward trip. The result is true only if both trips arrived.
            if (tb.MaxDrop > tf.MaxDrop || tb.Reached < 0 || tb.Head > tf.Head) tr = tb;
            return gone && tb.Reached >= 0;
        }

        // открытая лестница в шесть ступеней с поворотом на площадку: вверх и назад
        static void StandStairs(EntitySubject e)
        {
            BlockPos o = Area(0, 0, 16, 16, false);
            int s = stone.Id;
            // Each triple is x, z, height. It builds a stone column whose top is at that height.
            // The steps rise 1..4 along X at z 5, then turn and rise 5..6 along Z at x 6.
            foreach (int[] st in new[] { new[] { 3, 5, 1 }, new[] { 4, 5, 2 }, new[] { 5, 5, 3 }, new[] { 6, 5, 4 }, new[] { 6, 6, 5 }, new[] { 6, 7, 6 } })
                Fill(o, st[0], 0, st[1], st[0], st[2] - 1, st[1], s);
            // A landing with its top at 6, joined to the last step. The goal (6,6,9) stands on it.
            Fill(o, 5, 0, 8, 7, 5, 10, s);
            Tr tr;
            bool gone = Leg("открытая лестница с поворотом", e, o, o.AddCopy(0, 0, 5), o.AddCopy(6, 6, 9), 45, true, out tr, out Ctr _);
            Log("«открытая лестница» " + Cost(e, o.AddCopy(0, 0, 5), o.AddCopy(6, 6, 9)));
            Check(gone, "маршруты2: открытая лестница с поворотом — вверх и вниз дошёл");
            Check(tr.MaxDrop < 1.3, $"маршруты2: открытая лестница — не падал с края (падение макс {tr.MaxDrop:0.00})");
        }

        // пологая лестница: каждая ступень на полблока выше, нижние плиты через одну
        static void StandSlabStairs(EntitySubject e)
        {
            // Step i sits at x = 3+i and is 3 wide (z 4..6). It has stone up to high = (i+1)/2,
            // plus a bottom slab on even steps. This gives tops of 0.5, 1, 1.5, 2, 2.5 and 3. The
            // platform from x 9 to 12, top at 3, carries the goal.
            BlockPos o = Area(40, 0, 16, 16, false);
            int s = stone.Id;
            for (int i = 0; i < 6; i++)
            {
                int x = 3 + i, high = (i + 1) / 2;
                bool bottom = i % 2 == 0;
                for (int z = 4; z <= 6; z++)
                {
                    if (high > 0) Fill(o, x, 0, z, x, high - 1, z, s);
                    if (bottom) ba.SetBlock(slabDown.Id, o.AddCopy(x, high, z));
                }
            }
            Fill(o, 9, 0, 3, 12, 2, 7, s);
            Tr tr;
            bool gone = Leg("лестница из плит", e, o, o.AddCopy(0, 0, 5), o.AddCopy(11, 3, 5), 40, true, out tr, out Ctr _);
            Log("«лестница из плит» " + Cost(e, o.AddCopy(0, 0, 5), o.AddCopy(11, 3, 5)));
            Check(gone, "маршруты2: лестница из плит — вверх и вниз дошёл");
            Check(tr.Head == 0 && tr.MaxDrop < 1.3, $"маршруты2: лестница из плит — без ударов головой и падений (голова {tr.Head}, падение {tr.MaxDrop:0.00})");
        }

        // кольцевой коридор высотой 2: верхняя плита или пол из плит на прямом пути
        static void StandCeiling(EntitySubject e)
        {
            int s = stone.Id;
            foreach (bool bothHigh in new[] { false, true })
            {
                // Both variants solidify the area up to a height of 3. They then carve a 2-high
                // ring corridor: row z 4, column x 1, row z 12 and column x 14. The direct route
                // runs along row z 4 from x 1 to x 14.
                BlockPos o = Area(80, 0, 16, 16, true);
                Fill(o, 0, 0, 0, 15, 2, 15, s);
                Fill(o, 1, 0, 4, 14, 1, 4, 0);
                Fill(o, 1, 0, 5, 1, 1, 12, 0);
                Fill(o, 1, 0, 12, 14, 1, 12, 0);
                Fill(o, 14, 0, 5, 14, 1, 12, 0);
                // The first variant hangs a top slab at (7,1,4), which leaves 1.5 of headroom in
                // that cell. The second raises the floor at x 6..9 with bottom slabs under the
                // 2-high ceiling.
                if (!bothHigh)
                    ba.SetBlock(slabUp.Id, o.AddCopy(7, 1, 4));
                else
                    for (int x = 6; x <= 9; x++) ba.SetBlock(slabDown.Id, o.AddCopy(x, 0, 4));
                string name = bothHigh ? "пол из плит под потолком 2" : "верхняя плита в коридоре высотой 2";
                bool gone = Leg(name, e, o, o.AddCopy(1, 0, 4), o.AddCopy(14, 0, 4), 50, false, out Tr tr, out Ctr _);
                Log("«" + name + "» " + Cost(e, o.AddCopy(1, 0, 4), o.AddCopy(14, 0, 4)));
                bool fine = gone && tr.Head == 0;
                Check(fine, $"маршруты2: {name} — обходит, головой не бьётся (дошёл {(gone ? "да" : "нет")}, голова {tr.Head}, ход {tr.Len:0} бл.)");
                // The direct route is 13 blocks. The way around the ring is 8 + 13 + 8 = 29, so a
                // path longer than 25 means the warrior went around.
                Check(tr.Len > 25, $"маршруты2: {name} — шёл обходом, а не под плитой (ход {tr.Len:0.0} бл.)");
            }
        }

        // забор поперёк коробки: с проёмом и без
        static void StandFence(EntitySubject e)
        {
            int s = stone.Id;
            foreach (bool gap in new[] { true, false })
            {
                // The fence row at z 8 spans the whole walled interior, x 0..15. The only way
                // through is the gap at x 13, and it exists only in the first variant.
                BlockPos o = Area(120, 0, 16, 16, true);
                for (int x = 0; x < 16; x++)
                    if (!gap || x != 13) ba.SetBlock(fence.Id, o.AddCopy(x, 0, 8));
                string name = gap ? "забор с проёмом" : "забор без проёма (заперт)";
                bool gone = Leg(name, e, o, o.AddCopy(3, 0, 3), o.AddCopy(3, 0, 13), gap ? 40 : 60, false, out Tr tr, out Ctr c);
                Log("«" + name + "» " + Cost(e, o.AddCopy(3, 0, 3), o.AddCopy(3, 0, 13)));
                if (gap) Check(gone, "маршруты2: забор — проходит в проём");
                else
                {
                    Check(!gone && tr.MaxDrop < 1.3, "маршруты2: забор без проёма — не перелезает");
                    // In the closed variant, Leg never arrives and runs the full 60 s. Req over
                    // that leg therefore counts the searches per minute.
                    Check(c.Req <= 20, "маршруты2: запертый за забором — поисков за минуту не больше 20 (" + c.Req + ", глубоких " + c.Deep + ")");
                }
            }
        }

        // диагональная стена: сплошная, со щелями лишь между углами, и с дырой
        static void StandDiagonal(EntitySubject e)
        {
            int s = stone.Id;
            foreach (bool hole in new[] { false, true })
            {
                BlockPos o = Area(0, 40, 16, 16, true);
                // Wall cells at (k, 15−k) are 3 high. Neighbouring cells touch only at their
                // corners, so the closed variant leaves diagonal gaps only. The start (2,2) and
                // goal (13,13) lie on opposite sides. The hole variant removes the cell at k = 11.
                for (int k = 0; k < 16; k++)
                    if (!hole || k != 11)
                        Fill(o, k, 0, 15 - k, k, 2, 15 - k, s);
                string name = hole ? "диагональная стена с дырой" : "щель по диагонали (заперт)";
                bool gone = Leg(name, e, o, o.AddCopy(2, 0, 2), o.AddCopy(13, 0, 13), hole ? 40 : 60, false, out Tr _, out Ctr c);
                Log("«" + name + "» " + Cost(e, o.AddCopy(2, 0, 2), o.AddCopy(13, 0, 13)));
                if (hole) Check(gone, "маршруты2: диагональная стена — проходит в дыру");
                else
                {
                    Check(!gone, "маршруты2: щель по диагонали — не протискивается (" + (gone ? "прошёл сквозь угол" : "не прошёл") + ")");
                    Check(c.Req <= 20, "маршруты2: запертый за щелью — поисков за минуту не больше 20 (" + c.Req + ", глубоких " + c.Deep + ")");
                }
            }
        }

        // река вровень с берегом и река с берегом выше воды
        static void StandWater(EntitySubject e)
        {
            int s = stone.Id;
            foreach (bool highbank in new[] { false, true })
            {
                BlockPos o = Area(40, 40, 16, 16, false);
                // дно, русло и вода в два слоя
                Fill(o, -13, -3, 7, 28, -3, 9, s);
                Fill(o, -13, -2, 7, 28, -1, 9, 0);
                for (int x = -13; x <= 28; x++)
                    for (int dy = -2; dy <= -1; dy++)
                        for (int z = 7; z <= 9; z++)
                            ba.SetBlock(water.Id, o.AddCopy(x, dy, z), 2);
                // The high bank adds a row of stone at y 0 on each side of the river. It also
                // widens that bank at x 4..6, where the crossing at x 5 runs.
                if (highbank)
                {
                    Fill(o, -13, 0, 6, 28, 0, 6, s);
                    Fill(o, -13, 0, 10, 28, 0, 10, s);
                    Fill(o, 4, 0, 5, 6, 0, 5, s);
                    Fill(o, 4, 0, 11, 6, 0, 11, s);
                }
                string name = highbank ? "река, берег выше воды" : "река вровень с берегом";
                Log($"«{name}» вода у ног на дне: {ba.GetBlock(o.AddCopy(5, -2, 8), 2).Code}, дно {ba.GetBlock(o.AddCopy(5, -3, 8)).Code}, мир y {o.Y}");
                // туда и назад через реку
                bool gone = Leg(name, e, o, o.AddCopy(5, 0, 2), o.AddCopy(5, 0, 14), 50, true, out Tr tr, out Ctr _);
                Log("«" + name + "» " + Cost(e, o.AddCopy(5, 0, 2), o.AddCopy(5, 0, 14)));
                Check(gone, $"маршруты2: {name} — переплыл туда и назад (плыл {tr.Swim / 30.0:0.0} с)");
                // точка на реке: место ищется на берегу
                if (!highbank)
                {
                    // Asks where the warrior should stand for a point in the river. The check
                    // expects that cell to be standable and not to have its head in liquid.
                    BlockPos land = Ground.StandNear(ba, o.AddCopy(5, -1, 8));
                    Check(!Ground.HeadInLiquid(ba, land) && Ground.Standable(ba, land), $"маршруты2: точка на реке — место на берегу ({land.X - o.X},{land.Y - o.Y},{land.Z - o.Z})");
                    // слуга ждёт в реке: должен держаться на плаву
                    Fill(o, 12, 0, 1, 14, 2, 3, s);
                    // The warrior starts at the river centre, 0.5 below the water cell, at
                    // relative y −1.5, and his patrol continues from the second point. The stone
                    // block filled just before, at x 12..14, holds that point.
                    Place(e, C(o.AddCopy(5, -1, 8)).Add(0, -0.5, 0));
                    Patrol(e, 600, o.AddCopy(5, 0, 2), o.AddCopy(13, 1, 2));
                    Tr tw = new Tr(e, "в реке");
                    Ctr ct = new Ctr();
                    double lowestY = double.MaxValue;
                    // Runs the full 450 ticks (15 s). From tick 60 on it keeps the lowest relative
                    // height. Staying above −1.9 means the warrior never sank to the floor at −2.
                    int n2 = Sim(new[] { tw }, 450, delegate (int k) { if (k > 60) lowestY = Math.Min(lowestY, e.Pos.Y - o.Y); return false; }, o);
                    Report("ждёт в реке", ct, n2 / 30.0, tw);
                    Check(lowestY > -1.9, $"маршруты2: ждёт в воде — держится на плаву (ниже всего {lowestY:0.00}, дно −2, плыл {tw.Swim / 30.0:0.0} с)");
                }
            }
        }

        // узкий зигзаг высотой 2, вырезанный в камне
        static void StandZigzag(EntitySubject e)
        {
            BlockPos o = Area(80, 40, 16, 16, true);
            int s = stone.Id;
            // Solid stone up to a height of 3, with six 2-high corridor segments carved out. Each
            // segment is one wide and turns at its ends.
            Fill(o, 0, 0, 0, 15, 2, 15, s);
            foreach (int[] r in new[] { new[] { 1, 1, 1, 5 }, new[] { 1, 5, 6, 5 }, new[] { 6, 5, 6, 10 }, new[] { 6, 10, 12, 10 }, new[] { 12, 10, 12, 14 }, new[] { 12, 14, 14, 14 } })
                Fill(o, r[0], 0, r[1], r[2], 1, r[3], 0);
            bool gone = Leg("узкий зигзаг", e, o, o.AddCopy(1, 0, 1), o.AddCopy(14, 0, 14), 40, true, out Tr tr, out Ctr _);
            Log("«узкий зигзаг» " + Cost(e, o.AddCopy(1, 0, 1), o.AddCopy(14, 0, 14)));
            // CollH is shown as a whole-number percentage of ticks spent touching a wall.
            Check(gone && tr.Stalls == 0, $"маршруты2: узкий зигзаг — туда и назад без остановок (стоял {tr.Stalls}, у стены {tr.CollH * 100 / Math.Max(1, tr.Ticks)}%)");
        }

        // дверь в стене: открытая — проходит; закрытая — открывает, проходит и закрывает за собой
        static void StandDoor(EntitySubject e)
        {
            if (door == null) { Check(false, "маршруты2: нет ванильной двери"); return; }
            foreach (bool open in new[] { true, false })
            {
                BlockPos o = Area(120, 40, 16, 16, true);
                // A 4-high wall at z 8 with a 2-high opening at x 8 that takes the door. The open
                // variant swaps "-closed-" for "-opened-" in the door code, and the upper half is
                // placed only if its code resolves.
                Fill(o, 0, 0, 8, 15, 3, 8, stone.Id);
                BlockPos dp = o.AddCopy(8, 0, 8);
                Fill(o, 8, 0, 8, 8, 1, 8, 0);
                Block d = open ? w.GetBlock(door.CodeWithPath(door.Code.Path.Replace("-closed-", "-opened-"))) : door;
                Block upper = w.GetBlock(d.CodeWithPath(d.Code.Path.Replace("-down-", "-up-")));
                ba.SetBlock(d.Id, dp);
                if (upper != null) ba.SetBlock(upper.Id, dp.UpCopy());
                Log($"дверь {d.Code}: коробки {Boxes(ba.GetBlock(dp).GetCollisionBoxes(ba, dp))}, над ней {ba.GetBlock(dp.UpCopy()).Code}");
                string name = open ? "открытая дверь" : "закрытая дверь";
                bool gone = Leg(name, e, o, o.AddCopy(8, 0, 3), o.AddCopy(8, 0, 13), open ? 40 : 60, false, out Tr tr, out Ctr c);
                Log("«" + name + "» " + Cost(e, o.AddCopy(8, 0, 3), o.AddCopy(8, 0, 13)));
                if (open)
                    Check(gone, "маршруты2: открытая дверь — проходит");
                else
                {
                    // даём время закрыть дверь
                    for (int t = 0; t < 120 && Doors.IsOpen(w, dp); t++) e.OnGameTick(0.033333335f);
                    Check(gone, $"маршруты2: закрытая дверь — открыл и прошёл (открыто {Doors.Opened}, путей сквозь дверь {RouteLogic.DoorPasses})");
                    Check(c.Stuck == 0, "маршруты2: закрытая дверь — в дверь не упирается (застрял " + c.Stuck + ")");
                    Check(!Doors.IsOpen(w, dp), $"маршруты2: дверь за собой закрыл (закрыто {Doors.Closed})");

                    // та же дверь под замком группы
                    StandDoorGroup(e, o, dp);
                }
            }
        }

        // дверь под замком группы: годится, только пока хозяин в группе
        static void StandDoorGroup(EntitySubject e, BlockPos o, BlockPos dp)
        {
            // Reaches into the reinforcement system through three non-public methods. If any
            // lookup fails, the stand fails its check and returns before changing anything.
            var rsys = w.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
            var mGet = typeof(ModSystemBlockReinforcement).GetMethod("getOrCreateReinforcmentsAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var mIdx = typeof(ModSystemBlockReinforcement).GetMethod("toLocalIndex", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(BlockPos) }, null);
            var mSave = typeof(ModSystemBlockReinforcement).GetMethod("SaveReinforcments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (rsys == null || mGet == null || mIdx == null || mSave == null) { Check(false, "маршруты2: замок на группу — нет доступа к укреплениям"); return; }
            string owner = e.OwnerUid;
            try
            {
                var dd = (Dictionary<int, BlockReinforcement>)mGet.Invoke(rsys, new object[] { dp });
                // Puts a locked reinforcement on the door cell with group 987654. The same id is
                // used in the membership hook and in Grant.
                dd[(int)mIdx.Invoke(rsys, new object[] { dp })] = new BlockReinforcement { Strength = 5, GroupUid = 987654, Locked = true, LockedByItemCode = "game:padlock-iron" };
                mSave.Invoke(rsys, new object[] { dd, dp });
                bool member = true;
                // The hook reports membership only for the owner and that group. It also stays
                // tied to the local member flag, which is cleared later to simulate the owner
                // leaving the group.
                DoorGroups.TestMember = (u, g) => member && u == owner && g == 987654;
                Check(Doors.Usable(w, dp, owner) == null, "маршруты2: замок на группу — без группы дверь не годится");
                DoorGroups.Grant(owner, 987654);
                Check(Doors.Usable(w, dp, owner) != null, "маршруты2: замок на группу — группа дана, дверь годится");
                Tr tr; Ctr c;
                // Walks from the far side back through the locked door, reversing the earlier
                // direction.
                Check(Leg("дверь группы", e, o, o.AddCopy(8, 0, 13), o.AddCopy(8, 0, 3), 60, false, out tr, out c),
                    "маршруты2: замок на группу — открыл и прошёл (застрял " + c.Stuck + ")");
                for (int t = 0; t < 120 && Doors.IsOpen(w, dp); t++) e.OnGameTick(0.033333335f);
                member = false;
                Check(Doors.Usable(w, dp, owner) == null, "маршруты2: замок на группу — хозяин вышел из группы, дверь снова заперта");
            }
            catch (Exception px) { Check(false, "маршруты2: замок на группу — " + px.Message); }
            finally
            {
                // Always runs: it removes the test hook, resets the door groups and clears the
                // reinforcement, even after a failed check or an exception.
                DoorGroups.TestMember = null;
                DoorGroups.Reset(w.Api as ICoreServerAPI);
                rsys.ClearReinforcement(dp);
            }
        }

        // путь в 78 бл.: из торца в торец мимо башни и через проём в стене
        static void StandFar(EntitySubject e)
        {
            // A long area, 86 by 14. A tower 5×5 and 8 high stands on the route. A 4-high wall at
            // x 55 runs across the full width and has a 2-high gap at z 12. The start and goal are
            // 78 blocks apart.
            BlockPos o = Area(0, 120, 86, 14, false);
            int s = stone.Id;
            // башня на пути: по карте рельефа её верх кажется землёй
            Fill(o, 31, 0, 4, 35, 7, 8, s);
            // стена поперёк пути с проёмом у края
            Fill(o, 55, 0, -1, 55, 3, 14, s);
            Fill(o, 55, 0, 12, 55, 1, 12, 0);
            // For the log only: compares where Ground.Surface puts the first leg on the tower
            // column with the raw terrain map height there.
            BlockPos landing = Ground.Surface(ba, o.X + 34, o.Z + 6, 0);
            Log($"«дальний путь» точка первого участка по карте рельефа: {(landing == null ? "нет" : $"{landing.X - o.X},{landing.Y - o.Y},{landing.Z - o.Z}")} (карта рельефа {ba.GetTerrainMapheightAt(o.AddCopy(34, 0, 6)) - o.Y + 1})");
            Tr tr;
            bool gone = Leg("дальний путь 78 бл.", e, o, o.AddCopy(2, 0, 6), o.AddCopy(80, 0, 6), 90, false, out tr, out Ctr c);
            Log("«дальний путь» " + Cost(e, o.AddCopy(2, 0, 6), o.AddCopy(80, 0, 6)));
            Check(gone, $"маршруты2: дальний путь 78 бл. мимо башни и через проём — дошёл (ход {tr.Len:0} бл., {c})");
        }

        // группа из трёх: ведомые идут за ведущим по лестнице, уступам и мосту
        static void StandGroup(List<EntitySubject> men)
        {
            BlockPos o = Area(40, 80, 30, 30, false);
            int s = stone.Id;
            // The course is three steps up with tops 1..3, then a ledge, a 1-wide bridge at z 4
            // and a second ledge, all with tops at 3. After that come steps down. Fill orders
            // reversed bounds, so the last step fills y −1..0 and has the same top (1) as the step
            // before it.
            for (int i = 0; i < 3; i++) Fill(o, 6 + i, 0, 4, 6 + i, i, 5, s);
            Fill(o, 9, 0, 2, 12, 2, 7, s);                         // уступ
            Fill(o, 13, 0, 4, 20, 2, 4, s);                        // мост
            Fill(o, 21, 0, 2, 24, 2, 7, s);                        // уступ
            for (int i = 0; i < 3; i++) Fill(o, 25 + i, 0, 4, 25 + i, 1 - i, 5, s);
            EntitySubject lead = men[0];
            // The three warriors start side by side at z 4, 5 and 6.
            for (int i = 0; i < men.Count; i++) Place(men[i], C(o.AddCopy(1, 0, 4 + i)));
            // собрать в группу вокруг ведущего
            SubjectRecord lr = Registry.Get(lead.Uid);
            // Any previous group is left first, so each Join starts clean. Only the first Join
            // error is kept for the check.
            if (lr.Group != null) SubjectsSystem.ApplyGroupChange(w, Registry.Leave(lr));
            string err = null;
            foreach (EntitySubject f in men.Skip(1))
            {
                SubjectRecord fr = Registry.Get(f.Uid);
                if (fr.Group != null) SubjectsSystem.ApplyGroupChange(w, Registry.Leave(fr));
                string e2 = Registry.Join(lr, fr, out List<SubjectRecord> ch);
                if (err == null) err = e2;
                SubjectsSystem.ApplyGroupChange(w, ch);
            }
            Check(err == null && men[1].IsFollower && men[2].IsFollower, "маршруты2: группа из трёх собрана (" + err + ")");

            Patrol(lead, 0, o.AddCopy(1, 0, 4), o.AddCopy(10, 3, 4), o.AddCopy(23, 3, 4), o.AddCopy(29, 0, 14));
            // The leader waits at both ends of the route and walks through the two middle points
            // without stopping.
            lead.PointWaits = new[] { 600, 0, 0, 600 };
            Tr[] trs = men.Select(delegate (EntitySubject m, int i) { return new Tr(m, i == 0 ? "ведущий" : "ведомый " + i); }).ToArray();
            Ctr c = new Ctr();
            BlockPos end = o.AddCopy(29, 0, 14);
            int done = -1;
            int t = Sim(trs, 75 * 30,
                delegate (int k)
                {
                    // The leader arrives by position. A follower counts as arrived only after the
                    // leader has, and only when it is within 5 blocks horizontally (25 = 5²) and
                    // within 1.2 blocks vertically. The run ends 90 ticks (3 s) after the last
                    // arrival.
                    if (trs[0].Reached < 0 && At(lead, end)) trs[0].Reached = k;
                    for (int j = 1; j < 3; j++)
                        if (trs[j].Reached < 0 && trs[0].Reached >= 0
                            && men[j].Pos.XYZ.HorizontalSquareDistanceTo(lead.Pos.XYZ) < 25
                            && Math.Abs(men[j].Pos.Y - lead.Pos.Y) < 1.2) trs[j].Reached = k;
                    if (done < 0 && trs.All(delegate (Tr x) { return x.Reached >= 0; })) done = k;
                    return done >= 0 && k > done + 90;
                }, o, delegate (Tr x) { return x.Reached < 0; });
            Report("группа из 3 по лестнице и мосту", c, t / 30.0, trs);
            for (int i = 1; i < 3; i++)
            {
                bool safe = trs[i].Reached >= 0 && trs[i].MaxDrop < 1.3;
                Check(safe, $"маршруты2: ведомый {i} дошёл за ведущим по лестнице и мосту, не падая (дошёл {(trs[i].Reached >= 0 ? "да" : "нет")}, падение {trs[i].MaxDrop:0.00})");
            }
            Check(trs.Skip(1).Sum(delegate (Tr x) { return x.Rev; }) <= 6, "маршруты2: ведомые не дёргаются (разворотов " + trs.Skip(1).Sum(delegate (Tr x) { return x.Rev; }) + ")");
            // The request limit is 3 searches per simulated second, one for each warrior. For
            // example, a 60 s run allows 180.
            Check(c.Req <= 3 * t / 30.0, $"маршруты2: группа — поисков не больше 1 в секунду на человека ({c.Req} за {t / 30.0:0} с)");
            // Takes the warriors out of the group and sends them home, so the next stand starts
            // from a single warrior.
            foreach (EntitySubject m in men)
            {
                SubjectRecord mr = Registry.Get(m.Uid);
                if (mr != null && mr.Group != null) SubjectsSystem.ApplyGroupChange(w, Registry.Leave(mr));
                m.Mode = "home";
            }
        }

        // пост на помосте: поднялся лестницей и стоит на месте; затем маршрут жезла по тем же местам без клеток в блоке и в воздухе
        static void StandPost(EntitySubject e)
        {
            BlockPos o = Area(80, 80, 16, 16, false);
            // A 6×6 platform with its top at 3. Steps with tops 1..3 at x 13, 12 and 11 on row z 8
            // lead up to its edge. The post at (7,3,7) is on top.
            Fill(o, 5, 0, 5, 10, 2, 10, stone.Id);
            for (int i = 0; i < 3; i++) Fill(o, 13 - i, 0, 8, 13 - i, i, 8, stone.Id);
            Place(e, C(o.AddCopy(7, 0, 2)));
            BlockPos post = o.AddCopy(7, 3, 7);
            e.SetPos("post", post);
            e.Mode = "stand";
            e.Points = new List<BlockPos>();
            // туда: на посту — ни шагу
            Tr tr = new Tr(e, "к посту");
            Ctr c = new Ctr();
            Vec3d stoodAt = null;
            double drift = 0;
            // The done callback marks arrival within 1.2. It takes a reference position 30 ticks
            // (1 s) after arrival and tracks the largest distance from it. The run ends 300 ticks
            // (10 s) after arrival.
            int d = Sim(new[] { tr }, 60 * 30,
                delegate (int k)
                {
                    if (tr.Reached < 0 && At(e, post, 1.2)) tr.Reached = k;
                    if (tr.Reached >= 0 && k == tr.Reached + 30) stoodAt = e.Pos.XYZ.Clone();
                    if (stoodAt != null) drift = Math.Max(drift, e.Pos.XYZ.DistanceTo(stoodAt));
                    return tr.Reached >= 0 && k > tr.Reached + 300;
                }, o, delegate (Tr x) { return x.Reached < 0; });
            Report("пост на помосте", c, d / 30.0, tr);
            bool stood = tr.Reached >= 0 && drift < 0.3 && tr.MaxDrop < 1.3;
            Check(stood, $"маршруты2: пост на помосте — поднялся лестницей и стоит на месте (дошёл {(tr.Reached >= 0 ? "да" : "нет")}, сдвиг на посту {drift:0.00})");
            // маршрут жезла: предпросмотр по трём точкам, разрывом считается скачок больше двух клеток
            e.Points = new List<BlockPos> { o.AddCopy(7, 0, 2), o.AddCopy(7, 3, 7), o.AddCopy(14, 0, 12) };
            e.PointWaits = new[] { 10, 10, 10 };
            RouteMsg r = RoutePreview.Compute(api, e, false, 15000);
            // Xyz is a flat list of x, y, z triples. Each cell is counted as inside a block if it
            // is not passable, or as in the air if it has no floor while the cell below is
            // passable. A break is a horizontal Manhattan jump of more than 2 cells from the
            // previous cell.
            int n = r.Xyz.Count / 3, inBlock = 0, inAir = 0, breaks = 0;
            BlockPos prev = null;
            for (int i = 0; i < n; i++)
            {
                BlockPos b = new BlockPos(r.Xyz[3 * i], r.Xyz[3 * i + 1], r.Xyz[3 * i + 2]);
                if (!Ground.Passable(ba, b)) inBlock++;
                else if (!Ground.Floor(ba, b) && Ground.Passable(ba, b.DownCopy())) inAir++;
                if (prev != null && Math.Abs(prev.X - b.X) + Math.Abs(prev.Z - b.Z) > 2) breaks++;
                prev = b;
            }
            Log($"«маршрут жезла» клеток {n}, в блоке {inBlock}, в воздухе {inAir}, разрывов {breaks}, отрезков {r.LegEnd.Count}, без пути {r.Failed.Count}");
            Check(r.Done && r.Failed.Count == 0 && inBlock == 0 && inAir == 0,
                $"маршруты2: маршрут жезла по помосту — все отрезки, ни клетки в блоке и в воздухе (в блоке {inBlock}, в воздухе {inAir}, без пути {r.Failed.Count})");
            e.Mode = "home";
        }
        /// <summary>
        /// Trace interval in ticks. The default of 30 writes one trace entry per simulated second.
        /// </summary>
        static int TraceEvery = 30;
        /// <summary>
        /// Metrics for one entity over one Sim run. Reached is −1 until a done callback sets the
        /// arrival tick. LastSeg stays null until the first move long enough to compare.
        /// </summary>
        sealed class Tr
        {
            public EntitySubject E;
            public string N;
            public readonly StringBuilder S = new StringBuilder();
            public Vec3d Prev, Win, Seg, LastSeg;
            public int WinT, SegT;
            public int Reached = -1;
            public double Len, MaxDrop, AirTop;
            public bool Air;
            public int Stalls, Rev, Head, Swim, CollH, Ticks, Jumps;
            /// <summary>
            /// Prev, Win and Seg all start at one shared copy of the start position. Sim later
            /// replaces each of them with a new position object.
            /// </summary>
            public Tr(EntitySubject e, string n) { E = e; N = n; Prev = Win = Seg = e.Pos.XYZ.Clone(); }
            public string Stats()
            {
                return $"{N}: дошёл {(Reached < 0 ? "нет" : (Reached / 30.0).ToString("0.0") + " с")}, ход {Len:0.0} бл., падение макс {MaxDrop:0.00}, "
                    + $"голова {Head}, стоял {Stalls}×3 с, разворотов {Rev}, у стены {CollH * 100 / Math.Max(1, Ticks)}%, плыл {Swim / 30.0:0.0} с, подскоков {Jumps}";
            }
        }
        /// <summary>
        /// Snapshots the static planner and duty counters when it is constructed. Every property
        /// and ToString report the growth since then. The counters are global, so the figures
        /// include every entity ticked during that time.
        /// </summary>
        sealed class Ctr
        {
            readonly int wex, pan, fall2, req, deep, tall, def, stuck, nopath, tmo, trail, rej;
            public Ctr()
            {
                wex = AiTaskDuty.WaterExits; pan = PathPlanner.RejectedPanel; fall2 = PathPlanner.FallFallbacks;
                req = PathPlanner.Requests; deep = PathPlanner.DeepRequests; tall = PathPlanner.TallFallbacks; def = PathPlanner.Deferred;
                stuck = AiTaskDuty.StuckCount; nopath = AiTaskDuty.NoPathCount; tmo = AiTaskDuty.PlanTimeouts; trail = AiTaskDuty.TrailWalks;
                rej = PathPlanner.RejectedHeadroom;
            }
            public int Req { get { return PathPlanner.Requests - req; } }
            public int Deep { get { return PathPlanner.DeepRequests - deep; } }
            public int Stuck { get { return AiTaskDuty.StuckCount - stuck; } }
            public int NoPath { get { return AiTaskDuty.NoPathCount - nopath; } }
            public int Trail { get { return AiTaskDuty.TrailWalks - trail; } }
            public override string ToString()
            {
                return $"поисков {Req} (глубоких {Deep}, высоким телом {PathPlanner.TallFallbacks - tall}, с падением 2 {PathPlanner.FallFallbacks - fall2}, отложено {PathPlanner.Deferred - def}, "
                    + $"навес {PathPlanner.RejectedHeadroom - rej}, сквозь панель {PathPlanner.RejectedPanel - pan}), застрял {Stuck}, нет пути {NoPath}, таймаутов {AiTaskDuty.PlanTimeouts - tmo}, по следу {Trail}, из воды {AiTaskDuty.WaterExits - wex}";
            }
        }
    }
}
