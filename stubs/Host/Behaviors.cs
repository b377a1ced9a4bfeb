/*
 * Stand-in for the game's entity behaviours: a behaviour attached to an entity by its JSON, and
 * the container behaviours that hold an entity's inventory and draw its clothes.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    public abstract partial class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public abstract string PropertyName();
    }
}

namespace Vintagestory.GameContent
{
    public abstract partial class EntityBehaviorContainer : EntityBehavior
    {
        protected EntityBehaviorContainer(Entity entity) : base(entity) { }

        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
    }

    public abstract partial class EntityBehaviorTexturedClothing : EntityBehaviorContainer
    {
        protected EntityBehaviorTexturedClothing(Entity entity) : base(entity) { }

        protected virtual bool ShouldAddGearToShape(ItemSlot slot) => true;
    }
}
