/*
 * Stand-in for the game's Vintagestory.API.Common: codes, logging, the API and world the mod is
 * handed, blocks, items and players, as plain types over the in-memory world of this stand-in.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server = 1, Client = 2 }

/// <summary>Which layer of a cell a block read looks at.</summary>
public static class BlockLayersAccess
{
    public const int Default = 0;
    public const int Solid = 1;
    public const int Fluid = 2;
}

/// <summary>A code "domain:path"; the domain defaults to "game". Compared case-insensitively.</summary>
public partial class AssetLocation : IEquatable<AssetLocation>
{
    public string Domain;
    public string Path;

    public AssetLocation(string code)
    {
        int i = code.IndexOf(':');
        Domain = i < 0 ? "game" : code[..i].ToLowerInvariant();
        Path = i < 0 ? code : code[(i + 1)..];
    }

    public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

    /// <summary>A code without its own domain takes the given one.</summary>
    public static AssetLocation Create(string code, string domain = "game")
        => code.Contains(':') ? new AssetLocation(code) : new AssetLocation(domain, code);

    public AssetLocation Clone() => new(Domain, Path);

    public bool Equals(AssetLocation o) => o is not null
        && string.Equals(Domain, o.Domain, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path, o.Path, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object o) => o is AssetLocation a && Equals(a);
    public override int GetHashCode() => HashCode.Combine(Domain?.ToLowerInvariant(), Path?.ToLowerInvariant());
    public override string ToString() => Domain + ":" + Path;
}

public partial interface ILogger
{
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
}

/// <summary>A base for a mod's systems; the host creates them and calls their start methods.</summary>
public abstract partial class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual double ExecuteOrder() => 0.1;
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api) { }
    public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

/// <summary>A behaviour that moves its entity once per physics frame.</summary>
public interface IPhysicsTickable
{
    bool Ticking { get; set; }
    void OnPhysicsTick(float dt);
    void AfterPhysicsTick(float dt);
}

public partial interface IModLoader
{
    T GetModSystem<T>() where T : ModSystem;
}

public partial interface ICoreAPI
{
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IWorldAccessor World { get; }
    IModLoader ModLoader { get; }
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T config, string filename);
}

public partial interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
    IPlayerInventoryManager InventoryManager { get; }
    IWorldPlayerData WorldData { get; }
    bool IsInInteractionRangeOf(BlockPos pos, float slack = 0.25f);
}

/// <summary>The player's game mode in this world.</summary>
public interface IWorldPlayerData
{
    EnumGameMode CurrentGameMode { get; }
}

public partial interface IWorldAccessor
{
    ICoreAPI Api { get; }
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IBlockAccessor BlockAccessor { get; }
    List<EntityProperties> EntityTypes { get; }
    Block GetBlock(AssetLocation code);
    void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    Entity SpawnItemEntity(ItemStack stack, Vec3d position, Vec3d velocity = null);
}

public partial interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    Block GetBlock(BlockPos pos, int layer);
    BlockEntity GetBlockEntity(BlockPos pos);
    void SetBlock(int blockId, BlockPos pos);
    void SetBlock(int blockId, BlockPos pos, int layer);
    int GetTerrainMapheightAt(BlockPos pos);
}

/// <summary>Shared by blocks and items: a code and its JSON attributes.</summary>
public abstract partial class CollectibleObject
{
    public int Id;
    public AssetLocation Code;
    public JsonObject Attributes;

    /// <summary>The same domain with another path.</summary>
    public AssetLocation CodeWithPath(string path) => new(Code.Domain, path);

    /// <summary>The code's path up to its first dash.</summary>
    public string FirstCodePart() => Code?.Path.Split('-')[0];
}

public partial class Item : CollectibleObject
{
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
    public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    public virtual Vintagestory.API.Client.WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<Vintagestory.API.Client.WorldInteraction>();
}

public partial class Block : CollectibleObject
{
    /// <summary>Empty or null when nothing in the cell stops a body.</summary>
    public Cuboidf[] CollisionBoxes;
    /// <summary>Non-null for water and other liquids.</summary>
    public string LiquidCode;
    /// <summary>The behaviours the type's JSON adds ("behaviors").</summary>
    public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
    /// <summary>The behaviours its block entity gets ("entityBehaviors").</summary>
    public BlockEntityBehaviorType[] BlockEntityBehaviors = Array.Empty<BlockEntityBehaviorType>();

    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
    public bool IsLiquid() => LiquidCode != null;

    /// <summary>Places this block at the selected position when the cell takes it.</summary>
    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        if (world.BlockAccessor.GetBlock(blockSel.Position).Id != 0) { failureCode = "notreplaceable"; return false; }
        return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }

    /// <summary>Sets the block in the cell, unless a behaviour handles the placing its own way.</summary>
    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        foreach (var behavior in BlockBehaviors)
        {
            var handling = EnumHandling.PassThrough;
            bool placed = behavior.DoPlaceBlock(world, byPlayer, blockSel, byItemStack, ref handling);
            if (handling != EnumHandling.PassThrough) return placed;
        }
        world.BlockAccessor.SetBlock(Id, blockSel.Position);
        return true;
    }

    /// <summary>Drops what GetDrops gives and clears the cell.</summary>
    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        foreach (var stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
            world.SpawnItemEntity(stack, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
        world.BlockAccessor.SetBlock(0, pos);
    }

    /// <summary>The block left its cell: its block entity hears of it and goes.</summary>
    public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        var be = world.BlockAccessor.GetBlockEntity(pos);
        if (be == null) return;
        be.OnBlockRemoved();
        ((Vintagestory.StandIn.World)world).RemoveBlockEntity(pos);
    }
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => new[] { new ItemStack(this) };
    public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new(this);
    public virtual AssetLocation GetRotatedBlockCode(int angle) => Code;
    public virtual string GetHeldItemName(ItemStack itemStack) => Vintagestory.API.Config.Lang.Get(Code.Domain + ":block-" + Code.Path);
    public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));
    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var sb = new System.Text.StringBuilder();
        world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
        return sb.ToString();
    }
}

public partial class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;
    public ITreeAttribute Attributes = new TreeAttribute();

    public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }

    public int Id => Collectible.Id;
    public Item Item => Collectible as Item;
    public Block Block => Collectible as Block;

    public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };
    public ItemStack GetEmptyClone() => new(Collectible, 0) { Attributes = Attributes.Clone() };
}

/// <summary>What a block position holds beside its block; behaviours add to it.</summary>
public partial class BlockEntity
{
    public BlockPos Pos;
    public Block Block;
    public List<BlockEntityBehavior> Behaviors = new();

    public ICoreAPI Api;

    public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

    /// <summary>Makes the behaviours the block's type names, by their registered classes.</summary>
    public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
    {
        var classes = ((Vintagestory.StandIn.World)worldForResolve).HostClassRegistry.BlockEntityBehaviorClasses;
        foreach (var type in block.BlockEntityBehaviors)
            if (classes.TryGetValue(type.Name, out var t)) Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(t, this));
    }

    public virtual void Initialize(ICoreAPI api)
    {
        Api = api;
        var classes = ((Vintagestory.StandIn.World)api.World).HostClassRegistry.BlockEntityBehaviorClasses;
        foreach (var b in Behaviors) b.Initialize(api, Block?.BlockEntityBehaviors.FirstOrDefault(t => classes.GetValueOrDefault(t.Name) == b.GetType())?.properties);
    }

    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        foreach (var b in Behaviors) b.FromTreeAttributes(tree, worldForResolving);
    }

    public virtual void ToTreeAttributes(ITreeAttribute tree)
    {
        foreach (var b in Behaviors) b.ToTreeAttributes(tree);
    }

    public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { }
    public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
    public virtual void OnBlockRemoved() { }
}

public abstract class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    public BlockPos Pos => Blockentity.Pos;
    public Block Block => Blockentity.Block;

    public ICoreAPI Api;

    protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

    public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
}

/// <summary>A behaviour the block type's JSON adds to a block.</summary>
public abstract class BlockBehavior
{
    public Block block;

    protected BlockBehavior(Block block) { this.block = block; }

    public virtual void Initialize(JsonObject properties) { }

    /// <summary>Places the block its own way when it sets handling to other than PassThrough.</summary>
    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling) => false;
}

/// <summary>A block entity behaviour a block type names, with its properties.</summary>
public class BlockEntityBehaviorType
{
    public string Name;
    public JsonObject properties;
}

/// <summary>Entity types, as loaded from their JSON.</summary>
public partial class EntityProperties
{
    public AssetLocation Code;
    public string Class;
    public Dictionary<string, string> Variant = new();
    /// <summary>Width (X) and height (Y) of the body.</summary>
    public Vec3d HitboxSize;
    public double EyeHeight = 1.7;
    public EntitySidedProperties Server;
    public EntitySidedProperties Client;
    public JsonObject Attributes;
}

public partial class EntitySidedProperties
{
    public JsonObject[] BehaviorsAsJsonObj;
    /// <summary>Client side: the class code of the renderer the client makes for each entity.</summary>
    public string RendererName;
    public List<EntityBehavior> Behaviors = new();
    public AnimationMetaData[] Animations = Array.Empty<AnimationMetaData>();
    public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new();
    /// <summary>Client side: the shape, and its animations by code as the loader read them.</summary>
    public CompositeShape Shape;
    public Dictionary<string, ShapeAnimation> ShapeAnimations = new();
}

/// <summary>A shape's animation: its length in frames (30 a second) and what happens at its end.</summary>
public class ShapeAnimation
{
    public string Code;
    public int QuantityFrames;
    public string OnAnimationEnd = "Repeat";
}

/// <summary>How an animation plays: its code, the shape's animation and its speed.</summary>
public partial class AnimationMetaData
{
    public string Code;
    public string Animation;
    public float AnimationSpeed = 1;
    public AnimationTrigger TriggeredBy;

    public AnimationMetaData Clone() => (AnimationMetaData)MemberwiseClone();
}

public class AnimationTrigger
{
}
