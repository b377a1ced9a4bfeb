/*
 * Stand-in for the game's health behaviour (Vintagestory.GameContent EntityBehaviorHealth): an
 * entity's current, base and maximum health, kept in its watched "health" tree.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent;

public partial class EntityBehaviorHealth : EntityBehavior
{
    public EntityBehaviorHealth(Entity entity) : base(entity) { }

    ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");

    public float Health { get => Tree.GetFloat("currenthealth"); set => Tree.SetFloat("currenthealth", value); }
    public float BaseMaxHealth { get => Tree.GetFloat("basemaxhealth"); set => Tree.SetFloat("basemaxhealth", value); }
    public float MaxHealth { get => Tree.GetFloat("maxhealth"); set => Tree.SetFloat("maxhealth", value); }

    /// <summary>Takes "maxhealth" (default 20) from the JSON; a fresh entity starts at full health.</summary>
    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        if (Tree.HasAttribute("currenthealth")) return;
        BaseMaxHealth = attributes?["maxhealth"].AsFloat(20) ?? 20;
        UpdateMaxHealth();
        Health = MaxHealth;
    }

    /// <summary>The maximum follows the base; nothing here adds bonuses.</summary>
    public void UpdateMaxHealth() => MaxHealth = BaseMaxHealth;

    public override string PropertyName() => "health";
}
