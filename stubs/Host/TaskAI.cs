/*
 * Stand-in for the game's task AI (Vintagestory.GameContent): the behaviour that runs a creature's
 * AI tasks, its task manager with one running task per slot, and two of the game's own tasks:
 * wandering about and turning to look at an entity.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IAiTask
    {
        bool ShouldExecute();
        void StartExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
        bool Notify(string key, object data);
    }
}

namespace Vintagestory.GameContent
{
    public partial class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager;

        public EntityBehaviorTaskAI(Entity entity) : base(entity) { TaskManager = new AiTaskManager(entity); }

        public override string PropertyName() => "taskai";
        public override void OnGameTick(float deltaTime) => TaskManager.OnGameTick(deltaTime);
        public override void Notify(string key, object data) => TaskManager.Notify(key, data);
    }

    /// <summary>
    /// Holds the tasks; each tick continues the running ones and starts idle tasks that want to run
    /// (and that every OnShouldExecuteTask handler allows) in the first free slot.
    /// </summary>
    public partial class AiTaskManager
    {
        readonly Entity entity;
        public readonly List<IAiTask> AllTasks = new();
        public readonly IAiTask[] ActiveTasksBySlot = new IAiTask[8];

        public event ActionBoolReturn<IAiTask> OnShouldExecuteTask;

        public AiTaskManager(Entity entity) { this.entity = entity; }

        bool Allowed(IAiTask task)
            => OnShouldExecuteTask?.GetInvocationList().All(h => ((ActionBoolReturn<IAiTask>)h)(task)) ?? true;

        /// <summary>Starts the task in the slot, cancelling the one running there.</summary>
        public void ExecuteTask(IAiTask task, int slot)
        {
            ActiveTasksBySlot[slot]?.FinishExecute(true);
            ActiveTasksBySlot[slot] = task;
            task.StartExecute();
        }

        /// <summary>Cancels every running task of that type.</summary>
        public void StopTask(Type taskType)
        {
            for (int i = 0; i < ActiveTasksBySlot.Length; i++)
            {
                if (ActiveTasksBySlot[i]?.GetType() != taskType) continue;
                ActiveTasksBySlot[i].FinishExecute(true);
                ActiveTasksBySlot[i] = null;
            }
        }

        public void Notify(string key, object data)
        {
            foreach (var t in AllTasks) t.Notify(key, data);
        }

        public void OnGameTick(float dt)
        {
            for (int i = 0; i < ActiveTasksBySlot.Length; i++)
            {
                var t = ActiveTasksBySlot[i];
                if (t == null || t.ContinueExecute(dt)) continue;
                t.FinishExecute(false);
                ActiveTasksBySlot[i] = null;
            }
            foreach (var t in AllTasks)
            {
                int free = Array.IndexOf(ActiveTasksBySlot, null);
                if (free < 0) break;
                if (!ActiveTasksBySlot.Contains(t) && t.ShouldExecute() && Allowed(t)) ExecuteTask(t, free);
            }
        }
    }

    /// <summary>Now and then ("chance" per tick) walks to a random spot within "maxDistance" at "movespeed" blocks a second.</summary>
    public partial class AiTaskWander : AiTaskBase
    {
        Vec3d target;

        public AiTaskWander(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        public override bool ShouldExecute() => world.Rand.NextDouble() < taskConfig["chance"].AsFloat(0.005f);

        public override void StartExecute()
        {
            float range = taskConfig["maxDistance"].AsFloat(8);
            target = entity.Pos.XYZ.AddCopy((world.Rand.NextDouble() * 2 - 1) * range, 0, (world.Rand.NextDouble() * 2 - 1) * range);
        }

        public override bool ContinueExecute(float dt)
        {
            double dist = entity.Pos.HorDistanceTo(target), step = taskConfig["movespeed"].AsFloat(1) * dt;
            if (dist <= step) { entity.Pos.SetPos(target.X, entity.Pos.Y, target.Z); return false; }
            entity.Pos.X += (target.X - entity.Pos.X) / dist * step;
            entity.Pos.Z += (target.Z - entity.Pos.Z) / dist * step;
            return true;
        }
    }

    /// <summary>Turns the entity to face its target. A manual task runs only when started through ExecuteTask.</summary>
    public partial class AiTaskLookAtEntity : AiTaskBase
    {
        public bool manualExecute;
        public Entity targetEntity;

        public AiTaskLookAtEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        public override bool ShouldExecute() => !manualExecute && targetEntity != null && targetEntity.Alive;

        public override void StartExecute()
        {
            if (targetEntity == null) return;
            entity.Pos.Yaw = (float)Math.Atan2(targetEntity.Pos.X - entity.Pos.X, targetEntity.Pos.Z - entity.Pos.Z);
        }

        public override bool ContinueExecute(float dt) => false;
    }
}
