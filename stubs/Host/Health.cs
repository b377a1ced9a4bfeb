/*
 * Stand-in for the game's health behaviour (Vintagestory.GameContent.EntityBehaviorHealth): the
 * current and maximum health in the entity's watched "health" tree, damage handlers that may
 * change incoming damage, healing, and death at zero.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent;

/// <summary>Returns the damage to apply after this handler.</summary>
public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);

public partial class EntityBehaviorHealth : EntityBehavior
{
    /// <summary>Each handler gets the damage the previous one returned.</summary>
    public event OnDamagedDelegate onDamaged;

    public EntityBehaviorHealth(Entity entity) : base(entity) { }

    ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");

    public float Health
    {
        get => Tree.GetFloat("currenthealth");
        set { Tree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
    }

    public float MaxHealth
    {
        get => Tree.GetFloat("maxhealth");
        set { Tree.SetFloat("maxhealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
    }

    /// <summary>The maximum before bonuses; UpdateMaxHealth makes it the maximum.</summary>
    public float BaseMaxHealth
    {
        get => Tree.GetFloat("basemaxhealth");
        set => Tree.SetFloat("basemaxhealth", value);
    }

    /// <summary>No bonuses exist here, so the maximum is the base, and health is kept within it.</summary>
    public void UpdateMaxHealth()
    {
        MaxHealth = BaseMaxHealth;
        if (Health > MaxHealth) Health = MaxHealth;
    }

    /// <summary>"maxhealth" from the JSON (20 when absent); a new entity starts at full health.</summary>
    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        BaseMaxHealth = attributes["maxhealth"].AsFloat(20);
        MaxHealth = BaseMaxHealth;
        if (!Tree.HasAttribute("currenthealth")) Health = attributes["currenthealth"].AsFloat(MaxHealth);
    }

    public override string PropertyName() => "health";

    /// <summary>Heals up to the maximum, or passes the damage through the handlers and subtracts it; dies at zero.</summary>
    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
    {
        if (damageSource.Type == EnumDamageType.Heal)
        {
            Health = Math.Min(Health + damage, MaxHealth);
            return;
        }
        foreach (OnDamagedDelegate handler in onDamaged?.GetInvocationList() ?? Array.Empty<Delegate>())
            damage = handler(damage, damageSource);
        Health = Math.Max(0, Health - damage);
        if (Health <= 0 && entity.Alive) entity.Die(EnumDespawnReason.Death, damageSource);
    }
}
