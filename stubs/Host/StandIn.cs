/*
 * The stand-in game itself: an in-memory world (blocks by position, block entities, entities),
 * a save game and mod config kept as files in a data folder, player groups, and a logger. It is
 * what the game hands a mod as its API; nothing here renders or simulates physics. Sounds and
 * other effects are written to Log so a caller can see them.
 */
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn;

/// <summary>Keeps every line; echoes them to the console when Echo is set.</summary>
public partial class HostLogger : ILogger
{
    public readonly List<string> Lines = new();
    public bool Echo;

    void Add(string level, string format, object[] args)
    {
        var line = "[" + level + "] " + (args == null || args.Length == 0 ? format : string.Format(format, args));
        lock (Lines) Lines.Add(line);
        if (Echo) Console.WriteLine(line);
    }

    public void Notification(string format, params object[] args) => Add("Notification", format, args);
    public void Warning(string format, params object[] args) => Add("Warning", format, args);
    public void Error(string format, params object[] args) => Add("Error", format, args);
}

/// <summary>One file per key in the save folder, so the data outlives the process.</summary>
public class FileSaveGame : ISaveGame
{
    readonly string folder;

    public FileSaveGame(string folder) { this.folder = folder; Directory.CreateDirectory(folder); }

    string PathOf(string key) => System.IO.Path.Combine(folder, Uri.EscapeDataString(key) + ".bin");

    public byte[] GetData(string key) => File.Exists(PathOf(key)) ? File.ReadAllBytes(PathOf(key)) : null;

    public void StoreData(string key, byte[] data)
    {
        if (data == null) File.Delete(PathOf(key));
        else File.WriteAllBytes(PathOf(key), data);
    }
}

/// <summary>Blocks by position (air where nothing was set), fluids in their own layer, block entities and entities.</summary>
public partial class World : IServerWorldAccessor, IBlockAccessor
{
    public ICoreAPI Api { get; }
    public EnumAppSide Side { get; }
    public ILogger Logger => Api.Logger;
    public IBlockAccessor BlockAccessor => this;
    public List<EntityProperties> EntityTypes { get; } = new();
    public List<Block> Blocks { get; } = new();
    public Dictionary<long, Entity> LoadedEntities { get; } = new();
    /// <summary>Sounds and other effects, one line each.</summary>
    public readonly List<string> Log = new();

    Dictionary<BlockPos, int> solid = new();
    Dictionary<BlockPos, int> fluid = new();
    Dictionary<BlockPos, BlockEntity> blockEntities = new();
    /// <summary>While set, placing and removing blocks skips their block entities' lifecycle (a save being read).</summary>
    public bool Loading;
    long nextEntityId = 1;

    public World(ICoreAPI api, EnumAppSide side)
    {
        Api = api;
        Side = side;
        RegisterBlock(new Block { Code = new AssetLocation("game:air") });
    }

    /// <summary>Gives the block the next id; fluids go to the fluid layer when placed.</summary>
    public Block RegisterBlock(Block block)
    {
        block.Id = Blocks.Count;
        Blocks.Add(block);
        return block;
    }

    public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code.Equals(code));

    /// <summary>
    /// The flat world's ground: every cell at y 0 and below that nothing else was put in holds
    /// this block (none while 0), as in a superflat world.
    /// </summary>
    public int GroundBlockId;

    bool Ground(BlockPos pos) => GroundBlockId != 0 && pos.Y <= 0 && pos.dimension == 0;

    public Block GetBlock(BlockPos pos) => Blocks[solid.TryGetValue(pos, out var id) ? id : Ground(pos) ? GroundBlockId : 0];

    public Block GetBlock(BlockPos pos, int layer)
        => layer == BlockLayersAccess.Fluid ? Blocks[fluid.TryGetValue(pos, out var id) ? id : 0] : GetBlock(pos);

    public void SetBlock(int blockId, BlockPos pos, int layer)
    {
        if (layer == BlockLayersAccess.Fluid && blockId == 0) fluid.Remove(pos);
        else SetBlock(blockId, pos);
    }

    /// <summary>
    /// Puts the block in its layer. A solid block that replaces another first lets the old one
    /// (and its block entity) hear of its removal, and a new block that names an entity class
    /// gets its block entity.
    /// </summary>
    public void SetBlock(int blockId, BlockPos pos)
    {
        var block = Blocks[blockId];
        var old = GetBlock(pos);
        if (block.IsLiquid()) { fluid[pos.Copy()] = blockId; return; }
        if (blockId == 0) fluid.Remove(pos);
        if (old.Id == blockId) return;
        // Air dug out of the ground is kept, so the cell stays empty.
        if (blockId == 0 && !Ground(pos)) solid.Remove(pos); else solid[pos.Copy()] = blockId;
        if (Loading) return;
        if (old.Id != 0) old.OnBlockRemoved(this, pos);
        if (block.EntityClass != null) SpawnBlockEntity(block.EntityClass, pos);
    }

    public void RemoveBlockEntity(BlockPos pos) => blockEntities.Remove(pos);

    /// <summary>A client world sees the server's blocks, ground and block entities, as the game syncs them.</summary>
    public void ShareWith(World server)
    {
        GroundBlockId = server.GroundBlockId;
        solid = server.solid;
        fluid = server.fluid;
        blockEntities = server.blockEntities;
    }

    /// <summary>Takes the entity out of the world for the reason given.</summary>
    public void Despawn(Entity e, EntityDespawnData data)
    {
        if (!LoadedEntities.Remove(e.EntityId)) return;
        e.State = EnumEntityState.Despawned;
        e.OnEntityDespawn(data);
    }

    /// <summary>The block entity at pos, unless its column is unloaded (a column holding one is loaded otherwise).</summary>
    public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.TryGetValue(pos, out var be) && !UnloadedColumns.Contains(Index2D(Floor(pos.X), Floor(pos.Z))) ? be : null;

    public void SetBlockEntity(BlockEntity be) => blockEntities[be.Pos.Copy()] = be;

    /// <summary>
    /// The topmost solid block of the column as world generation left it, which placing or removing
    /// blocks does not change (as the game's map): the flat ground's top, y 0.
    /// </summary>
    public int GetTerrainMapheightAt(BlockPos pos) => 0;

    public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        => Log.Add($"sound {location} at {pos}");

    public Entity SpawnItemEntity(ItemStack stack, Vec3d position, Vec3d velocity = null)
    {
        var e = new EntityItem { Itemstack = stack, World = this, EntityId = nextEntityId++ };
        e.Pos.X = position.X; e.Pos.Y = position.Y; e.Pos.Z = position.Z;
        LoadedEntities[e.EntityId] = e;
        Log.Add($"item {stack.Collectible.Code} x{stack.StackSize} dropped at {position}");
        return e;
    }
}

