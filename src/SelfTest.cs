/*
 * Runs an opt-in self-test selected by an environment variable, counting passed and failed checks
 * and logging each result. Hook returns early unless the mode is "1", "net" or "combat", and hands
 * "routes" to SelfTestRoutes. Otherwise it waits for GameReady plus three seconds, then Load
 * requests the 5×5 chunk columns around spawn. When the last column loads, the main thread runs
 * either Run or RunCombat, and both share the static api, counters and basePos.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using lhcore;

namespace PelsaBex
{
    /// <summary>
    /// Самопроверка мода: запуск при LH_SUBJECTS_SELFTEST=1 (также "net",
    /// "combat" и "routes").
    /// </summary>
    public static partial class SelfTest
    {
        static ICoreServerAPI api;
        static string mode;
        static int ok;
        static bool netOnly;

        public static void Hook(ICoreServerAPI sapi)
        {
            // The mode is read once here and kept, because Load later picks the combat or general
            // path from it.
            mode = System.Environment.GetEnvironmentVariable("LH_SUBJECTS_SELFTEST");
            if (mode == "routes") { SelfTestRoutes.Hook(sapi); return; }
            if (mode != "1" && mode != "net" && mode != "combat") return;
            netOnly = mode == "net";
            api = sapi;
            // The callback only fires 3000 ms after GameReady, so the world is running before any
            // chunks are requested.
            api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () =>
                api.Event.RegisterCallback(_ => Load(), 3000));
        }

        static void Check(bool cond, string what)
        {
            // A passed check only bumps the counter, while a failed one keeps its description for
            // the final summary line.
            if (cond) ok++; else fails.Add(what);
            api.Logger.Notification("[pelsabex] самопроверка: {0} — {1}", cond ? "да" : "НЕТ", what);
        }
        // Замер операции: среднее за вызов и выделения (GC.Get...ForCurrentThread
        // точны на том же потоке, где идут вызовы).
        static void Bench<T>(string what, int n, Func<T> f)
        {
            // This first call stays outside the timing and allocation window, so one-time setup
            // work does not skew the average.
            f();
            long a0 = GC.GetAllocatedBytesForCurrentThread();
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < n; i++) f();
            sw.Stop();
            long bytes = GC.GetAllocatedBytesForCurrentThread() - a0;
            // For example, n=1000 over 2 ms logs 2 µs per call, and the byte count uses integer
            // division.
            api.Logger.Notification("[pelsabex] замер: {0} — {1:0.###} мкс и {2} байт на вызов ({3} вызовов)",
                what, sw.Elapsed.TotalMilliseconds * 1000 / n, bytes / n, n);
        }

        static void Load()
        {
            var spawn = api.World.DefaultSpawnPosition.AsBlockPos;
            int ch = GlobalConstants.ChunkSize;
            // The 25 matches the 5×5 loop below, and only the callback that brings this to zero
            // queues the test.
            int remaining = 25;
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    api.WorldManager.LoadChunkColumnPriority(spawn.X / ch + dx, spawn.Z / ch + dz,
                        new ChunkLoadOptions()
                        {
                            KeepLoaded = true,
                            OnLoaded = () => { if (--remaining == 0)
                                api.Event.EnqueueMainThreadTask(() => (mode == "combat" ? (Action<BlockPos>)RunCombat : Run)(spawn), "pelsabex-selftest"); }
                        });
        }

        static BlockPos basePos;
        const string CombatOwner = "selftest-combat";
        static int arenaTick;

        static void RunCombat(BlockPos sp)
        {
            try
            {
                // The arena sits one block above the terrain height at spawn. basePos is spawn
                // minus 6, so the arena lands 14 blocks from spawn on X and Z.
                int groundY = api.World.BlockAccessor.GetTerrainMapheightAt(sp) + 1;
                basePos = new BlockPos(sp.X - 6, groundY, sp.Z - 6);
                CombatArena(basePos.AddCopy(20, 0, 20));
                Finish();
            }
            catch (Exception e) { api.Logger.Error("[pelsabex] самопроверка: ошибка {0}", e); }
        }

        /// <summary>
        /// Общая самопроверка: сеть, а кроме режима "net" — ещё аудит с замерами и стенд работы.
        /// Стенд кончается позже, через выгрузку земли, и итог подводит он сам.
        /// </summary>
        static void Run(BlockPos sp)
        {
            try
            {
                // The same base as RunCombat: spawn minus 6, one block above the terrain.
                int groundY = api.World.BlockAccessor.GetTerrainMapheightAt(sp) + 1;
                basePos = new BlockPos(sp.X - 6, groundY, sp.Z - 6);
                SelfTestNet.Run(api, basePos, Check);
                if (netOnly) { Finish(); return; }
                Audit();
                WorkStand(Finish);
            }
            catch (Exception e) { api.Logger.Error("[pelsabex] самопроверка: ошибка {0}", e); }
        }

        const string WorkOwner = "selftest-work";
    }
}
