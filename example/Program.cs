/*
 * The start: the game's part for PelsaBex on the stand-in game. It loads the mod's assets and the
 * stand-in game types, starts SubjectsSystem on a server side and a client side in one process,
 * joins a player (others may join and leave), then reads lines from standard input and prints
 * what each did. The world lives in a data folder (the first argument, else ./pelsabex-world), so
 * a later run continues it.
 */
using LHCore.Ui;
using PelsaBex;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;

// Drives a console session against one host that holds both the server and the client. Begin
// builds and starts the host and joins the first player. Each input line then goes to Run, which
// splits it into words and dispatches on the first word to host, world or window calls. After
// every line, even one that failed, Report prints only what is new. Print tracks that per list
// through printed, and notices are tracked through noticed. Every local function reads the shared
// host variable, and restart replaces it.
string dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : "pelsabex-world");
string assets = Path.Combine(AppContext.BaseDirectory, "assets");
// How many lines of each list (chat, logs) were printed, and the notices printed: a newer notice
// of the same code replaces the older one on screen, so each is known by itself, not by count.
var printed = new Dictionary<object, int>();
// Notices are told apart by reference, so each notice object prints once even if another compares
// equal to it; Add returns true only for unseen ones, which is what filters LHNotice.Shown in
// Report.
var noticed = new HashSet<Notice>(ReferenceEqualityComparer.Instance);
GameHost host = Begin();
Console.WriteLine($"PelsaBex started on the stand-in game, world in {dataPath}; player {host.Player.PlayerName} at {Where(host.Player.Entity)}");
// Prints whatever start-up and the first join produced before any command is read.
Report();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Blank lines and lines starting with # are skipped without echo or report, so input scripts
    // can carry comments.
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    // Any exception from a command, such as a missing word or an unparsable number, is printed as
    // an error and the loop continues.
    try { Run(line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    Report();
    // Checked after Report, so the output of the command that stopped the server is still printed.
    if (host.Server.Stopped) { Console.WriteLine("the server shut down"); break; }
}
host.Stop();

GameHost Begin()
{
    var h = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, assets);
    // Echo is on when any environment variable name starts with LH_SUBJECTS_; Report then stops
    // filtering the log.
    h.Server.HostLogger.Echo = Environment.GetEnvironmentVariables().Keys.Cast<string>().Any(k => k.StartsWith("LH_SUBJECTS_"));
    h.Start();
    h.Join("player-1", "Player");
    return h;
}

/// <summary>
/// What came since the last report: each player's chat, the acting client's chat, notices, world
/// effects on both sides, and the server's warnings and errors (the rest of its log is echoed
/// when an LH_SUBJECTS_ variable is set).
/// </summary>
void Report()
{
    host.SyncClient();
    // The acting player's messages print as plain chat; every other player's are labelled with
    // that player's name.
    foreach (var p in host.Server.Players) Print(p == host.Player ? "chat: " : $"chat to {p.PlayerName}: ", p.Messages);
    if (host.Client != null) Print("client chat: ", host.Client.Chat);
    // Shown is locked while read, and ToList runs the lazy Where(noticed.Add) inside the lock, so
    // the new notices are recorded and copied before printing.
    lock (LHNotice.Shown) foreach (var n in LHNotice.Shown.Where(noticed.Add).ToList()) Console.WriteLine("notice: " + n);
    Print("world: ", host.Server.HostWorld.Log);
    if (host.Client != null) Print("client world: ", host.Client.HostWorld.Log);
    // With echo off, only lines starting with [Warning] or [Error] are printed.
    if (!host.Server.HostLogger.Echo) Print("log: ", host.Server.HostLogger.Lines, l => l.StartsWith("[Warning]") || l.StartsWith("[Error]"));
}

void Print(string prefix, List<string> lines, Func<string, bool> keep = null)
{
    List<string> fresh;
    // The list object is the key, so each list keeps its own count; lines already counted are
    // skipped under the list's lock. Example: 5 printed and 8 now in the list gives 3 fresh lines.
    lock (lines) fresh = lines.Skip(printed.GetValueOrDefault(lines)).ToList();
    // The count grows by every fresh line, including those keep rejects, so a filtered line is
    // never looked at again.
    printed[lines] = printed.GetValueOrDefault(lines) + fresh.Count;
    foreach (var l in fresh.Where(keep ?? (_ => true))) Console.WriteLine(prefix + l);
}

