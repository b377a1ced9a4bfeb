/*
 * Stand-in for the game's projectiles: what a shooter sets on a fired projectile (IProjectile,
 * Vintagestory.API.Common) and a projectile entity (Vintagestory.GameContent) that flies by its
 * motion under gravity each tick, hurts the first living entity it meets and sticks in blocks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IProjectile
    {
        Entity FiredBy { get; set; }
        float Damage { get; set; }
        int DamageTier { get; set; }
        ItemStack ProjectileStack { get; set; }
        ItemStack WeaponStack { get; set; }
        float DropOnImpactChance { get; set; }
        bool IgnoreInvFrames { get; set; }
        /// <summary>Called once position and motion are set, before the projectile is spawned.</summary>
        void PreInitialize();
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>An arrow or other shot: motion is blocks per physics frame (1/30 s).</summary>
    /// <summary>What every projectile shares: whether it struck an entity.</summary>
    public class EntityProjectileBase : Entity
    {
        public bool EntityHit;
    }

    public class EntityProjectile : EntityProjectileBase, IProjectile
    {
        public Entity FiredBy { get; set; }
        public float Damage { get; set; }
        public int DamageTier { get; set; }
        public ItemStack ProjectileStack { get; set; }
        public ItemStack WeaponStack { get; set; }
        public float DropOnImpactChance { get; set; }
        public bool IgnoreInvFrames { get; set; }
        public bool Stuck;
        public float GravityFactor = 0.75f;

        public void PreInitialize() { Stuck = false; }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (!Alive || Stuck) return;
            var from = Pos.XYZ;
            Pos.Motion.Y -= GravityFactor * GlobalConstants.GravityPerSecond * dt;
            var to = from + Pos.Motion * (dt / GlobalConstants.PhysicsFrameTime);
            BlockSelection bs = null; EntitySelection es = null;
            World.RayTraceForSelection(from, to, ref bs, ref es, null, e => e != this && e != FiredBy && e.Alive && e is not EntityProjectile && e is not EntityItem);
            if (es != null)
            {
                EntityHit = true;
                es.Entity.ReceiveDamage(new DamageSource
                {
                    Source = EnumDamageSource.Entity, SourceEntity = this, CauseEntity = FiredBy, SourcePos = from,
                    Type = EnumDamageType.PiercingAttack, DamageTier = DamageTier
                }, Damage);
                Land(es.Position);
                return;
            }
            if (bs != null) { Stuck = true; WatchedAttributes.SetBool("stuck", true); Pos.SetPos(bs.HitPosition); Pos.Motion.Set(0, 0, 0); return; }
            Pos.SetPos(to);
        }

        /// <summary>After a hit the stack drops with DropOnImpactChance, and the projectile is gone.</summary>
        void Land(Vec3d at)
        {
            if (ProjectileStack != null && World.Rand.NextDouble() < DropOnImpactChance) World.SpawnItemEntity(ProjectileStack, at);
            Die(EnumDespawnReason.Removed);
        }
    }
}
