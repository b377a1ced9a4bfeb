/*
 * Runs a two-phase test of hired people, driven by the LH_SUBJECTS_LIFETEST environment variable.
 * Phase 1 and phase 2 do not run their checks directly; they fill a queue of named steps. Pump
 * then works through that queue on timer callbacks, and each step waits for its readiness
 * condition before its action runs. Check tallies results into the shared ok counter and fails
 * list, and Finish reports them once. Phase 1 stores a Saved record in the save game under DataKey
 * and shuts the server down, and phase 2 reads that record back to find the same people, beds and
 * positions after the restart.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex
{
    /// <summary>
    /// Пошаговый тест жизни и уходов в два запуска.
    /// Фаза 1 нанимает людей, увольняет, убивает и уводит их в выгружаемые чанки, затем
    /// сохраняет мир и останавливает сервер. Фаза 2 после перезапуска смотрит, что всё
    /// досталось с диска: реестр, койки, время, отложенные сообщения.
    /// Запускается переменной среды LH_SUBJECTS_LIFETEST=1 (фаза 1) и =2 (фаза 2).
    /// </summary>
    public static class LifeTest
    {
        /// <summary>
        /// Server API held for the whole run; it is null unless Hook saw phase "1" or "2", so
        /// nothing else here may run without Hook.
        /// </summary>
        private static ICoreServerAPI api;
        /// <summary>
        /// Raw value of the environment variable: "1" or "2" once Hook accepts it, and used by
        /// Finish to decide on shutdown.
        /// </summary>
        private static string phase;
        /// <summary>
        /// Number of passed checks; failed ones are kept by text in fails so Finish can list them.
        /// </summary>
        private static int ok;
        private static readonly List<string> fails = new List<string>();
        /// <summary>
        /// Owner uid given to every hire, so per-owner counts and notices cover only people this
        /// test created.
        /// </summary>
        private const string Owner = "life-owner";
        /// <summary>
        /// Save-game key for the Saved record, also passed as the task code when Start queues its
        /// main-thread task.
        /// </summary>
        private const string DataKey = "pelsabex-lifetest";

        /// <summary>
        /// Entry point: does nothing unless the variable is "1" or "2", otherwise schedules Start
        /// 3000 ms after the world reaches WorldReady.
        /// </summary>
        public static void Hook(ICoreServerAPI sapi)
        {
            phase = System.Environment.GetEnvironmentVariable("LH_SUBJECTS_LIFETEST");
            if (phase != "1" && phase != "2") return;
            api = sapi;
            // The extra 3000 ms delay sits on top of WorldReady before any chunk is requested.
            api.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, () =>
                api.Event.RegisterCallback(_ => Start(), 3000));
        }

        // ---------- проверки и ход по очереди ----------

        private static void Check(bool cond, string what)
        {
            // Every check is logged, passing or not, so the server log shows the full run in
            // order.
            if (cond) ok++; else fails.Add(what);
            api.Logger.Notification("[pelsabex] жизнь: {0} — {1}", cond ? "да" : "НЕТ", what);
        }

        private static void Log(string s, params object[] a)
            => api.Logger.Notification("[pelsabex] жизнь: " + s, a);

        /// <summary>
        /// One queued unit of work: Act runs only after Ready returns true, and Pump fails the run
        /// if that takes longer than TimeoutMs.
        /// </summary>
        private sealed class Step
        {
            public string Name;
            public System.Func<bool> Ready;
            public System.Action Act;
            public int TimeoutMs;
        }

        /// <summary>
        /// FIFO of pending steps; phases only enqueue, and only Pump dequeues or clears.
        /// </summary>
        private static readonly Queue<Step> steps = new Queue<Step>();
        /// <summary>
        /// Time when the head step was first polled, or -1 when no step is being timed; Pump resets
        /// it after each step.
        /// </summary>
        private static long stepStart = -1;

        /// <summary>
        /// Immediate step: Ready is always true, so its TimeoutMs of 0 is never reached.
        /// </summary>
        private static void Then(string name, System.Action act)
            => steps.Enqueue(new Step { Name = name, Ready = () => true, Act = act });

        /// <summary>Ждать, пока условие истинно, и только тогда выполнить действие.</summary>
        private static void When(string name, System.Func<bool> ready, System.Action act, int timeoutMs = 120000)
            => steps.Enqueue(new Step { Name = name, Ready = ready, Act = act, TimeoutMs = timeoutMs });

        /// <summary>Ждать указанное время (реальное).</summary>
        private static void Wait(string name, int ms)
        {
            // Shared by the closure below; the deadline is fixed on the first poll, not when the
            // step is queued, so the wait starts after all earlier steps have finished.
            long until = -1;
            steps.Enqueue(new Step { Name = name, Ready = () =>
            {
                // Example: with ms = 4000 and a first poll at 10000 ms, Ready turns true at 14000
                // ms or later; the timeout of ms + 60000 leaves slack for slow ticks.
                if (until < 0) until = api.World.ElapsedMilliseconds + ms;
                return api.World.ElapsedMilliseconds >= until;
            }, Act = () => { }, TimeoutMs = ms + 60000 });
        }

        /// <summary>
        /// Scheduler tick: runs every ready step in a row within one call, and when it reaches a
        /// step that is not ready it re-arms itself for 250 ms later.
        /// </summary>
        private static void Pump(float _)
        {
            try
            {
                // Several immediate steps run back to back in one tick; control only goes back to
                // the game when a step waits.
                while (steps.Count > 0)
                {
                    var st = steps.Peek();
                    // The timer starts on the first poll of the step, so time spent in earlier
                    // steps is not charged against its timeout.
                    if (stepStart < 0) stepStart = api.World.ElapsedMilliseconds;
                    if (!st.Ready())
                    {
                        // A timeout is recorded as a failed check; the rest of the queue is
                        // dropped, because later steps depend on this one.
                        if (api.World.ElapsedMilliseconds - stepStart > st.TimeoutMs)
                        {
                            Check(false, "таймаут: " + st.Name);
                            steps.Clear();
                            Finish();
                            return;
                        }
                        // Re-arming happens only on this path; when the queue empties or Finish is
                        // called, no further Pump is scheduled.
                        api.Event.RegisterCallback(Pump, 250);
                        return;
                    }
                    // The step is dequeued before Act runs, so a step whose Act throws is not
                    // retried.
                    steps.Dequeue();
                    Log("шаг «{0}» ({1} мс)", st.Name, api.World.ElapsedMilliseconds - stepStart);
                    // Reset before Act so the next step measures its own wait from its first poll.
                    stepStart = -1;
                    st.Act();
                }
            }
            catch (System.Exception e)
            {
                // Any exception from Ready or Act, such as a null person from a failed hire, ends
                // the run as one failed check.
                api.Logger.Error("[pelsabex] жизнь: ошибка {0}", e);
                Check(false, "исключение: " + e.Message);
                steps.Clear();
                Finish();
            }
        }

        private static bool finished;
        /// <summary>
        /// Report and end of a phase; the finished flag ensures the summary and the shutdown happen
        /// once, even if a timeout and an exception both lead here.
        /// </summary>
        private static void Finish()
        {
            if (finished) return;
            finished = true;
            Log("фаза {0} готово — да {1}, нет {2}{3}", phase, ok, fails.Count,
                fails.Count > 0 ? ": " + string.Join("; ", fails) : "");
            // Only phase 1 stops the server, after a 500 ms delay; phase 2 leaves the server
            // running after its report.
            if (phase == "1")
            {
                // сохранение и остановка, чтобы фаза 2 шла с нового процесса
                api.Event.RegisterCallback(_ =>
                {
                    Log("останавливаю сервер с сохранением");
                    api.Server.ShutDown();
                }, 500);
            }
        }

        // ---------- столбцы чанков ----------

        private static void Keep(int cx, int cz)
            => api.WorldManager.LoadChunkColumnPriority(cx, cz, new ChunkLoadOptions { KeepLoaded = true });

        /// <summary>
        /// Removes a column from the force-loaded list so the server may unload it; throws if the
        /// method cannot be found, which Pump then turns into a failed check.
        /// </summary>
        private static void Release(int cx, int cz)
        {
            // Публичного метода нет — ServerMain.RemoveChunkColumnFromForceLoadedList по имени.
            var m = api.World.GetType().GetMethod("RemoveChunkColumnFromForceLoadedList",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (m == null) throw new System.Exception("нет ServerMain.RemoveChunkColumnFromForceLoadedList");
            // The method is keyed by the 2D map-chunk index of the column, not by block
            // coordinates.
            m.Invoke(api.World, new object[] { api.WorldManager.MapChunkIndex2D(cx, cz) });
        }

        /// <summary>
        /// A column counts as loaded when the chunk at ground height gy exists, so gy must already
        /// be set by Start.
        /// </summary>
        private static bool Loaded(int cx, int cz)
            => api.WorldManager.GetChunk(cx, gy / GlobalConstants.ChunkSize, cz) != null;

        // Столбцы чанков для койко-мест: у каждой группы проверок свои, чтобы выгрузка одной
        // тестовой ситуации не трогала соседнюю.
        private static int scx, scz;

        /// <summary>
        /// Columns for test cases lie 4 apart, starting 8 columns east of spawn; for example, with
        /// scx = 10, Col(0) = 18 and Col(10) = 58.
        /// </summary>
        private static int Col(int n)
        {
            return scx + 8 + 4 * n;
        }

        /// <summary>
        /// Block position inside column col: x is 8 + dx blocks into the column, z is dz blocks
        /// into spawn row scz, and y is ground height gy.
        /// </summary>
        private static BlockPos At(int col, int dx, int dz = 4)
            => new BlockPos(col * GlobalConstants.ChunkSize + 8 + dx, gy, scz * GlobalConstants.ChunkSize + dz);

        /// <summary>
        /// Ground height plus one at spawn, set in Start; all beds and stations are placed at this
        /// y.
        /// </summary>
        private static int gy;

        /// <summary>
        /// Places a north-facing bed of the given role with its foot block one step north, then
        /// hires through the bed and looks up the entity by its registry record; returns null if
        /// any link in that chain is missing.
        /// </summary>
        private static EntitySubject HireAt(BlockPos head, string role, bool withFeet = true)
        {
            var w = api.World; var ba = w.BlockAccessor;
            Block bed = w.GetBlock(new AssetLocation("pelsabex", "bed-" + role + "-north"));
            Block foot = w.GetBlock(new AssetLocation("pelsabex", "bedfeet-north"));
            // The foot block is placed first, then the head; withFeet = false leaves a head-only
            // bed.
            if (withFeet) ba.SetBlock(foot.Id, head.NorthCopy()); // изножье
            ba.SetBlock(bed.Id, head);
            var be = ba.GetBlockEntity(head) as BESubjectBed;
            // A null return is not checked by most callers, so reading its Uid throws and ends the
            // run through Pump.
            if (be == null) return null;
            be.Role = role;
            be.Hire(Owner, "Жизнь", null);
            // The bed's Uid is the registry key, and the record holds the entity id needed to find
            // the living person.
            var rec = Registry.Get(be.Uid);
            return rec == null ? null : w.GetEntityById(rec.EntityId) as EntitySubject;
        }

        /// <summary>
        /// Item stack of game:stick, used as a countable marker to check where a person's
        /// belongings end up.
        /// </summary>
        private static ItemStack Stick(int n = 1)
            => new ItemStack(api.World.GetItem(new AssetLocation("game:stick")), n);

        /// <summary>
        /// Puts a stack into inventory slot 15, which the checks read as the hand, marks it dirty
        /// and syncs the hands so the change is visible.
        /// </summary>
        private static void GiveHand(EntitySubject e, ItemStack st)
        {
            var hand = e.Inv[InventorySubject.RightHand];
            hand.Itemstack = st;
            hand.MarkDirty();
            e.SyncHands();
        }

        /// <summary>
        /// Teleports to the block centre and zeroes motion so the entity stays put and settles in
        /// that block's chunk.
        /// </summary>
        private static void MoveTo(EntitySubject e, BlockPos p)
        {
            e.Pos.SetPos(p.X + 0.5, p.Y, p.Z + 0.5);
            e.Pos.Motion.Set(0, 0, 0);
        }

        /// <summary>
        /// True only when the chunk at p lists the entity, meaning the entity has really moved into
        /// that chunk; positions alone do not show this.
        /// </summary>
        private static bool InChunkOf(Entity e, BlockPos p)
        {
            var ch = api.WorldManager.GetChunk(p);
            return ch?.Entities != null && ch.Entities.Contains(e);
        }

        /// <summary>
        /// Returns null for an id the world no longer knows, which the checks treat as the person
        /// being gone.
        /// </summary>
        private static Entity Ent(long id) => api.World.GetEntityById(id);

        /// <summary>
        /// Kills as a death, not a despawn, so death handling runs, including drops and the
        /// registry change.
        /// </summary>
        private static void Kill(EntitySubject e)
            => e.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Suicide, Type = EnumDamageType.BluntAttack });

        /// <summary>
        /// Living dropped-item entities within r blocks of the block centre; items already picked
        /// up or removed are excluded.
        /// </summary>
        private static List<EntityItem> ItemsNear(BlockPos p, float r = 3f)
            => api.World.GetEntitiesAround(p.ToVec3d().Add(0.5, 0.5, 0.5), r, r,
                e => e is EntityItem && e.Alive).Cast<EntityItem>().ToList();

        /// <summary>
        /// Sums stack sizes of item entities whose code path matches; for example, two dropped
        /// sticks stacks of 2 and 1 give 3.
        /// </summary>
        private static int CountNear(BlockPos p, string path, float r = 3f)
            => ItemsNear(p, r).Where(i => i.Itemstack?.Collectible?.Code?.Path == path)
                .Sum(i => i.Itemstack.StackSize);

        /// <summary>
        /// Coin value near p: for each lhcoins stack, the lhvalue attribute times the stack size,
        /// with a missing attribute counting as 0; for example, 3 coins of value 5 plus 1 coin of
        /// value 20 give 35.
        /// </summary>
        private static long CoinsNear(BlockPos p, float r = 3f)
            => ItemsNear(p, r)
                .Where(i => i.Itemstack?.Collectible?.Code?.Domain == "lhcoins")
                .Sum(i => (long)(i.Itemstack.Collectible.Attributes?["lhvalue"].AsInt(0) ?? 0) * i.Itemstack.StackSize);

        private static bool IsBed(BlockPos p) => api.World.BlockAccessor.GetBlock(p) is BlockSubjectBed;

        private static bool IsFeet(BlockPos p) => api.World.BlockAccessor.GetBlock(p) is BlockSubjectBedFeet;

        /// <summary>
        /// A notice is a string array with the key first and its arguments after; a null name
        /// matches any notice with that key.
        /// </summary>
        private static bool HasNotice(List<string[]> l, string key, string name)
            => l.Any(n => n[0] == key && (name == null || n.Skip(1).Contains(name)));

        // ---------- старт ----------

        private static void Start()
        {
            // Spawn block position divided by chunk size gives the spawn column; all test columns
            // are offset from it.
            var sp = api.World.DefaultSpawnPosition.AsBlockPos;
            scx = sp.X / GlobalConstants.ChunkSize;
            scz = sp.Z / GlobalConstants.ChunkSize;
            // Keeps the spawn column loaded and defers all setup until it has loaded, because
            // ground height cannot be read before that.
            api.WorldManager.LoadChunkColumnPriority(scx, scz, new ChunkLoadOptions
            {
                KeepLoaded = true,
                OnLoaded = () => api.Event.EnqueueMainThreadTask(() =>
                {
                    // The terrain height read is only valid after the load, which is why this runs
                    // inside OnLoaded on the main thread.
                    gy = api.World.BlockAccessor.GetTerrainMapheightAt(sp) + 1;
                    Log("фаза {0}: точка появления {1}, земля y={2}, монеты {3}, жалованье {4}/сут., скорость времени {5}×{6}",
                        phase, sp, gy, Coins.Available ? "есть" : "нет", SubjectsConfig.Current.DailyWage,
                        api.World.Calendar.SpeedOfTime, api.World.Calendar.CalendarSpeedMul);
                    // The phase methods only fill the queue, apart from their first immediate
                    // checks; an exception while filling it ends the run before Pump is ever
                    // started.
                    try { if (phase == "1") Phase1(); else Phase2(); }
                    catch (System.Exception e)
                    {
                        api.Logger.Error("[pelsabex] жизнь: ошибка {0}", e);
                        Check(false, "исключение: " + e.Message);
                        steps.Clear();
                        Finish();
                        return;
                    }
                    // First Pump tick; after this, Pump re-arms itself only while a step is
                    // waiting.
                    api.Event.RegisterCallback(Pump, 100);
                }, DataKey)
            });
        }

        // ---------- фаза 1 ----------

        private static void Phase1()
        {
            // Local captures; every step lambda below shares them and the step-local variables
            // declared between the stages.
            var w = api.World;
            var ba = w.BlockAccessor;
            // Daily wage from config; wage amounts in the checks are multiples of it.
            long wage = SubjectsConfig.Current.DailyWage;

            Check(Coins.Available, "мод «Монеты» на сервере (иначе жалованье и монеты не проверить)");
            // Phase 1 expects a fresh world, because later counts assume only this test's records
            // exist.
            Check(!Registry.Broken && !Registry.All.Any(), "мир новый: реестр пуст и прочитан");

            // Столбцы: A,C,B, D,E, F,G, H,I, J — независимые, чтобы выгрузка одной
            // тестовой ситуации не трогала соседнюю. Сначала закреплены все.
            int cA = Col(0), cC = Col(1), cB = Col(2), cD = Col(3), cE = Col(4),
                cF = Col(5), cG = Col(6), cH = Col(7), cI = Col(8), cJ = Col(9);
            // Columns are listed in the order they are assigned; all are kept loaded first so
            // hires happen in loaded terrain.
            int[] cols = { cA, cC, cB, cD, cE, cF, cG, cH, cI, cJ };
            Then("закрепить столбцы", () =>
            {
                foreach (int c in cols) Keep(c, scz);
                // S1's bed straddles into the column one row north, so that column must be loaded
                // too.
                Keep(cA, scz - 1);
            });
            // A When step with an empty action acts as a barrier that holds later steps until the
            // columns are there.
            When("столбцы загружены", () => cols.All(c => Loaded(c, scz)) && Loaded(cA, scz - 1), () => { });

            // --- S1: койка на стыке столбцов; гибель вдали — вещи из руки выпадают у тела,
            //         жалованье монетами у койки при её загрузке ---
            BlockPos bed1 = null;
            EntitySubject s1 = null; string u1 = null;
            BlockPos at1 = null;
            // Balance paid into S1's bed; the same number must later come back as coins at the
            // bed.
            long bal1 = 35;
            Then("S1: найм, жалованье, вещь в руке", () =>
            {
                // z is the first block row of column scz, so NorthCopy for the foot lands at z -
                // 1, inside row scz - 1; the bed spans two columns.
                bed1 = new BlockPos(cA * GlobalConstants.ChunkSize + 8, gy, scz * GlobalConstants.ChunkSize);
                s1 = HireAt(bed1, "warrior");
                Check(s1 != null && IsBed(bed1) && IsFeet(bed1.NorthCopy()),
                    "S1: койка на стыке столбцов — изголовье и изножье, человек нанят");
                u1 = s1.Uid;
                var r = Registry.Get(u1);
                // Pays bal1 at the current calendar hour; the check expects the whole payment to
                // sit in the record's Balance.
                Registry.Pay(r, bal1, w.Calendar.TotalHours, wage);
                Check(r.Balance == bal1, "S1: заплачено " + bal1 + " — лежит в койке (" + r.Balance + ")");
                GiveHand(s1, Stick(3));
                at1 = At(cC, 0);
                // Moves S1 into column cC so its death happens while its bed's columns are
                // unloaded.
                MoveTo(s1, at1);
            });
            // Released only after the entity is in the far chunk; releasing earlier could unload
            // the person together with the bed.
            When("S1: человек переложен в чанк вдали", () => InChunkOf(s1, at1), () =>
            {
                // Both columns holding bed halves are released so neither half stays loaded.
                Release(cA, scz);
                Release(cA, scz - 1);
            });
            When("S1: земля койки выгружена (оба столбца)",
                () => !Loaded(cA, scz) && !Loaded(cA, scz - 1), () => { });
            // Данные выгруженного чанка записываются асинхронно — подождать, пока они доедут.
            Wait("S1: выгруженное записано", 4000);
            // Death away from the bed: the record must be marked dead at once, freeing the limit
            // slot, while the bed waits in unloaded terrain.
            Then("S1: гибель вдали", () =>
            {
                // Live count before the kill, so the check sees a drop of exactly one.
                int alive = Registry.CountAlive(Owner);
                Kill(s1);
                var r = Registry.Get(u1);
                Check(r != null && !r.Alive, "S1: запись — «погиб», ждёт загрузки койки");
                Check(Registry.CountAlive(Owner) == alive - 1, "S1: место в пределе освободилось сразу");
                // Three sticks were put in the hand, so three must lie near the death spot.
                Check(CountNear(at1, "stick", 3f) == 3, "S1: палки из руки выпали у тела (" + CountNear(at1, "stick", 3f) + ")");
                // жалованье осталось в записи, в мир не упало
                bool kept = r != null && r.Balance == bal1;
                Check(kept, "S1: жалованье пока в записи (" + r?.Balance + ")");
                Check(HasNotice(Registry.TakeNotices(Owner), "msg-died", r?.Name), "S1: хозяину отложено «погиб»");

                // Loading the head column again is what should remove the bed and drop the balance
                // as coins.
                Keep(cA, scz); // теперь загрузить: койка должна исчезнуть при загрузке этого столбца
            });
            When("S1: столбец изголовья загружен", () => Loaded(cA, scz), () => { });
            // Надёжного события «столбец догружен» нет — подождать.
            Wait("S1: койка успела исчезнуть", 1500);
            // After reload: no head block, no record, coins worth bal1 at the bed, and no dropped
            // bed item.
            Then("S1: койка исчезла при загрузке", () =>
            {
                // Block id 0 is the empty block, so the head position must be cleared.
                Check(ba.GetBlock(bed1).Id == 0, "S1: изголовья нет");
                Check(Registry.Get(u1) == null, "S1: записи нет");
                long coins = CoinsNear(bed1);
                Check(coins == bal1, "S1: жалованье выпало монетами у койки (" + coins + " из " + bal1 + ")");
                Check(!ItemsNear(bed1).Any(i => i.Itemstack?.Collectible is BlockSubjectBed),
                    "S1: предмета койки нет (исчезла, а не выпала)");
            });
            // Nothing here keeps the foot column loaded now, so this waits, with a 30000 ms limit,
            // for it to be loaded by the mod itself.
            When("S1: столбец изножья загружен модом", () => Loaded(cA, scz - 1), () => { }, 30000);
            Wait("S1: изножье успело исчезнуть", 1500);
            Then("S1: изножье", () => Check(!IsFeet(bed1.NorthCopy()),
                "S1: изножья в соседнем столбце тоже нет (не осталось «полкровати»)"));

            // --- S2: койку ломают, пока человек вдали: он уходит при загрузке своей земли ---
            BlockPos bed2 = null;
            // The id is kept apart from the entity because the person is expected to be gone after
            // the reload, and the lookup must still work.
            EntitySubject s2 = null; string u2 = null; long id2 = 0, bal2 = 20;
            BlockPos at2 = null;
            Then("S2: найм, вещи, в чанк вдали", () =>
            {
                bed2 = At(cB, 0);
                s2 = HireAt(bed2, "archer");
                // The null-conditional operators leave u2 null and id2 as 0 if the hire failed.
                u2 = s2?.Uid; id2 = s2?.EntityId ?? 0;
                Registry.Pay(Registry.Get(u2), bal2, w.Calendar.TotalHours, wage);
                GiveHand(s2, Stick(2));
                // в сумку — прямо в слот
                var gearSlot = s2.Inv[InventorySubject.Gear1];
                // Slot 18 gets 5 sticks, so the expected drop is 2 from the hand plus 5 here.
                gearSlot.Itemstack = Stick(5);
                gearSlot.MarkDirty();
                at2 = At(cD, 0);
                MoveTo(s2, at2);
            });
            // Only the person's column is released; bed column cB stays kept, so the bed can be
            // broken while the person is unloaded.
            When("S2: переложен", () => InChunkOf(s2, at2), () => Release(cD, scz));
            When("S2: его земля выгружена", () => !Loaded(cD, scz), () => { });
            Wait("S2: выгруженное записано", 4000);
            Then("S2: сломали койку", () =>
            {
                var rec = Registry.Get(u2);
                // The unload must have recorded the last position; x within 1 block of at2 counts
                // as a match.
                bool remembered = rec != null && rec.HasLast && System.Math.Abs(rec.LastX - at2.X) <= 1;
                Check(remembered, "S2: при выгрузке запомнено, где стоял (" + rec?.LastX + " / " + at2.X + ")");

                // Breaking the bed while its person is unloaded must dismiss the record but keep
                // it until the person's chunk loads.
                ba.BreakBlock(bed2, null);
                Check(ba.GetBlock(bed2).Id == 0 && !IsFeet(bed2.NorthCopy()), "S2: койки нет (обе клетки)");
                Check(rec != null && rec.Dismissed && Registry.Get(u2) == rec,
                    "S2: запись — «уволен», ждёт загрузки человека");
                // The live count must equal the owner's active records, so the dismissed S2 is not
                // counted.
                Check(Registry.CountAlive(Owner) == Registry.All.Count(x => x.OwnerUid == Owner && x.Active),
                    "S2: в пределе не считается");
                Check(CoinsNear(bed2) == bal2, "S2: жалованье выпало у койки (" + CoinsNear(bed2) + ")");
                Check(ItemsNear(bed2).Any(i => i.Itemstack?.Collectible is BlockSubjectBed), "S2: койка выпала предметом");
                Check(HasNotice(Registry.TakeNotices(Owner), "msg-dismissed", rec?.Name), "S2: хозяину отложено «уволен»");

                // Reloading the person's column should remove the person and drop their items
                // where they stood.
                Keep(cD, scz);
            });
            When("S2: его земля загружена", () => Loaded(cD, scz), () => { });
            Wait("S2: проверка записи при загрузке", 1500);
            // Items are counted at at2, the remembered spot, and not at the bed.
            Then("S2: ушёл при загрузке", () =>
            {
                var ent = Ent(id2);
                Check(ent == null || !ent.Alive, "S2: человек ушёл");
                Check(Registry.Get(u2) == null, "S2: записи нет");
                // рука (2) + сумка (5) = 7 палок
                Check(CountNear(at2, "stick", 3f) == 7,
                    "S2: вещи (рука и снаряжение) выпали там, где стоял (" + CountNear(at2, "stick", 3f) + " из 7)");
            });

            // --- S4: мельник у жёрнова; пока его земля выгружена, идёт время, а досчитывается
            //         только оплаченное ---
            BlockPos ip4 = null, op4 = null;
            EntitySubject s4 = null; string u4 = null; long id4 = 0;
            int grain0 = 0;
            // First block of domain game whose path starts with "quern-"; if none exists, quern.Id
            // throws inside the step and the run fails.
            Block quern = w.Blocks.FirstOrDefault(b => b?.Code != null && b.Code.Domain == "game" && b.Code.Path.StartsWith("quern-"));
            Block chest = w.GetBlock(new AssetLocation("game:chest-east"));
            Item grain = w.GetItem(new AssetLocation("game:grain-spelt"));
            // paidH hours of wage remain paid, and skipH hours pass while the miller is unloaded,
            // so only part of that time may be worked off.
            double paidH = 2, skipH = 10;
            Then("S4: мельник у жёрнова, оплачено ещё " + paidH + " ч", () =>
            {
                var at4 = At(cF, 0);
                s4 = HireAt(at4, "miller");
                u4 = s4?.Uid; id4 = s4?.EntityId ?? 0;
                var st = At(cF, 0, 8);      // жёрнов
                ip4 = At(cF, 2, 8);         // сундук со входом
                op4 = At(cF, 4, 8);         // сундук с выходом

                ba.SetBlock(quern.Id, st);
                ba.SetBlock(chest.Id, ip4);
                ba.SetBlock(chest.Id, op4);
                // Four input slots of 64 spelt grain each, 256 in all, which is more than the
                // catch-up can use.
                var ipInv = Work.InvAt(w, ip4);
                for (int i = 0; i < 4; i++)
                {
                    ipInv[i].Itemstack = new ItemStack(grain, 64);
                    ipInv[i].MarkDirty();
                }
                // Starting grain count; grain consumed afterwards equals the number of milling
                // operations.
                grain0 = InvCount(w, ip4, grain);

                // The station, input and output positions are set directly on the entity, and the
                // entity is put in work mode.
                s4.SetPos("station", st); s4.SetPos("in", ip4); s4.SetPos("out", op4);
                s4.Mode = "work";
                double now = w.Calendar.TotalHours;
                // Last-work mark set to now, so the catch-up span starts here.
                s4.LastWorkHours = now;
                var r = Registry.Get(u4);
                // Paid for exactly paidH hours with nothing left in the bed, so no further days
                // can be bought during the skip.
                r.PaidUntil = now + paidH;
                r.Balance = 0;

                // Unloaded with the mark and pay frozen; time will be added while the miller is
                // absent.
                Release(cF, scz);
            });
            When("S4: земля мельника выгружена", () => !Loaded(cF, scz), () => { });
            Wait("S4: выгруженное записано", 4000);
            Then("S4: прошло " + skipH + " ч", () =>
            {
                // время идёт, пока он не в мире (иначе догонять было бы нечего)
                double before = w.Calendar.TotalHours;
                // Advances the calendar by skipH hours at once while the chunk is unloaded.
                w.Calendar.Add((float)skipH);
                Log("часы {0:0.00} → {1:0.00}", before, w.Calendar.TotalHours);
                Keep(cF, scz);
            });
            // Waits for a living entity with the saved id, not just the chunk, so the catch-up on
            // load can run.
            When("S4: мельник загружен", () => Loaded(cF, scz) && Ent(id4) is EntitySubject me && me.Alive, () => { });
            Wait("S4: после загрузки", 1000);
            Then("S4: досчёт только за оплаченное", () =>
            {
                var mi = (EntitySubject)Ent(id4);
                var r = Registry.Get(u4);
                // Paid span from the last-work mark to PaidUntil, read before RunDuty moves the
                // mark.
                double paidSpan = r.PaidUntil - mi.LastWorkHours;
                // Game hours become real seconds through the combined time speed, never divided by
                // less than 1; for example, 2 h at 60 × 0.5 = 30 gives 7200 / 30 = 240 s.
                double realSeconds = paidSpan * 3600 / System.Math.Max(1f, w.Calendar.SpeedOfTime * w.Calendar.CalendarSpeedMul);
                // Expected operations: whole cycles in those seconds, capped at MaxCatchUp; for
                // example, 240 s with a 4 s cycle gives 60, or MaxCatchUp if that is smaller.
                int want = (int)System.Math.Min(SubjectsConfig.Current.MaxCatchUp, System.Math.Floor(realSeconds / Work.CycleSeconds("miller")));
                // The duty is driven by hand for 3 ticks, so the catch-up runs now rather than on
                // the AI's schedule.
                RunDuty(mi, 3);
                // Grain consumed counts the operations performed.
                int made = grain0 - InvCount(w, ip4, grain);
                Check(mi.Status == "st-unpaid", "S4: не оплачен — «не уплачено» (" + mi.Status + ")");
                Check(made == want && FlourCount(w, op4) >= want,
                    "S4: досчитано " + made + " операций за оплаченные " + paidSpan.ToString("0.0") + " ч (ждали " + want + "), муки " + FlourCount(w, op4));
                // After catch-up the mark must be the current time, so a later load has nothing
                // left to repeat.
                Check(System.Math.Abs(mi.LastWorkHours - w.Calendar.TotalHours) < 0.01, "S4: отметка досчёта — на «сейчас»");

                // New baseline, so the second reload is measured from here.
                grain0 = InvCount(w, ip4, grain);
                Release(cF, scz);
            });
            When("S4: снова выгружен", () => !Loaded(cF, scz), () => { });
            Wait("S4: записано", 4000);
            // время не шло — такая загрузка ничего не должна прибавить
            Then("S4: снова загрузить (время не шло)", () => Keep(cF, scz));
            When("S4: снова загружен", () => Loaded(cF, scz) && Ent(id4) is EntitySubject me && me.Alive, () => { });
            Wait("S4: после второй загрузки", 1000);
            // Any grain consumed here would mean the same span was counted twice.
            Then("S4: второй загрузкой не досчитано повторно", () =>
            {
                RunDuty((EntitySubject)Ent(id4), 3);
                Check(grain0 - InvCount(w, ip4, grain) == 0,
                    "S4: повторная загрузка — ни одной лишней операции (" + (grain0 - InvCount(w, ip4, grain)) + ")");
                var r = Registry.Get(u4);
                double t = w.Calendar.TotalHours;
                // Paying 10 days after an unpaid gap must start the paid period at now, with no
                // debt taken: PaidThrough = t + 10 × 24 = t + 240 h, and the full 10 days stay in
                // Balance.
                Check(Registry.Pay(r, wage * 10, t, wage) && System.Math.Abs(r.PaidUntil - t) < 0.01 && r.Balance == wage * 10
                    && System.Math.Abs(Registry.PaidThrough(r, wage) - (t + 240.0)) < 0.01,
                    "S4: оплата 10 сут. после простоя — долг не взят, оплачено до «сейчас + 10 сут.» (" + r.Balance + ")");
                // 73 h is 3 days plus 1 hour, so the fourth day has begun.
                w.Calendar.Add(73f); // 3 сут. 1 ч
                // A started day is charged whole: 4 of 10 days are deducted, 6 × wage remain, and
                // PaidThrough does not move.
                Check(Registry.Charge(r, w.Calendar.TotalHours) && r.Balance == wage * 6
                    && System.Math.Abs(Registry.PaidThrough(r, wage) - (t + 240.0)) < 0.01,
                    "S4: через 3 сут. 1 ч — списано 4 суток (идут четвёртые), в койке 6 (" + (r.Balance / System.Math.Max(1, wage)) + ")");
                Release(cF, scz);
            });

            // --- S3: группа из двух, предмет в руке, и их земля выгружается ---
            BlockPos bed3 = null;
            EntitySubject s3a = null, s3b = null;
            // Two hires in one column, joined into a group, with a balance and a held item, so
            // that an unload and reload must keep all of it.
            Then("S3: двое в группе", () =>
            {
                bed3 = At(cE, 0);
                s3a = HireAt(bed3, "warrior");
                s3b = HireAt(At(cE, 3), "archer");
                var r1 = Registry.Get(s3a.Uid); var r2 = Registry.Get(s3b.Uid);
                // Join returns null on success and reports the changed records, which are then
                // applied to the entities.
                Check(Registry.Join(r1, r2, out var changed) == null, "S3: группа собрана");
                // Group state lives on both the records and the entities; this pushes the record
                // change onto the loaded entities.
                SubjectsSystem.ApplyGroupChange(w, changed);
                Registry.Pay(r1, 50, w.Calendar.TotalHours, wage); // на койке — нужно проверить, что не пропадёт
                GiveHand(s3a, Stick(4));
                Release(cE, scz);
            });
            When("S3: выгружены", () => !Loaded(cE, scz), () => { });
            Wait("S3: записано", 4000);
            Then("S3: загрузить", () => Keep(cE, scz));
            When("S3: загружены", () => Loaded(cE, scz) && Ent(s3a.EntityId) is EntitySubject x1 && x1.Alive
                && Ent(s3b.EntityId) is EntitySubject x2 && x2.Alive, () => { });
            Wait("S3: после загрузки", 1000);
            Then("S3: всё на месте", () =>
            {
                var a = (EntitySubject)Ent(s3a.EntityId);
                var b = (EntitySubject)Ent(s3b.EntityId);
                // A reload builds a new entity object from the saved chunk, so the reference must
                // differ while the uid stays the same.
                Check(!ReferenceEquals(a, s3a), "S3: это новая сущность из сохранения (не старая из памяти)");
                Check(a.Uid == s3a.Uid && Registry.Get(a.Uid)?.Active == true, "S3: тот же uid, запись живая");
                Check(a.Inv[InventorySubject.RightHand].Itemstack?.StackSize == 4, "S3: палки в руке сохранились");

                var be = ba.GetBlockEntity(bed3) as BESubjectBed;
                Check(be != null && be.Uid == a.Uid, "S3: койка — его");
                // After the join, the group uid is the first person's uid, and the second is
                // marked as a follower.
                Check(a.GroupUid == a.Uid && b.GroupUid == a.Uid && b.IsFollower, "S3: группа на сущностях после загрузки");
                Check(Registry.Get(a.Uid).Balance == 50, "S3: жалованье в койке (" + Registry.Get(a.Uid).Balance + ")");
                // At least 3 inventory stacks must carry the issued mark.
                Check(a.Inv.Count(sl => sl.Itemstack != null && InventorySubject.IsIssued(sl.Itemstack)) >= 3,
                    "S3: выданная одежда на месте");
            });

            // --- S5: копии одной сущности: гибель копии не трогает настоящего,
            //         лишняя копия уходит при загрузке ---
            EntitySubject SpawnCopy(EntitySubject src)
            {
                // Creates a second entity of the same type and copies the data attribute, so the
                // copy has the same uid under a new entity id.
                var sp = (EntitySubject)w.ClassRegistry.CreateEntity(src.Properties);
                sp.WatchedAttributes["lhsubj"] = src.Data.Clone();
                sp.Pos.SetFrom(src.Pos);
                // Offset by 1.5 blocks so the copy's drops can be told apart from the original's
                // position.
                sp.Pos.X += 1.5;
                w.SpawnEntity(sp);
                return sp;
            }

            // Column index 10 lies outside cols, so S5 has its own load and release handling here.
            int cK = Col(10);
            BlockPos bed8 = null;
            EntitySubject s8 = null, copy1 = null, copy2 = null;
            Then("S5: найм и копия", () =>
            {
                Keep(cK, scz);
            });
            When("S5: земля загружена", () => Loaded(cK, scz), () =>
            {
                bed8 = At(cK, 0);
                s8 = HireAt(bed8, "warrior");
                // The copy shares the uid but has a different entity id.
                copy1 = SpawnCopy(s8); // тот же uid, другой id
                GiveHand(copy1, Stick(2));
                Check(copy1.Uid == s8.Uid && copy1.EntityId != s8.EntityId, "S5: копия — тот же uid, другой id");
                // Killing the copy must leave the record, the bed and the original untouched,
                // while still dropping the copy's hand item.
                Kill(copy1); // смерть копии: запись и койка целы, вещь вывалилась
                Check(Registry.Get(s8.Uid)?.Active == true && IsBed(bed8) && s8.Alive,
                    "S5: погибла копия — запись, койка и настоящий целы");
                Check(CountNear(copy1.Pos.AsBlockPos, "stick", 2f) == 2,
                    "S5: вещи копии выпали (" + CountNear(copy1.Pos.AsBlockPos, "stick", 2f) + ")");
                // A second copy is left alive through the unload; loading the column must remove
                // it, not the original.
                copy2 = SpawnCopy(s8); // вторая копия настоящего
                Release(cK, scz);
            });
            When("S5: выгружена", () => !Loaded(cK, scz), () => { });
            Wait("S5: записано", 4000);
            Then("S5: загрузить", () => Keep(cK, scz));
            When("S5: загружена", () => Loaded(cK, scz) && Ent(s8.EntityId) is EntitySubject alive && alive.Alive, () => { });
            Wait("S5: проверка при загрузке", 1500);
            // The copy's entity must be gone or dead, and the original, its record and the bed
            // must remain.
            Then("S5: копия ушла при загрузке", () =>
            {
                var c1 = Ent(copy2.EntityId);
                Check(!(c1 is EntitySubject && c1.Alive), "S5: копия при загрузке ушла");
                var alive = Ent(s8.EntityId);
                Check(alive is EntitySubject && alive.Alive && Registry.Get(s8.Uid)?.Active == true && IsBed(bed8),
                    "S5: настоящий, запись и койка целы");
                Release(cK, scz);
            });

            // --- R2: погибает вдали, пока земля его койки выгружена; проверяется в фазе 2 ---
            EntitySubject s5 = null;
            BlockPos bed5 = null;
            // Setup for phase 2: a person with a paid balance who dies away from its unloaded bed,
            // so the pending bed removal must survive the restart.
            Then("R2: найм, в чанк вдали", () =>
            {
                bed5 = At(cG, 0);
                s5 = HireAt(bed5, "warrior");
                Registry.Pay(Registry.Get(s5.Uid), 40, w.Calendar.TotalHours, wage);
                MoveTo(s5, At(cH, 0));
            });
            // The bed column cG is released once the person is settled in column cH.
            When("R2: переложен", () => InChunkOf(s5, At(cH, 0)), () => Release(cG, scz));
            When("R2: земля койки выгружена", () => !Loaded(cG, scz), () => { });
            Wait("R2: записано", 4000);
            // Killed now, so only the dead record and the unloaded bed carry over to phase 2.
            Then("R2: погиб", () => { Kill(s5); Check(Registry.Get(s5.Uid)?.Alive == false, "R2: запись «погиб»"); });

            // --- R3: увольняется, пока его земля выгружена; проверяется в фазе 2 ---
            EntitySubject s6 = null;
            BlockPos at6 = null;
            // Setup for phase 2: a person dismissed while unloaded at at6, holding 6 sticks that
            // should drop there after the restart.
            Then("R3: найм, в чанк вдали", () =>
            {
                s6 = HireAt(At(cI, 0), "warrior");
                GiveHand(s6, Stick(6));
                at6 = At(cJ, 0);
                MoveTo(s6, at6);
            });
            When("R3: переложен", () => InChunkOf(s6, at6), () => Release(cJ, scz));
            When("R3: его земля выгружена", () => !Loaded(cJ, scz), () => { });
            Wait("R3: записано", 4000);
            Then("R3: сломали койку", () =>
            {
                // The bed column cI is still kept, so the break happens while only the person is
                // unloaded.
                ba.BreakBlock(At(cI, 0), null);
                Check(Registry.Get(s6.Uid)?.Dismissed == true, "R3: запись «уволен»");
            });

            // --- R4: живой у точки появления; проверяется в фазе 2 ---
            EntitySubject s7 = null;
            BlockPos bed7 = null;
            // Control case for phase 2: a live person in the spawn column, which stays kept
            // throughout.
            Then("R4: найм у точки появления", () =>
            {
                // Spawn column at x 8 and z 8 inside the column, away from the column edges.
                bed7 = new BlockPos(scx * GlobalConstants.ChunkSize + 8, gy, scz * GlobalConstants.ChunkSize + 8);
                s7 = HireAt(bed7, "woodcutter");
            });

            // --- Итог фазы 1: сначала проверки, потом только сохранение и остановка ---
            Then("сохранить данные для фазы 2", () =>
            {
                // Uids, entity ids, positions and balances that phase 2 needs, since only the save
                // game survives the restart.
                var data = new Saved
                {
                    Hours = w.Calendar.TotalHours, Gy = gy, Scx = scx, Scz = scz,
                    R1a = s3a.Uid, R1b = s3b.Uid, R1aId = s3a.EntityId, R1bId = s3b.EntityId,
                    R1Bed = P(bed3), R1Balance = Registry.Get(s3a.Uid).Balance,
                    R2 = s5.Uid, R2Name = Registry.Get(s5.Uid)?.Name, R2Bed = P(bed5), R2Balance = Registry.Get(s5.Uid).Balance,
                    R3 = s6.Uid, R3Id = s6.EntityId, R3At = P(at6),
                    R4 = s7.Uid, R4Id = s7.EntityId, R4Bed = P(bed7)
                };
                // Stored as UTF-8 JSON under DataKey; positions go in as int triples through P.
                api.WorldManager.SaveGame.StoreData(DataKey, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
                Check(Registry.Get(s5.Uid)?.Alive == false && Registry.Get(s6.Uid)?.Dismissed == true,
                    "перед остановкой: R2 «погиб», R3 «уволен»");
                // All test columns are released before shutdown, so phase 2 finds them unloaded
                // and must load them itself.
                foreach (int c in cols) Release(c, scz);
                Release(cA, scz - 1);
            });
            // Finish is queued as the last step, so the shutdown comes only after the data is
            // stored.
            Then("итог фазы 1", Finish);
        }

        // Сколько предметов данного вида лежит в инвентаре блока (-1 — инвентаря нет).
        private static int InvCount(IServerWorldAccessor w, BlockPos p, Item it)
        {
            // Sums stacks whose collectible is this item; returns -1 when the block has no
            // inventory, which never matches an expected count.
            var inv = Work.InvAt(w, p);
            return inv == null ? -1 : inv.Where(x => x.Itemstack?.Collectible == it).Sum(x => x.StackSize);
        }

        // Сколько муки лежит в инвентаре блока (-1 — инвентаря нет).
        private static int FlourCount(IServerWorldAccessor w, BlockPos p)
        {
            // Flour is matched by a code path starting with "flour", covering all flour kinds.
            var inv = Work.InvAt(w, p);
            return inv == null ? -1 : inv.Where(x => x.Itemstack?.Collectible?.Code?.Path?.StartsWith("flour") == true).Sum(x => x.StackSize);
        }

        // Задача работы человека, если она у него есть.
        internal static AiTaskDuty Duty(EntitySubject e)
        {
            // Null when the entity has no task AI or no duty task.
            var tm = e.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager;
            return tm?.AllTasks.OfType<AiTaskDuty>().FirstOrDefault();
        }

        // Прогнать задачу работы вручную несколько тиков; на это время сущность считается активной.
        internal static void RunDuty(EntitySubject e, int ticks)
        {
            // The state is saved and restored, so the entity keeps its real state after the manual
            // run.
            var state = e.State;
            e.State = EnumEntityState.Active;
            var duty = Duty(e);
            duty?.StartExecute();
            // Each tick uses a 1/30 s time step; without a duty task the loop does nothing.
            for (int i = 0; i < ticks; i++) duty?.ContinueExecute(1f / 30);
            e.State = state;
        }

        // ---------- фаза 2 ----------

        private static void Phase2()
        {
            var w = api.World;
            var ba = w.BlockAccessor;

            // Null means no record was stored, so phase 1 did not reach its save step; only the
            // summary step is queued.
            byte[] raw = api.WorldManager.SaveGame.GetData(DataKey);
            if (raw == null) { Check(false, "нет данных фазы 1"); Then("итог", Finish); return; }
            var d = JsonConvert.DeserializeObject<Saved>(System.Text.Encoding.UTF8.GetString(raw));
            // Same column indices as phase 1, computed from this run's spawn column scx.
            int cE = Col(4), cG = Col(6), cJ = Col(9);

            Check(!Registry.Broken, "реестр прочитан после перезапуска");
            // A 0.1 h tolerance allows for rounding when the saved calendar time is read back.
            Check(w.Calendar.TotalHours >= d.Hours - 0.1,
                "время мира сохранилось (" + w.Calendar.TotalHours.ToString("0.0") + " / " + d.Hours.ToString("0.0") + ")");
            // TakeNotices is called once and the result is kept, because both parts of the check
            // read the same list.
            var notices = Registry.TakeNotices(Owner);
            Check(HasNotice(notices, "msg-died", d.R2Name) && notices.Any(n => n[0] == "msg-dismissed"),
                "отложенные сообщения хозяину пережили перезапуск (" + string.Join(", ", notices.Select(n => n[0])) + ")");

            // --- R4: у точки появления — не исчез и не тронут ---
            Then("R4: у точки появления", () =>
            {
                Check(Registry.Get(d.R4)?.Active == true, "R4: запись жива");
                var be = ba.GetBlockEntity(B(d.R4Bed)) as BESubjectBed;
                Check(be != null && be.Uid == d.R4, "R4: койка на месте, его");
            });
            // Gives any removal on load time to happen before the second check of the spawn-column
            // person.
            Wait("R4: если исчезать — уже исчезла бы", 1500);
            Then("R4: и после задержки", () =>
            {
                Check(IsBed(B(d.R4Bed)) && Registry.Get(d.R4)?.Active == true, "R4: койка и запись целы");
                var mi = Ent(d.R4Id) as EntitySubject;
                Check(mi != null && mi.Alive, "R4: человек на месте");
            });

            // --- R1: группа живёт и после перезапуска ---
            Then("R1: загрузить", () => Keep(cE, d.Scz));
            // Both entities must be alive by their saved ids before the checks read them.
            When("R1: загружены", () => Loaded(cE, d.Scz)
                && Ent(d.R1aId) is EntitySubject a && a.Alive && Ent(d.R1bId) is EntitySubject b && b.Alive, () => { });
            Wait("R1: после загрузки", 1000);
            Then("R1: всё на месте после перезапуска", () =>
            {
                var a = (EntitySubject)Ent(d.R1aId);
                var b = (EntitySubject)Ent(d.R1bId);
                var r = Registry.Get(d.R1a);
                // The record must still point to the same entity id after the restart.
                Check(r?.Active == true && r.EntityId == d.R1aId, "R1: запись жива, id сущности прежний");
                Check(a.Inv[InventorySubject.RightHand].Itemstack?.StackSize == 4, "R1: палки в руке");
                Check(a.GroupUid == d.R1a && b.GroupUid == d.R1a && Registry.Get(d.R1b)?.Group == d.R1a, "R1: группа");
                var be = ba.GetBlockEntity(B(d.R1Bed)) as BESubjectBed;
                Check(be != null && be.Uid == d.R1a, "R1: койка его");
                Check(r.Balance == d.R1Balance, "R1: жалованье в койке (" + r.Balance + " / " + d.R1Balance + ")");
            });

            // --- R2: погибший — койка исчезает при загрузке её земли ---
            Then("R2: загрузить землю койки", () => Keep(cG, d.Scz));
            When("R2: загружена", () => Loaded(cG, d.Scz), () => { });
            Wait("R2: койка успела исчезнуть", 1500);
            Then("R2: койка исчезла", () =>
            {
                // Both halves of the dead person's bed must be gone once its column loads.
                Check(ba.GetBlock(B(d.R2Bed)).Id == 0 && !IsFeet(B(d.R2Bed).NorthCopy()), "R2: койки нет (обе клетки)");
                Check(Registry.Get(d.R2) == null, "R2: записи нет");
                Check(CoinsNear(B(d.R2Bed)) == d.R2Balance, "R2: жалованье выпало (" + CoinsNear(B(d.R2Bed)) + " / " + d.R2Balance + ")");
            });

            // --- R3: уволенный уходит при загрузке своей земли ---
            Then("R3: загрузить его землю", () => Keep(cJ, d.Scz));
            When("R3: загружена", () => Loaded(cJ, d.Scz), () => { });
            Wait("R3: проверка при загрузке", 1500);
            Then("R3: ушёл", () =>
            {
                var ent = Ent(d.R3Id);
                // Gone means either unknown to the world or no longer alive.
                Check(ent == null || !ent.Alive, "R3: человек ушёл");
                Check(Registry.Get(d.R3) == null, "R3: записи нет");
                // палки из руки (6)
                Check(CountNear(B(d.R3At), "stick", 3f) == 6,
                    "R3: вещи выпали (" + CountNear(B(d.R3At), "stick", 3f) + " из 6)");
            });

            // --- итог ---
            Then("R: в пределе — только живые", () =>
                Check(Registry.CountAlive(Owner) == Registry.All.Count(r => r.OwnerUid == Owner && r.Active),
                    "предел: мёртвые и уволенные не считаются"));
            // Phase 2 ends with the report only; Finish does not stop the server in this phase.
            Then("итог фазы 2", Finish);
        }

        /// <summary>
        /// JSON handoff between phases; BlockPos values are kept as int arrays so they serialize as
        /// plain numbers.
        /// </summary>
        private sealed class Saved
        {
            public double Hours;
            public string R1a, R1b, R2, R2Name, R3, R4;
            public long R1aId, R1bId, R3Id, R4Id;
            public int[] R1Bed, R2Bed, R3At, R4Bed;
            public long R1Balance, R2Balance;
            public int Gy, Scx, Scz;
        }

        /// <summary>
        /// P and B convert between BlockPos and the int triples stored in Saved.
        /// </summary>
        private static int[] P(BlockPos p) => new[] { p.X, p.Y, p.Z };
        private static BlockPos B(int[] a) => new BlockPos(a[0], a[1], a[2]);
    }
}