World ServerWorld() => host.Server.HostWorld;
// Reads three integer words starting at index i as x, y, z; a missing or non-numeric word throws
// and ends the command with an error.
BlockPos Pos(string[] a, int i) => new(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));
string Where(Entity e) => $"{e.Pos.X:0.#} {e.Pos.Y:0.#} {e.Pos.Z:0.#}";
// The newest opened LhDialog, or null when none is open.
LhDialog Window() => host.Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();
// An entity with no health tree reads as 0.
float Health(Entity e) => e.WatchedAttributes.GetTreeAttribute("health")?.GetFloat("currenthealth") ?? 0;

/// <summary>The words, and a last word "#n" as the 0-based index n - 1 (else 0): "Hire #2" is the second Hire.</summary>
(string, int) Indexed(string rest)
{
    rest = rest.Trim();
    // Position just after the last space, or 0 when there is none.
    int last = rest.LastIndexOf(' ') + 1;
    // Example: "Hire #2" gives last 5, '#' there and 2 parsed, so ("Hire", 1); "Hire #", "Hire #0"
    // and "Hire #x" fall back to the whole text with index 0.
    return rest.Length > last + 1 && rest[last] == '#' && int.TryParse(rest[(last + 1)..], out int n) && n > 0
        ? (rest[..last].Trim(), n - 1) : (rest, 0);
}

