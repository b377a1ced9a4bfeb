/*
 * Stand-in for the game's agents (Vintagestory.API.Common): entities that walk, with controls,
 * and take a hit from whoever attacks them; players' entities and dropped item stacks.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public partial class EntityControls
{
    public Vec3d WalkVector = new();
}

public partial class EntityAgent : Entity
{
    public EntityControls Controls = new();

    public virtual ItemSlot RightHandItemSlot => null;
    public virtual ItemSlot LeftHandItemSlot => null;

    /// <summary>
    /// A left click (Attack) hits: the held item's attack power (0.5 bare-handed) as blunt damage
    /// from the attacker, a player's when it is a player; a right click does nothing here.
    /// </summary>
    public override void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode)
    {
        if (mode != EnumInteractMode.Attack) return;
        var stack = slot?.Itemstack;
        ReceiveDamage(new DamageSource
        {
            Source = byEntity is EntityPlayer { Player: not null } ? EnumDamageSource.Player : EnumDamageSource.Entity,
            SourceEntity = byEntity, Type = EnumDamageType.BluntAttack, DamageTier = stack?.Collectible.ToolTier ?? 0,
        }, stack == null ? 0.5f : stack.Collectible.GetAttackPower(stack));
    }
}

public partial class EntityHumanoid : EntityAgent { }

public partial class EntityPlayer : EntityAgent
{
    public string PlayerUID;

    /// <summary>The player this entity belongs to.</summary>
    public IPlayer Player => World?.PlayerByUid(PlayerUID);

    public override string GetName() => Player?.PlayerName ?? base.GetName();

    /// <summary>A dead player's entity stays in the world: the player comes back in it (GameHost.Tick).</summary>
    public override bool ShouldDespawn => false;
}

/// <summary>A stack lying in the world.</summary>
public partial class EntityItem : Entity
{
    public ItemStack Itemstack;

    /// <summary>Of the game's "item" entity type, as every dropped stack is.</summary>
    public EntityItem() { Code = new AssetLocation("game:item"); }

    /// <summary>The name of the stack it carries.</summary>
    public override string GetName() => Itemstack?.GetName();
}
