/*
 * Stand-in for the game's Vintagestory.API.Common: codes, logging, the API and world the mod is
 * handed, blocks, items and players, as plain types over the in-memory world of this stand-in.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

/// <summary>Which layer of a cell a block read looks at.</summary>
public static class BlockLayersAccess
{
    public const int Default = 0;
    public const int Solid = 1;
    public const int Fluid = 2;
}

/// <summary>A code "domain:path"; the domain defaults to "game". Compared case-insensitively.</summary>
public class AssetLocation : IEquatable<AssetLocation>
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

public interface ILogger
{
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
}

/// <summary>A base for a mod's systems; the host creates them and calls their start methods.</summary>
public abstract class ModSystem
{
}

public interface IModLoader
{
    T GetModSystem<T>() where T : ModSystem;
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IWorldAccessor World { get; }
    IModLoader ModLoader { get; }
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T config, string filename);
}

public interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
}

public interface IWorldAccessor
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

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    Block GetBlock(BlockPos pos, int layer);
    BlockEntity GetBlockEntity(BlockPos pos);
    void SetBlock(int blockId, BlockPos pos);
    int GetTerrainMapheightAt(BlockPos pos);
}

/// <summary>Shared by blocks and items: a code and its JSON attributes.</summary>
public abstract class CollectibleObject
{
    public int Id;
    public AssetLocation Code;
    public JsonObject Attributes;

    /// <summary>The code's path up to its first dash.</summary>
    public string FirstCodePart() => Code?.Path.Split('-')[0];
}

public class Item : CollectibleObject { }

public class Block : CollectibleObject
{
    /// <summary>Empty or null when nothing in the cell stops a body.</summary>
    public Cuboidf[] CollisionBoxes;
    /// <summary>Non-null for water and other liquids.</summary>
    public string LiquidCode;

    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
    public bool IsLiquid() => LiquidCode != null;
}

public class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;

    public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
}

/// <summary>What a block position holds beside its block; behaviours add to it.</summary>
public class BlockEntity
{
    public BlockPos Pos;
    public Block Block;
    public List<BlockEntityBehavior> Behaviors = new();

    public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
}

public abstract class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    public BlockPos Pos => Blockentity.Pos;
    public Block Block => Blockentity.Block;

    protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
}

/// <summary>Entity types, as loaded from their JSON.</summary>
public class EntityProperties
{
    public AssetLocation Code;
    public EntitySidedProperties Server;
}

public class EntitySidedProperties
{
    public JsonObject[] BehaviorsAsJsonObj;
}