void Run(string line)
{
    // Dropping empty entries lets words be separated by runs of spaces.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var world = ServerWorld();
    var player = host.Player;
    // With nobody playing, only verbs that need no acting player may run.
    if (player == null && a[0] is not ("join" or "tick" or "temperature" or "spawn" or "save" or "restart"))
        throw new Exception("nobody plays now: join <name> first");
    switch (a[0])
    {
        // A first word starting with / sends the whole line to the server as a command run by the
        // acting player.
        case var c when c.StartsWith('/'):
            host.Server.Execute(line, player);
            break;
        case "place":
            // An optional sixth word is passed to Place; fail holds the reason when placing is
            // refused.
            Console.WriteLine(host.Place(a[1], Pos(a, 2), a.Length > 5 ? a[5] : null, out var fail) ? $"placed {a[1]} at {Pos(a, 2)}" : $"not placed: {fail}");
            break;
        case "break":
        {
            // The code is read before breaking, because afterwards the position holds whatever the
            // break left.
            var was = world.GetBlock(Pos(a, 1)).Code;
            Console.WriteLine(host.Break(Pos(a, 1)) ? $"broke {was} at {Pos(a, 1)}" : "the break was prevented");
            break;
        }
        case "remove":
        {
            // As the game's world edit: air set in the block's place, without the break path.
            var was = world.GetBlock(Pos(a, 1));
            // A block id of 0 is treated as nothing there.
            if (was.Id == 0) throw new Exception("no block there");
            world.BlockAccessor.SetBlock(0, Pos(a, 1));
            Console.WriteLine($"removed {was.Code} at {Pos(a, 1)}");
            break;
        }
        case "reinforce":
        {
            // Without a fifth word the group is 0; an unknown group name throws.
            int group = a.Length > 4 ? (host.Server.GetPlayerGroupByName(a[4]) ?? throw new Exception("no group " + a[4])).Uid : 0;
            Console.WriteLine(host.Server.GetModSystem<ModSystemBlockReinforcement>().StrengthenBlock(Pos(a, 1), player, 5, group) ? $"reinforced {Pos(a, 1)}" : "not reinforced");
            break;
        }
        case "lock":
            Console.WriteLine(host.Server.GetModSystem<ModSystemBlockReinforcement>().TryLock(Pos(a, 1), player, "game:padlock-iron") ? $"locked {Pos(a, 1)}" : "not locked");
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
            // Any second word other than "off" turns sneaking on, and Sneak and ShiftKey are
            // always set together.
            player.Entity.Controls.Sneak = player.Entity.Controls.ShiftKey = a.Length < 2 || a[1] != "off";
            break;
        case "ctrl":
            player.Entity.Controls.CtrlKey = a.Length < 2 || a[1] != "off";
            break;
        case "join":
        {
            // One who played here comes back as itself; a new name is a new player.
            var uid = host.Server.Players.FirstOrDefault(p => string.Equals(p.PlayerName, a[1], StringComparison.OrdinalIgnoreCase))?.PlayerUID
                ?? "player-" + a[1].ToLowerInvariant();
            // Join changes host.Player, which every later command acts as.
            host.Join(uid, a[1]);
            Console.WriteLine($"{host.Player.PlayerName} joined at {Where(host.Player.Entity)} and acts from now on");
            break;
        }
        case "leave":
            // player was captured before leaving, so its name can still be printed.
            host.Leave(player);
            Console.WriteLine($"{player.PlayerName} left; nobody acts until the next join");
            break;
        case "hit":
        {
            var e = world.GetEntityById(long.Parse(a[1])) ?? throw new Exception("no entity " + a[1]);
            // Health is read before and after the hit so the change can be shown.
            float before = Health(e);
            host.Hit(e.EntityId);
            Console.WriteLine($"hit {e.Code}: health {before:0.##} -> {Health(e):0.##}{(e.Alive ? "" : ", dead")}");
            break;
        }
        case "interact":
            host.Interact(long.Parse(a[1]));
            break;
        case "use":
            host.Use(Pos(a, 1));
            break;
        case "key":
            // The key name is parsed into GlKeys ignoring case; an unknown name throws.
            Console.WriteLine(host.Client.PressKey(Enum.Parse<GlKeys>(a[1], true)) ? "handled" : "nothing bound");
            break;
        case "click":
        {
            // line[5..] drops the verb "click" (the line is already trimmed); Indexed trims the
            // rest.
            var (label, i) = Indexed(line[5..]);
            Console.WriteLine((Window() ?? throw new Exception("no window open")).Click(label, i) ? "clicked" : "no such button");
            break;
        }
        case "type":
        {
            // line[4..] drops the verb "type"; the text is submitted after typing.
            var (text, i) = Indexed(line[4..]);
            Console.WriteLine((Window() ?? throw new Exception("no window open")).TypeText(text, submit: true, index: i) ? "typed" : "no such field");
            break;
        }
        case "close":
            // Does nothing when no window is open.
            Window()?.TryClose();
            break;
        case "show":
            foreach (var d in host.Client.OpenedGuis.OfType<LhDialog>())
                foreach (var l in d.TextLines()) Console.WriteLine("  " + l);
            break;
        case "slot":
        {
            var mgr = (PlayerInventoryManager)player.InventoryManager;
            // "slot hotbar n" clicks hotbar slot n; any other number clicks that slot in the
            // newest window, and a refusal leaves before the mouse report.
            if (a[1] == "hotbar") host.ClickSlot(mgr.Hotbar, int.Parse(a[2]));
            else if (!(Window() ?? throw new Exception("no window open")).ClickSlot(int.Parse(a[1]))) { Console.WriteLine("no such slot"); break; }
            Console.WriteLine("mouse holds " + (mgr.MouseItemSlot.Itemstack is { } st ? $"{st.Collectible.Code} x{st.StackSize}" : "nothing"));
            break;
        }
        case "put":
        {
            // With coordinates, puts into the block's container; without, into the inventory
            // behind the first slot box of the newest window.
            if (a.Length > 1) { Console.WriteLine($"put {host.Put(Pos(a, 1))} into the container at {Pos(a, 1)}"); break; }
            var id = Window()?.Root?.Descendants().OfType<SlotBox>().FirstOrDefault()?.Slot.Inventory.InventoryID ?? throw new Exception("no window with slots open");
            Console.WriteLine($"put {host.Put((InventoryBase)player.InventoryManager.GetInventory(id))} into the window's {id}");
            break;
        }
        case "contents":
        {
            // A missing block entity, or one that is not a container, throws.
            var inv = (world.BlockAccessor.GetBlockEntity(Pos(a, 1)) as IBlockEntityContainer)?.Inventory ?? throw new Exception("no container there");
            for (int i = 0; i < inv.Count; i++)
                if (!inv[i].Empty) Console.WriteLine($"  slot {i} {inv[i].Itemstack.Collectible.Code} x{inv[i].StackSize}");
            // Also prints empty for an inventory with no slots at all.
            if (inv.All(sl => sl.Empty)) Console.WriteLine("  empty");
            break;
        }
        case "tick":
        {
            // Seconds are parsed with the invariant culture and turned into milliseconds: "1.5"
            // ticks 1500.
            host.Tick((int)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000));
            Console.WriteLine($"time is now {world.Calendar.TotalHours:0.00} h");
            break;
        }
        case "tp":
            // As the game's teleport, the columns around the destination load first.
            player.Entity.Pos.SetPos(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture), double.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture));
            world.LoadNearPlayers();
            Console.WriteLine($"{player.PlayerName} is now at {Where(player.Entity)}");
            break;
        case "temperature":
            world.Temperature = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture);
            break;
        case "save":
            host.Save();
            Console.WriteLine("saved");
            break;
        case "restart":
            // Begin reuses dataPath, so the new host continues the same save; notices already
            // shown stay marked in noticed.
            host.Stop();
            host = Begin();
            Console.WriteLine("restarted on the same save");
            break;
        case "look":
            foreach (var e in world.LoadedEntities.Values)
            {
                Console.WriteLine($"  entity {e.EntityId} {e.Code} at {Where(e)}{(e.Alive ? "" : " (dead)")}{(e.State == EnumEntityState.Inactive ? " (inactive)" : "")} {e.GetName()} {string.Join(" ", e.AnimManager.ActiveAnimationsByAnimCode.Keys)}");
                // The client's copy: the renderer made for it and its hover text.
                if (host.Client.HostWorld.LoadedEntities.GetValueOrDefault(e.EntityId) is Entity copy)
                    Console.WriteLine($"    renderer {host.Client.EntityRenderers.GetValueOrDefault(e.EntityId)?.GetType().Name ?? "none"}; info: {string.Join(" | ", copy.GetInfoText().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))}");
            }
            foreach (var rec in Registry.All)
                Console.WriteLine($"  record {rec.Name} {rec.Role} mode {rec.Mode} status {rec.Status} bed {rec.BedX} {rec.BedY} {rec.BedZ}{(rec.Alive ? "" : " dead")}{(rec.Dismissed ? " dismissed" : "")}");
            // Each hotbar slot is paired with its index before empty ones are dropped, so the
            // printed numbers are the real slot indices.
            foreach (var (slot, i) in ((PlayerInventoryManager)player.InventoryManager).Hotbar.Select((s, i) => (s, i)).Where(t => !t.s.Empty))
                Console.WriteLine($"  hotbar {i}: {slot.Itemstack.Collectible.Code} x{slot.StackSize}");
            if (player.InventoryManager.MouseItemSlot.Itemstack is { } mouse) Console.WriteLine($"  mouse {mouse.Collectible.Code} x{mouse.StackSize}");
            // Only the last ten lines of the server world log are shown.
            foreach (var l in world.Log.TakeLast(10)) Console.WriteLine("  log: " + l);
            break;
        case "info":
        {
            // What the game shows on hover over the block, read on the client.
            var (cw, pos) = (host.Client.HostWorld, Pos(a, 1));
            // The block is read from the client's world, so this shows the client's copy of it.
            var block = cw.GetBlock(pos);
            Console.WriteLine($"{block.Code}: {block.GetPlacedBlockName(cw, pos)}");
            foreach (var l in block.GetPlacedBlockInfo(cw, pos, player).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Console.WriteLine("  " + l);
            break;
        }
        default:
            // An unknown verb only prints this line; Report still runs afterwards.
            Console.WriteLine("unknown verb " + a[0]);
            break;
    }
}
