/*
 * Flee task that reacts only to living, sensed entities accepted by Hostility.IsEnemy; it bypasses
 * Targets.Ok, so friends, focus and leash play no part here.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace PelsaBex;

public class AiTaskSubjectFlee : AiTaskFleeEntity
{
    public AiTaskSubjectFlee(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
    }

    public override bool IsTargetableEntity(Entity e, float range) =>
        e != null && e.Alive && e.EntityId != entity.EntityId
        && Hostility.IsEnemy(e) && CanSense(e, range);

    public override bool IsTargetableEntityNoTagsAll(Entity e, float range) =>
        IsTargetableEntity(e, range);
}
