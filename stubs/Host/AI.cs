/*
 * Stand-in for the game's creature AI: task bases the mod's tasks derive from, and the game's own
 * attack, chase, flee, shooting, wandering and looking tasks, each doing its work plainly over the
 * task's entity, the world's entity lists and the path traverser.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Essentials;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public partial interface IAiTask
    {
        string Id { get; }
        int Slot { get; }
        float Priority { get; }
        bool ShouldExecute();
        void StartExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
        bool CanContinueExecute();
        bool Notify(string key, object data);
        void OnStateChanged(EnumEntityState beforeState);
        void OnEntityDespawn(EntityDespawnData reason);
    }

    /// <summary>One task of a creature's AI, created from its JSON config.</summary>
    public abstract partial class AiTaskBase : IAiTask
    {
        protected EntityAgent entity;
        protected IWorldAccessor world;
        protected JsonObject taskConfig;
        /// <summary>The animation played while the task runs, from "animation" and "animationSpeed".</summary>
        protected AnimationMetaData animMeta;

        protected AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            world = entity.World;
            this.taskConfig = taskConfig;
            Id = taskConfig["id"].AsString() ?? taskConfig["code"].AsString();
            Slot = taskConfig["slot"].AsInt(0);
            Priority = taskConfig["priority"].AsFloat(0);
            string anim = taskConfig["animation"].AsString();
            if (anim != null)
                animMeta = new AnimationMetaData { Code = anim, Animation = anim, AnimationSpeed = taskConfig["animationSpeed"].AsFloat(1) }.Init();
        }

        public string Id { get; set; }
        public int Slot { get; set; }
        public float Priority { get; set; }

        /// <summary>The traverser of the entity's task AI.</summary>
        protected PathTraverserBase pathTraverser => entity.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser;

        public abstract bool ShouldExecute();
        public virtual void StartExecute() { if (animMeta != null) entity.AnimManager.StartAnimation(animMeta); }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) { if (animMeta != null) entity.AnimManager.StopAnimation(animMeta.Code); }
        public virtual bool CanContinueExecute() => true;
        public virtual void OnStateChanged(EnumEntityState beforeState) { }
        public virtual void OnEntityDespawn(EntityDespawnData reason) { }
        public virtual bool Notify(string key, object data) => false;

        /// <summary>Within minDist horizontally (to the target's box edge) and minVerDist vertically, with no block between the eyes.</summary>
        protected bool Contact(Entity target, float minDist, float minVerDist)
        {
            if (target == null || target.Pos.Dimension != entity.Pos.Dimension) return false;
            // Distance here is the centre-to-centre horizontal distance less half the target's
            // width, and the vertical distance is feet to feet. In the game, it is the shortest
            // distance from a point just ahead of the entity to the target's whole selection box.
            double hor = entity.Pos.HorDistanceTo(target.Pos) - target.SelectionBox.XSize / 2;
            if (hor > minDist || Math.Abs(target.Pos.Y - entity.Pos.Y) > minVerDist) return false;
            BlockSelection bs = null; EntitySelection es = null;
            world.RayTraceForSelection(entity.Pos.XYZ.Add(0, entity.LocalEyePos.Y, 0), target.Pos.XYZ.Add(0, target.LocalEyePos.Y, 0), ref bs, ref es,
                (p, b) => b.GetCollisionBoxes(world.BlockAccessor, p) is { Length: > 0 }, e => false);
            return bs == null;
        }

        /// <summary>Turns the entity to face a point.</summary>
        protected void Face(Vec3d p) => entity.Pos.Yaw = (float)Math.Atan2(p.X - entity.Pos.X, p.Z - entity.Pos.Z);
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A task that looks for a target entity.</summary>
    public abstract partial class AiTaskBaseTargetable : AiTaskBase
    {
        protected Entity targetEntity;
        protected float seekingRange;

        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            seekingRange = taskConfig["seekingRange"].AsFloat(25);
            targetEntityCodes = taskConfig["entityCodes"].AsArray()?.Select(c => c.AsString()).ToArray();
        }

        /// <summary>The "entityCodes" patterns a target's code must match ('*' for any run), or null for any.</summary>
        protected string[] targetEntityCodes;

        public virtual bool IsTargetableEntity(Entity e, float range) => e != null && e != entity && e.Alive && CanSense(e, range)
            && (targetEntityCodes == null || e.Code != null && targetEntityCodes.Any(c => Vintagestory.API.Util.WildcardUtil.Match(c, e.Code.Path)));
        public virtual bool IsTargetableEntityNoTagsAll(Entity e, float range) => IsTargetableEntity(e, range);

        /// <summary>Alive, in the same dimension and within range; players in creative or spectator mode go unseen.</summary>
        public bool CanSense(Entity e, double range)
        {
            if (e == null || !e.Alive || e.Pos.Dimension != entity.Pos.Dimension) return false;
            var mode = (e as EntityPlayer)?.Player?.WorldData?.CurrentGameMode;
            if (mode == EnumGameMode.Creative || mode == EnumGameMode.Spectator) return false;
            return e.Pos.SquareDistanceTo(entity.Pos) <= range * range;
        }

        protected bool hasDirectContact(Entity targetEntity, float minDist, float minVerDist) => Contact(targetEntity, minDist, minVerDist);

        /// <summary>The nearest targetable entity within range, or null.</summary>
        protected Entity FindTarget(float range)
            => world.GetNearestEntity(entity.Pos.XYZ, range, range, e => IsTargetableEntity(e, range));
    }

    /// <summary>Hits a target in reach: damage lands damagePlayerAtMs into an attack of attackDurationMs.</summary>
    public partial class AiTaskMeleeAttack : AiTaskBaseTargetable
    {
        protected long lastCheckOrAttackMs;
        protected float damage, knockbackStrength, minDist, minVerDist, attackRange, attackAngleRangeDeg;
        protected int attackDurationMs, damagePlayerAtMs, damageTier;
        protected EnumDamageType damageType;
        protected bool damageInflicted;

        public AiTaskMeleeAttack(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            damage = taskConfig["damage"].AsFloat(2);
            knockbackStrength = taskConfig["knockbackStrength"].AsFloat(1);
            minDist = taskConfig["minDist"].AsFloat(1.5f);
            minVerDist = taskConfig["minVerDist"].AsFloat(1);
            attackRange = taskConfig["attackRange"].AsFloat(3);
            attackAngleRangeDeg = taskConfig["attackAngleRangeDeg"].AsFloat(20);
            attackDurationMs = taskConfig["attackDurationMs"].AsInt(1500);
            damagePlayerAtMs = taskConfig["damagePlayerAtMs"].AsInt(500);
            damageTier = taskConfig["damageTier"].AsInt(0);
            damageType = Enum.TryParse(taskConfig["damageType"].AsString(), true, out EnumDamageType t) ? t : EnumDamageType.BluntAttack;
        }

        public override bool ShouldExecute()
        {
            long now = world.ElapsedMilliseconds;
            if (now - lastCheckOrAttackMs < attackDurationMs) return false;
            lastCheckOrAttackMs = now;
            targetEntity = world.GetNearestEntity(entity.Pos.XYZ, attackRange, attackRange,
                e => IsTargetableEntity(e, attackRange) && hasDirectContact(e, minDist, minVerDist));
            return targetEntity != null;
        }

        public override void StartExecute()
        {
            base.StartExecute();
            damageInflicted = false;
            lastCheckOrAttackMs = world.ElapsedMilliseconds;
        }

        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null) return false;
            // This snaps the yaw onto the target at once, and attackAngleRangeDeg is read but
            // never checked. In the game, the creature turns toward the target over time and the
            // hit lands only while it faces the target within that angle.
            Face(targetEntity.Pos.XYZ);
            long elapsed = world.ElapsedMilliseconds - lastCheckOrAttackMs;
            if (!damageInflicted && elapsed >= damagePlayerAtMs)
            {
                attackTarget();
                damageInflicted = true;
            }
            return elapsed < attackDurationMs;
        }

        protected virtual void attackTarget()
        {
            if (!targetEntity.Alive || !hasDirectContact(targetEntity, minDist, minVerDist)) return;
            targetEntity.ReceiveDamage(new DamageSource
            {
                Source = EnumDamageSource.Entity, SourceEntity = entity, CauseEntity = entity, SourcePos = entity.Pos.XYZ,
                Type = damageType, DamageTier = damageTier, KnockbackStrength = knockbackStrength
            }, damage);
        }
    }

    /// <summary>Walks toward a target until within reach, for at most maxFollowTime seconds.</summary>
    public partial class AiTaskSeekEntity : AiTaskBaseTargetable
    {
        protected Vec3d targetPos;
        protected float moveSpeed, extraTargetDistance, maxFollowTime, currentFollowTime;
        protected bool stopNow, active;

        public AiTaskSeekEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig["movespeed"].AsFloat(0.02f);
            extraTargetDistance = taskConfig["extraTargetDistance"].AsFloat(0);
            maxFollowTime = taskConfig["maxFollowTime"].AsFloat(60);
        }

        public override bool ShouldExecute()
        {
            targetEntity = FindTarget(seekingRange);
            if (targetEntity == null) return false;
            targetPos = targetEntity.Pos.XYZ;
            return true;
        }

        /// <summary>How close the chase ends: the extra distance, or the two bodies' half widths.</summary>
        public float MinDistanceToTarget()
            => Math.Max(extraTargetDistance + 0.1f, (targetEntity?.SelectionBox.XSize ?? 0) / 2 + entity.SelectionBox.XSize / 4);

        public override void StartExecute()
        {
            base.StartExecute();
            stopNow = false;
            active = true;
            currentFollowTime = 0;
            pathTraverser.WalkTowards(targetPos, moveSpeed, MinDistanceToTarget(), () => stopNow = true, () => stopNow = true);
        }

        public override bool ContinueExecute(float dt)
        {
            currentFollowTime += dt;
            if (stopNow || targetEntity == null || !targetEntity.Alive || currentFollowTime > maxFollowTime) return false;
            targetPos = targetEntity.Pos.XYZ;
            pathTraverser.CurrentTarget.Set(targetPos.X, targetPos.Y, targetPos.Z);
            return entity.Pos.DistanceTo(targetPos) > MinDistanceToTarget() && entity.Pos.DistanceTo(targetPos) < seekingRange * 1.5;
        }

        public override void FinishExecute(bool cancelled)
        {
            pathTraverser.Stop();
            active = false;
            base.FinishExecute(cancelled);
        }

        /// <summary>"seekEntity" hands the task a target and asks it to start.</summary>
        public override bool Notify(string key, object data)
        {
            if (key != "seekEntity" || data is not Entity e) return false;
            targetEntity = e;
            targetPos = e.Pos.XYZ;
            return true;
        }
    }

    /// <summary>Runs straight away from a sensed threat for up to fleeDurationMs.</summary>
    public partial class AiTaskFleeEntity : AiTaskBaseTargetable
    {
        protected float moveSpeed;
        protected int fleeDurationMs;
        long startMs;
        bool done;

        public AiTaskFleeEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig["movespeed"].AsFloat(0.02f);
            fleeDurationMs = taskConfig["fleeDurationMs"].AsInt(5000);
        }

        public override bool ShouldExecute() => (targetEntity = FindTarget(seekingRange)) != null;

        /// <summary>A point 10 blocks from the entity, directly away from the threat.</summary>
        Vec3d FleePoint()
        {
            var away = entity.Pos.XYZ - targetEntity.Pos.XYZ;
            away.Y = 0;
            if (away.Length() < 0.01) away.Set(1, 0, 0);
            return entity.Pos.XYZ + away.Normalize() * 10;
        }

        public override void StartExecute()
        {
            base.StartExecute();
            startMs = world.ElapsedMilliseconds;
            done = false;
            pathTraverser.WalkTowards(FleePoint(), moveSpeed, 1, () => done = true, () => done = true);
        }

        public override bool ContinueExecute(float dt)
        {
            if (done || targetEntity == null || world.ElapsedMilliseconds - startMs > fleeDurationMs) return false;
            if (entity.Pos.DistanceTo(targetEntity.Pos) > seekingRange * 1.5) return false;
            var p = FleePoint();
            pathTraverser.CurrentTarget.Set(p.X, p.Y, p.Z);
            return true;
        }

        public override void FinishExecute(bool cancelled)
        {
            pathTraverser.Stop();
            base.FinishExecute(cancelled);
        }
    }

    /// <summary>What a task config gives the newer tasks: the animation they play.</summary>
    public class AiTaskBaseConfig
    {
        public AnimationMetaData AnimationMeta;
    }

    /// <summary>Aims at a target, releases a projectile releaseAtMs into the draw, then waits out its cooldown.</summary>
    public partial class AiTaskShootAtEntityR : AiTaskBase
    {
        protected Entity targetEntity;
        protected AiTaskBaseConfig baseConfig = new();
        protected float seekingRange, maxYawDispersion, maxPitchDispersion, currentYawDispersion, currentPitchDispersion;
        protected int releaseAtMs, durationMs, cooldownMs;
        protected double projectileSpeed, projectileGravityFactor;
        long startMs, lastShotMs = -1000000;
        bool released;
        static readonly Random rand = new();

        public AiTaskShootAtEntityR(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            baseConfig.AnimationMeta = animMeta;
            animMeta = null;
            seekingRange = taskConfig["seekingRange"].AsFloat(20);
            maxYawDispersion = taskConfig["maxYawDispersionDeg"].AsFloat(2);
            maxPitchDispersion = taskConfig["maxPitchDispersionDeg"].AsFloat(2);
            releaseAtMs = taskConfig["releaseAtMs"].AsInt(1000);
            durationMs = taskConfig["durationMs"].AsInt(1500);
            cooldownMs = taskConfig["cooldownMs"].AsInt(1500);
            projectileSpeed = taskConfig["projectileSpeed"].AsDouble(1);
            projectileGravityFactor = taskConfig["projectileGravityFactor"].AsDouble(1);
        }

        public override bool ShouldExecute()
        {
            if (world.ElapsedMilliseconds - lastShotMs < cooldownMs) return false;
            targetEntity = world.GetNearestEntity(entity.Pos.XYZ, seekingRange, seekingRange, e => IsTargetableEntity(e, seekingRange));
            return targetEntity != null;
        }

        protected virtual bool IsTargetableEntity(Entity e, float range) => e != null && e != entity && e.Alive;

        public override void StartExecute()
        {
            if (baseConfig.AnimationMeta != null) entity.AnimManager.StartAnimation(baseConfig.AnimationMeta);
            startMs = world.ElapsedMilliseconds;
            released = false;
            currentYawDispersion = maxYawDispersion;
            currentPitchDispersion = maxPitchDispersion;
        }

        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null || !targetEntity.Alive) return false;
            Face(targetEntity.Pos.XYZ);
            long elapsed = world.ElapsedMilliseconds - startMs;
            if (!released && elapsed >= releaseAtMs)
            {
                released = true;
                lastShotMs = world.ElapsedMilliseconds;
                ShootProjectile();
            }
            return elapsed < durationMs;
        }

        public override void FinishExecute(bool cancelled)
        {
            if (baseConfig.AnimationMeta != null) entity.AnimManager.StopAnimation(baseConfig.AnimationMeta.Code);
        }

        protected bool HasDirectContact(Entity target, float range, float verRange) => Contact(target, range, verRange);

        /// <summary>The target is no steeper than 60 degrees above or below the eyes.</summary>
        protected bool CanAimAt(Entity target)
        {
            double dy = target.Pos.Y + target.LocalEyePos.Y / 2 - entity.Pos.Y - entity.LocalEyePos.Y;
            return Math.Abs(Math.Atan2(dy, entity.Pos.HorDistanceTo(target.Pos))) <= Math.PI / 3;
        }

        /// <summary>Spawns a projectile of the task's "projectileCode" entity type at the target.</summary>
        protected virtual void ShootProjectile()
        {
            var type = world.GetEntityType(new AssetLocation(taskConfig["projectileCode"].AsString("arrow-flint")));
            if (type == null || world.ClassRegistry.CreateEntity(type) is not { } e || e is not IProjectile p) return;
            p.FiredBy = entity;
            p.Damage = taskConfig["damage"].AsFloat(2);
            SetProjectilePositionAndVelocity(e, p, projectileGravityFactor, projectileSpeed);
            world.SpawnPriorityEntity(e);
        }

        protected virtual void SetProjectilePositionAndVelocity(Entity projectileEntity, IProjectile projectile, double gravityFactor, double speed)
        {
            var from = new FastVec3d(entity.Pos.X, entity.Pos.Y + entity.LocalEyePos.Y, entity.Pos.Z);
            var to = new FastVec3d(targetEntity.Pos.X, targetEntity.Pos.Y + targetEntity.LocalEyePos.Y / 2, targetEntity.Pos.Z);
            FastVec3d vel = default;
            if (!SolveBallisticArc(ref vel, from, to, speed, gravityFactor * GlobalConstants.GravityPerSecond * GlobalConstants.PhysicsFrameTime))
                FallBackVelocity(ref vel, from, to);
            vel = ApplyDispersionToVelocity(vel, currentYawDispersion, currentPitchDispersion);
            projectileEntity.Pos.SetPos(from.X, from.Y, from.Z);
            projectileEntity.Pos.Motion.Set(vel.X, vel.Y, vel.Z);
            projectileEntity.World = world;
            projectile.PreInitialize();
        }

        /// <summary>The lower launch angle that carries a shot of this speed (per frame) to the point; false when out of reach.</summary>
        protected bool SolveBallisticArc(ref FastVec3d velocity, FastVec3d from, FastVec3d to, double speed, double gravity)
        {
            double dx = to.X - from.X, dz = to.Z - from.Z, h = to.Y - from.Y, d = Math.Sqrt(dx * dx + dz * dz);
            if (d < 1e-6)
            {
                velocity = new FastVec3d(0, Math.Sign(h) * speed, 0);
                return true;
            }
            double v2 = speed * speed, disc = v2 * v2 - gravity * (gravity * d * d + 2 * h * v2);
            if (disc < 0) return false;
            double angle = gravity <= 0 ? Math.Atan2(h, d) : Math.Atan((v2 - Math.Sqrt(disc)) / (gravity * d));
            double hor = speed * Math.Cos(angle);
            velocity = new FastVec3d(dx / d * hor, speed * Math.Sin(angle), dz / d * hor);
            return true;
        }

        /// <summary>Straight along the line, arriving in one second of frames.</summary>
        protected void FallBackVelocity(ref FastVec3d velocity, FastVec3d from, FastVec3d to)
        {
            double frames = 1 / GlobalConstants.PhysicsFrameTime;
            velocity = new FastVec3d((to.X - from.X) / frames, (to.Y - from.Y) / frames, (to.Z - from.Z) / frames);
        }

        /// <summary>Turns the velocity by a random yaw and pitch within the given degrees.</summary>
        protected FastVec3d ApplyDispersionToVelocity(FastVec3d velocity, float yawDispersion, float pitchDispersion)
        {
            double yaw = (rand.NextDouble() * 2 - 1) * yawDispersion * GameMath.DEG2RAD;
            double pitch = (rand.NextDouble() * 2 - 1) * pitchDispersion * GameMath.DEG2RAD;
            double hor = Math.Sqrt(velocity.X * velocity.X + velocity.Z * velocity.Z);
            double len = Math.Sqrt(hor * hor + velocity.Y * velocity.Y);
            double h = Math.Atan2(velocity.Z, velocity.X) + yaw, v = Math.Atan2(velocity.Y, hor) + pitch;
            return new FastVec3d(Math.Cos(h) * Math.Cos(v) * len, Math.Sin(v) * len, Math.Sin(h) * Math.Cos(v) * len);
        }
    }

    /// <summary>Now and then walks to a random standable spot no farther than maxDistanceToSpawn from where it spawned.</summary>
    public partial class AiTaskWander : AiTaskBase
    {
        readonly float moveSpeed, chance, range;
        bool done;
        /// <summary>Where the entity stood when its AI first ran: its spawn.</summary>
        BlockPos spawn;

        public AiTaskWander(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig["movespeed"].AsFloat(0.015f);
            chance = taskConfig["wanderChance"].AsFloat(0.02f);
            range = taskConfig["maxDistanceToSpawn"].AsFloat(6);
        }

        public override bool ShouldExecute()
        {
            spawn ??= entity.Pos.AsBlockPos;
            return world.Rand.NextDouble() < chance;
        }

        public override void StartExecute()
        {
            base.StartExecute();
            var ba = world.BlockAccessor;
            var p = spawn.AddCopy((int)((world.Rand.NextDouble() * 2 - 1) * range), 0, (int)((world.Rand.NextDouble() * 2 - 1) * range));
            bool Free(BlockPos q) => ba.GetBlock(q).GetCollisionBoxes(ba, q) is not { Length: > 0 };
            done = !Free(p) || !Free(p.UpCopy()) || Free(p.DownCopy());
            if (!done) pathTraverser.WalkTowards(new Vec3d(p.X + 0.5, p.Y, p.Z + 0.5), moveSpeed, 0.5f, () => done = true, () => done = true);
        }

        public override bool ContinueExecute(float dt) => !done;

        public override void FinishExecute(bool cancelled)
        {
            pathTraverser.Stop();
            base.FinishExecute(cancelled);
        }
    }

    /// <summary>Turns the entity toward a target entity until it faces it.</summary>
    public partial class AiTaskLookAtEntity : AiTaskBase
    {
        public Entity targetEntity;
        /// <summary>Set when only ExecuteTask starts it; it then never starts by itself.</summary>
        public bool manualExecute;
        long startMs;

        public AiTaskLookAtEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        public override bool ShouldExecute()
        {
            if (manualExecute) return false;
            targetEntity = world.GetNearestEntity(entity.Pos.XYZ, 6, 3, e => e is EntityPlayer && e.Alive);
            return targetEntity != null;
        }

        public override void StartExecute() { base.StartExecute(); startMs = world.ElapsedMilliseconds; }

        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null) return false;
            float want = (float)Math.Atan2(targetEntity.Pos.X - entity.Pos.X, targetEntity.Pos.Z - entity.Pos.Z);
            float d = GameMath.AngleRadDistance(entity.Pos.Yaw, want);
            entity.Pos.Yaw += Math.Sign(d) * Math.Min(Math.Abs(d), 0.1f);
            return Math.Abs(d) > 0.05f && world.ElapsedMilliseconds - startMs < 2000;
        }
    }
}
