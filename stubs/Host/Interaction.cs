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

public enum EnumDamageSource { Player = 1, Suicide = 6, Internal = 7, Entity = 8, Explosion = 9 }

public enum EnumDamageType { BluntAttack = 2, SlashingAttack = 3, PiercingAttack = 4, Heal = 6 }

public class EntityDespawnData
{
    public EnumDespawnReason Reason;
}
