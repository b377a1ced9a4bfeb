/*
 * Test helpers that drive settler entities directly, without a running server loop: single game
 * ticks, physics-only ticks, and a duty loop that advances the task, path traverser and physics at
 * 1/30 s steps until a condition holds. Count helpers read how much of an item a settler carries
 * or has produced. Clear helpers empty inventories and carried work. RunArena runs a fight
 * scenario and turns any exception into a recorded failure. Fighter and Bout gather per-combatant
 * and per-fight statistics that Summary prints as one log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Essentials;
using Vintagestory.API.Util;

namespace PelsaBex;

// Самопроверка рантайм-цепочек: блоки воркстейшнов, ИИ задач задания, бой подданных.
public static partial class SelfTest
{
    static readonly List<string> fails = new();

    // Один тик подданного без сервера: State в активное и OnGameTick.
    internal static void TickSubject(Entity e, float dt)
    {
        // Setting Active first lets a test tick an entity whatever state it was in before.
        e.State = EnumEntityState.Active;
        e.OnGameTick(dt);
    }

    // Физика подданного: OnPhysicsTick + AfterPhysicsTick, без OnGameTick.
    internal static void TickPhysics(Entity e, float dt)
    {
        List<EntityBehavior> bs = e.SidedProperties?.Behaviors;
        if (bs == null) return;
        // Two passes: every physics behavior finishes OnPhysicsTick before any AfterPhysicsTick
        // runs. Ticking is set true just before each step.
        foreach (EntityBehavior b in bs) if (b is IPhysicsTickable p) { p.Ticking = true; p.OnPhysicsTick(dt); }
        foreach (EntityBehavior b in bs) if (b is IPhysicsTickable p) p.AfterPhysicsTick(dt);
    }

    // Такт аудита: разбиение сущностей раз в шесть тактов (0.2 с), затем мозги всех, затем их физика.
    static void Tick(int i, Entity[] es, ref AuditMeasures a)
    {
        if (i % 6 == 0) a.partTick?.Invoke(a.partSys, new object[] { 0.2f });
        foreach (Entity e in es) TickSubject(e, 1 / 30f);
        foreach (Entity e in es) TickPhysics(e, 1 / 30f);
    }

    // === Арены боя: чистые среды без посторонних блоков и животных ===

    // Прогон арены: исключение пишется в лог и засчитывается как провал.
    internal static void RunArena(string label, Action run)
    {
        try
        {
            run();
        }
        catch (Exception ex)
        {
            api.Logger.Error("[pelsabex] арена «{0}»: ошибка {1}", label, ex);
            // The exception is caught here, so one broken arena becomes a failed check that
            // carries the exception type and message, and the caller goes on.
            Check(false, "арена «" + label + "»: без исключений (" + ex.GetType().Name + ": " + ex.Message + ")");
        }
    }

    // Задача подряда подданного.
    internal static AiTaskDuty FindDuty(EntitySubject e)
    {
        EntityBehaviorTaskAI tai = e.GetBehavior<EntityBehaviorTaskAI>();
        // Returns null when the entity has no task AI or no task manager. If several duty tasks
        // exist, only the first is returned.
        if (tai == null) return null;
        AiTaskManager mg = tai.TaskManager;
        if (mg == null) return null;
        return mg.AllTasks.OfType<AiTaskDuty>().FirstOrDefault();
    }

    /// <summary>
    /// A null inventory, null slots and empty slots all count as zero. Matching stacks are summed,
    /// so stacks of 3 and 5 give 8.
    /// </summary>
    internal static int CountIn(IEnumerable<ItemSlot> inv, CollectibleObject c) =>
        inv == null ? 0 : inv.Where(x => x?.Itemstack?.Collectible == c).Sum(x => x.StackSize);

    /// <summary>
    /// Returns the amount from Work.Carrying only when the carried stack is of collectible c.
    /// Anything else gives 0.
    /// </summary>
    internal static int CarriedCount(EntitySubject e, CollectibleObject c) =>
        Work.Carry(e)?.Itemstack?.Collectible == c ? Work.Carrying(e) : 0;

    internal static int MadeCount(EntitySubject e, CollectibleObject c) =>
        Work.Made(e)?.Collectible == c ? Work.Made(e).StackSize : 0;

    /// <summary>
    /// Empties every slot and marks each one dirty so the change is picked up. A null inventory is
    /// ignored.
    /// </summary>
    internal static void ClearInventory(IInventory inv)
    {
        if (inv == null) return;
        foreach (ItemSlot s in inv)
        {
            s.Itemstack = null;
            s.MarkDirty();
        }
    }

    internal static void PutInSlot(IInventory inv, int slot, ItemStack st)
    {
        // Replaces whatever was in the slot, with no merging.
        inv[slot].Itemstack = st;
        inv[slot].MarkDirty();
    }

    // Снимаем с подданного ношу и забываем сделанное.
    internal static void DropWork(EntitySubject e)
    {
        if (Work.Carry(e) is ItemSlot s) { s.Itemstack = null; s.MarkDirty(); }
        while (Work.Made(e) != null) e.Data.RemoveAttribute("made");
    }

    // Гонит подданного на задаче, пока until не вернёт true, но не дольше maxTicks тиков
    // по 1/30 с: ContinueExecute, путник, физика; между тиками пауза 33 мс.
    internal static bool RunDuty(EntitySubject e, AiTaskDuty duty, int maxTicks, Func<bool> until,
                            Action<int> each = null)
    {
        // Traverser and physics are optional and are skipped when absent.
        WaypointsTraverser tr = e.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser;
        EntityBehaviorControlledPhysics ph = e.GetBehavior<EntityBehaviorControlledPhysics>();
        e.State = EnumEntityState.Active;
        // Each tick runs the duty, then the traverser, then physics, then the callback, and only
        // then checks until. Zero maxTicks returns false without calling until. With 300 ticks
        // that is 10 s of simulated time and roughly 10 s of real time, because of the sleep.
        for (int t = 0; t < maxTicks; t++)
        {
            duty.ContinueExecute(1 / 30f);
            tr?.OnGameTick(1 / 30f);
            ph?.OnPhysicsTick(1 / 30f);
            if (ph != null) ph.AfterPhysicsTick(1 / 30f);
            each?.Invoke(t);
            if (until()) return true;
            Thread.Sleep(33);
        }
        return false;
    }

    sealed class Fighter
    {
        public Entity E;
        public string Name;
        public float Hp0, LastHp, Taken, RangedTaken;
        public int Hits, RangedHits;
        public BlockPos Post;
        /// <summary>
        /// MinY and MaxY start at opposite extremes, so the first recorded height sets both.
        /// </summary>
        public double MaxFromPost, MinY = double.MaxValue, MaxY = double.MinValue;
        /// <summary>
        /// -1 means the fighter is still alive. Otherwise it holds the tick of death.
        /// </summary>
        public int DiedAt = -1;
        /// <summary>
        /// Reads 0 when the entity has no health behavior.
        /// </summary>
        public float Hp => E.GetBehavior<EntityBehaviorHealth>()?.Health ?? 0;
        public readonly Dictionary<string, int> TaskTicks = new();
        // Сколько тиков подданный простоял на одном месте в погоне.
        public int IdleSeekMax, IdleSeek;
        public Vec3d LastPos;
    }

    sealed class Bout
    {
        public List<Fighter> F = new();
        public readonly System.Text.StringBuilder Timeline = new();
        public readonly System.Text.StringBuilder Misses = new();
        public int Ticks, ArrowsFired, ArrowsInWall, ArrowsHit, FriendBlocked;
        public double SubjMs, SubjMaxMs;
        public long SubjTicks;
        /// <summary>
        /// First throws if the entity is not one of this bout's fighters.
        /// </summary>
        public Fighter this[Entity e] => F.First(f => f.E == e);
        public string Summary()
        {
            var sb = new System.Text.StringBuilder();
            // Ticks are converted to seconds at 30 per second, so 450 ticks prints 15.0 с.
            sb.Append($"{Ticks / 30.0:0.0} с; ");
            foreach (var f in F)
            {
                sb.Append($"{f.Name}: {(f.DiedAt >= 0 ? $"погиб на {f.DiedAt / 30.0:0.0} с" : $"жив {f.Hp:0.#}/{f.Hp0:0.#}")}, получил {f.Taken:0.#} за {f.Hits} уд.");
                if (f.RangedHits > 0) sb.Append($" (издали {f.RangedTaken:0.#} за {f.RangedHits})");
                if (f.Post != null)
                {
                    // Heights are printed relative to the post's Y.
                    sb.Append($", от поста до {f.MaxFromPost:0.0}, высота {f.MinY - f.Post.Y:0.0}..{f.MaxY - f.Post.Y:0.0}");
                    // Tasks are listed with the most-used first, with tick counts shown as
                    // seconds.
                    sb.Append($", задачи {string.Join(" ", f.TaskTicks.OrderByDescending(x => x.Value).Select(x => x.Key + ":" + (x.Value / 30.0).ToString("0.#")))}, стоял в погоне до {f.IdleSeekMax / 30.0:0.0} с");
                }
                sb.Append("; ");
            }
            // Math.Max keeps the average from dividing by zero when the settler's AI never ticked.
            sb.Append($"стрел {ArrowsFired} (попали в кого-то {ArrowsHit}{(Misses.Length > 0 ? ", промахи вдоль;вбок;высота:" + Misses : "")}), в стену {ArrowsInWall}, удары своих отбиты {FriendBlocked} ({EntitySubject.FriendHitLast}); ИИ подданного {SubjMs / Math.Max(1, SubjTicks):0.000} мс/тик (макс {SubjMaxMs:0.0})");
            return sb.ToString();
        }
    }
}
