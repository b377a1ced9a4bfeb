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
    int chat = host.Player.Messages.Count, clientChat = host.Client.Chat.Count, notices = LHNotice.Shown.Count, log = host.Server.HostWorld.Log.Count, clientLog = host.Client.HostWorld.Log.Count;
    var was = host;
    try { Run(line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    // After a restart the new player's join lines were printed by Begin.
    if (host != was) (chat, clientChat, log, clientLog) = (host.Player.Messages.Count, host.Client.Chat.Count, host.Server.HostWorld.Log.Count, host.Client.HostWorld.Log.Count);
    host.SyncClient();
    foreach (var m in host.Player.Messages.Skip(chat)) Console.WriteLine("chat: " + m);
    foreach (var m in host.Client.Chat.Skip(clientChat)) Console.WriteLine("client chat: " + m);
    foreach (var n in LHNotice.Shown.Skip(notices)) Console.WriteLine("notice: " + n);
    foreach (var l in host.Server.HostWorld.Log.Skip(log).Take(20)) Console.WriteLine("world: " + l);
    foreach (var l in host.Client.HostWorld.Log.Skip(clientLog).Take(20)) Console.WriteLine("client world: " + l);
    if (host.Server.Stopped) { Console.WriteLine("the server shut down"); break; }
}
host.Stop();

GameHost Begin()
{
    var h = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, assets);
    h.Server.HostLogger.Echo = Environment.GetEnvironmentVariables().Keys.Cast<string>().Any(k => k.StartsWith("LH_SUBJECTS_"));
    h.Start();
    h.Join("player-1", "Player");
    foreach (var m in h.Player.Messages) Console.WriteLine("chat: " + m);
    return h;
}

World ServerWorld() => host.Server.HostWorld;
BlockPos Pos(string[] a, int i) => new(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));
string Where(Entity e) => $"{e.Pos.X:0.#} {e.Pos.Y:0.#} {e.Pos.Z:0.#}";
LhDialog Window() => host.Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();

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
            Console.WriteLine(host.Place(a[1], Pos(a, 2), a.Length > 5 ? a[5] : null, out var fail) ? $"placed {a[1]} at {Pos(a, 2)}" : $"not placed: {fail}");
            break;
        case "break":
        {
            var was = world.GetBlock(Pos(a, 1)).Code;
            Console.WriteLine(host.Break(Pos(a, 1)) ? $"broke {was} at {Pos(a, 1)}" : "the break was prevented");
            break;
        }
        case "reinforce":
        {
            int group = a.Length > 4 ? (host.Server.GetPlayerGroupByName(a[4]) ?? throw new Exception("no group " + a[4])).Uid : 0;
            Console.WriteLine(host.Server.GetModSystem<Vintagestory.GameContent.ModSystemBlockReinforcement>().StrengthenBlock(Pos(a, 1), player, 5, group) ? $"reinforced {Pos(a, 1)}" : "not reinforced");
            break;
        }
        case "lock":
            Console.WriteLine(host.Server.GetModSystem<Vintagestory.GameContent.ModSystemBlockReinforcement>().TryLock(Pos(a, 1), player, "game:padlock-iron") ? $"locked {Pos(a, 1)}" : "not locked");
            break;
        case "spawn":
        {
            var e = host.Spawn(a[1], Pos(a, 2));
            Console.WriteLine($"spawned {e.Code} as entity {e.EntityId}");
            break;
        }
        case "give":
            Console.WriteLine($"gave {host.Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1)} {a[1]}");
            break;
        case "hold":
            ((PlayerInventoryManager)player.InventoryManager).ActiveSlot = int.Parse(a[1]);
            Console.WriteLine("holding " + (player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.ToString() ?? "nothing"));
            break;
        case "sneak":
            player.Entity.Controls.Sneak = player.Entity.Controls.ShiftKey = a.Length < 2 || a[1] != "off";
            break;
        case "interact":
            host.Interact(long.Parse(a[1]));
            break;
        case "use":
            host.Use(Pos(a, 1));
            break;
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
            host.Tick((int)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000));
            Console.WriteLine($"time is now {world.Calendar.TotalHours:0.00} h");
            break;
        }
        case "temperature":
            world.Temperature = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture);
            break;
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
                Console.WriteLine($"  entity {e.EntityId} {e.Code} at {Where(e)}{(e.Alive ? "" : " (dead)")} {e.GetName()} {string.Join(" ", e.AnimManager.ActiveAnimationsByAnimCode.Keys)}");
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
