/*
 * Stand-in for the game's Vintagestory.API.Common.Entities: entities with a position, motion and
 * contact flags. No physics moves them here.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities;

public partial class EntityPos
{
    public double X, Y, Z;
    public float Yaw, Pitch;
    public int Dimension;
    public Vec3d Motion = new();

    public Vec3d XYZ => new(X, Y, Z);
    public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);

    public EntityPos Copy() => new() { X = X, Y = Y, Z = Z, Yaw = Yaw, Pitch = Pitch, Dimension = Dimension, Motion = Motion.Clone() };
    public Vec3d AddCopy(double dx, double dy, double dz) => new(X + dx, Y + dy, Z + dz);
    public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
    public void SetPos(Vec3d p) => SetPos(p.X, p.Y, p.Z);
    public void SetPos(BlockPos p) { SetPos(p.X, p.Y, p.Z); Dimension = p.dimension; }
    public void SetPos(EntityPos p) { SetPos(p.X, p.Y, p.Z); Dimension = p.Dimension; }
    public void SetFrom(EntityPos p) { SetPos(p); Yaw = p.Yaw; Pitch = p.Pitch; Motion = p.Motion.Clone(); }

    public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    public double SquareDistanceTo(Vec3d p) => SquareDistanceTo(p.X, p.Y, p.Z);
    public double SquareDistanceTo(EntityPos p) => SquareDistanceTo(p.X, p.Y, p.Z);
    public double DistanceTo(Vec3d p) => Math.Sqrt(SquareDistanceTo(p));
    public double DistanceTo(EntityPos p) => Math.Sqrt(SquareDistanceTo(p));
    public double HorDistanceTo(Vec3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Z - p.Z) * (Z - p.Z));
    public double HorDistanceTo(EntityPos p) => HorDistanceTo(p.XYZ);
}

/// <summary>Animations an entity plays; here a set of running codes.</summary>
public interface IAnimationManager
{
    Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
    bool StartAnimation(AnimationMetaData animdata);
    bool StartAnimation(string configCode);
    void StopAnimation(string code);
    bool IsAnimationActive(params string[] anims);
    void OnServerTick(float dt);
}

public class AnimationManager : IAnimationManager
{
    public Entity Entity;
    public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
    readonly Dictionary<string, float> playedSeconds = new();

    public bool StartAnimation(AnimationMetaData animdata)
    {
        if (!ActiveAnimationsByAnimCode.ContainsKey(animdata.Animation)) playedSeconds[animdata.Animation] = 0;
        ActiveAnimationsByAnimCode[animdata.Animation] = animdata;
        return true;
    }

    /// <summary>Plays on: an animation whose shape stops (or eases out) at its end is over after its frames at 30 a second.</summary>
    public void OnServerTick(float dt)
    {
        var shape = Entity?.Properties?.Client?.ShapeAnimations;
        foreach (var (code, meta) in ActiveAnimationsByAnimCode.ToList())
        {
            playedSeconds[code] = playedSeconds.GetValueOrDefault(code) + dt * meta.AnimationSpeed;
            if (shape != null && shape.TryGetValue(code, out var a) && a.OnAnimationEnd is "Stop" or "EaseOut"
                && playedSeconds[code] * 30 >= a.QuantityFrames)
                ActiveAnimationsByAnimCode.Remove(code);
        }
    }

    /// <summary>Starts the animation the entity type configures under that code.</summary>
    public bool StartAnimation(string configCode)
    {
        var meta = Entity?.Properties?.Client?.AnimationsByMetaCode?.GetValueOrDefault(configCode);
        return StartAnimation(meta ?? new AnimationMetaData { Code = configCode, Animation = configCode });
    }

    public void StopAnimation(string code)
    {
        foreach (var k in ActiveAnimationsByAnimCode.Where(kv => kv.Key == code || kv.Value.Code == code).Select(kv => kv.Key).ToList())
            ActiveAnimationsByAnimCode.Remove(k);
    }

    public bool IsAnimationActive(params string[] anims)
        => anims.Any(a => ActiveAnimationsByAnimCode.ContainsKey(a) || ActiveAnimationsByAnimCode.Values.Any(m => m.Code == a));
}

public partial class Entity
{
    public long EntityId;
    public AssetLocation Code;
    public IWorldAccessor World;
    public EntityPos Pos = new();
    public bool Alive = true;
    public bool OnGround, Swimming, CollidedHorizontally, CollidedVertically;

    public EntityProperties Properties;
    public EnumEntityState State = EnumEntityState.Active;
    /// <summary>How near (in blocks) a player must be for the entity to be active on the server.</summary>
    public int SimulationRange = Vintagestory.API.Config.GlobalConstants.DefaultSimulationRange;
    public SyncedTreeAttribute WatchedAttributes = new();
    public SyncedTreeAttribute Attributes = new();
    public List<EntityBehavior> SidedBehaviors = new();
    public IAnimationManager AnimManager;
    public Cuboidf CollisionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.85f, 0.3f);
    public Cuboidf SelectionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.85f, 0.3f);
    public Vec3d LocalEyePos = new(0, 1.7, 0);

    public Entity() { AnimManager = new AnimationManager { Entity = this }; }

    /// <summary>This entity's side of its type: the behaviours it runs.</summary>
    public EntitySidedProperties SidedProperties => sided ??= new EntitySidedProperties { Behaviors = SidedBehaviors };
    EntitySidedProperties sided;

    /// <summary>A dead entity is taken out of the world.</summary>
    public virtual bool ShouldDespawn => !Alive;

    public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();
    public EntityBehavior GetBehavior(string name) => SidedBehaviors.FirstOrDefault(b => b.PropertyName() == name);

    /// <summary>The nametag's name if one is set, else the type's translated name.</summary>
    public virtual string GetName()
        => WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name") is { Length: > 0 } n ? n : Vintagestory.API.Config.Lang.Get(Code.Domain + ":item-creature-" + Code.Path);

    public ICoreAPI Api => World?.Api;

    /// <summary>Takes the type's body size and eye height, and creates and initialises the side's behaviours in order.</summary>
    public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        Properties = properties;
        Code = properties.Code;
        World = api.World;
        if (properties.HitboxSize != null)
        {
            float w = (float)properties.HitboxSize.X / 2, h = (float)properties.HitboxSize.Y;
            CollisionBox = new Cuboidf(-w, 0, -w, w, h, w);
            SelectionBox = new Cuboidf(-w, 0, -w, w, h, w);
        }
        LocalEyePos = new Vec3d(0, properties.EyeHeight, 0);
        var side = api.Side == EnumAppSide.Server ? properties.Server : properties.Client;
        var classes = (World as Vintagestory.StandIn.World)?.HostClassRegistry.EntityBehaviorClasses;
        var made = new List<(EntityBehavior, JsonObject)>();
        foreach (var json in side?.BehaviorsAsJsonObj ?? Array.Empty<JsonObject>())
            if (classes != null && classes.TryGetValue(json["code"].AsString() ?? "", out var type))
                made.Add(((EntityBehavior)Activator.CreateInstance(type, this), json));
        SidedBehaviors.AddRange(made.Select(m => m.Item1));
        foreach (var (b, json) in made) b.Initialize(properties, json);
        // A server entity starts active only within a player's simulation range; a client's always.
        State = api.Side == EnumAppSide.Client || (World as Vintagestory.StandIn.World)?.InSimulationRange(this) != false
            ? EnumEntityState.Active : EnumEntityState.Inactive;
    }

    /// <summary>
    /// Does nothing in this stub; in the game, spawning passes the event on to each of the entity's
    /// behaviours.
    /// </summary>
    public virtual void OnEntitySpawn() { }
    /// <summary>
    /// Empty here; the game's entity tells each behaviour that it has loaded.
    /// </summary>
    public virtual void OnEntityLoaded() { }

    /// <summary>Each behaviour hears of the despawn.</summary>
    public virtual void OnEntityDespawn(EntityDespawnData despawn)
    {
        foreach (var b in SidedBehaviors.ToList()) b.OnEntityDespawn(despawn);
    }

    /// <summary>The server turned the entity active or inactive; each behaviour hears of it.</summary>
    public virtual void OnStateChanged(EnumEntityState beforeState)
    {
        var handling = EnumHandling.PassThrough;
        foreach (var b in SidedBehaviors.ToList()) b.OnStateChanged(beforeState, ref handling);
    }

    /// <summary>Ticks each behaviour.</summary>
    public virtual void OnGameTick(float dt)
    {
        if (World?.Side == EnumAppSide.Server) AnimManager.OnServerTick(dt);
        foreach (var b in SidedBehaviors.ToList()) b.OnGameTick(dt);
    }
    /// <summary>
    /// An empty body in this stub, so no behaviour hears of the interaction; the game's entity
    /// hands it to each behaviour in turn.
    /// </summary>
    public virtual void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode) { }
    public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => Alive;
    /// <summary>
    /// Applies no damage here: it only returns what ShouldReceiveDamage gives, and no behaviour is
    /// told. The game's entity passes the damage through its behaviours, so a health behaviour can
    /// lower health.
    /// </summary>
    public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => ShouldReceiveDamage(damageSource, damage);
    /// <summary>
    /// In this stub, dying only clears Alive. In the game, each behaviour also hears of the death.
    /// </summary>
    public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null) { Alive = false; }
    /// <summary>
    /// Always empty here; the game's entity builds this text from what its behaviours add.
    /// </summary>
    public virtual string GetInfoText() => "";
}

