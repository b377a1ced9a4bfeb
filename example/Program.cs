/*
 * The start: the game's part for PelsaBex on the stand-in game. It loads the mod's assets and the
 * stand-in game types, starts SubjectsSystem on a server side and a client side in one process,
 * joins a player, then reads lines from standard input and prints what each did. The world lives
 * in a data folder (the first argument, else ./pelsabex-world), so a later run continues it.
 */
using LHCore.Ui;
using PelsaBex;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

string dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : "pelsabex-world");
string assets = Path.Combine(AppContext.BaseDirectory, "assets");
GameHost host = Begin();
Console.WriteLine($"PelsaBex started on the stand-in game, world in {dataPath}; player {host.Player.PlayerName} at {Where(host.Player.Entity)}");

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    int chat = host.Player.Messages.Count, clientChat = host.Client.Chat.Count, notices = LHNotice.Shown.Count, log = host.Server.HostWorld.Log.Count;
    try { Run(line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    host.SyncClient();
    foreach (var m in host.Player.Messages.Skip(chat)) Console.WriteLine("chat: " + m);
    foreach (var m in host.Client.Chat.Skip(clientChat)) Console.WriteLine("client chat: " + m);
    foreach (var n in LHNotice.Shown.Skip(notices)) Console.WriteLine("notice: " + n);
    foreach (var l in host.Server.HostWorld.Log.Skip(log).Take(20)) Console.WriteLine("world: " + l);
    if (host.Server.Stopped) { Console.WriteLine("the server shut down; restarting"); host.Stop(); host = Begin(); }
}
host.Stop();

GameHost Begin()
{
    var h = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, assets);
    h.Start();
    h.Join("player-1", "Player");
    return h;
}

World ServerWorld() => host.Server.HostWorld;
BlockPos Pos(string[] a, int i) => new(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));
string Where(Entity e) => $"{e.Pos.X:0.#} {e.Pos.Y:0.#} {e.Pos.Z:0.#}";
LhDialog Window() => host.Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();

CollectibleObject Collectible(IWorldAccessor world, string code)
    => (CollectibleObject)world.GetItem(new AssetLocation(code)) ?? world.GetBlock(new AssetLocation(code));

