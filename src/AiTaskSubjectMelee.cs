/*
 * Melee attack task for subjects that takes its distances from the held weapon, picks targets
 * through Targets.Ok and deals weapon-scaled damage. Tune recomputes the ranges from reach before
 * every check and at start. StartExecute picks damage, tier and animation, and attackTarget lands
 * a hit only with direct contact within hitDist. ContinueExecute also calls KeepDistance, which
 * walks a polearm wielder briefly backward after it has landed damage. FinishExecute clears any
 * walk vector that a backward step left behind.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace PelsaBex;

public class AiTaskSubjectMelee : global::Vintagestory.GameContent.AiTaskMeleeAttack
{
    public AiTaskSubjectMelee(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
    }

    /// <summary>
    /// Delay before the next check after a failed ShouldExecute.
    /// </summary>
    const int RecheckMs = 250;
    float hitDist;

    public override bool ShouldExecute()
    {
        Tune();
        // When the base check fails but has reset its timestamp, the stamp is rewound so that
        // stamp plus attackDurationMs equals now plus RecheckMs. With a 1000 ms duration, the
        // stored value becomes now − 750.
        long before = lastCheckOrAttackMs;
        if (base.ShouldExecute())
            return true;
        long now = entity.World.ElapsedMilliseconds;
        if (lastCheckOrAttackMs != before)
            lastCheckOrAttackMs = now - attackDurationMs + RecheckMs;
        return false;
    }

    /// <summary>
    /// Example: reach 3 gives minDist 2.1, hitDist 2.85, minVerDist 1.5 and attackRange 4. A bare
    /// hand (reach 1.5) gives 1.5, 1.5, 1.2 and 3.
    /// </summary>
    void Tune()
    {
        float reach = Targets.Reach(entity);
        minDist = Math.Max(1.5f, reach * 0.7f);
        hitDist = Math.Max(1.5f, reach * 0.95f);
        minVerDist = Math.Max(1.2f, reach * 0.5f);
        attackRange = Math.Max(3f, reach + 1f);
        attackAngleRangeDeg = 30f;
    }

    /// <summary>
    /// Together with backing, tracks one timed backward step; no new step starts while one is
    /// running.
    /// </summary>
    long backUntilMs;
    bool backing;
    void KeepDistance()
    {
        EntityControls c = entity.Controls;
        long now = entity.World.ElapsedMilliseconds;
        // An expired step zeroes the walk vector; otherwise the control input would stay set.
        if (backing && now >= backUntilMs)
        {
            backing = false;
            c.WalkVector.Set(0, 0, 0);
        }
        // Only a polearm wielder that has already inflicted damage on its current target steps
        // back.
        if (backing || targetEntity == null || !damageInflicted || !Targets.Polearm(entity))
            return;
        Vec3d me = entity.Pos.XYZ;
        Vec3d push = me - targetEntity.Pos.XYZ;
        push.Y = 0;
        double d = push.Length();
        // Steps back only when the horizontal gap is under max(1.4, 0.45 × reach), for example
        // under 1.8 for reach 4. A gap under 0.01 gives no usable direction.
        if (d >= Math.Max(1.4, Targets.Reach(entity) * 0.45) || d < 0.01)
            return;
        push.Normalize();
        // The block 1.2 blocks behind, at foot level, must have two free blocks and a floor before
        // the subject moves.
        Vec3d step = me + push * 1.2;
        var p = new BlockPos((int)Math.Floor(step.X), (int)Math.Floor(me.Y + 0.1), (int)Math.Floor(step.Z), entity.Pos.Dimension);
        IBlockAccessor ba = entity.World.BlockAccessor;
        if (!Ground.Passable(ba, p) || !Ground.Passable(ba, p.UpCopy()) || !Ground.Floor(ba, p))
            return;
        pathTraverser.Stop();
        backing = true;
        // The step lasts 350 ms at a speed scaled by the global speed multiplier; the first call
        // after it expires clears it.
        backUntilMs = now + 350;
        double speed = 0.03 * GlobalConstants.OverallSpeedMultiplier;
        c.WalkVector.Set(push.X * speed, 0, push.Z * speed);
    }

    /// <summary>
    /// Clears the walk vector of a backward step that was cut short when the task ends.
    /// </summary>
    public override void FinishExecute(bool cancelled)
    {
        if (backing)
        {
            backing = false;
            entity.Controls.WalkVector.Set(0, 0, 0);
        }
        base.FinishExecute(cancelled);
    }

    /// <summary>
    /// Both targeting overrides replace the base tag filtering with Targets.Ok plus the sense
    /// check.
    /// </summary>
    public override bool IsTargetableEntity(Entity e, float range)
        => Targets.Ok(entity, e) && CanSense(e, range);

    public override bool IsTargetableEntityNoTagsAll(Entity e, float range)
        => Targets.Ok(entity, e) && CanSense(e, range);

    public override void StartExecute()
    {
        ItemStack? s = entity.RightHandItemSlot?.Itemstack;
        float dmg = s?.Collectible?.GetAttackPower(s) ?? 0;
        // An item with attack power of 0.5 or less uses the configured bare-hand damage instead.
        damage = dmg > 0.5f ? dmg : SubjectsConfig.Current.BareHandDamage;
        damageTier = s == null ? 0 : s.Collectible.GetToolTier(entity.RightHandItemSlot);
        Tune();
        string anim = Targets.HitAnim(entity);
        animMeta = Targets.Anim(entity, anim);
        // The chosen animation code is stored on the subject, and MarkFight and CallHelp run
        // before the base start.
        if (entity is EntitySubject mine)
            mine.CombatAnim = anim;
        (entity as EntitySubject)?.MarkFight();
        (entity as EntitySubject)?.CallHelp(targetEntity);
        base.StartExecute();
    }

    protected override void attackTarget()
    {
        // A hit needs direct contact within hitDist (0.95 × reach), which is tighter than
        // attackRange; without it the attack deals nothing.
        if (targetEntity == null || !hasDirectContact(targetEntity, hitDist, minVerDist))
            return;

        ItemSlot slot = entity.RightHandItemSlot;
        ItemStack? s = slot?.Itemstack;
        float dmg = damage;
        bool dmgAffected = false;
        if (s != null)
            dmg = s.Collectible.GetDamageToEntity(dmg, targetEntity, s, ref dmgAffected);

        // Items with ripHarvest leave SourceEntity null while still naming the attacker as
        // CauseEntity.
        bool rip = s?.ItemAttributes?["ripHarvest"].AsBool(false) ?? false;
        var src = new DamageSource
        {
            Source = EnumDamageSource.Entity,
            SourceEntity = rip ? null : entity,
            CauseEntity = entity,
            SourcePos = entity.Pos.XYZ,
            Type = damageType,
            DamageTier = damageTier,
            KnockbackStrength = knockbackStrength
        };
        if (s != null)
        {
            // OnAttackingWith may empty or replace the stack; in that case the hands are also
            // resynced.
            s.Collectible.OnAttackingWith(entity.World, entity, targetEntity, slot);
            if (slot.Itemstack != s || slot.Itemstack == null)
            {
                slot.MarkDirty();
                (entity as EntitySubject)?.SyncHands();
            }
            else slot.MarkDirty();
        }
        targetEntity.ReceiveDamage(src, dmg);
        if (entity is EntitySubject e) e.LastHitMs = entity.World.ElapsedMilliseconds;
    }

    public override bool ContinueExecute(float dt)
    {
        (entity as EntitySubject)?.MarkFight(targetEntity);
        // KeepDistance runs before the base logic on every tick.
        KeepDistance();
        return base.ContinueExecute(dt);
    }
}
