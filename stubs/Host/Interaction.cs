/*
 * Stand-in for the game's interaction types (Vintagestory.API.Common): what a player aims at,
 * damage and its source, and why an entity leaves the world.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public partial class BlockSelection
{
    public BlockPos Position;
    public BlockFacing Face;
    public Vec3d HitPosition;
}

public partial class EntitySelection
{
    public Entity Entity;
    public Vec3d Position;
}

public partial class DamageSource
{
    public EnumDamageSource Source;
    public EnumDamageType Type;
    public Entity SourceEntity;
    public Entity CauseEntity;
    public int DamageTier;

    /// <summary>Whoever caused the damage: the shooter of an arrow, else the hitting entity.</summary>
    public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
}

public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Suicide, Explosion, Machine, Unknown, Internal, Entity, Weather }

public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }

public class EntityDespawnData
{
    public EnumDespawnReason Reason;
    public DamageSource DamageSourceForDeath;
}