void Run(string line)
{
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var world = ServerWorld();
    var player = host.Player;
    switch (a[0])
    {
        case var c when c.StartsWith('/'):
            host.Server.Execute(line, player);
            break;
        case "place":
        {
            // A block put down from the hand, as a player places it, facing a way (north by default).
            var block = world.GetBlock(new AssetLocation(a[1])) ?? throw new Exception("no block " + a[1]);
            var pos = Pos(a, 2);
            var face = BlockFacing.FromCode(a.Length > 5 ? a[5] : "north");
            var from = pos.AddCopy(face.Opposite).AddCopy(face.Opposite);
            player.Entity.Pos.SetPos(from.X + 0.5, from.Y, from.Z + 0.5);
            string fail = null;
            bool ok = block.TryPlaceBlock(world, player, new ItemStack(block), new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0, 0.5) }, ref fail);
            Console.WriteLine(ok ? $"placed {block.Code} at {pos}" : $"not placed: {fail}");
            break;
        }
        case "break":
        {
            var pos = Pos(a, 1);
            float mult = 1;
            var handling = host.Server.RaiseBreakBlock(player, new BlockSelection { Position = pos }, ref mult);
            if (handling == EnumHandling.PreventDefault) { Console.WriteLine("the break was prevented"); break; }
            var was = world.GetBlock(pos).Code;
            world.BreakBlock(pos, player, mult);
            Console.WriteLine($"broke {was} at {pos}");
            break;
        }
        case "spawn":
        {
            var type = world.GetEntityType(new AssetLocation(a[1])) ?? throw new Exception("no entity type " + a[1]);
            var e = world.ClassRegistry.CreateEntity(type);
            var pos = Pos(a, 2);
            e.Pos.SetPos(pos.X + 0.5, pos.Y, pos.Z + 0.5);
            world.SpawnEntity(e);
            Console.WriteLine($"spawned {e.Code} as entity {e.EntityId}");
            break;
        }
        case "give":
        {
            var stack = new ItemStack(Collectible(world, a[1]) ?? throw new Exception("no item or block " + a[1]), a.Length > 2 ? int.Parse(a[2]) : 1);
            int n = stack.StackSize;
            player.InventoryManager.TryGiveItemstack(stack);
            Console.WriteLine($"gave {n - stack.StackSize} {a[1]}");
            break;
        }
        case "hold":
            ((PlayerInventoryManager)player.InventoryManager).ActiveSlot = int.Parse(a[1]);
            Console.WriteLine("holding " + (player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.ToString() ?? "nothing"));
            break;
        case "sneak":
            player.Entity.Controls.Sneak = player.Entity.Controls.ShiftKey = a.Length < 2 || a[1] != "off";
            break;
        case "interact":
        {
            // The client's copy hears the click first, then the server's entity, as in the game.
            long id = long.Parse(a[1]);
            var slot = player.InventoryManager.ActiveHotbarSlot;
            var target = world.GetEntityById(id) ?? throw new Exception("no entity " + id);
            player.Entity.Pos.SetPos(target.Pos.X + 1.5, target.Pos.Y, target.Pos.Z);
            host.Client.World.GetEntityById(id)?.OnInteract(player.Entity, slot, target.Pos.XYZ, EnumInteractMode.Interact);
            target.OnInteract(player.Entity, slot, target.Pos.XYZ, EnumInteractMode.Interact);
            break;
        }
        case "use":
        {
            // The held item on a block: the client's item, then the server's.
            var slot = player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) throw new Exception("nothing in hand");
            var sel = new BlockSelection { Position = Pos(a, 1), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5) };
            var handling = EnumHandHandling.NotHandled;
            (Collectible(host.Client.HostWorld, slot.Itemstack.Collectible.Code.ToString()) as Item)?.OnHeldInteractStart(slot, player.Entity, sel, null, true, ref handling);
            handling = EnumHandHandling.NotHandled;
            (slot.Itemstack?.Collectible as Item)?.OnHeldInteractStart(slot, player.Entity, sel, null, true, ref handling);
            break;
        }
        case "key":
            Console.WriteLine(host.Client.PressKey(Enum.Parse<GlKeys>(a[1], true)) ? "handled" : "nothing bound");
            break;
        case "click":
            Console.WriteLine((Window() ?? throw new Exception("no window open")).Click(line[6..].Trim()) ? "clicked" : "no such button");
            break;
        case "type":
            (Window() ?? throw new Exception("no window open")).TypeText(line[5..], submit: true);
            break;
        case "close":
            Window()?.TryClose();
            break;
        case "show":
            foreach (var d in host.Client.OpenedGuis.OfType<LhDialog>())
                foreach (var l in d.TextLines()) Console.WriteLine("  " + l);
            break;
        case "tick":
        {
            int ms = (int)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000);
            for (int done = 0; done < ms; done += 100)
            {
                host.Tick(Math.Min(100, ms - done));
                foreach (var d in host.Client.OpenedGuis.OfType<LhDialog>().ToList()) d.Tick(Math.Min(100, ms - done));
            }
            Console.WriteLine($"time is now {world.Calendar.TotalHours:0.00} h");
            break;
        }
        case "save":
            host.Save();
            Console.WriteLine("saved");
            break;
        case "restart":
            host.Stop();
            host = Begin();
            Console.WriteLine("restarted on the same save");
            break;
        case "look":
            foreach (var e in world.LoadedEntities.Values)
                Console.WriteLine($"  entity {e.EntityId} {e.Code} at {Where(e)}{(e.Alive ? "" : " (dead)")} {e.GetName()}");
            foreach (var rec in Registry.All)
                Console.WriteLine($"  record {rec.Name} {rec.Role} mode {rec.Mode} status {rec.Status} bed {rec.BedX} {rec.BedY} {rec.BedZ}{(rec.Alive ? "" : " dead")}{(rec.Dismissed ? " dismissed" : "")}");
            foreach (var slot in ((PlayerInventoryManager)player.InventoryManager).Hotbar.Where(s => !s.Empty))
                Console.WriteLine($"  hotbar {slot.Itemstack.Collectible.Code} x{slot.StackSize}");
            foreach (var l in world.Log.TakeLast(10)) Console.WriteLine("  log: " + l);
            break;
        default:
            Console.WriteLine("unknown verb " + a[0]);
            break;
    }
}
