/*
 * Stand-in for the game's class registries (Vintagestory.API.Common IClassRegistryAPI and
 * Vintagestory.GameContent AiTaskRegistry): the types a mod registers under class names, by which
 * blocks, block entities, items, entities, behaviours and AI tasks named in JSON are created.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public partial interface IClassRegistryAPI
    {
        /// <summary>A new entity of the type's class, carrying the type's code; not yet in the world.</summary>
        Entity CreateEntity(EntityProperties entityType);
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>AI task types by the code a task config names.</summary>
    public static class AiTaskRegistry
    {
        public static readonly Dictionary<string, Type> TaskTypes = new();

        public static void Register<T>(string code) where T : IAiTask => TaskTypes[code] = typeof(T);
    }
}

namespace Vintagestory.StandIn
{
    public class HostClassRegistry : IClassRegistryAPI
    {
        public readonly Dictionary<string, Type> BlockClasses = new();
        public readonly Dictionary<string, Type> BlockEntityClasses = new();
        public readonly Dictionary<string, Type> ItemClasses = new();
        public readonly Dictionary<string, Type> EntityClasses = new();
        public readonly Dictionary<string, Type> EntityBehaviorClasses = new();
        /// <summary>The game's block and block entity behaviours, by the names the JSON gives them.</summary>
        public readonly Dictionary<string, Type> BlockBehaviorClasses = new() { ["Door"] = typeof(Vintagestory.GameContent.BlockBehaviorDoor) };
        public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = new() { ["Door"] = typeof(Vintagestory.GameContent.BEBehaviorDoor) };

        public Entity CreateEntity(EntityProperties entityType)
        {
            if (!EntityClasses.TryGetValue(entityType.Class ?? "", out var type))
                throw new KeyNotFoundException($"No entity class '{entityType.Class}' is registered (entity type {entityType.Code})");
            var entity = (Entity)Activator.CreateInstance(type);
            entity.Code = entityType.Code;
            entity.Properties = entityType;
            return entity;
        }
    }
}
