/*
 * Entity shape renderer that differs from its base only by drawing the entity's held items.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace PelsaBex;

public class SubjectRenderer : EntityShapeRenderer
{
    public const string Code = "PelsaBex.SubjectRenderer";

    public SubjectRenderer(Entity entity, ICoreClientAPI api) : base(entity, api)
    {
        DoRenderHeldItem = true;
    }
}
