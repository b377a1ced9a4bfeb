/*
 * Stand-in for the game's creature AI: task bases the mod's tasks derive from, and the game's own
 * attack, chase, flee and shooting tasks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public partial interface IAiTask
    {
        string Id { get; }
    }

    /// <summary>One task of a creature's AI, created from its JSON config.</summary>
    public abstract partial class AiTaskBase : IAiTask
    {
        protected EntityAgent entity;
        protected IWorldAccessor world;
        protected JsonObject taskConfig;

        protected AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            world = entity.World;
            this.taskConfig = taskConfig;
            Id = taskConfig["id"].AsString() ?? taskConfig["code"].AsString();
        }

        public string Id { get; set; }

        public abstract bool ShouldExecute();
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) { }
        public virtual bool CanContinueExecute() => true;
        public virtual void OnStateChanged(EnumEntityState beforeState) { }
        public virtual void OnEntityDespawn(EntityDespawnData reason) { }
        public virtual bool Notify(string key, object data) => false;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A task that looks for a target entity.</summary>
    public abstract partial class AiTaskBaseTargetable : AiTaskBase
    {
        protected Entity targetEntity;

        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        public virtual bool IsTargetableEntity(Entity e, float range) => e != null && e != entity && e.Alive;
        public virtual bool IsTargetableEntityNoTagsAll(Entity e, float range) => IsTargetableEntity(e, range);
    }

    public partial class AiTaskMeleeAttack : AiTaskBaseTargetable
    {
        public AiTaskMeleeAttack(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }
        public override bool ShouldExecute() => false;
        protected virtual void attackTarget() { }
    }

    public partial class AiTaskSeekEntity : AiTaskBaseTargetable
    {
        public AiTaskSeekEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }
        public override bool ShouldExecute() => false;
    }

    public partial class AiTaskFleeEntity : AiTaskBaseTargetable
    {
        public AiTaskFleeEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }
        public override bool ShouldExecute() => false;
    }

    public partial class AiTaskShootAtEntityR : AiTaskBase
    {
        protected Entity targetEntity;

        public AiTaskShootAtEntityR(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }
        public override bool ShouldExecute() => false;
        protected virtual bool IsTargetableEntity(Entity e, float range) => e != null && e != entity && e.Alive;
        protected virtual void ShootProjectile() { }
        protected virtual void SetProjectilePositionAndVelocity(Entity projectileEntity, IProjectile projectile, double gravityFactor, double speed) { }
    }
}
