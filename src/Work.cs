/*
 * Runs one hired worker's production loop. Next picks a step: fetch from the input container, work
 * at the station, or deliver to the output container. Fetch, LoadStation, Process and Deliver
 * carry those steps out, and CanWork returns a lang token naming why work is held. Goods travel
 * from the input container into carry slot 20, then into the station, then into a "made" stack
 * kept in the subject's data, and finally into the output container. FindInput holds each role's
 * recipe and every step shares it, while Cycle and CatchUp use a direct path for time spent away.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace PelsaBex;

/// <summary>
/// Roles, one at a time: hands full -> to the station, fetch the input
/// from the local store, or empty-handed and nothing found -> pause/done; stations
/// are never touched without material in hand.
/// </summary>
public static class Work
{
    /// <summary>How long each work "bash/stroke/spin" takes.</summary>
    public static float CycleSeconds(string role)
        => SubjectsConfig.Current.CycleSeconds.TryGetValue(role ?? "", out var s) && s > 0.5f ? s : 30f;

    /// <summary>What the subject is here to do and what it does there.</summary>
    /// <remarks>A wildcard list of block codes per role, taken from the config.</remarks>
    public static bool IsStation(string role, Block block)
    {
        // A null block or a block without a code can never be a station.
        if (block?.Code == null) return false;
        // A role with no configured list never matches any block; a null role is looked up as the
        // empty string.
        if (!SubjectsConfig.Current.Stations.TryGetValue(role ?? "", out var codes) || codes == null) return false;
        // Entries are trimmed and blank ones skipped, and a single wildcard match is enough.
        foreach (var c in codes)
            if (!string.IsNullOrWhiteSpace(c)
                && WildcardUtil.Match(new AssetLocation(c.Trim()), block.Code)) return true;
        return false;
    }

    /// <summary>The container's inventory, or null where there is nothing to read.</summary>
    public static IInventory InvAt(IWorldAccessor w, BlockPos p)
        => p == null ? null : (w.BlockAccessor.GetBlockEntity(p) as IBlockEntityContainer)?.Inventory;

    /// <summary>
    /// Key under which the finished but undelivered product is stored in s.Data between cycles.
    /// </summary>
    const string MadeKey = "made";

    /// <summary>
    /// The woodcutter's product; the weaver's product is the next code.
    /// </summary>
    static readonly AssetLocation FirewoodCode = new("game:firewood");
    static readonly AssetLocation LinenCode = new("game:linen-normal-down");
    /// <summary>
    /// Stack attributes left out of every Equals below, so stacks that differ only in these still
    /// merge and count as the same input.
    /// </summary>
    static readonly string[] GlobalConstantsIgnored = Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes;

    /// <summary>
    /// The Immersive Woodworking config object once found; iwTried makes the assembly scan run only
    /// once, even when it finds nothing.
    /// </summary>
    static object iwConfig;
    static bool iwTried;
    /// <summary>
    /// FieldInfo per field name; a field the config lacks is cached as null and later reads fall
    /// back.
    /// </summary>
    static readonly Dictionary<string, FieldInfo> iwFields = new();

    /// <summary>Why the stopwatch is held (lang token), none if idle is acceptable.</summary>
    public static string CanWork(EntitySubject s)
    {
        // The order of the checks sets which token is shown: station first, then the input and
        // output containers, then the tool, then material.
        var w = s.World;
        if (s.StationPos == null) return "st-nostation";
        var block = w.BlockAccessor.GetBlock(s.StationPos);
        if (!IsStation(s.Role, block)) return "st-nostation";   // station removed
        // Both containers must exist even when the material already sits at the station.
        var si = InvAt(w, s.InPos);
        var so = InvAt(w, s.OutPos);
        if (si == null)   return "st-noinput";
        if (so == null)   return "st-nooutput";
        // woodcutter and sawyer need their tool in the right hand;
        // without it there is nothing left to do but name why
        if (NeedsTool(s.Role, out var toolKind)
            && s.RightHandItemSlot?.Itemstack?.Collectible?.Tool != toolKind)
            return toolKind == EnumTool.Axe ? "st-noaxe" : "st-nosaw";
        // Something in hand already or partly made: no more fetching, no wrong trip
        // to the station; the cycle finishes it or delivers it.
        if (Carry(s)?.Empty == false || Made(s) != null) return null;
        // Can it fetch from the store, or does the station already hold an input?
        if (!CanFetch(s, si) && (StationInv(s) == null || FindInput(s, StationInv(s), out _, out _) == null))
            return "st-nomaterial";
        // Null lets Next choose the step.
        return null;
    }

    /// <summary>
    /// The carry slot is index 20 of the subject's inventory; null when the subject has no
    /// inventory.
    /// </summary>
    public static ItemSlot Carry(EntitySubject s) => s.Inv?[InventorySubject.Carry];

    /// <summary>
    /// Null when the station block has no container entity.
    /// </summary>
    public static IInventory StationInv(EntitySubject s) => InvAt(s.World, s.StationPos);

    /// <summary>
    /// Wraps the stack in a throwaway slot so it gets the same recipe test as FindInput; without
    /// partial, a short twine stack fails, e.g. 3 twine when TwinePerLinen is 4.
    /// </summary>
    public static bool IsInput(EntitySubject s, ItemStack st)
        => st != null && FindInput(s, new[] { new DummySlot(st) }, out _, out _) != null;

    /// <summary>What has been made at the station and not yet delivered, or null.</summary>
    public static ItemStack Made(EntitySubject s)
    {
        // The stored stack, or null when the key is absent.
        var st = s.Data.GetItemstack(MadeKey, null);
        if (st == null) return null;
        // A stored stack may come back unresolved; resolving it against the world tells whether
        // its item or block still exists.
        if (st.Collectible == null && !st.ResolveBlockOrItem(s.World))
        {
            SetMade(s, null);                                   // the item no longer exists
            return null;
        }
        // A count of zero or less reads as nothing made.
        return st.StackSize <= 0 ? null : st;
    }

    /// <summary>
    /// A null or empty stack removes the attribute rather than storing an empty stack; MarkData
    /// flags the change either way.
    /// </summary>
    static void SetMade(EntitySubject s, ItemStack st)
    {
        if (st == null || st.StackSize <= 0) s.Data.RemoveAttribute(MadeKey);
        else s.Data.SetItemstack(MadeKey, st);
        s.MarkData();
    }

    /// <summary>
    /// Moves the made stack into the hands so delivery starts from the hands; does nothing if the
    /// hands are busy or nothing is made.
    /// </summary>
    static void MadeToHands(EntitySubject s)
    {
        var carry = Carry(s);
        var made = Made(s);
        if (carry == null || !carry.Empty || made == null) return;
        carry.Itemstack = made;
        carry.MarkDirty();
        SetMade(s, null);
        s.SyncHands();
    }

    /// <summary>
    /// need defaults to 1 and only the weaver's recipe raises it; product stays null when no input
    /// is found.
    /// </summary>
    static ItemSlot NextInput(EntitySubject s, out ItemStack product, out int need)
    {
        product = null; need = 1;
        ItemSlot src = null;
        var si = StationInv(s); if (si != null) src = FindInput(s, si, out product, out need);    // the station, first
        var carry = Carry(s);                                                                       // then what it fetched
        if (src == null && carry != null && !carry.Empty) src = FindInput(s, new[] { carry }, out product, out need);
        return src;
    }

    // same merge as loading an input, so the made stack never grows past a full stack
    static bool Fits(EntitySubject s, ItemStack made, ItemStack product)
        => made == null || (made.Equals(s.World, product, GlobalConstantsIgnored)
                            && made.StackSize + product.StackSize <= made.Collectible.MaxStackSize);

    /// <summary>What the cycle is about to do now (also what the meta line names).</summary>
    public enum Step { Fetch, Station, Deliver }

    public static Step Next(EntitySubject s)
    {
        // Null when the hands are empty or the carry slot is missing.
        var carry = Carry(s)?.Itemstack;
        // txn is true while a valid input is in hand, meaning a trip from store to station is
        // under way.
        var txn = carry != null && IsInput(s, carry);
        if (carry != null && !txn) return Step.Deliver;     // the wrong thing in hand: get rid of it
        var made = Made(s);                                  // finishing beats fetching more
        var src = NextInput(s, out var product, out _);
        // Made goods go out when nothing more can join them: no input, a product that is a
        // different item or would pass a full stack, or a missing tool. E.g. 60 made planks with a
        // max of 64 and 8 more per log gives 68, so deliver.
        if (made != null && (src == null || product == null || !Fits(s, made, product) || !HasTool(s)))
        {
            // With an input in hand the made stack stays in s.Data; Deliver takes it from there
            // and leaves the input in hand.
            if (!txn) MadeToHands(s);
            return Step.Deliver;
        }
        if (src != null) return Step.Station;
        // idle at home, but the store has it: walk the cycle and do the hop
        var si = InvAt(s.World, s.InPos);
        return si != null && CanFetch(s, si) ? Step.Fetch : Step.Station;   // else it is the station's empty input
    }

    /// <summary>
    /// Decides how much one trip takes from the store; null when nothing should be taken.
    /// </summary>
    static ItemSlot FetchPlan(EntitySubject s, IInventory inv, out int take)
    {
        take = 0;
        int need = 1;
        // need comes from the same lookup that finds the first matching stack.
        var found = inv == null ? null : FindInput(s, inv, out _, out need, partial: true);                // same recipe, counted leniently
        if (found == null) return null;
        var src = found.Itemstack;
        int have = 0;
        foreach (var slot in inv)                                                       // everything the store holds of it
            if (slot?.Itemstack != null && slot.Itemstack.Equals(s.World, src, GlobalConstantsIgnored)) have += slot.StackSize;
        // The total held, one full stack and the recipe's need go to Rules.FetchAmount, whose
        // result becomes take.
        take = Rules.FetchAmount(have, src.Collectible.MaxStackSize, need);
        return take <= 0 ? null : found;
    }

    /// <summary>
    /// Fetch relevance: may this hop find something?
    /// Lenient counting, same recipe as the station's.
    /// Any doubt is left to the station's lazy delivery.
    /// </summary>
    static bool CanFetch(EntitySubject s, IInventory inv)
    {
        // No container means no trip.
        if (inv == null) return false;
        var found = FindInput(s, inv, out _, out var need, partial: true);                                      // same recipe as FetchPlan
        if (found == null) return false;
        // First a quick yes from the first matching stack alone, before the whole store is
        // counted.
        if (Rules.FetchSureFromFirst(found.StackSize, found.Itemstack.Collectible.MaxStackSize, need)) return true;
        return FetchPlan(s, inv, out _) != null;        // one stack might not cover it; the whole pile might
    }

    /// <summary>
    /// Returns null both after a successful fetch and when the hands are already full.
    /// </summary>
    public static string Fetch(EntitySubject s)
    {
        var carry = Carry(s);
        if (carry == null || !carry.Empty) return null;
        // Fetches from the input container, never from the station.
        var si = InvAt(s.World, s.InPos);
        if (si == null) return "st-noinput";
        var src = FetchPlan(s, si, out int take);
        if (src == null) return "st-nomaterial";
        // A copy of the wanted stack is kept to compare against, since the source slot may empty
        // during the loop.
        var want = src.Itemstack.Clone();
        var bag = new DummySlot();                            // the stacks add up in one slot
        foreach (var slot in si)
        {
            if (take <= 0) break;
            if (slot?.Itemstack == null || !slot.Itemstack.Equals(s.World, want, GlobalConstantsIgnored)) continue;
            // Never takes more than is still owed, e.g. take 40 over stacks of 25 and 30 gives 25
            // from the first and 15 from the second.
            var got = slot.TakeOut(Math.Min(take, slot.StackSize));
            slot.MarkDirty();
            take -= got.StackSize;
            // The first piece taken becomes the bag's stack.
            if (bag.Empty) bag.Itemstack = got;
            else
            {
                // the tail, for what the bag has no room for
                var tail = new DummySlot(got);
                // The merge moves what the bag accepts; whatever the tail still holds is then
                // added to the bag's count, so everything taken from the store ends up in one
                // stack.
                tail.TryPutInto(s.World, bag, got.StackSize);
                if (!tail.Empty) bag.Itemstack.StackSize += tail.StackSize;
            }
        }
        // The combined stack goes into the empty carry slot, and SyncHands updates what the hands
        // show.
        carry.Itemstack = bag.Itemstack;
        carry.MarkDirty();
        s.SyncHands();
        return null;
    }

    public static int Carrying(EntitySubject s) => Carry(s)?.StackSize ?? 0;

    /// <summary>
    /// Puts into the station what it is carrying that its recipe needs, as far as the
    /// station's slots take it.
    /// </summary>
    public static void LoadStation(EntitySubject s)
    {
        // Only a valid input in hand is ever put into the station.
        var carry = Carry(s);
        var si = StationInv(s);
        if (carry?.Itemstack == null || si == null || !IsInput(s, carry.Itemstack)) return;
        // Tracks whether anything moved, so dirty marks and the hand sync happen only then.
        bool moved = false;
        foreach (var slot in LoadSlots(s, si))
        {
            // Stops once the hands are empty; leftovers stay in hand when the slots are full.
            if (carry.Empty) break;
            // A slot must accept the carried item and be empty or hold a like stack.
            if (slot == null || !slot.CanHold(carry)) continue;
            if (!slot.Empty && !slot.Itemstack.Equals(s.World, carry.Itemstack, GlobalConstantsIgnored)) continue;
            // The move asks for the whole carried amount with auto-merge; the slot's own limits
            // decide how much goes in.
            var move = new Vintagestory.API.Common.ItemStackMoveOperation(s.World, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, carry.StackSize);
            if (carry.TryPutInto(slot, ref move) > 0) { slot.MarkDirty(); moved = true; }
        }
        if (!moved) return;
        carry.MarkDirty();
        s.SyncHands();
    }

    // For a quern `LoadStation` goes into the grinder's input slot only.
    static IEnumerable<ItemSlot> LoadSlots(EntitySubject s, IInventory si)
        => s.World.BlockAccessor.GetBlockEntity(s.StationPos) is BlockEntityQuern bq
            ? new[] { bq.InputSlot } : si;

    /// <summary>The material a working cycle would take, for the adverts. Null when there is none.</summary>
    public static ItemStack Material(EntitySubject s) => NextInput(s, out _, out _)?.Itemstack;

    /// <summary>
    /// One working event at the station: spend the input, add to the made stack, wear the tool.
    /// </summary>
    public static string Process(EntitySubject s)
    {
        // Same source order as Next: station first, then the hands.
        var src = NextInput(s, out var product, out var need);
        if (src == null || product == null) return "st-nomaterial";           // ingredient gone while away
        var made = Made(s);
        // Returns no token, so the cycle carries on and Next then chooses Deliver.
        if (!Fits(s, made, product)) return null;           // a full stack somewhere
        // need items are taken, e.g. TwinePerLinen twine for one linen, or one log.
        src.TakeOut(need); src.MarkDirty();
        // Products add up, e.g. two logs at 8 planks each leave 16 in the made stack.
        if (made == null) made = product; else made.StackSize += product.StackSize;
        SetMade(s, made);
        Wear(s);                                            // edge and axe are worn by the work, not by being used elsewhere
        s.SyncHands();
        return null;
    }

    /// <summary>
    /// Delivers what is in the hands that is not an input, then the made stack, each checked for
    /// room before it is inserted.
    /// </summary>
    public static string Deliver(EntitySubject s)
    {
        var carry = Carry(s);
        // Delivers only into the output container.
        var so = InvAt(s.World, s.OutPos);
        if (so == null) return "st-nooutput";
        // An input in hand is kept for the station.
        if (carry?.Itemstack != null && !IsInput(s, carry.Itemstack))
        {
            if (!CanFit(s.World, so, carry.Itemstack)) return "st-full";
            Insert(s.World, so, carry.Itemstack);
            carry.Itemstack = null; carry.MarkDirty();                             // with others, never on the floor
        }
        var made = Made(s);
        // If the hands went out but the made stack has no room, the hands stay emptied and the
        // made stack waits for a later try.
        if (made != null)
        {
            if (!CanFit(s.World, so, made)) return "st-full";
            Insert(s.World, so, made);
            SetMade(s, null);
        }
        // Syncs even when nothing moved.
        s.SyncHands();
        return null;
    }

    /// <summary>
    /// tool is Saw for every role that is not woodcutter, but the false return makes it irrelevant
    /// outside woodcutter and sawyer.
    /// </summary>
    static bool NeedsTool(string role, out EnumTool tool)
    {
        tool = role == "woodcutter" ? EnumTool.Axe : EnumTool.Saw;
        return role == "woodcutter" || role == "sawyer";
    }

    /// <summary>
    /// Roles without a tool always pass.
    /// </summary>
    static bool HasTool(EntitySubject s)
        => !NeedsTool(s.Role, out var want) || s.RightHandItemSlot?.Itemstack?.Collectible?.Tool == want;

    /// <summary>Damage points taken off the buyer-supplied tool per working event. What Work actually applies.</summary>
    internal static int ToolWear(string role)
        => role == "woodcutter" ? Iw("AxeDurabilityPerLog", 1)
         : role == "sawyer" ? (Iw("SawDurabilityPerStage", 0) is int perStage && perStage > 0 ? perStage * SawStages : 1)
         : 0;

    // The sawing stages one log takes.
    const int SawStages = 4;

    /// <summary>
    /// Applies ToolWear's points to the right-hand item, e.g. SawDurabilityPerStage 2 gives 2 times
    /// 4 stages, 8 points per log, and without a positive value it is 1 per log.
    /// </summary>
    static void Wear(EntitySubject s)
    {
        var pts = ToolWear(s.Role);
        // Zero points for miller and weaver; also skipped with an empty right hand.
        if (pts <= 0 || s.RightHandItemSlot?.Itemstack == null) return;
        var slot = s.RightHandItemSlot;
        slot.Itemstack.Collectible.DamageItem(s.World, s, slot, pts);
        slot.MarkDirty();
    }

    /// <summary>
    /// One working event: input from inv -> output in its place. Returns the
    /// reason (a lang token) the cycle had to stop, or null.
    /// </summary>
    /// <remarks>
    /// The input is taken from the station or the hands first; failing that, from the
    /// input container, where it may be spread over several stacks.
    /// </remarks>
    public static string Cycle(EntitySubject s)
    {
        // Direct path for catch-up: the product goes straight into the output container and never
        // passes through the made stack or the hands.
        var why = CanWork(s);
        if (why != null) return why;
        var w = s.World;
        var si = InvAt(w, s.InPos);
        var so = InvAt(w, s.OutPos);
        // take here is the recipe's need, not a fetch amount.
        var src = NextInput(s, out var product, out var take);
        // what each slot gives, where the spending is spread over several slots
        List<(ItemSlot Slot, int Take)> spends = null;
        if (src == null)
        {
            // Found leniently, then counted across every like stack in the store.
            src = FindInput(s, si, out product, out take, partial: true);
            if (src == null || product == null) return "st-nomaterial";
            var want = src.Itemstack;
            // E.g. a weaver needing 4 twine, with stacks of 2 and 3, plans 2 from the first slot
            // and 2 from the second.
            var left = take;                                      // materials spent across several stacks
            foreach (var slot in si)
            {
                if (left <= 0) break;
                if (slot?.Itemstack == null || !slot.Itemstack.Equals(w, want, GlobalConstantsIgnored)) continue;
                int n = Math.Min(left, slot.StackSize);
                // The list is created on the first planned spend only, so null later means a
                // single source slot.
                spends ??= new(); spends.Add((slot, n));
                left -= n;
            }
            if (left > 0) return "st-nomaterial";                  // not enough in the whole store
        }
        // Also covers a source found at the station or in the hands.
        if (product == null) return "st-nomaterial";
        // Checked before anything is taken, so a full output spends no input.
        if (!CanFit(w, so, product)) return "st-full";
        // A single source from the station or the hands is spent in one take.
        if (spends == null) { src.TakeOut(take); src.MarkDirty(); }
        else foreach (var (slot, n) in spends) { slot.TakeOut(n); slot.MarkDirty(); }
        // Then the tool wears once per product, as in Process.
        Insert(w, so, product);
        Wear(s);
        if (src == Carry(s) || ToolWear(s.Role) > 0) s.SyncHands();   // the hand changed, or the tool took damage
        return null;
    }

    // block-aligned like the meta gather; catching up only where the block is loaded
    // counts the station block that is about to carry on
    static bool Loaded(IWorldAccessor w, BlockPos p) => p == null || w.BlockAccessor.GetChunkAtBlockPos(p) != null;

    /// <returns>
    /// Operations run. -1 for held over: a body stops its in-game progress while its chunk is not loaded, and then the working time is the world's to use too,
    /// at the next load.
    /// </returns>
    public static int CatchUp(EntitySubject s)
    {
        // Any of the three positions in an unloaded chunk holds the time over for a later load; a
        // null position counts as loaded.
        if (!Loaded(s.World, s.StationPos) || !Loaded(s.World, s.InPos) || !Loaded(s.World, s.OutPos)) return -1;
        var cal = s.World.Calendar;
        // payday withholds the working hours too, out of the same catch-up list;
        // unpaid means the contract is not staying on: no wage, no grinding
        var rec = Registry.Get(s.Uid);
        // A wage of zero or less means no pay limit; a subject with no registry record counts as
        // paid until hour 0.
        double paidUntil = SubjectsConfig.Current.DailyWage <= 0 ? double.MaxValue : rec?.PaidUntil ?? 0;
        // The last work time, the current total hours, the paid-until time, the time speed
        // (SpeedOfTime times CalendarSpeedMul), the role's cycle seconds and MaxCatchUp give the
        // number of operations to try.
        int n = Rules.CatchUpOps(s.LastWorkHours, cal.TotalHours, paidUntil, cal.SpeedOfTime * cal.CalendarSpeedMul, CycleSeconds(s.Role), SubjectsConfig.Current.MaxCatchUp);
        // Counts successful cycles only, so the result can be lower than n.
        int done = 0;
        for (int i = 0; i < n; i++)
        {
            if (Cycle(s) != null) break;                      // stops at the first reason to pause
            done++;
        }
        return done;
    }

    /// <summary>
    /// The first slot holding an input of the role's recipe, with what one working event
    /// makes of it and how many it takes. With <paramref name="partial"/> a short stack counts too.
    /// </summary>
    static ItemSlot FindInput(EntitySubject s, IEnumerable<ItemSlot> inv, out ItemStack product, out int need, bool partial = false)
    {
        // Defaults that a miss leaves in place: no product and a need of 1.
        product = null; need = 1;
        var w = s.World;
        var role = s.Role;
        // Saw mode is read only for the sawyer.
        var sawMode = role == "sawyer" ? s.SawMode : null;
        foreach (var slot in inv)
        {
            var st = slot?.Itemstack;
            if (st == null) continue;
            switch (role)
            {
                case "woodcutter":
                {
                    // Only blocks whose path passes IsLogPath; any log species gives the same
                    // firewood.
                    if (!IsLog(st)) continue;
                    var firewood = w.GetItem(FirewoodCode);
                    // If the firewood item cannot be found, the slot is skipped.
                    if (firewood == null) continue;
                    // The Immersive Woodworking value wins when it is positive, else the local
                    // config.
                    product = new ItemStack(firewood, Iw("FirewoodPerLog", SubjectsConfig.Current.FirewoodPerLog));
                    return slot;
                }
                case "sawyer":
                {
                    if (!IsLog(st)) continue;
                    // Logs whose species cannot be read from the path are skipped.
                    var species = Species(st);
                    if (species == null) continue;
                    // The log's own domain is tried first, then game.
                    var domain = st.Collectible.Code.Domain;
                    // "beams" gives support beams; any other mode, null included, gives planks.
                    if (sawMode == "beams")
                    {
                        var beam = w.GetBlock(new AssetLocation(domain, "supportbeam-" + species))
                                   ?? w.GetBlock(new AssetLocation("game", "supportbeam-" + species));
                        if (beam == null) continue;
                        product = new ItemStack(beam, Iw("BeamsPerDebarkedLog", SubjectsConfig.Current.BeamsPerLog));
                    }
                    else
                    {
                        var plank = w.GetItem(new AssetLocation(domain, "plank-" + species))
                                    ?? w.GetItem(new AssetLocation("game", "plank-" + species));
                        if (plank == null) continue;
                        product = new ItemStack(plank, Iw("PlanksPerLog", SubjectsConfig.Current.PlanksPerLog));
                    }
                    return slot;
                }
                case "miller":
                {
                    // Any item with resolved grinding output is the miller's input, whatever it
                    // is.
                    var ground = st.Collectible.GrindingProps?.GroundStack?.ResolvedItemstack;
                    if (ground == null) continue;
                    // A clone, so count changes on the product never touch the collectible's own
                    // ground stack.
                    product = ground.Clone();
                    return slot;
                }
                case "weaver":
                {
                    // Only game:flaxtwine is the weaver's input.
                    if (st.Collectible.Code.Domain != "game" || st.Collectible.Code.Path != "flaxtwine") continue;
                    // At least one twine per linen, even with a config of zero or less.
                    int perLinen = Math.Max(1, SubjectsConfig.Current.TwinePerLinen);
                    // Strict lookups skip a short stack; lenient ones accept it and the callers
                    // count across stacks.
                    if (!partial && st.StackSize < perLinen) continue;
                    var linen = w.GetBlock(LinenCode);
                    if (linen == null) continue;
                    product = new ItemStack(linen, 1);
                    // The only recipe that sets need above 1.
                    need = perLinen;
                    return slot;
                }
            }
        }
        // Nothing in the inventory matches the role, or the role has no recipe.
        return null;
    }

    /// <summary>
    /// Items have no Block, so only block stacks can be logs.
    /// </summary>
    static bool IsLog(ItemStack st)
    {
        var code = st.Block?.Code;
        return code != null && IsLogPath(code.Path);
    }

    /// <summary>A placed log or log section, or a debarked log, by its block path.</summary>
    internal static bool IsLogPath(string path)
    {
        // Traced examples: "log-placed-oak-ud" and "logsection-placed-x" pass, "debarkedlog-oak"
        // passes on its first segment, "log-grown-oak" fails on its second.
        if (path == null) return false;
        // A path without a dash is never a log.
        int dash = path.IndexOf('-');
        if (dash < 0) return false;
        var head = path.AsSpan(0, dash);
        if (head.SequenceEqual("debarkedlog".AsSpan())) return true;
        if (!head.SequenceEqual("log".AsSpan()) && !head.SequenceEqual("logsection".AsSpan())) return false;
        // The second segment runs to the next dash or, if there is none, to the end of the path.
        int next = path.IndexOf('-', dash + 1);
        var second = next < 0 ? path.AsSpan(dash + 1) : path.AsSpan(dash + 1, next - dash - 1);
        return second.SequenceEqual("placed".AsSpan());
    }

    /// <summary>The same test as <see cref="IsLogPath"/>, by splitting the path.</summary>
    internal static bool IsLogPathSplit(string path)
    {
        // Gives the same answers, e.g. "log-placed" has two parts and passes, "log" alone has one
        // and fails.
        var parts = path.Split('-');
        return parts.Length >= 2
            && (((parts[0] == "log" || parts[0] == "logsection") && parts[1] == "placed") || parts[0] == "debarkedlog");
    }

    /// <summary>
    /// Only called on stacks that passed IsLog.
    /// </summary>
    static string Species(ItemStack st)
    {
        // E.g. "log-placed-oak-ud" gives "oak" from the third part, and "debarkedlog-oak" gives
        // "oak" from the second.
        var parts = st.Block.Code.Path.Split('-');
        if (parts[0] == "debarkedlog") return parts.Length > 1 ? parts[1] : null;
        return parts.Length > 2 ? parts[2] : null;
    }

    /// <summary>
    /// Counts room without moving anything, e.g. 20 planks with a max of 64 against a slot holding
    /// 50 (14 room, 6 left) and then an empty slot (64 room) gives true.
    /// </summary>
    static bool CanFit(IWorldAccessor w, IInventory inv, ItemStack st)
    {
        // The count must reach zero before the slots run out, otherwise false.
        int left = st.StackSize;
        foreach (var slot in inv)
        {
            // CanHold is asked with a throwaway slot wrapping the stack.
            if (slot == null || !slot.CanHold(new DummySlot(st))) continue;
            // An empty slot counts as room for one full stack.
            if (slot.Itemstack == null) left -= st.Collectible.MaxStackSize;
            else if (slot.Itemstack.Equals(w, st, GlobalConstantsIgnored))
                left -= slot.Itemstack.Collectible.MaxStackSize - slot.Itemstack.StackSize;
            if (left <= 0) return true;
        }
        return false;
    }

    static void Insert(IWorldAccessor w, IInventory inv, ItemStack st)
    {
        // Works on a clone, so the caller's stack is never changed.
        var bag = new DummySlot(st.Clone());
        foreach (var merging in new[] { true, false })        // onto like stacks first, then into empty slots
        {
            foreach (var slot in inv)
            {
                // Stops once everything is placed.
                if (bag.Itemstack == null || bag.StackSize <= 0) return;
                // Each pass takes only slots whose filled state matches it.
                if (slot == null || (slot.Itemstack != null) != merging) continue;
                if (merging && !slot.Itemstack.Equals(w, bag.Itemstack, GlobalConstantsIgnored)) continue;
                // The move asks for everything left in the bag; the target slot takes what it can.
                var move = new Vintagestory.API.Common.ItemStackMoveOperation(w, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, bag.StackSize);
                bag.TryPutInto(slot, ref move);
            }
        }
    }

    /// <summary>
    /// Clears the Immersive Woodworking cache so the next Iw call scans the assemblies again.
    /// </summary>
    internal static void ResetStatics()
    {
        iwConfig = null;
        iwTried = false;
        iwFields.Clear();
    }

    /// <summary>A positive whole number from the Immersive Woodworking config when that mod is loaded, else the fallback.</summary>
    static int Iw(string field, int fallback)
    {
        // Any exception in the scan or the reads falls back.
        try
        {
            if (!iwTried)
            {
                // Set before the scan, so a scan that finds nothing is not repeated.
                iwTried = true;
                // Looks through every loaded assembly for the mod system type by its full name.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type;
                    // Some assemblies throw when asked for a type; they are skipped.
                    try { type = asm.GetType("ImmersiveWoodworking.ImmersiveWoodworkingModSystem", false); }
                    catch { continue; }
                    if (type == null) continue;
                    // The mod system instance is fetched through the API by the type's full name.
                    var system = SubjectsSystem.Api?.ModLoader.GetModSystem(type.FullName);
                    iwConfig = type.GetProperty("Config", BindingFlags.Instance | BindingFlags.Public)?.GetValue(system);
                    // Stops at the first assembly that defines the type.
                    break;
                }
            }
            if (iwConfig == null) return fallback;
            // Each field is looked up once and cached, a missing one as null.
            if (!iwFields.TryGetValue(field, out var info))
                iwFields[field] = info = iwConfig.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            // Only a positive int counts; zero, a negative or any other type falls back.
            if (info?.GetValue(iwConfig) is int value && value > 0) return value;
        }
        catch
        {
        }
        return fallback;
    }
}
