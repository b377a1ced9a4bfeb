/*
 * Stand-in for the game's creature AI host (Vintagestory.GameContent): the registry of AI task
 * classes by code, the manager that picks and runs tasks per slot every tick, the entity behaviour
 * that builds the tasks from the entity's JSON and owns the path traverser, the physics behaviour's
 * step height, and the entity partitioning system.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.Essentials;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>Runs an entity's tasks: per slot one active task, a higher priority one taking over.</summary>
public class AiTaskManager
{
    readonly Entity entity;
    public readonly List<IAiTask> AllTasks = new();
    public readonly IAiTask[] ActiveTasksBySlot = new IAiTask[8];

    /// <summary>Any handler returning false keeps a task from starting.</summary>
    public event ActionBoolReturn<IAiTask> OnShouldExecuteTask;

    public AiTaskManager(Entity entity) { this.entity = entity; }

    public void AddTask(IAiTask task)
    {
        AllTasks.Add(task);
        AllTasks.Sort((a, b) => b.Priority.CompareTo(a.Priority));
    }

    bool Allowed(IAiTask task)
        => OnShouldExecuteTask == null || OnShouldExecuteTask.GetInvocationList().All(h => ((ActionBoolReturn<IAiTask>)h)(task));

    /// <summary>Ends whatever runs in the slot, then starts the task there.</summary>
    public void ExecuteTask(IAiTask task, int slot)
    {
        ActiveTasksBySlot[slot]?.FinishExecute(true);
        ActiveTasksBySlot[slot] = task;
        task.StartExecute();
    }

    /// <summary>Cancels every running task.</summary>
    public void StopTasks()
    {
        for (int i = 0; i < ActiveTasksBySlot.Length; i++)
        {
            var t = ActiveTasksBySlot[i];
            ActiveTasksBySlot[i] = null;
            t?.FinishExecute(true);
        }
    }

    public void StopTask(Type taskType)
    {
        for (int i = 0; i < ActiveTasksBySlot.Length; i++)
        {
            if (ActiveTasksBySlot[i] is { } t && taskType.IsInstanceOfType(t))
            {
                ActiveTasksBySlot[i] = null;
                t.FinishExecute(true);
            }
        }
    }

    /// <summary>A task that takes the notice starts in its slot unless a higher priority one runs there.</summary>
    public void Notify(string key, object data)
    {
        foreach (var task in AllTasks)
        {
            if (!task.Notify(key, data)) continue;
            var cur = ActiveTasksBySlot[task.Slot];
            if (cur == task || (cur != null && cur.Priority > task.Priority)) continue;
            ExecuteTask(task, task.Slot);
        }
    }

    /// <summary>Every task hears that the entity turned active or inactive.</summary>
    public void OnStateChanged(EnumEntityState beforeState)
    {
        foreach (var task in AllTasks.ToList()) task.OnStateChanged(beforeState);
    }

    /// <summary>Every task hears of the entity's despawn.</summary>
    public void OnEntityDespawn(EntityDespawnData reason)
    {
        foreach (var task in AllTasks.ToList()) task.OnEntityDespawn(reason);
    }

    public void OnGameTick(float dt)
    {
        if (!entity.Alive) return;
        foreach (var task in AllTasks.ToList())
        {
            var cur = ActiveTasksBySlot[task.Slot];
            if (cur == task || (cur != null && cur.Priority >= task.Priority)) continue;
            if (Allowed(task) && task.ShouldExecute()) ExecuteTask(task, task.Slot);
        }
        for (int i = 0; i < ActiveTasksBySlot.Length; i++)
        {
            var task = ActiveTasksBySlot[i];
            if (task == null) continue;
            if (!task.CanContinueExecute() || !task.ContinueExecute(dt))
            {
                if (ActiveTasksBySlot[i] == task) ActiveTasksBySlot[i] = null;
                task.FinishExecute(false);
            }
        }
    }
}

/// <summary>Builds the tasks listed under "aitasks" and ticks them with the entity's path traverser.</summary>
public class EntityBehaviorTaskAI : EntityBehavior
{
    public AiTaskManager TaskManager;
    public WaypointsTraverser PathTraverser;

    public EntityBehaviorTaskAI(Entity entity) : base(entity)
    {
        TaskManager = new AiTaskManager(entity);
        PathTraverser = new WaypointsTraverser(entity as EntityAgent);
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        foreach (var cfg in attributes["aitasks"].AsArray() ?? Array.Empty<JsonObject>())
        {
            if (!cfg["enabled"].AsBool(true)) continue;
            string code = cfg["code"].AsString();
            if (code == null || !AiTaskRegistry.TaskTypes.TryGetValue(code, out var type))
            {
                entity.World?.Logger.Warning("Unknown AI task {0} on entity {1}", code, properties.Code);
                continue;
            }
            TaskManager.AddTask((IAiTask)Activator.CreateInstance(type, (EntityAgent)entity, cfg, attributes));
        }
    }

    public override void OnGameTick(float deltaTime)
    {
        PathTraverser.OnGameTick(deltaTime);
        TaskManager.OnGameTick(deltaTime);
    }

    public override void OnStateChanged(EnumEntityState beforeState, ref EnumHandling handled) => TaskManager.OnStateChanged(beforeState);

    public override void OnEntityDespawn(EntityDespawnData despawn) => TaskManager.OnEntityDespawn(despawn);

    public override void Notify(string key, object data) => TaskManager.Notify(key, data);

    public override string PropertyName() => "taskai";
}

/// <summary>The walking body's physics; here only the step height the path search reads.</summary>
/// <summary>
/// Gravity, and nothing else: an entity with no floor under its feet falls and lands on the top of
/// the boxes below. Walking is the traverser's work.
/// </summary>
public class EntityBehaviorControlledPhysics : EntityBehavior, IPhysicsTickable
{
    public float StepHeight = 0.6f;
    public bool Ticking { get; set; } = true;

    /// <summary>The top of what stands under the feet, searched down to one block below them.</summary>
    double FloorUnder(EntityPos pos)
    {
        var ba = entity.World.BlockAccessor;
        int x = (int)Math.Floor(pos.X), z = (int)Math.Floor(pos.Z), y = (int)Math.Floor(pos.Y);
        for (int cy = y; cy >= y - 1; cy--)
        {
            var p = new BlockPos(x, cy, z, pos.Dimension);
            var boxes = ba.GetBlock(p).GetCollisionBoxes(ba, p);
            if (boxes is not { Length: > 0 }) continue;
            double top = cy + boxes.Where(b => cy + b.Y2 <= pos.Y + 0.6).Select(b => (double)b.Y2).DefaultIfEmpty(double.NaN).Max();
            if (!double.IsNaN(top)) return top;
        }
        return double.NegativeInfinity;
    }

    public void OnPhysicsTick(float dt)
    {
        var pos = entity.Pos;
        double floor = FloorUnder(pos);
        if (pos.Y - floor <= 0.001) { pos.Y = Math.Max(pos.Y, floor); pos.Motion.Y = Math.Max(0, pos.Motion.Y); }
        else
        {
            pos.Motion.Y -= GlobalConstants.GravityPerSecond * dt;
            pos.Y = Math.Max(floor, pos.Y + pos.Motion.Y * (dt / GlobalConstants.PhysicsFrameTime));
        }
    }

    /// <summary>Settles the contact flags from where the tick left the entity.</summary>
    public void AfterPhysicsTick(float dt)
    {
        entity.OnGround = entity.Pos.Y - FloorUnder(entity.Pos) <= 0.001;
        entity.CollidedVertically = entity.OnGround;
        if (entity.OnGround) entity.Pos.Motion.Y = 0;
    }

    public EntityBehaviorControlledPhysics(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        StepHeight = attributes["stepHeight"].AsFloat(0.6f);
    }

    public override string PropertyName() => "controlledphysics";
}

/// <summary>The game's spatial index of entities; the stand-in's world scans its lists instead.</summary>
public class EntityPartitioning : ModSystem { }
