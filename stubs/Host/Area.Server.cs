/*
 * Part of the stand-in for the Vintage Story game (Vintagestory.API.*, and the stand-in world).
 * Members the server side, blocks, block entities and station work need on the shared stand-in
 * types: the world's entity, item, sound, ray and chunk calls; block variants and placement;
 * stack, slot and tree helpers; and the server player's chat, language and privileges.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.StandIn;

namespace Vintagestory.API.Common
{

    public enum EnumItemClass { Block, Item }

    [Flags]
    public enum EnumBlockAccessFlags { BuildOrBreak = 1, Use = 2 }

    public partial interface ICoreAPI
    {
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string itemClassName, Type itemType);
        void RegisterEntity(string className, Type entity);
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
    }

    public partial interface IModLoader
    {
        /// <summary>The system whose type has this full name.</summary>
        ModSystem GetModSystem(string fullName);
    }

    public partial interface IWorldAccessor
    {
        IGameCalendar Calendar { get; }
        IClaimAPI Claims { get; }
        List<Block> Blocks { get; }
        List<Item> Items { get; }
        IClassRegistryAPI ClassRegistry { get; }
        EntityPos DefaultSpawnPosition { get; }
        Item GetItem(AssetLocation itemCode);
        void SpawnEntity(Entity entity);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1);
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
    }

    public partial interface IBlockAccessor
    {
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
    }

    public partial class AnimationMetaData
    {
        public uint CodeCrc32;

        /// <summary>Indexes the code: the CRC-32 of its lower-case form.</summary>
        public AnimationMetaData Init()
        {
            Animation ??= Code;
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes((Code ?? "").ToLowerInvariant()))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            CodeCrc32 = ~crc;
            return this;
        }
    }

    public partial class EntitySidedProperties
    {
        public Dictionary<uint, AnimationMetaData> AnimationsByCrc32 = new();
    }

    /// <summary>What grinding a collectible in a quern gives.</summary>
    public class GrindingProperties
    {
        public JsonItemStack GroundStack;
    }

    /// <summary>A stack named in JSON, with the stack it resolves to.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public ItemStack ResolvedItemstack;

        /// <summary>Finds the named item or block and makes the stack; false when there is none.</summary>
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError = true)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (c == null) { if (printWarningOnError) resolver.Logger.Warning("{0}: no {1} {2}", sourceForErrorLogging, Type, Code); return false; }
            ResolvedItemstack = new ItemStack(c, StackSize);
            return true;
        }
    }

    public abstract partial class CollectibleObject
    {
        public int MaxStackSize = 1;
        public EnumTool? Tool;
        /// <summary>Uses before it breaks; 0 for things that do not wear.</summary>
        public int Durability;
        /// <summary>The kinds of slot it may be put into ("storageFlags" in its JSON; General when absent).</summary>
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;
        public GrindingProperties GrindingProps;
        /// <summary>The code's variant groups, in order, e.g. role=warrior, side=north.</summary>
        public RelaxedReadOnlyDictionary<string, string> Variant = new();

        /// <summary>This code with one variant group set to another value.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var parts = Code.Path.Split('-');
            var keys = Variant.Keys.ToList();
            int i = keys.IndexOf(type);
            if (i < 0) return Code.Clone();
            parts[parts.Length - keys.Count + i] = value;
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }

    }

    public partial class Block
    {
        /// <summary>The class name of the block entity this block carries, if any.</summary>
        public string EntityClass;

        /// <summary>Whether the cell takes a block: it must hold air and the player may build there.</summary>
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
            {
                failureCode = "claimed";
                return false;
            }
            if (world.BlockAccessor.GetBlock(blockSel.Position).Id != 0)
            {
                failureCode = "notreplaceable";
                return false;
            }
            return true;
        }

        /// <summary>The horizontal way the player looks at the cell, then up or down.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hit = blockSel.HitPosition ?? new Vec3d(0.5, 0.5, 0.5);
            var p = byPlayer.Entity.Pos;
            double dx = blockSel.Position.X + hit.X - p.X;
            double dy = blockSel.Position.Y + hit.Y - (p.Y + byPlayer.Entity.LocalEyePos.Y);
            double dz = blockSel.Position.Z + hit.Z - p.Z;
            var hor = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST) : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            return new[] { hor, dy > 0 ? BlockFacing.UP : BlockFacing.DOWN };
        }
    }

    public partial class ItemStack
    {
        public EnumItemClass Class => Collectible is Block ? EnumItemClass.Block : EnumItemClass.Item;
        /// <summary>The collectible type's JSON attributes.</summary>
        public JsonObject ItemAttributes => Collectible?.Attributes;
        /// <summary>Attributes for the running session only; a clone starts without them.</summary>
        public ITreeAttribute TempAttributes = new TreeAttribute();

        /// <summary>The translated name: a block's held name, else the item's lang entry.</summary>
        public string GetName() => Block?.GetHeldItemName(this) ?? Lang.Get(Collectible.Code.Domain + ":item-" + Collectible.Code.Path);

        /// <summary>Looks the collectible up again by its code; false when the world no longer has it.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            var code = Collectible?.Code;
            Collectible = code == null ? null : Class == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code);
            return Collectible != null;
        }

        /// <summary>The same collectible with the same attributes, leaving out the named ones.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
            => sourceStack != null && Collectible?.Code != null && Collectible.Code.Equals(sourceStack.Collectible?.Code)
               && ((TreeAttribute)Attributes).Equals(worldForResolve, sourceStack.Attributes, ignoreAttributeSubTrees);
    }

    public partial class ItemSlot
    {
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// <summary>Splits quantity off the stack; the slot empties when all of it goes.</summary>
        public virtual ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            if (quantity >= Itemstack.StackSize) return TakeOutWhole();
            var split = Itemstack.GetEmptyClone();
            split.StackSize = quantity;
            Itemstack.StackSize -= quantity;
            return split;
        }

        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            var op = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, quantity);
            return TryPutInto(sinkSlot, ref op);
        }

        /// <summary>Moves up to the requested quantity into the sink: into an empty one, or onto a like stack up to a full stack.</summary>
        public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            if (Itemstack == null || !CanTake() || !sinkSlot.CanTakeFrom(this)) return 0;
            int max = Itemstack.Collectible.MaxStackSize;
            if (!sinkSlot.Empty && !sinkSlot.Itemstack.Equals(op.World, Itemstack, GlobalConstants.IgnoredStackAttributes)) return 0;
            int room = max - sinkSlot.StackSize;
            int qty = Math.Min(Math.Min(op.RequestedQuantity, StackSize), room);
            if (qty <= 0) return 0;
            var moved = TakeOut(qty);
            if (sinkSlot.Empty) sinkSlot.Itemstack = moved;
            else sinkSlot.Itemstack.StackSize += qty;
            op.MovedQuantity += qty;
            MarkDirty();
            sinkSlot.MarkDirty();
            return qty;
        }
    }

    public partial class BlockEntity
    {
        /// <summary>Marks the block entity to be sent to clients again; written to the world's log.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
            => (Api?.World as World)?.Log.Add($"blockentity {Block?.Code} at {Pos} dirty");

        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
            => Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>A dictionary whose missing keys read as the default value.</summary>
    public class RelaxedReadOnlyDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get => TryGetValue(key, out var v) ? v : default;
            set => base[key] = value;
        }
    }

    public partial interface ITreeAttribute
    {
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetItemstack(string key, ItemStack itemstack);
    }

    public partial class TreeAttribute
    {
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null)
            => values.TryGetValue(key, out var v) && v is ItemStack s ? s : defaultValue;

        /// <summary>Keeps a copy, so later changes to the caller's stack do not reach the tree.</summary>
        public void SetItemstack(string key, ItemStack itemstack) => this[key] = itemstack?.Clone();

        /// <summary>The same keys with equal values, nested trees compared alike; ignored keys are left out.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ITreeAttribute other, params string[] ignorePaths)
        {
            if (other is not TreeAttribute o) return false;
            var keys = values.Keys.Union(o.values.Keys).Where(k => ignorePaths == null || !ignorePaths.Contains(k));
            foreach (var k in keys)
            {
                values.TryGetValue(k, out var a);
                o.values.TryGetValue(k, out var b);
                bool same = a switch
                {
                    TreeAttribute t => t.Equals(worldForResolve, b as ITreeAttribute, ignorePaths),
                    ItemStack s => s.Equals(worldForResolve, b as ItemStack, ignorePaths),
                    IntArrayAttribute ia => b is IntArrayAttribute ib && ia.value.SequenceEqual(ib.value),
                    _ => Equals(a, b)
                };
                if (!same) return false;
            }
            return true;
        }
    }
}

namespace Vintagestory.API.MathTools
{

    public partial class BlockPos
    {
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.dx, facing.dy, facing.dz);
    }
}

namespace Vintagestory.API.Client
{
    public partial interface ICoreClientAPI
    {
        new IClientNetworkAPI Network { get; }
        void RegisterEntityRendererClass(string className, Type rendererType);
    }
}

namespace Vintagestory.StandIn
{

    /// <summary>The player's world data: its game mode.</summary>
    public class HostWorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    }

    public partial class World
    {

        public readonly GameCalendar HostCalendar = new();
        public IGameCalendar Calendar => HostCalendar;
        public readonly ClaimList HostClaims = new();
        public IClaimAPI Claims => HostClaims;
        public HostClassRegistry HostClassRegistry { get; } = new();
        public IClassRegistryAPI ClassRegistry => HostClassRegistry;
        public EntityPos DefaultSpawnPosition { get; set; } = new();
        public List<Item> Items { get; } = new();

        public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(i => i.Code.Equals(itemCode));

        /// <summary>Spawns the entity as of the type its code names.</summary>
        public void SpawnEntity(Entity entity)
        {
            entity.Properties ??= GetEntityType(entity.Code);
            SpawnPriorityEntity(entity);
        }

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Log.Add($"sound {location} at {posx:0.##}, {posy:0.##}, {posz:0.##}");

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1)
            => Log.Add($"sound {location} at {pos}");

        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null)
            => Log.Add($"particles {quantity}x {item?.Collectible?.Code} at {pos}");

        /// <summary>Puts a new block entity of the registered class at the position, for the block there.</summary>
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var be = (BlockEntity)Activator.CreateInstance(HostClassRegistry.BlockEntityClasses[classname]);
            be.Pos = position.Copy();
            be.Block = GetBlock(position);
            be.CreateBehaviors(be.Block, this);
            SetBlockEntity(be);
            be.Initialize(Api);
        }

        /// <summary>Breaks as a player does: the block entity hears of it, then the block drops and clears.</summary>
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);
        }
    }

    public partial class ServerPlayer
    {
        /// <summary>Every chat line the player was sent.</summary>
        public readonly List<string> Messages = new();
        public readonly HashSet<string> GrantedPrivileges = new() { Privilege.chat, Privilege.useblock, Privilege.buildblocks };
        public readonly HostWorldPlayerData HostWorldData = new();

        public IWorldPlayerData WorldData => HostWorldData;
        public string LanguageCode { get; set; } = "en";
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        public string LastKnownPlayername => PlayerName;

        public bool HasPrivilege(string privilegeCode) => GrantedPrivileges.Contains(privilegeCode);

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            lock (Messages) Messages.Add(message);
        }
    }

    /// <summary>
    /// The server's network, events, timers and chat commands. The host drives it: Tick moves the
    /// clock, the Raise methods raise the world, player and block events, Execute runs a chat line.
    /// </summary>
    public partial class ServerApi : IServerEventAPI
    {
        ServerNetwork network;
        HostTimers timers;
        ChatCommands commands;
        readonly List<(EnumServerRunPhase Phase, Action Handler)> runPhaseHandlers = new();
        const string CalendarKey = "standin-calendar-totalhours";

        public ServerNetwork HostNetwork => network ??= new ServerNetwork(this);
        public HostTimers Timers => timers ??= new HostTimers(HostWorld);
        public ChatCommands HostCommands => commands ??= new ChatCommands();

        public IServerNetworkAPI Network => HostNetwork;
        INetworkAPI ICoreAPI.Network => HostNetwork;
        public IServerEventAPI Event => this;
        IEventAPI ICoreAPI.Event => this;
        public IChatCommandApi ChatCommands => HostCommands;

        public event Action SaveGameLoaded;
        public event Action GameWorldSave;
        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerDisconnect;
        public event BlockBreakDelegate BreakBlock;

        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) => runPhaseHandlers.Add((runPhase, handler));

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
            => Timers.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => Timers.UnregisterGameTickListener(listenerId);
        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay) => Timers.RegisterCallback(OnTimePassed, millisecondDelay);
        public void EnqueueMainThreadTask(Action action, string code) => Timers.EnqueueMainThreadTask(action, code);

        /// <summary>Moves the server clock ms forward, running due listeners, callbacks and tasks.</summary>
        public void Tick(int ms) => Timers.Tick(ms);

        /// <summary>Runs a chat line such as "/subjects friend add Bob" as the caller.</summary>
        public TextCommandResult Execute(string line, IServerPlayer caller) => HostCommands.Execute(line, caller);

        /// <summary>The save game is read: the calendar's time first, then the listeners.</summary>
        public void RaiseSaveGameLoaded()
        {
            var hours = SaveGame.GetData(CalendarKey);
            if (hours != null) HostWorld.HostCalendar.TotalHours = BitConverter.ToDouble(hours);
            SaveGameLoaded?.Invoke();
        }

        /// <summary>The world is saved: the listeners store their data, then the calendar's time is kept.</summary>
        public void RaiseGameWorldSave()
        {
            GameWorldSave?.Invoke();
            SaveGame.StoreData(CalendarKey, BitConverter.GetBytes(HostWorld.HostCalendar.TotalHours));
        }

        public void RaisePlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
        public void RaisePlayerDisconnect(IServerPlayer player) => PlayerDisconnect?.Invoke(player);

        /// <summary>Asks the listeners about a player breaking a block; the handling they settled on comes back.</summary>
        public EnumHandling RaiseBreakBlock(IServerPlayer player, BlockSelection blockSel, ref float dropQuantityMultiplier)
        {
            var handling = EnumHandling.PassThrough;
            BreakBlock?.Invoke(player, blockSel, ref dropQuantityMultiplier, ref handling);
            return handling;
        }

        /// <summary>Runs the handlers waiting for that phase, in the order they were added.</summary>
        public void RaiseRunPhase(EnumServerRunPhase phase)
        {
            foreach (var (p, h) in runPhaseHandlers.ToList()) if (p == phase) h();
        }

        public IServerPlayerData GetPlayerDataByLastKnownName(string playerName)
            => Players.FirstOrDefault(p => string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));

        public ModSystem GetModSystem(string fullName) => Systems.FirstOrDefault(s => s.GetType().FullName == fullName);

        public void RegisterBlockClass(string blockClassName, Type blockType) => HostWorld.HostClassRegistry.BlockClasses[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => HostWorld.HostClassRegistry.BlockEntityClasses[className] = blockentityType;
        public void RegisterItemClass(string itemClassName, Type itemType) => HostWorld.HostClassRegistry.ItemClasses[itemClassName] = itemType;
        public void RegisterEntity(string className, Type entity) => HostWorld.HostClassRegistry.EntityClasses[className] = entity;
        public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => HostWorld.HostClassRegistry.EntityBehaviorClasses[className] = entityBehavior;
    }
}