public partial class ServerPlayer : IServerPlayer, IServerPlayerData
{
    public string PlayerUID { get; init; }
    public string PlayerName { get; init; }
    public EntityPlayer Entity { get; set; }
    public IPlayerInventoryManager InventoryManager { get; set; }
    public Dictionary<int, PlayerGroupMembership> PlayerGroupMemberships { get; } = new();

    /// <summary>Within the survival reach of 4.5 blocks, from the entity to the block's centre.</summary>
    public bool IsInInteractionRangeOf(BlockPos pos, float slack = 0.25f)
    {
        double dx = Entity.Pos.X - pos.X - 0.5, dy = Entity.Pos.Y + 1.5 - pos.Y - 0.5, dz = Entity.Pos.Z - pos.Z - 0.5;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= 4.5 + slack;
    }

    public PlayerGroupMembership GetGroup(int groupId) => PlayerGroupMemberships.TryGetValue(groupId, out var m) ? m : null;
}

/// <summary>The server's API over a data folder: ModConfig/ for mod configs, Saves/ for the save game.</summary>
public partial class ServerApi : ICoreServerAPI, IServerAPI, IWorldManagerAPI, IGroupManager, IPlayerDataManager, IModLoader
{
    public readonly string DataPath;
    public readonly HostLogger HostLogger = new();
    public readonly World HostWorld;
    public readonly List<ServerPlayer> Players = new();
    /// <summary>The game's own systems, started with the server.</summary>
    public readonly List<ModSystem> Systems = new()
    {
        new ModSystemBlockReinforcement(), new Vintagestory.Essentials.PathfindingAsync(), new Vintagestory.Essentials.PathfindSystem(), new EntityPartitioning()
    };

    public ServerApi(string dataPath)
    {
        DataPath = dataPath;
        HostWorld = new World(this, EnumAppSide.Server);
        SaveGame = new FileSaveGame(System.IO.Path.Combine(dataPath, "Saves"));
        foreach (var s in Systems) s.Start(this);
        PlayerStore.LoadGroups(this);
        PlayerStore.RegisterGroupCommand(this);
    }

    public EnumAppSide Side => EnumAppSide.Server;
    public ILogger Logger => HostLogger;
    public IServerWorldAccessor World => HostWorld;
    IWorldAccessor ICoreAPI.World => HostWorld;
    public IModLoader ModLoader => this;
    public IServerAPI Server => this;
    /// <summary>Set once ShutDown ran; the host stops its loop.</summary>
    public bool Stopped { get; private set; }

    /// <summary>The world's blocks and entities, kept in the data folder.</summary>
    public string WorldFile => System.IO.Path.Combine(DataPath, "world.json");

    /// <summary>The game's save: the mods' data through GameWorldSave, the players' data, then the blocks and entities.</summary>
    public void SaveWorld()
    {
        RaiseGameWorldSave();
        PlayerStore.Save(this);
        WorldStore.Save(HostWorld, WorldFile);
    }

    public void ShutDown()
    {
        SaveWorld();
        Stopped = true;
    }
    public IWorldManagerAPI WorldManager => this;
    public IGroupManager Groups => this;
    public IPlayerDataManager PlayerData => this;
    public ISaveGame SaveGame { get; }
    public Dictionary<int, PlayerGroup> PlayerGroupsById { get; } = new();

    public PlayerGroup GetPlayerGroupByName(string name)
        => PlayerGroupsById.Values.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

    public IServerPlayerData GetPlayerDataByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);

    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();

    public T LoadModConfig<T>(string filename) => ModConfigFiles.Load<T>(DataPath, filename);
    public void StoreModConfig<T>(T config, string filename) => ModConfigFiles.Store(DataPath, config, filename);
}

/// <summary>Mod configs as JSON files in the data folder's ModConfig/, for either side.</summary>
public static class ModConfigFiles
{
    static string PathOf(string dataPath, string filename) => System.IO.Path.Combine(dataPath, "ModConfig", filename);

    /// <summary>Null when the file is absent; a broken file throws, as the game's does.</summary>
    public static T Load<T>(string dataPath, string filename)
        => File.Exists(PathOf(dataPath, filename)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(PathOf(dataPath, filename))) : default;

    public static void Store<T>(string dataPath, T config, string filename)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathOf(dataPath, filename)));
        File.WriteAllText(PathOf(dataPath, filename), JsonConvert.SerializeObject(config, Formatting.Indented), Encoding.UTF8);
    }
}
