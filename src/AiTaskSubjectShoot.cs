/*
 * Runs a bow-armed subject's ranged attack as an AI task. Targeting accepts an enemy only within
 * fire range and only when a ray to it is clear of blocks, and that same check stores the aim
 * height that the ballistic solution uses later. StartExecute first looks for a friend pressed
 * against the shooter or standing in the line of fire. If it finds one, this run only walks a side
 * step, or it aborts when the side cell is not standable or the subject is ordered to hold.
 * Otherwise the base task aims, while ContinueExecute drops a target hidden too long and raises
 * the bow's draw stage. ShootProjectile re-checks the line, then builds, aims and spawns the
 * arrow.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Block = Vintagestory.API.Common.Block;
using Entity = Vintagestory.API.Common.Entities.Entity;

namespace PelsaBex
{
    // Задача выстрела из лука: свой на линии — шаг в сторону, затем натяжка по номерам формы лука и выстрел.
    public class AiTaskSubjectShoot : AiTaskShootAtEntityR
    {
        /// <summary>
        /// Muzzle speed and gravity factor come from the task config, with defaults 60 and 0.75.
        /// ShootProjectile passes these two fields, not the base task's values, to
        /// SetProjectilePositionAndVelocity.
        /// </summary>
        private readonly double speed;
        private readonly double gravity;
        /// <summary>
        /// Time of the last line-of-sight recheck; rechecks run at most every LosCheckMs.
        /// </summary>
        private long losCheckMs;
        /// <summary>
        /// Time the target was first seen hidden in the current streak, or 0 while it is visible.
        /// </summary>
        private long losLostMs;
        private const int LosCheckMs = 250;
        private const int LosLostMaxMs = 500;
        private long startMs;
        /// <summary>
        /// Together with shownVariant, this limits draw-stage changes to one per 150 ms.
        /// </summary>
        private long lastVariantMs;
        private int shownVariant;
        private const int DrawMs = 1100;
        /// <summary>
        /// Set when ShootProjectile runs, even if the shot is then withheld. After that,
        /// ContinueExecute stops its rechecks and draw updates.
        /// </summary>
        private bool shot;
        private bool stepping;
        private bool stepDone;
        /// <summary>
        /// Set only when a friend blocks and no side step is allowed. StartExecute turns it into
        /// abortShot, which makes the next ContinueExecute end the task at once.
        /// </summary>
        private bool blockedByFriend;
        private bool abortShot;
        private long stepUntilMs;
        private const float StepAside = 2.5f;
        /// <summary>
        /// Height above the target's feet that ClearShot last found clear. NaN means no clear
        /// height was found, and the projectile then falls back to the default aim height.
        /// </summary>
        private double aimY = double.NaN;

        public AiTaskSubjectShoot(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            speed = taskConfig["projectileSpeed"].AsDouble(60.0);
            gravity = taskConfig["projectileGravityFactor"].AsDouble(0.75);
        }

        /// <summary>
        /// Index 17 of the subject's inventory serves as the arrow slot. Any agent that is not an
        /// EntitySubject gets null here, so it never counts as armed.
        /// </summary>
        static Vintagestory.API.Common.ItemSlot AmmoSlot(EntityAgent e) => (e as EntitySubject)?.Inv?[InventorySubject.Ammo];

        public static bool Armed(EntityAgent e) => InventorySubject.IsBow(e.RightHandItemSlot?.Itemstack)
                                                   && InventorySubject.IsArrow(AmmoSlot(e)?.Itemstack);

        public override bool ShouldExecute() => Armed(entity) && base.ShouldExecute();

        /// <summary>
        /// Compares squared distance with FireRange squared; shooters that are not subjects skip
        /// the range test. ClearShot runs last and, as a side effect, stores aimY for the shot.
        /// </summary>
        protected override bool IsTargetableEntity(Entity target, float range)
            => Targets.Ok(entity, target)
               && (entity is not EntitySubject me || target.Pos.SquareDistanceTo(entity.Pos.XYZ) <= me.FireRange * me.FireRange)
               && HasDirectContact(target, range, range * 0.5f)
               && CanAimAt(target)
               && ClearShot(target);

        /// <summary>
        /// Assigns aimY on every call, so a failed check leaves NaN there.
        /// </summary>
        bool ClearShot(Entity target) => target is not null && !double.IsNaN(aimY = AimHeight(target));

        // Луч от глаз стреляющего к цели на трёх высотах: первая, не закрытая блоком, — точка прицеливания, иначе NaN.
        double AimHeight(Entity target)
        {
            // Example for a box 1.8 high: it tries min(eye height, 1.08), then 1.53, then 0.54.
            // Only blocks with collision boxes stop the ray, and the entity filter rejects every
            // entity, so creatures never count as cover.
            var eye = entity.Pos.XYZ.Add(0, entity.LocalEyePos.Y, 0);
            double top = target.CollisionBox.Y2;
            double aim = Math.Min(target.LocalEyePos.Y, top * 0.6);

            foreach (double h in new[] { aim, top * 0.85, top * 0.3 })
            {
                BlockSelection hit = null;
                EntitySelection entHit = null;
                var ba = entity.World.BlockAccessor;
                entity.World.RayTraceForSelection(
                    eye,
                    target.Pos.XYZ.Add(0, h, 0),
                    ref hit,
                    ref entHit,
                    (BlockPos pos, Block block) => { var b = block.GetCollisionBoxes(ba, pos); return b != null && b.Length > 0; },
                    (Entity e) => false);

                if (hit is null) return h;
            }

            return double.NaN;
        }

        // Свой вплотную к стреляющему.
        Entity FriendTooClose()
        {
            // Searches 0.8 blocks horizontally and 1.5 vertically around the shooter. A shooter
            // that is not a subject has no friends, so it always gets null.
            if (entity is not EntitySubject me) return null;

            return entity.World.GetNearestEntity(entity.Pos.XYZ, 0.8f, 1.5f,
                e => e.EntityId != entity.EntityId && e.Alive && me.IsFriend(e));
        }

        // Свой на линии выстрела между стреляющим и целью.
        public static Entity FriendInLine(Vintagestory.API.Common.EntityAgent self, Entity target)
        {
            if (self is not EntitySubject me || target is null) return null;

            var eye = self.Pos.XYZ.Add(0, self.LocalEyePos.Y, 0);
            var tgt = target.Pos.XYZ.Add(0, target.SelectionBox.Y2 / 2f, 0);
            var ab = tgt - eye;
            double len = ab.Length();
            // When shooter and target are under one block apart, there is no line for anyone to
            // block.
            if (len < 1) return null;

            var mid = (eye + tgt) * 0.5;
            Entity hit = null;
            // The search box is centred on the midpoint and covers the whole segment plus a
            // margin. The callback always returns false and records its find in hit, so it only
            // scans, and it skips every candidate once hit is set.
            self.World.GetEntitiesAround(mid, (float)len / 2f + 1f, (float)len / 2f + 2f,
                e =>
                {
                    if (hit is not null || e.EntityId == self.EntityId || e.EntityId == target.EntityId
                        || !e.Alive || !me.IsFriend(e)) return false;

                    var c = e.Pos.XYZ.Add(0, e.SelectionBox.Y2 / 2f, 0);
                    // t is the friend's centre projected onto the segment, as a fraction of its
                    // length. For example, with len 10 and a projection of 4 blocks, t is 0.4.
                    // Friends within 0.5 blocks of the eye are ignored. A friend blocks when its
                    // centre is within 0.7 plus half its width of the line.
                    double t = (c - eye).Dot(ab) / (len * len);
                    if (t * len < 0.5 || t > 1) return false; // сзади или за целью

                    // близко к линии — загораживает
                    if ((eye + ab * t).DistanceTo(c) < 0.7 + e.SelectionBox.XSize / 2f) hit = e;
                    return false;
                });

            return hit;
        }

        /// <summary>
        /// Returns a point 2.5 blocks to the side, perpendicular to the horizontal direction to the
        /// target, on the side away from the blocker. Example: a target due +X gives side (0,0,1).
        /// A blocker toward +Z makes the dot product positive, so side flips to (0,0,-1). When the
        /// target is straight above, the direction falls back to +X.
        /// </summary>
        Vintagestory.API.MathTools.Vec3d SidePoint(Entity blocker)
        {
            var me = entity.Pos.XYZ;
            var dir = targetEntity.Pos.XYZ - me;
            dir.Y = 0;
            if (dir.Length() < 0.01) dir = new Vintagestory.API.MathTools.Vec3d(1, 0, 0);
            dir.Normalize();

            var side = new Vintagestory.API.MathTools.Vec3d(-dir.Z, 0, dir.X);
            var toBlocker = blocker.Pos.XYZ - me;
            if (side.X * toBlocker.X + side.Z * toBlocker.Z > 0) side *= -1;

            return me + side * StepAside;
        }

        public override void StartExecute()
        {
            (entity as EntitySubject)?.MarkFight();
            (entity as EntitySubject)?.CallHelp(targetEntity);
            // The per-run state is reset here because these fields stay on the task object between
            // executions.
            startMs = entity.World.ElapsedMilliseconds;
            losCheckMs = startMs;
            losLostMs = 0;
            shownVariant = 0;
            lastVariantMs = 0;
            shot = false;

            // The aim animation is chosen from the held item. It is handed to the base task
            // through AnimationMeta and mirrored on the subject as CombatAnim.
            string aim = Targets.AimAnim(entity.RightHandItemSlot?.Itemstack);
            baseConfig.AnimationMeta = Targets.Anim(entity, aim, 1f);
            if (entity is EntitySubject aimer) aimer.CombatAnim = aim;

            // A friend pressed close is checked before one standing in the line.
            var blocker = FriendTooClose() ?? FriendInLine(entity, targetEntity);
            stepping = blocker is not null;
            // шаг в сторону — только туда, где можно стоять, и не при приказе стоять на месте
            if (stepping)
            {
                var side = SidePoint(blocker);
                // Takes the feet cell at the side point. The 0.01 nudge keeps a Y just under a
                // whole number in the feet cell.
                var foot = new BlockPos((int)Math.Floor(side.X), (int)Math.Floor(entity.Pos.Y + 0.01), (int)Math.Floor(side.Z), entity.Pos.Dimension);
                if ((entity as EntitySubject)?.Pursue == "hold" || !Ground.Standable(entity.World.BlockAccessor, foot))
                    { stepping = false; blockedByFriend = true; }
            }

            // With no usable step, base.StartExecute is skipped, so nothing is aimed, and
            // ContinueExecute ends the run on its first call.
            if (blockedByFriend && !stepping) { blockedByFriend = false; abortShot = true; return; }
            if (stepping)
            {
                stepDone = false;
                // The step is capped at 2.5 s. Both WalkTowards callbacks set stepDone, so either
                // outcome ends the step.
                stepUntilMs = startMs + 2500;
                pathTraverser.WalkTowards(SidePoint(blocker), 0.035f, 0.3f,
                    () => stepDone = true, () => stepDone = true);
                entity.AnimManager.StartAnimation(Targets.Anim(entity, "walk", 1f));
            }
            else base.StartExecute();
        }

        public override bool ContinueExecute(float dt)
        {
            if (abortShot) { abortShot = false; return false; }
            // During a step, base.StartExecute was never called, so this run only walks and fires
            // nothing.
            if (stepping) return !stepDone && entity.World.ElapsedMilliseconds < stepUntilMs;
            (entity as EntitySubject)?.MarkFight(targetEntity);
            bool again = base.ContinueExecute(dt);
            // Once the base task ends or the arrow is released, the rechecks and draw updates are
            // skipped.
            if (!again || shot) return again;

            // цель скрыта дольше полсекунды — прекращаем
            long now = entity.World.ElapsedMilliseconds;
            // Example: if the target is hidden at checks t, t+250 and t+500, the run ends at the
            // t+750 check, because the gap must exceed 500.
            if (now - losCheckMs >= LosCheckMs)
            {
                losCheckMs = now;
                if (ClearShot(targetEntity)) losLostMs = 0;
                else if (losLostMs == 0) losLostMs = now;
                else if (now - losLostMs > LosLostMaxMs) return false;
            }
            // номер натяжки лука растёт с ходом натяжения
            if (now - lastVariantMs >= 150)
            {
                int n = BowSteps(entity.RightHandItemSlot?.Itemstack);
                // Example: with 3 stages, 625 ms after start, t = (625-150)/950 = 0.5 and want =
                // ceil(1.5) = 2. The stage stays 0 for the first 150 ms and reaches n at 1100 ms.
                // It only rises, and with at most one change per 150 ms, a change may skip stages.
                float t = (now - startMs - 150) / (float)(DrawMs - 150);
                int want = t <= 0 ? 0 : Math.Min(n, (int)Math.Ceiling(t * n));

                if (want > shownVariant)
                {
                    SetVariant(want);
                    lastVariantMs = now;
                }
            }
            return again;
        }

        public override void FinishExecute(bool cancelled)
        {
            // A stepping run stops its path and walk animation before the base cleanup. The aim
            // animation and the draw stage are reset after it.
            if (stepping) { stepping = false; pathTraverser.Stop(); entity.AnimManager.StopAnimation("walk"); }
            base.FinishExecute(cancelled);
            if (baseConfig.AnimationMeta is not null) entity.AnimManager.StopAnimation(baseConfig.AnimationMeta.Code);
            if (shownVariant > 0) SetVariant(0);
        }

        /// <summary>
        /// The stage count is the number of shape alternates of the held item, or 0 when it is not
        /// an Item or has no alternates.
        /// </summary>
        static int BowSteps(ItemStack bow) => (bow?.Collectible as Item)?.Shape?.Alternates?.Length ?? 0;

        void SetVariant(int v)
        {
            // shownVariant records the requested stage even for a bow without stages, so
            // FinishExecute still resets it. The watched attribute is written only when its stored
            // value differs.
            shownVariant = v;
            if (BowSteps(entity.RightHandItemSlot?.Itemstack) == 0) v = 0; // у лука нет номеров натяжки
            var tree = entity.WatchedAttributes;
            if (tree.GetInt("lhbowdraw", 0) != v)
                tree.SetInt("lhbowdraw", v);
        }

        protected override void SetProjectilePositionAndVelocity(Entity projectileEntity, IProjectile projectile, double gravityFactor, double speed)
        {
            if (targetEntity is null) return;

            var muzzle = entity.Pos.XYZ.Add(0, entity.LocalEyePos.Y, 0);
            double top = targetEntity.CollisionBox.Y2;
            double aimY = double.IsNaN(this.aimY) ? Math.Min(targetEntity.LocalEyePos.Y, top * 0.6) : this.aimY;
            var targetPos = targetEntity.Pos.XYZ.Add(0, aimY, 0);
            // Speed is converted to distance per physics frame. Dividing the distance by it then
            // gives the flight time in frames, and the target's Motion is scaled by that to lead
            // the aim point.
            speed *= GlobalConstants.PhysicsFrameTime;
            double gravity = gravityFactor * GlobalConstants.GravityPerSecond * GlobalConstants.PhysicsFrameTime;

            // упреждение по скорости цели
            targetPos += targetEntity.Pos.Motion * ((targetPos - muzzle).Length() / speed);

            // скорость растёт, пока дуга не достаёт до цели
            var from = new FastVec3d(muzzle.X, muzzle.Y, muzzle.Z);
            var to = new FastVec3d(targetPos.X, targetPos.Y, targetPos.Z);
            FastVec3d vel = default;
            bool hit = false;
            // Makes up to 30 attempts, each 10% faster than the last. The final try is about
            // 1.1^29 ≈ 15.9 times the starting speed, and FallBackVelocity is used if none reaches
            // the target.
            for (int i = 0; i < 30 && !hit; i++)
            {
                hit = SolveBallisticArc(ref vel, from, to, speed, gravity);
                if (!hit) speed *= 1.1;
            }
            if (!hit) FallBackVelocity(ref vel, from, to);
            vel = ApplyDispersionToVelocity(vel, currentYawDispersion, currentPitchDispersion);

            // The projectile spawns at the shooter's BehindCopy(0.21) position, raised to eye
            // height.
            projectileEntity.Pos.SetPosWithDimension(entity.Pos.BehindCopy(0.21).XYZ.Add(0, entity.LocalEyePos.Y, 0));
            projectileEntity.Pos.Motion.Set(vel.X, vel.Y, vel.Z);
            projectileEntity.World = entity.World;
            projectile.PreInitialize();
        }

        protected override void ShootProjectile()
        {
            if (targetEntity is null) return;
            var self = entity as EntitySubject;
            if (baseConfig.AnimationMeta is not null) entity.AnimManager.StopAnimation(baseConfig.AnimationMeta.Code);
            // shot is set and the stage reset before the re-checks, so a withheld shot still ends
            // this run's draw cycle.
            shot = true;
            SetVariant(0);

            // на линии выстрела встал свой — не стреляем
            if (FriendInLine(entity, targetEntity) is not null) return;

            // цель скрылась за блоком — не стреляем
            if (!ClearShot(targetEntity)) return;

            entity.AnimManager.StartAnimation("bowhit");
            if (self is not null) self.CombatAnim = "bowhit";
            self?.MarkFight(targetEntity);
            var ammoSlot = AmmoSlot(entity);
            var handSlot = entity.RightHandItemSlot;
            if (ammoSlot?.Itemstack is null || handSlot?.Itemstack is null) return;

            var stack = ammoSlot.Itemstack;
            // The entity code comes from the arrowEntityCode attribute, defaulting to "arrow-"
            // plus the material variant. The outer ?? covers items without attributes.
            var type = entity.World.GetEntityType(new AssetLocation(
                stack.ItemAttributes?["arrowEntityCode"].AsString("arrow-" + stack.Collectible.Variant["material"])
                ?? "arrow-" + stack.Collectible.Variant["material"]));
            if (type is null) return;

            var projectileEntity = entity.World.ClassRegistry.CreateEntity(type);
            if (projectileEntity is not IProjectile projectile) return;

            // The arrow is taken out only after the entity type and projectile exist, so the
            // failures above keep the ammo.
            var ammo = ammoSlot.TakeOut(1);
            ammoSlot.MarkDirty();
            var weapon = handSlot.Itemstack;
            // With the default break chance of 0.5, the drop chance on impact is also 0.5. Damage
            // is the bow's damage plus the arrow's.
            float breakChance = ammo.ItemAttributes?["breakChanceOnImpact"].AsFloat(0.5f) ?? 0.5f;

            projectile.FiredBy = entity;
            projectile.Damage = (weapon.Collectible.Attributes?["damage"].AsFloat(0f) ?? 0f)
                                + (ammo.Collectible.Attributes?["damage"].AsFloat(0f) ?? 0f);
            projectile.DamageTier = weapon.Collectible.Attributes?["damageTier"].AsInt(0) ?? 0;
            projectile.ProjectileStack = ammo;
            projectile.DropOnImpactChance = 1 - breakChance;
            projectile.IgnoreInvFrames = weapon.Collectible.Attributes?["ignoreInvFrames"].AsBool(false) ?? false;
            projectile.WeaponStack = weapon;

            SetProjectilePositionAndVelocity(projectileEntity, projectile, gravity, speed);
            entity.World.SpawnPriorityEntity(projectileEntity);
            // время последнего выстрела
            if (self is not null) self.LastShotMs = entity.World.ElapsedMilliseconds;
            entity.World.PlaySoundAt(new AssetLocation("game:sounds/bow-release"), entity, null, true, 24);
            // износ лука
            weapon.Collectible.DamageItem(entity.World, entity, handSlot, 1, true);
            handSlot.MarkDirty();
            self?.SyncHands();
        }
    }
}
