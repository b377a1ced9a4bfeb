/*
 * Part of the stand-in for the Vintage Story game (Vintagestory.API.*, and the stand-in world).
 * Members the AI tasks and path planning need on shared stand-in types: the world's clock, dice,
 * calendar, entity queries, ray trace, climate and entity spawning; vector arithmetic; weapon and
 * armour reading on collectibles; damage angles; players' modes and connection; server tick
 * listeners and network sends; and the behaviour hooks through which the task AI is ticked and
 * notified.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.StandIn;

namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable<T>(T t);
    public delegate bool ActionBoolReturn<T>(T t);
    /// <summary>True when the block at pos counts for a ray trace.</summary>
    public delegate bool BlockFilter(BlockPos pos, Block block);
    /// <summary>True when the entity counts for a ray trace.</summary>
    public delegate bool EntityFilter(Entity e);

    public partial interface IWorldAccessor
    {
        /// <summary>Milliseconds of game time since the world started; the tick loop advances it.</summary>
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity GetEntityById(long entityId);
        IPlayer PlayerByUid(string playerUid);
        EntityProperties GetEntityType(AssetLocation entityCode);
        void SpawnPriorityEntity(Entity entity);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    }

    public partial interface IBlockAccessor
    {
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues);
    }

    public enum EnumGetClimateMode { NowValues = 1 }

    public class ClimateCondition
    {
        public float Temperature;
    }

    public partial interface ILogger
    {
        void Debug(string format, params object[] args);
    }

    public partial interface IModLoader
    {
        /// <summary>With inheritance, a system of a subclass of T also counts.</summary>
        T GetModSystem<T>(bool withInheritance) where T : ModSystem;
    }

    /// <summary>A shape reference; an item's alternates are its draw stages.</summary>
    public class CompositeShape
    {
        public AssetLocation Base;
        public CompositeShape[] Alternates;
    }

    /// <summary>Armour: whether a slot's piece is armour and how it protects.</summary>
    public interface IWearableStatsSupplier
    {
        bool IsArmorType(ItemSlot slot);
        ProtectionModifiers GetProtectionModifiers(ItemSlot slot);
    }

    public class ProtectionModifiers
    {
        public float RelativeProtection, FlatDamageReduction;
        public int ProtectionTier;
        public float[] PerTierRelativeProtectionLoss = { 0, 0 }, PerTierFlatDamageReductionLoss = { 0, 0 };
        public bool HighDamageTierResistant;
    }

    public partial class CollectibleObject
    {
        public float AttackPower = 0.5f;
        public float AttackRange = 1.5f;
        public int ToolTier;
        public string HeldTpHitAnimation = "breaktool";

        public virtual float GetAttackPower(ItemStack withItemStack) => AttackPower;
        public virtual float GetAttackRange(ItemStack withItemStack) => AttackRange;
        public virtual int GetToolTier(ItemSlot slot) => ToolTier;
        public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity forEntity) => HeldTpHitAnimation;
        /// <summary>The damage this item deals to that target; no type bonuses here.</summary>
        public virtual float GetDamageToEntity(float baseDamage, Entity target, ItemStack stack, ref bool affected) => baseDamage;
        public T GetCollectibleInterface<T>() where T : class => this as T;
        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", Durability);

        /// <summary>A weapon that wears loses one use per hit.</summary>
        public virtual void OnAttackingWith(IWorldAccessor world, Entity byEntity, Entity attackedEntity, ItemSlot itemslot)
        {
            if (Durability > 0) DamageItem(world, byEntity, itemslot);
        }

        /// <summary>Takes uses off the stack; at zero it is gone.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZero = true)
        {
            var stack = itemslot.Itemstack;
            if (stack == null || Durability <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0 && destroyOnZero) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
    }

    public partial class Item
    {
        public CompositeShape Shape;
    }

    public partial class AssetLocation
    {
        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix)) Path = prefix + Path;
            return this;
        }

        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix)) Path += appendix;
            return this;
        }
    }

    public partial class DamageSource
    {
        public Vec3d SourcePos;
        public float KnockbackStrength = 1;

        /// <summary>Yaw and pitch from the attacked position toward the source; false when the source has no position.</summary>
        public bool GetAttackAngle(Vec3d attackedPos, ref double attackYaw, ref double attackPitch)
        {
            var from = SourceEntity?.Pos.XYZ ?? SourcePos;
            if (from == null) return false;
            double dx = from.X - attackedPos.X, dy = from.Y - attackedPos.Y, dz = from.Z - attackedPos.Z;
            attackYaw = Math.Atan2(dx, dz);
            attackPitch = Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz));
            return true;
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityPos
    {
        public void SetPosWithDimension(Vec3d pos) => SetPos(pos);

        /// <summary>A copy moved offset blocks backward from where it faces.</summary>
        public EntityPos BehindCopy(double offset)
        {
            var c = Copy();
            c.X -= Math.Sin(Yaw) * offset;
            c.Z -= Math.Cos(Yaw) * offset;
            return c;
        }
    }

    public partial class Entity
    {
        /// <summary>Passes a notice (e.g. "seekEntity") to every behaviour.</summary>
        public virtual void Notify(string key, object data)
        {
            foreach (var b in SidedBehaviors.ToList()) b.Notify(key, data);
        }
    }

}

namespace Vintagestory.API.MathTools
{
    public partial class Vec3d
    {
        public double LengthSq() => X * X + Y * Y + Z * Z;
        public double Dot(Vec3d o) => X * o.X + Y * o.Y + Z * o.Z;
    }

    public partial class Cuboidf
    {
        public float XSize => X2 - X1;
    }

    /// <summary>A vector as a value, for ballistic sums.</summary>
    public struct FastVec3d
    {
        public double X, Y, Z;
        public FastVec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class JsonObject
    {
        public bool AsBool(bool defaultValue = false) => Token is JValue v && v.Type == JTokenType.Boolean ? (bool)v : defaultValue;
        public double AsDouble(double defaultValue = 0)
            => Token is JValue v && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (double)v : defaultValue;
        public int AsInt(int defaultValue = 0)
            => Token is JValue v && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (int)v : defaultValue;
    }
}

namespace Vintagestory.StandIn
{
    public partial class World
    {
        /// <summary>The host's clock; while a main-thread task runs, the real time it takes is added, as the game's clock runs on.</summary>
        public long ElapsedMilliseconds { get => elapsedMs + (TaskClock?.ElapsedMilliseconds ?? 0); set => elapsedMs = value; }
        long elapsedMs;
        public System.Diagnostics.Stopwatch TaskClock;
        public Random Rand { get; } = new();
        /// <summary>The temperature everywhere, in °C.</summary>
        public float Temperature = 15;

        /// <summary>The world's entities and the entities of the players playing.</summary>
        IEnumerable<Entity> AllEntities()
        {
            var players = (Api as ServerApi)?.Players.Where(p => p.ConnectionState == EnumClientState.Playing).Select(p => (Entity)p.Entity).Where(e => e != null && !LoadedEntities.ContainsKey(e.EntityId)) ?? Enumerable.Empty<Entity>();
            return LoadedEntities.Values.Concat(players).ToList();
        }

        IEnumerable<Entity> Around(Vec3d p, float hor, float ver, ActionConsumable<Entity> matches)
            => AllEntities().Where(e => e.Pos.HorDistanceTo(p) <= hor && Math.Abs(e.Pos.Y - p.Y) <= ver && (matches == null || matches(e)));

        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Around(position, horRange, vertRange, matches).OrderBy(e => e.Pos.SquareDistanceTo(position)).FirstOrDefault();

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Around(position, horRange, vertRange, matches).ToArray();

        public Entity GetEntityById(long entityId) => AllEntities().FirstOrDefault(e => e.EntityId == entityId);

        public IPlayer PlayerByUid(string playerUid) => (Api as ServerApi)?.Players.FirstOrDefault(p => p.PlayerUID == playerUid);

        public EntityProperties GetEntityType(AssetLocation entityCode) => EntityTypes.FirstOrDefault(t => t.Code.Equals(entityCode));

        /// <summary>Gives the entity an id, initialises it from its type and adds it to the world.</summary>
        public void SpawnPriorityEntity(Entity entity)
        {
            entity.EntityId = nextEntityId++;
            entity.World = this;
            if (entity.Properties != null) entity.Initialize(entity.Properties, Api, 0);
            LoadedEntities[entity.EntityId] = entity;
            entity.OnEntitySpawn();
        }

        /// <summary>
        /// Walks the line in 1/20 block steps; the first block the filter accepts (by default one
        /// with collision boxes) or entity box the filter accepts (by default any) is the hit.
        /// </summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            var d = toPos - fromPos;
            int steps = Math.Max(1, (int)(d.Length() * 20));
            var ents = AllEntities().Where(e => efilter == null || efilter(e)).ToList();
            BlockPos last = null;
            for (int i = 0; i <= steps; i++)
            {
                var p = fromPos + d * ((double)i / steps);
                var cell = new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
                if (!cell.Equals(last))
                {
                    last = cell;
                    var b = GetBlock(cell);
                    if (bfilter != null ? bfilter(cell, b) : b.GetCollisionBoxes(this, cell) is { Length: > 0 })
                    {
                        blockSelection = new BlockSelection { Position = cell, HitPosition = p };
                        return;
                    }
                }
                var hit = ents.FirstOrDefault(e => p.X >= e.Pos.X + e.SelectionBox.X1 && p.X <= e.Pos.X + e.SelectionBox.X2
                    && p.Y >= e.Pos.Y + e.SelectionBox.Y1 && p.Y <= e.Pos.Y + e.SelectionBox.Y2
                    && p.Z >= e.Pos.Z + e.SelectionBox.Z1 && p.Z <= e.Pos.Z + e.SelectionBox.Z2);
                if (hit != null)
                {
                    entitySelection = new EntitySelection { Entity = hit, Position = p };
                    return;
                }
            }
        }

        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Log.Add($"sound {location} at entity {atEntity.EntityId}");

        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues) => new() { Temperature = Temperature };
    }

    public partial class HostLogger
    {
        public void Debug(string format, params object[] args) => Add("Debug", format, args);
    }

    public partial class ServerApi
    {

        public T GetModSystem<T>(bool withInheritance) where T : ModSystem
            => (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }
}
