/*
 * The unload bench: UnloadStand loads a far chunk column and hands it to an UnloadBench, which
 * places a miller there; LoadPoll waits for that land to unload, and MainThreadStep runs each step
 * on the main thread. Once the land is back, AfterLoad checks that the subject entity came back
 * and then caught up on grinding grain into flour. AfterLoad polls every 500 ms, up to 40
 * retries, for the entity id to reappear. If it never does, it passes a diagnostic text to Fail.
 * If it does, it checks that the uid, the "work" mode and the work-hour mark survived. It then
 * drives the AiTaskDuty by hand in 1/30 s steps until CaughtUp, compares the flour and grain
 * counts against bounds, and ends by killing the subject and calling done.
 */
using System;
using System.Linq;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

public static partial class SelfTest
{
    /// <summary>
    /// Стенд выгрузки: мельник на дальней земле (той же, что «дальняя земля» стенда работы).
    /// done зовётся, когда стенд кончился, удачно или нет.
    /// </summary>
    static void UnloadStand(Action done)
    {
        int cs = GlobalConstants.ChunkSize;
        var far = basePos.AddCopy(1280, 0, 0);
        // Forty grains outlast the live work before the unload plus the portions wound on while
        // the land is away.
        var bench = new UnloadBench { done = done, w = api.World, cs = cs, cx = far.X / cs, cz = far.Z / cs, grains = 40 };
        // Not kept loaded, so the land can unload later; OnLoaded may come off the main thread.
        api.WorldManager.LoadChunkColumnPriority(bench.cx, bench.cz, new ChunkLoadOptions { OnLoaded = bench.PlaceSoon });
    }

