/*
 * Stand-in for the game's Vintagestory.API.Common.Entities: entities with a position, motion and
 * contact flags. No physics moves them here.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X, Y, Z;
    public int Dimension;
    public Vec3d Motion = new();
}

public class Entity
{
    public long EntityId;
    public AssetLocation Code;
    public IWorldAccessor World;
    public EntityPos Pos = new();
    public bool Alive = true;
    public bool OnGround, Swimming, CollidedHorizontally;

    public EntityProperties Properties;

    public ICoreAPI Api => World?.Api;

    public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        Properties = properties;
        Code = properties.Code;
        World = api.World;
    }

    public virtual void OnEntitySpawn() { }
    public virtual void OnEntityLoaded() { }
    public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
    public virtual void OnGameTick(float dt) { }
    public virtual void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode) { }
    public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => Alive;
    public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => ShouldReceiveDamage(damageSource, damage);
    public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null) { Alive = false; }
    public virtual string GetInfoText() => "";
}

