/*
 * The stand-in game's start (namespace Vintagestory.StandIn): it does what the game does for a
 * mod. It registers the game's own classes, creates the mod's ModSystems from the mod's assembly
 * and calls Start, loads the block, item and entity types and the lang files from asset folders
 * (variant groups expanded, "...ByType" fields resolved), calls AssetsFinalize and
 * StartServerSide, raises the save game's load, joins players, each with a client side of its own
 * (Start, AssetsFinalize, StartClientSide over a network to the server), lets them leave, and
 * ticks the world.
 * The world's blocks and entities are kept in world.json in the data folder. Other mods are
 * installed as in the game, each a folder holding its modinfo.json, its dll and its assets/ in
 * the data folder's Mods folder; their ModSystems start alongside the mod's.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Essentials;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn;

public partial class GameHost
{
    public readonly string DataPath;
    public readonly ServerApi Server;
    public ClientApi Client;
    public ServerPlayer Player;
    readonly List<Assembly> mods = new();
    readonly List<string> assetRoots;
    readonly List<ModSystem> serverSystems = new(), clientSystems = new();

    /// <summary>
    /// A server over the data folder, with the mod from its assembly and the asset folders (each
    /// holding domain folders), and the mods installed in the data folder's Mods folder.
    /// </summary>
    public GameHost(string dataPath, Assembly mod, params string[] assetRoots)
    {
        DataPath = dataPath;
        mods.Add(mod);
        this.assetRoots = assetRoots.ToList();
        var installed = Path.Combine(dataPath, "Mods");
        foreach (var folder in (Directory.Exists(installed) ? Directory.GetDirectories(installed) : []).Order())
        {
            if (!File.Exists(Path.Combine(folder, "modinfo.json"))) continue;
            mods.AddRange(Directory.GetFiles(folder, "*.dll").Order().Select(LoadOnce));
            this.assetRoots.Add(Path.Combine(folder, "assets"));
        }
        Server = new ServerApi(dataPath);
    }

    /// <summary>A mod's assembly, loaded once a process: one of that name already loaded is used again.</summary>
    static Assembly LoadOnce(string path)
    {
        var name = AssemblyName.GetAssemblyName(path).Name;
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
    }

    /// <summary>The server side: systems started, assets loaded, the world and the save game read.</summary>
    public void Start()
    {
        StartSide(Server, serverSystems, () => { foreach (var s in serverSystems) s.StartServerSide(Server); });
        // The world is flat granite with its top at y 0, and the spawn stands on it near the
        // middle of the map, where the game's coordinates are positive too.
        Server.HostWorld.DefaultSpawnPosition = new EntityPos { X = 512.5, Y = 1, Z = 512.5 };
        Server.HostWorld.GroundBlockId = Server.HostWorld.GetBlock(new AssetLocation("game:rock-granite"))?.Id ?? 0;
        // The save game is read before the world's blocks and entities load, as in the game.
        Server.RaiseSaveGameLoaded();
        WorldStore.Load(Server.HostWorld, Server.WorldFile);
        Server.RaiseRunPhase(EnumServerRunPhase.GameReady);
        Server.RaiseRunPhase(EnumServerRunPhase.WorldReady);
    }

    void StartSide(ICoreAPI api, List<ModSystem> systems, Action startSide)
    {
        var world = (World)api.World;
        RegisterGameClasses(api);
        foreach (var t in mods.SelectMany(m => m.GetTypes()).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract))
            systems.Add((ModSystem)Activator.CreateInstance(t));
        systems.RemoveAll(s => !s.ShouldLoad(api.Side));
        systems.Sort((a, b) => a.ExecuteOrder().CompareTo(b.ExecuteOrder()));
        (api is ServerApi sa ? sa.Systems : ((ClientApi)api).Systems).AddRange(systems);
        foreach (var s in systems) s.Start(api);
        foreach (var root in assetRoots) AssetLoader.Load(world, root);
        AssetLoader.LoadShapes(world, assetRoots);
        foreach (var c in world.Items.Cast<CollectibleObject>().Concat(world.Blocks))
            c.GrindingProps?.GroundStack?.Resolve(world, "grindingProps of " + c.Code);
        foreach (var s in systems) s.AssetsFinalize(api);
        startSide();
    }

    /// <summary>The game's own classes that the asset JSON names.</summary>
    static void RegisterGameClasses(ICoreAPI api)
    {
        api.RegisterBlockClass("Block", typeof(Block));
        api.RegisterBlockClass("BlockDoor", typeof(BlockBaseDoor));
        api.RegisterBlockClass("BlockGenericTypedContainer", typeof(Block));
        api.RegisterBlockClass("BlockQuern", typeof(Block));
        api.RegisterBlockEntityClass("GenericTypedContainer", typeof(BlockEntityGenericTypedContainer));
        api.RegisterBlockEntityClass("Quern", typeof(BlockEntityQuern));
        api.RegisterBlockEntityClass("Generic", typeof(BlockEntity));
        api.RegisterItemClass("Item", typeof(Item));
        api.RegisterItemClass("ItemBow", typeof(ItemBow));
        api.RegisterItemClass("ItemWearable", typeof(ItemWearable));
        api.RegisterEntity("EntityAgent", typeof(EntityAgent));
        api.RegisterEntity("EntityPlayer", typeof(EntityPlayer));
        api.RegisterEntity("EntityItem", typeof(EntityItem));
        api.RegisterEntity("EntityProjectile", typeof(EntityProjectile));
        api.RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
        api.RegisterEntityBehaviorClass("taskai", typeof(EntityBehaviorTaskAI));
        api.RegisterEntityBehaviorClass("controlledphysics", typeof(EntityBehaviorControlledPhysics));
        api.RegisterEntityBehaviorClass("extraskinnable", typeof(EntityBehaviorExtraSkinnable));
        AiTaskRegistry.Register<AiTaskMeleeAttack>("meleeattack");
        AiTaskRegistry.Register<AiTaskSeekEntity>("seekentity");
        AiTaskRegistry.Register<AiTaskFleeEntity>("fleeentity");
        AiTaskRegistry.Register<AiTaskWander>("wander");
        AiTaskRegistry.Register<AiTaskLookAtEntity>("lookatentity");
    }

    /// <summary>The client sides of the players playing now; the acting player's is Client.</summary>
    readonly List<ClientApi> clients = new();

    /// <summary>
    /// A player joins and acts from now on: its entity at the spawn, its client side started, then
    /// the server hears it plays. One already playing is dropped first, as a second login drops
    /// the first; a player who comes back keeps its inventory and comes back where it stood.
    /// </summary>
    public ServerPlayer Join(string uid, string name)
    {
        var world = Server.HostWorld;
        var known = Server.Players.FirstOrDefault(p => p.PlayerUID == uid);
        if (clients.Any(c => c.HostWorld.Player == known)) Leave(known);
        Player = known;
        if (Player == null) Server.Players.Add(Player = new ServerPlayer { PlayerUID = uid, PlayerName = name });
        Player.ConnectionState = EnumClientState.Playing;
        // The world's own player, as in a single-player game, may use every command.
        if (Player == Server.Players[0]) Player.GrantedPrivileges.Add(Privilege.controlserver);
        var type = world.GetEntityType(new AssetLocation("game:player"));
        var entity = (EntityPlayer)world.ClassRegistry.CreateEntity(type);
        entity.PlayerUID = uid;
        entity.WatchedAttributes.SetString("playerUID", uid);
        var spawn = world.DefaultSpawnPosition ?? new EntityPos();
        entity.Pos.SetPos(spawn.X, spawn.Y, spawn.Z);
        // One who played before comes back where it stood.
        if ((Player.Entity?.Pos.XYZ ?? PlayerStore.SavedPos(Server, uid)) is { } at) entity.Pos.SetPos(at);
        Player.Entity = entity;
        Player.InventoryManager ??= PlayerStore.Load(Server, Player);
        world.SpawnEntity(entity);

        Client = new ClientApi(DataPath) { HostNetwork = new ClientNetwork(Server.HostNetwork, Player) };
        Client.HostWorld.ShareWith(world);
        Client.HostWorld.Player = Player;
        // The server tells the joining client the world's spawn, as the game does.
        Client.HostWorld.DefaultSpawnPosition = world.DefaultSpawnPosition.Copy();
        clients.Add(Client);
        StartSide(Client, clientSystems, () => { foreach (var s in clientSystems) s.StartClientSide(Client); });
        Server.RaisePlayerNowPlaying(Player);
        SyncClient();
        return Player;
    }

    /// <summary>
    /// The player disconnects: its client's windows close and its network is cut, the server
    /// hears it leave and its entity leaves the world. When it was the acting player, nobody acts
    /// until the next join.
    /// </summary>
    public void Leave(ServerPlayer player)
    {
        var client = clients.First(c => c.HostWorld.Player == player);
        client.OpenedGuis.ToList().ForEach(g => g.TryClose());
        Server.HostNetwork.Clients.Remove(client.HostNetwork);
        clients.Remove(client);
        player.ConnectionState = EnumClientState.Offline;
        Server.RaisePlayerDisconnect(player);
        Server.HostWorld.Despawn(player.Entity, new EntityDespawnData { Reason = EnumDespawnReason.Disconnect });
        if (Player == player) (Player, Client) = (null, null);
    }

    /// <summary>
    /// The client's copies of the server's entities, as the game sends them: each server entity
    /// gets a client entity of its class, sharing its position and watched attributes; copies
    /// of entities the server no longer has leave. The server's calendar time comes along, and
    /// the client's clock runs on from it.
    /// </summary>
    public void SyncClient()
    {
        foreach (var client in clients) Sync(client);
    }

    void Sync(ClientApi client)
    {
        var cw = client.HostWorld;
        cw.HostCalendar.TotalHours = Server.HostWorld.HostCalendar.TotalHours;
        foreach (var id in cw.LoadedEntities.Keys.Where(id => !Server.HostWorld.LoadedEntities.ContainsKey(id)).ToList())
        {
            cw.Despawn(cw.LoadedEntities[id], new EntityDespawnData { Reason = EnumDespawnReason.OutOfRange });
            client.EntityRenderers.Remove(id);
        }
        foreach (var e in Server.HostWorld.LoadedEntities.Values.ToList())
        {
            if (cw.LoadedEntities.TryGetValue(e.EntityId, out var copy)) { copy.Alive = e.Alive; continue; }
            var type = cw.GetEntityType(e.Code);
            if (type == null || e is EntityPlayer) continue;
            copy = cw.ClassRegistry.CreateEntity(type);
            copy.EntityId = e.EntityId;
            copy.World = cw;
            copy.Pos = e.Pos;
            copy.WatchedAttributes = e.WatchedAttributes;
            copy.Alive = e.Alive;
            copy.Initialize(type, client, 0);
            cw.LoadedEntities[copy.EntityId] = copy;
            copy.OnEntityLoaded();
            if (type.Client?.RendererName is string rn && client.EntityRendererClasses.TryGetValue(rn, out var rt))
                client.EntityRenderers[copy.EntityId] = Activator.CreateInstance(rt, copy, client);
        }
    }

    /// <summary>
    /// Time passes: server timers, columns loaded and unloaded around the players, then every
    /// active entity (behaviours, then physics), then the client's timers. A dead player comes
    /// back, as the game's player who chooses to respawn: alive, at full health, at the spawn.
    /// </summary>
    public void Tick(int ms)
    {
        const int step = 33;
        for (int done = 0; done < ms; done += step)
        {
            int dtMs = Math.Min(step, ms - done);
            float dt = dtMs / 1000f;
            Server.Tick(dtMs);
            var world = Server.HostWorld;
            world.LoadAroundPlayers();
            foreach (var e in world.LoadedEntities.Values.ToList())
            {
                if (!world.LoadedEntities.ContainsKey(e.EntityId)) continue;
                if (e is EntityPlayer { Alive: false } dead)
                {
                    var spawn = world.DefaultSpawnPosition;
                    dead.Pos.SetPos(spawn.X, spawn.Y, spawn.Z);
                    if (dead.GetBehavior<EntityBehaviorHealth>() is { } health) health.Health = health.MaxHealth;
                    dead.Alive = true;
                    continue;
                }
                if (e.ShouldDespawn)
                {
                    SyncClient(); // the client sees the death before the body goes
                    world.Despawn(e, new EntityDespawnData { Reason = EnumDespawnReason.Death });
                    continue;
                }
                world.UpdateState(e);
                if (e.State != EnumEntityState.Active) continue;
                e.OnGameTick(dt);
                foreach (var p in e.SidedBehaviors.OfType<IPhysicsTickable>().ToList()) p.OnPhysicsTick(dt);
                foreach (var p in e.SidedBehaviors.OfType<IPhysicsTickable>().ToList()) p.AfterPhysicsTick(dt);
            }
            SyncClient();
            foreach (var client in clients) client.HostEvents.Tick(dtMs);
        }
    }

    /// <summary>
    /// The player takes the block into the hand (from the hotbar, unless held) and puts it down at
    /// pos, standing two blocks back from it (its columns loaded) and looking toward facing; a placed block leaves the
    /// hand, as in survival play.
    /// </summary>
    public bool Place(string blockCode, BlockPos pos, string facing, out string failureCode)
    {
        var world = Server.HostWorld;
        var block = world.GetBlock(new AssetLocation(blockCode)) ?? throw new ArgumentException("no block " + blockCode);
        var inv = (PlayerInventoryManager)Player.InventoryManager;
        if (inv.ActiveHotbarSlot.Itemstack?.Collectible != block)
            inv.ActiveSlot = Enumerable.Range(0, inv.Hotbar.Count).FirstOrDefault(i => inv.Hotbar[i].Itemstack?.Collectible == block, -1) is int i and >= 0
                ? i : throw new InvalidOperationException("no " + blockCode + " in the hotbar");
        var face = BlockFacing.FromCode(facing ?? "north");
        var from = pos.AddCopy(face.Opposite).AddCopy(face.Opposite);
        Player.Entity.Pos.SetPos(from.X + 0.5, from.Y, from.Z + 0.5);
        world.LoadNearPlayers();
        failureCode = null;
        var slot = inv.ActiveHotbarSlot;
        if (!block.TryPlaceBlock(world, Player, slot.Itemstack, new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0, 0.5) }, ref failureCode)) return false;
        if (Player.WorldData.CurrentGameMode != EnumGameMode.Creative) slot.TakeOut(1);
        slot.MarkDirty();
        return true;
    }

    /// <summary>The player breaks the block, unless a BreakBlock listener prevents it; false when prevented.</summary>
    public bool Break(BlockPos pos)
    {
        // As in the game, air cannot be selected, so there is nothing to break.
        if (Server.HostWorld.GetBlock(pos).Id == 0) throw new InvalidOperationException("no block there");
        float mult = 1;
        if (Server.RaiseBreakBlock(Player, new BlockSelection { Position = pos }, ref mult) == EnumHandling.PreventDefault) return false;
        Server.HostWorld.BreakBlock(pos, Player, mult);
        return true;
    }

    /// <summary>An entity of the type put into the world, standing on the cell's floor centre.</summary>
    public Entity Spawn(string entityCode, BlockPos pos)
    {
        var world = Server.HostWorld;
        var e = world.ClassRegistry.CreateEntity(world.GetEntityType(new AssetLocation(entityCode)) ?? throw new ArgumentException("no entity type " + entityCode));
        e.Pos.SetPos(pos.X + 0.5, pos.Y, pos.Z + 0.5);
        world.SpawnEntity(e);
        SyncClient();
        return e;
    }

    /// <summary>The item or block of that code, from the given side's world.</summary>
    public static CollectibleObject Collectible(IWorldAccessor world, string code)
        => (CollectibleObject)world.GetItem(new AssetLocation(code)) ?? world.GetBlock(new AssetLocation(code));

    /// <summary>n of the item or block into the player's hotbar; how many went in.</summary>
    public int Give(string code, int n = 1)
    {
        var stack = new ItemStack(Collectible(Server.HostWorld, code) ?? throw new ArgumentException("no item or block " + code), n);
        Player.InventoryManager.TryGiveItemstack(stack);
        return n - stack.StackSize;
    }

    /// <summary>The player, standing beside the entity, right-clicks it: its client copy hears it first, then the server's entity.</summary>
    public void Interact(long entityId)
    {
        var target = Server.HostWorld.GetEntityById(entityId) ?? throw new ArgumentException("no entity " + entityId);
        var slot = Player.InventoryManager.ActiveHotbarSlot;
        Player.Entity.Pos.SetPos(target.Pos.X + 1.5, target.Pos.Y, target.Pos.Z);
        SyncClient();
        Client.World.GetEntityById(entityId)?.OnInteract(Player.Entity, slot, target.Pos.XYZ, EnumInteractMode.Interact);
        target.OnInteract(Player.Entity, slot, target.Pos.XYZ, EnumInteractMode.Interact);
    }

    /// <summary>The player, standing beside the entity, left-clicks it with the held item; the server's entity takes the attack.</summary>
    public void Hit(long entityId)
    {
        var target = Server.HostWorld.GetEntityById(entityId) ?? throw new ArgumentException("no entity " + entityId);
        Player.Entity.Pos.SetPos(target.Pos.X + 1.5, target.Pos.Y, target.Pos.Z);
        target.OnInteract(Player.Entity, Player.InventoryManager.ActiveHotbarSlot, target.Pos.XYZ, EnumInteractMode.Attack);
    }

    /// <summary>A right click on the block's top face: the client's in-world action listeners, then the held item, the client's first, then the server's.</summary>
    public void Use(BlockPos pos)
    {
        var slot = Player.InventoryManager.ActiveHotbarSlot;
        var sel = new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5) };
        // The right click reaches the client's in-world action listeners first; one may take it.
        Player.CurrentBlockSelection = sel;
        if (Client?.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true) == EnumHandling.PreventDefault) return;
        if (slot.Empty) throw new InvalidOperationException("nothing in hand");
        var handling = EnumHandHandling.NotHandled;
        (Collectible(Client.HostWorld, slot.Itemstack.Collectible.Code.ToString()) as Item)?.OnHeldInteractStart(slot, Player.Entity, sel, null, true, ref handling);
        handling = EnumHandHandling.NotHandled;
        (slot.Itemstack?.Collectible as Item)?.OnHeldInteractStart(slot, Player.Entity, sel, null, true, ref handling);
    }

    public void Save() => Server.SaveWorld();

    bool stopped;

    /// <summary>The players leave, every system is disposed and the lang unloaded, once; the world is not saved.</summary>
    public void Stop()
    {
        if (stopped) return;
        stopped = true;
        foreach (var client in clients.ToList()) Leave((ServerPlayer)client.HostWorld.Player);
        foreach (var s in clientSystems.Concat(serverSystems)) s.Dispose();
        Lang.Unload();
    }
}

/// <summary>Reads asset folders: lang/en.json, blocktypes, itemtypes and entities of each domain, and the animations of the entities' shapes.</summary>
public static class AssetLoader
{
    public static void Load(World world, string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d))
        {
            string domain = Path.GetFileName(dir);
            var lang = Path.Combine(dir, "lang", "en.json");
            if (File.Exists(lang)) Lang.Load(domain, JObject.Parse(File.ReadAllText(lang)).ToObject<Dictionary<string, string>>());
            foreach (var (folder, make) in new (string, Action<World, string, JObject, AssetLocation, Dictionary<string, string>>)[]
                     { ("blocktypes", MakeBlock), ("itemtypes", MakeItem), ("entities", MakeEntity) })
            {
                var path = Path.Combine(dir, folder);
                if (!Directory.Exists(path)) continue;
                foreach (var file in Directory.GetFiles(path, "*.json", SearchOption.AllDirectories).OrderBy(f => f))
                    foreach (var (json, code, variant) in Expand(JObject.Parse(File.ReadAllText(file)), domain))
                        make(world, domain, json, code, variant);
            }
        }
    }

    /// <summary>Reads the animations of each entity type's shape from the shapes folder of its domain.</summary>
    public static void LoadShapes(World world, IEnumerable<string> roots)
    {
        // Each shape file is read once; the types that wear the same shape share its animations.
        foreach (var wearers in world.EntityTypes.Select(t => t.Client).Where(c => c?.Shape != null).GroupBy(c => c.Shape.Base))
        {
            var file = roots.Select(r => Path.Combine(r, wearers.Key.Domain, "shapes", wearers.Key.Path + ".json")).FirstOrDefault(File.Exists);
            var anims = (file == null ? new JArray() : Field(JObject.Parse(File.ReadAllText(file)), "animations") as JArray ?? new JArray())
                .Select(a => a.ToObject<ShapeAnimation>()).ToDictionary(a => a.Code);
            foreach (var side in wearers) side.ShapeAnimations = anims;
        }
    }

    /// <summary>One type per combination of the variant groups' states, its "...ByType" fields resolved.</summary>
    static IEnumerable<(JObject, AssetLocation, Dictionary<string, string>)> Expand(JObject type, string domain)
    {
        var combos = new List<List<(string group, string state)>> { new() };
        foreach (var g in (Field(type, "variantgroups") as JArray ?? new JArray()).OfType<JObject>())
            combos = combos.SelectMany(c => ((JArray)Field(g, "states")).Select(s => c.Append(((string)Field(g, "code"), (string)s)).ToList())).ToList();
        foreach (var c in combos)
        {
            var path = string.Join("-", new[] { (string)Field(type, "code") }.Concat(c.Select(v => v.state)));
            var json = (JObject)Resolve(type.DeepClone(), path);
            yield return (json, new AssetLocation(domain, path), c.ToDictionary(v => v.group, v => v.state));
        }
    }

    /// <summary>Replaces each "xByType" by its first entry whose pattern matches the code.</summary>
    static JToken Resolve(JToken token, string path)
    {
        if (token is JArray a) { for (int i = 0; i < a.Count; i++) a[i] = Resolve(a[i], path); return a; }
        if (token is not JObject o) return token;
        foreach (var p in o.Properties().ToList())
        {
            if (p.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase) && p.Value is JObject byType)
            {
                var hit = byType.Properties().FirstOrDefault(k => WildcardUtil.Match(k.Name, path));
                o.Remove(p.Name);
                if (hit != null) o[p.Name[..^6]] = Resolve(hit.Value, path);
            }
            else p.Value = Resolve(p.Value, path);
        }
        return o;
    }

    static JToken Field(JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);

    static T Create<T>(Dictionary<string, Type> classes, JObject json, string fallback) where T : class
        => (T)Activator.CreateInstance(classes.TryGetValue((string)Field(json, "class") ?? fallback, out var t) ? t : classes[fallback]);

    static void Fill(CollectibleObject c, JObject json, AssetLocation code, Dictionary<string, string> variant)
    {
        c.Code = code;
        foreach (var kv in variant) c.Variant[kv.Key] = kv.Value;
        c.Attributes = new JsonObject(Field(json, "attributes"));
        c.MaxStackSize = (int?)Field(json, "maxstacksize") ?? 64;
        c.Durability = (int?)Field(json, "durability") ?? 0;
        c.StorageFlags = (EnumItemStorageFlags)((int?)Field(json, "storageFlags") ?? (int)EnumItemStorageFlags.General);
        c.AttackPower = (float?)Field(json, "attackpower") ?? c.AttackPower;
        c.AttackRange = (float?)Field(json, "attackrange") ?? c.AttackRange;
        c.ToolTier = (int?)Field(json, "tooltier") ?? 0;
        c.HeldTpIdleAnimation = (string)Field(json, "heldTpIdleAnimation");
        c.HeldLeftTpIdleAnimation = (string)Field(json, "heldLeftTpIdleAnimation");
        // The game's collectible behaviours the stand-in has, by their JSON name.
        if (Field(json, "behaviors") is JArray behaviors)
            c.CollectibleBehaviors = behaviors.OfType<JObject>().Where(b => (string)Field(b, "name") == "HealingItem").Select(b =>
            {
                var h = new CollectibleBehaviorHealingItem(c);
                h.Initialize(new JsonObject(Field(b, "properties")));
                return (CollectibleBehavior)h;
            }).ToArray();
        if (Field(json, "tool") is JValue tool && Enum.TryParse<EnumTool>((string)tool, true, out var t)) c.Tool = t;
        if (Field(json, "grindingProps") is JObject g && Field(g, "groundStack") is JObject gs)
            c.GrindingProps = new GrindingProperties
            {
                GroundStack = new JsonItemStack
                {
                    Type = string.Equals((string)Field(gs, "type"), "block", StringComparison.OrdinalIgnoreCase) ? EnumItemClass.Block : EnumItemClass.Item,
                    Code = AssetLocation.Create((string)Field(gs, "code"), code.Domain),
                    StackSize = (int?)Field(gs, "stacksize") ?? 1
                }
            };
    }

    static Cuboidf Box(JToken t) => t is JObject b
        ? new Cuboidf((float)Field(b, "x1"), (float)Field(b, "y1"), (float)Field(b, "z1"), (float)Field(b, "x2"), (float)Field(b, "y2"), (float)Field(b, "z2"))
        : null;

    static void MakeBlock(World world, string domain, JObject json, AssetLocation code, Dictionary<string, string> variant)
    {
        var block = Create<Block>(world.HostClassRegistry.BlockClasses, json, "Block");
        Fill(block, json, code, variant);
        block.EntityClass = (string)Field(json, "entityClass");
        block.LiquidCode = (string)Field(json, "liquidCode");
        // The game's block behaviours the stand-in has, by their JSON name, and its block entity's.
        var classes = world.HostClassRegistry.BlockBehaviorClasses;
        block.BlockBehaviors = (Field(json, "behaviors") as JArray ?? new JArray()).OfType<JObject>().Where(b => classes.ContainsKey((string)Field(b, "name"))).Select(b =>
        {
            var bh = (BlockBehavior)Activator.CreateInstance(classes[(string)Field(b, "name")], block);
            bh.Initialize(new JsonObject(Field(b, "properties")));
            return bh;
        }).ToArray();
        block.BlockEntityBehaviors = (Field(json, "entityBehaviors") as JArray ?? new JArray()).OfType<JObject>()
            .Select(b => new BlockEntityBehaviorType { Name = (string)Field(b, "name"), properties = new JsonObject(Field(b, "properties")) }).ToArray();
        block.CollisionBoxes = Field(json, "collisionboxes") is JArray boxes ? boxes.Select(Box).ToArray()
            : Field(json, "collisionbox") is JToken one ? (one.Type == JTokenType.Null ? null : new[] { Box(one) })
            : new[] { new Cuboidf(0, 0, 0, 1, 1, 1) };
        world.RegisterBlock(block);
        block.OnLoaded(world.Api);
    }

    static void MakeItem(World world, string domain, JObject json, AssetLocation code, Dictionary<string, string> variant)
    {
        var item = Create<Item>(world.HostClassRegistry.ItemClasses, json, "Item");
        Fill(item, json, code, variant);
        item.Id = world.Items.Count + 1;
        world.Items.Add(item);
        item.OnLoaded(world.Api);
    }

    static void MakeEntity(World world, string domain, JObject json, AssetLocation code, Dictionary<string, string> variant)
    {
        EntitySidedProperties Side(string name)
        {
            var side = Field(json, name) as JObject;
            var anims = (Field(side ?? new JObject(), "animations") as JArray ?? new JArray()).Select(a => a.ToObject<AnimationMetaData>().Init()).ToArray();
            return new EntitySidedProperties
            {
                BehaviorsAsJsonObj = (Field(side ?? new JObject(), "behaviors") as JArray ?? new JArray()).Select(b => new JsonObject(b)).ToArray(),
                Animations = anims,
                RendererName = (string)Field(side ?? new JObject(), "renderer"),
                Shape = Field(side ?? new JObject(), "shape") is JObject shape ? new CompositeShape { Base = AssetLocation.Create((string)Field(shape, "base"), domain) } : null,
                AnimationsByMetaCode = anims.GroupBy(a => a.Code).ToDictionary(g => g.Key, g => g.First()),
                AnimationsByCrc32 = anims.GroupBy(a => a.CodeCrc32).ToDictionary(g => g.Key, g => g.First()),
            };
        }
        var hitbox = Field(json, "hitboxSize") as JObject;
        world.EntityTypes.Add(new EntityProperties
        {
            Code = code,
            Class = (string)Field(json, "class"),
            Attributes = new JsonObject(Field(json, "attributes")),
            Server = Side("server"),
            Client = Side("client"),
            HitboxSize = hitbox == null ? null : new Vec3d((double?)Field(hitbox, "x") ?? 0.6, (double?)Field(hitbox, "y") ?? 1.85, 0),
            EyeHeight = (double?)Field(json, "eyeHeight") ?? 1.7,
            Variant = variant,
        });
    }
}