    private sealed partial class UnloadBench
    {
        internal void AfterLoad(int tries)
        {
            var subject = w.GetEntityById(eid) as EntitySubject;
            // tries % 6 == 5 fires on tries 5, 11, 17 and so on, and only while the chunk at ip is
            // still absent.
            if (subject == null && tries % 6 == 5 && w.BlockAccessor.GetChunkAtBlockPos(ip) == null)
                api.WorldManager.LoadChunkColumn(cx, cz, true);
            if (subject == null && tries < 40)
            {
                // Each retry adds 500 ms, so the last retry (40) runs about 20 s after the first
                // call.
                api.Event.RegisterCallback(_ => OnMainThread(() => AfterLoad(tries + 1)), 500);
                return;
            }
            if (subject == null)
            {
                // Looks for the same uid under another entity id, to tell a respawn apart from a
                // loss.
                var sameUid = api.World.LoadedEntities.Values.OfType<EntitySubject>().FirstOrDefault(x => x.Uid == uid);
                var chunk = w.BlockAccessor.GetChunkAtBlockPos(ip);
                SubjectRecord record = Registry.Get(uid);
                // -1 marks a missing chunk or entity list, as distinct from an empty chunk.
                int entitiesInChunk = chunk?.Entities?.Count(x => x != null) ?? -1;
                string sameUidId = sameUid?.EntityId.ToString() ?? "—";
                var inv = Work.InvAt(w, ip);
                Fail("выгрузка: после загрузки мельника нет в мире (id " + eid
                    + ", земля " + (chunk != null ? "есть" : "нет")
                    + ", сущностей в чанке " + entitiesInChunk
                    + ", тот же uid под id " + sameUidId
                    + ", сундук " + (inv != null ? "есть, зерна " + inv.Sum(x => x.StackSize) : "нет")
                    + ", запись " + (record == null ? "нет" : "жив " + record.Alive + ", id " + record.EntityId)
                    + ")");
                return;
            }

            // This is an approximate wait, for example 4 tries gives 2000 ms.
            api.Logger.Notification("[pelsabex] стенд выгрузки: мельник снова в мире через {0} мс после загрузки земли", tries * 500);
            Check(subject.Uid == uid && subject.Mode == "work" && subject.LastWorkHours == mark, "выгрузка: тот же мельник, в работе, отметка «у станка» сохранилась");
            var calendar = w.Calendar;
            // expected sets the upper bound in the final check, which allows 2 extra portions of
            // slack.
            int expected = Rules.CatchUpOps(mark, calendar.TotalHours, double.MaxValue, calendar.SpeedOfTime * calendar.CalendarSpeedMul, Work.CycleSeconds("miller"), SubjectsConfig.Current.MaxCatchUp);
            var duty = subject.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.AllTasks.OfType<AiTaskDuty>().FirstOrDefault();
            var workSpot = duty?.WorkSpot(qp);
            if (duty == null || workSpot == null)
            {
                Fail("выгрузка: нет «службы»");
                return;
            }
            // Placing the subject on the work spot with zero motion lets catch-up begin without
            // walking there.
            subject.Pos.SetPos(workSpot);
            subject.Pos.Motion.Set(0, 0, 0);
            subject.State = EnumEntityState.Active;
            duty.StartExecute();
            var traverser = subject.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser;
            var physics = subject.GetBehavior<EntityBehaviorControlledPhysics>();
            // At most 900 steps of 1/30 s, about 30 s, and Thread.Sleep blocks this thread for
            // that long.
            for (int step = 0; step < 900 && !duty.CaughtUp; step++)
            {
                duty.ContinueExecute(1f / 30);
                traverser?.OnGameTick(1f / 30);
                physics?.OnPhysicsTick(1f / 30);
                physics?.AfterPhysicsTick(1f / 30);
                Thread.Sleep(33);
            }

            Item grain = w.GetItem(new AssetLocation("game:grain-spelt"));
            CollectibleObject flourC = grain.GrindingProps.GroundStack.ResolvedItemstack.Collectible;
            int perPortion = grain.GrindingProps.GroundStack.ResolvedItemstack.StackSize;
            int flour = Work.InvAt(w, op).Where(x => x?.Itemstack?.Collectible == flourC).Sum(x => x.StackSize);
            int grainLeft = Work.InvAt(w, ip).Where(x => x?.Itemstack?.Collectible == grain).Sum(x => x.StackSize);
            // Converts the added game hours into real seconds per cycle. For example, 1 hour at
            // speed 60 with 10 s cycles gives 3600/60/10 = 6.
            int wound = (int)Math.Floor(added * 3600f / (calendar.SpeedOfTime * calendar.CalendarSpeedMul) / Work.CycleSeconds("miller"));
            int portions = flour / perPortion;
            // The grain left plus the portions must equal grains, so each portion used exactly one
            // grain.
            Check(duty.CaughtUp && portions >= wound && portions <= expected + 2 && grainLeft + portions == grains,
                "выгрузка: при загрузке досчитано " + portions + " порций (мотали " + wound + ", всего ждали ~" + expected
                + "), зерна осталось " + grainLeft + " из " + grains + " (досчёт " + (duty.CaughtUp ? "сделан" : "не сделан") + ", " + subject.Status + ")");
            duty.FinishExecute(true);
            subject.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Suicide, Type = EnumDamageType.BluntAttack });
            done();
        }
    }

    /// <summary>One step of the unload bench on the main thread; an exception fails the bench.</summary>
    private sealed class MainThreadStep
    {
        public UnloadBench bench;
        public Action step;

        internal void Run()
        {
            try { step(); }
            catch (Exception e)
            {
                // Fail also calls done, so the runs waiting on the bench go on.
                api.Logger.Error("[pelsabex] стенд выгрузки: ошибка {0}", e);
                bench.Fail("выгрузка: исключение " + e.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Waits for the bench land to unload, every 500 ms and for at most 60 s; from the sixth wait
    /// on it asks for the unload itself every 3 s. CheckUnloaded then records either outcome.
    /// </summary>
    private sealed class LoadPoll
    {
        public UnloadBench bench;
        public int waited;

        internal void Next()
        {
            if (bench.w.BlockAccessor.GetChunkAtBlockPos(bench.ip) == null || waited >= 120) { bench.CheckUnloaded(); return; }
            if (waited++ % 6 == 5) api.WorldManager.UnloadChunkColumn(bench.cx, bench.cz);
            api.Event.RegisterCallback(_ => bench.OnMainThread(Next), 500);
        }
    }
}
