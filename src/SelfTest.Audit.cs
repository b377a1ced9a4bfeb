/*
 * Runs the in-game audit (Audit) that builds stone test pads, hires test characters by placing
 * beds and then drives patrol and combat trials tick by tick, pacing each tick with real sleeps.
 * The small `IssuedSlots`, `IssuedSlots2`, `GrainCheck`, `StationCheck`, `ClothSwap`,
 * `ArmourCheck`, `MissingAnimations` and `WallCheck` classes hold captured values and expose
 * predicates and selectors for filtering blocks, items, slots and positions; `Filters` holds such
 * predicates and selectors over AI tasks, notices, blocks, items, slots and fighters. `AuditBench`
 * and `ArenaBench` build terrain and obtain a hired `EntitySubject`: the bed's block entity hires
 * it, and the entity is found through `Registry` by the bed's `Uid`. `AuditRunner` runs the patrol
 * and fight loops on the `AuditBench` warrior and writes its measurements into the caller's
 * `AuditMeasures` fields; `AuditPad` holds the pad, its stone and the warrior's duty. `ArenaBench`
 * shares the `bedN` counter and the `hired` list across every hire. The audit ends with timings
 * (Bench) of the pairs `BenchPairs` holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace PelsaBex;

public static partial class SelfTest
{
    /// <summary>
    /// The audit: a warrior and a miller hired by beds on a stone pad at `basePos`+(20,0,0); their
    /// clothing and slots; stations and animations to the log; patrols on flat ground, past a wall
    /// without and with a doorway and over a raised walk with steps; timings; a fight with a wolf
    /// on a second pad. The hires are removed at the end, whatever happened.
    /// </summary>
    static void Audit()
    {
        var w = api.World;
        var k = new AuditBench { w = w, ba = w.BlockAccessor };
        var c = new AuditPad { stone = w.GetBlock(new AssetLocation("game:rock-granite")) };
        // NaN marks a measurement as not taken yet; the partition pass is the one the arena uses.
        var d = new AuditMeasures
        {
            wolfT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game" && t.Code.Path.StartsWith("wolf-") && t.Code.Path.Contains("adult")),
            watchTop = double.NaN, leftTopAtZ = double.NaN, airFrom = double.NaN, airPeak = double.NaN,
            partSys = api.ModLoader.GetModSystem<EntityPartitioning>(),
            partTick = typeof(EntityPartitioning).GetMethod("OnServerTick", BindingFlags.NonPublic | BindingFlags.Instance)
        };
        try
        {
            c.corner = k.LayPad(20, 0, ref c);
            k.warrior = k.Hire(c.corner.AddCopy(0, 0, 15), "warrior");
            k.miller = k.Hire(c.corner.AddCopy(2, 0, 15), "miller");
            var ai = k.warrior?.GetBehavior<EntityBehaviorTaskAI>();
            c.duty = k.warrior == null ? null : FindDuty(k.warrior);
            Check(k.miller != null && c.duty != null, "аудит: ратник и мельник наняты койками");
            if (k.miller == null || c.duty == null) return;

            // Issued clothing sits in the clothing slots; an own piece for the same place replaces
            // it, and the issued piece is not handed out.
            var cloth = Enumerable.Range(0, InventorySubject.Clothes);
            int issued = cloth.Count(k.IsIssued);
            Check(issued > 0 && cloth.Any(new IssuedSlots { e = k.miller }.IsIssued), "аудит: ратнику и мельнику выдана одежда (" + issued + ")");
            var swap = new ClothSwap { slot = cloth.FirstOrDefault(k.IsIssued, -1), bench = k };
            swap.issuedCode = swap.slot < 0 ? null : k.warrior.Inv[swap.slot].Itemstack.Collectible.Code;
            Item own = swap.slot < 0 ? null : w.Items.FirstOrDefault(swap.IsOwnPiece);
            if (own != null)
            {
                var held = new DummySlot(new ItemStack(own));
                bool flipped = k.warrior.Inv[swap.slot].TryFlipWith(held);
                Check(flipped && held.Empty && k.warrior.Inv[swap.slot].Itemstack?.Collectible == own
                        && cloth.Count(new IssuedSlots2 { e = k.warrior }.IsIssued) == issued - 1,
                    "аудит: своя вещь поверх выданной — выданная заменена и не отдана (" + own.Code + ")");
            }
            var armour = new ArmourCheck { slot = (ItemSlotCharacter)k.warrior.Inv[InventorySubject.Body] };
            Item brigandine = w.Items.FirstOrDefault(armour.IsBrigandine);
            if (brigandine != null) Check(k.warrior.Inv.SlotFor(new ItemStack(brigandine)) == armour.slot, "аудит: бригантина идёт в ячейку доспеха тела");
            var g = new GrainCheck { grain = w.GetItem(new AssetLocation("game:grain-spelt")) };
            var mi = k.miller.Inv;
            if (g.grain != null) Check(g.CanHold(mi[InventorySubject.RightHand]) && !new[] { mi[0], mi[InventorySubject.Ammo], mi[InventorySubject.Carry] }.Any(g.CanHold2),
                "аудит: зерно берётся в руку, но не в одежду, колчан и ношу");

            // Stations per crafting role, and the animations the tasks start that the subject lacks.
            api.Logger.Notification("[pelsabex] аудит: станки — {0}", string.Join(", ", Roles.All.Where(Roles.IsCrafter)
                .Select(r => r + " " + (w.Blocks.FirstOrDefault(new StationCheck { role = r }.IsStation)?.Code?.ToString() ?? "нет"))));
            var anims = new MissingAnimations { byCode = k.warrior.Properties.Client.AnimationsByMetaCode };
            api.Logger.Notification("[pelsabex] аудит: у подданного нет анимаций — {0}", string.Join(", ",
                new[] { "walk", "run", "interactstatic", "bowaim", "bowhit", "wave", "idle2", "idle3", "coldidle" }.Where(anims.IsMissing)));

            // Patrol on flat ground.
            var y = new AuditRunner { bench = k, tm = ai.TaskManager, pt = ai.PathTraverser, phys = k.warrior.GetBehavior<EntityBehaviorControlledPhysics>() };
            bool flat = y.Patrol(c.corner.AddCopy(1, 0, 1), c.corner.AddCopy(14, 0, 1), 600, out string tr, out double drop, ref c, ref d);
            Trial("обход по ровному — дошёл, не падал", flat && drop < 0.6, tr);

            // A wall 3 high across the pad: without a doorway the route goes round its ends, with
            // one it goes through; the traverser then walks the route on its own.
            var wall = new WallCheck { o = c.corner.AddCopy(0, 0, 3) };
            for (int z = 0; z <= 10; z++) for (int h = 0; h < 3; h++) k.ba.SetBlock(c.stone.Id, wall.o.AddCopy(6, h, z));
            Vec3d p0 = c.corner.ToVec3d().Add(2.5, 0, 8.5), p1 = c.corner.ToVec3d().Add(11.5, 0, 8.5);
            List<Vec3d> round = Plan(p0, p1);
            Check(round != null && round.Any(wall.PastEnds) && !round.Any(wall.InDoorway), "аудит: стена без проёма — путь в обход");
            k.OpenDoorway(6, 0, 8, ref c);
            List<Vec3d> through = Plan(p0, p1);
            Check(through != null && through.Any(wall.InDoorway) && !through.Any(wall.PastEnds), "аудит: в стене проём — путь сквозь него");
            y.reached = y.stuck = false;
            bool went = through != null && PathPlanner.Follow(y.pt, through, 0.018f, 0.45f, y.MarkReached, y.MarkStuck);
            for (int i = 0; went && i < 600 && !y.reached && !y.stuck; i++)
            {
                y.pt.OnGameTick(1f / 30); y.phys?.OnPhysicsTick(1f / 30); y.phys?.AfterPhysicsTick(1f / 30);
                Thread.Sleep(33);
            }
            Check(y.reached, "аудит: по пути сквозь проём — дошёл" + (y.stuck ? " (застрял)" : ""));

            // A walk 3 high with two steps down to the south: going up, the jumps carry no more
            // than a block; going down, it leaves the top only at the steps and never falls more
            // than a block.
            for (int z = 3; z <= 11; z++) for (int x = 11; x <= 13; x++) for (int h = 0; h < (z <= 9 ? 3 : 12 - z); h++)
                k.ba.SetBlock(c.stone.Id, c.corner.AddCopy(x, h, z));
            BlockPos top = c.corner.AddCopy(12, 3, 4), foot = c.corner.AddCopy(12, 0, 14);
            d.trackOver = true;
            bool up = y.Patrol(foot, top, 600, out tr, out drop, ref c, ref d);
            d.trackOver = false;
            Trial("на помост по ступеням — дошёл, лишняя высота прыжков " + d.overshoot.ToString("0.0"), up && d.overshoot < 1, tr);
            d.watchTop = top.Y; d.watchZ0 = c.corner.Z;
            bool down = y.Patrol(top, foot, 600, out tr, out drop, ref c, ref d);
            Trial("с помоста — сошёл у ступеней (" + d.leftTopAtZ.ToString("0.0") + "), падал не больше блока (" + drop.ToString("0.0") + ")",
                down && d.leftTopAtZ >= 9.5 && drop < 1.6, tr);

            // Pairs that must agree, then their timings. Points still holds the last patrol pair.
            var pairs = new BenchPairs { paths = w.Blocks.Where(b => b?.Code != null).Select(b => b.Code.Path).ToList(),
                codes = w.EntityTypes.Select(t => t.Code).ToList(), warrior = k.warrior };
            Check(pairs.CountLogPathSplit() == pairs.CountLogPath(), "аудит: IsLogPath и IsLogPathSplit согласны (брёвен " + pairs.CountLogPath() + ")");
            Check(pairs.CountComputedEnemy() == pairs.CountCachedEnemy(), "аудит: враждебность из кэша — как вычисленная (враждебных типов " + pairs.CountCachedEnemy() + ")");
            Check(Equals(pairs.PointsOne(), pairs.PointAtOne()), "аудит: Points[1] и PointAt(1) — одна точка");
            Bench("IsLogPathSplit по всем блокам", 20, pairs.CountLogPathSplit);
            Bench("IsLogPath по всем блокам", 20, pairs.CountLogPath);
            Bench("ComputeEnemyType по всем типам", 20, pairs.CountComputedEnemy);
            Bench("CachedEnemyType по всем типам", 20, pairs.CountCachedEnemy);
            Bench("Points[1]", 1000, pairs.PointsOne);
            Bench("PointAt(1)", 1000, pairs.PointAtOne);
            Bench("Work.Next мельника", 1000, k.MillerNext);
            Bench("Role мельника", 1000, k.MillerRole);
            Bench("StationPos мельника", 1000, k.MillerStation);

            // A fight on the second pad: the warrior at its post hits a wolf with each weapon.
            d.fightPad = k.LayPad(40, 0, ref c);
            Item sword = w.GetItem(new AssetLocation("game:blade-falx-iron"))
                ?? w.Items.FirstOrDefault(x => x?.Code != null && x.Tool == EnumTool.Sword);
            Item spear = w.Items.FirstOrDefault(x => x?.Code != null && x.Tool == EnumTool.Spear);
            foreach (Item weapon in new[] { sword, spear })
                if (weapon != null && d.wolfT != null)
                    Check(y.FightWolf(weapon, weapon.Code.Path, ref d) > 0, "аудит: бой — ратник бьёт волка (" + weapon.Code.Path + ")");
        }
        catch (Exception e)
        {
            api.Logger.Error("[pelsabex] аудит: ошибка {0}", e);
            Check(false, "аудит: исключение " + e.GetType().Name);
        }
        finally
        {
            foreach (EntitySubject s in new[] { k.warrior, k.miller })
                if (s != null && s.Alive) s.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.BluntAttack });
            Registry.TakeNotices("selftest-audit");
        }

        // A patrol check; on failure the walk trace goes to the log.
        void Trial(string what, bool passed, string trace)
        {
            Check(passed, "аудит: " + what);
            if (!passed) api.Logger.Notification("[pelsabex] аудит: {0} — ход {1}", what, trace);
        }
        // A route by the mod's own planner from start to end, awaited for about 7 s.
        List<Vec3d> Plan(Vec3d start, Vec3d end)
        {
            k.warrior.Pos.SetPos(start);
            k.warrior.Pos.Motion.Set(0, 0, 0);
            var pl = new PathPlanner(k.warrior);
            List<Vec3d> route = null;
            bool asked = false;
            for (int i = 0; i < 200 && !(asked && pl.Poll(out route)); i++)
            {
                asked = asked || pl.Request(end, false, 0);
                Thread.Sleep(33);
            }
            return route;
        }
    }

    sealed partial class Filters
    {
        /// <summary>
        /// The runtime type name loses its "AiTask" text, so `AiTaskSubjectSeek` becomes
        /// "SubjectSeek". A null task throws, which is why the null checks `IsTask`, `IsTask2` and
        /// `IsTask3` exist alongside it.
        /// </summary>
        internal string TaskName(IAiTask x) => x.GetType().Name.Replace("AiTask", "");
        internal bool IsTask(IAiTask x) => x != null;
        internal string TaskName2(IAiTask x) => x.GetType().Name.Replace("AiTask", "");
        /// <summary>
        /// Only the first element is inspected, and an empty array throws instead of returning
        /// false.
        /// </summary>
        internal bool IsDismissed(string[] n) => n[0] == "msg-dismissed";
        internal bool IsDeath(string[] n) => n[0] == "msg-died";
        /// <summary>
        /// A block with no code is rejected before `Work.IsStation` sees it.
        /// </summary>
        internal bool IsLoom(Block b) => b?.Code != null && Work.IsStation("weaver", b);
        internal bool IsContainer(Block b) => b?.Code != null && b.EntityClass == "GenericTypedContainer";
        internal int StackSize(ItemSlot x) => x.StackSize;
        internal long IdOf(Entity x) => x.EntityId;
        internal bool IsMob(Fighter x) => x.E is not EntitySubject;
        internal bool IsMob2(Fighter x) => x.E is not EntitySubject;
        internal bool IsTask2(IAiTask x) => x != null;
        /// <summary>
        /// Falls back to the runtime type name when `Id` is null, whereas `TaskId` returns `Id`
        /// unchanged, even if it is null.
        /// </summary>
        internal string TaskIdOrName(IAiTask x) => x.Id ?? x.GetType().Name;
        internal bool IsSeek(IAiTask x) => x is AiTaskSubjectSeek;
        internal bool IsAlive(Fighter x) => x.E.Alive;
        internal bool IsTask3(IAiTask x) => x != null;
        internal string TaskId(IAiTask x) => x.Id;
        internal bool IsSubject(Fighter f) => f.E is EntitySubject;
        internal bool IsDead(Fighter f) => !f.E.Alive;
        internal bool IsMob3(Fighter f) => f.E is not EntitySubject;
        internal bool IsDead2(Fighter f) => !f.E.Alive;
        /// <summary>
        /// Only the first three tuple items are formatted and the int is ignored. For example,
        /// (1.234, 5.67, 0.5, 3) becomes " (1.23;5.7;0.50)". The decimal mark follows the current
        /// culture.
        /// </summary>
        internal string FormatClosest((double, double, double, int) c) => $" ({c.Item1:0.00};{c.Item2:0.0};{c.Item3:0.00})";
        /// <summary>
        /// Only quern blocks in the "game" domain match, so a quern under another domain is not
        /// counted.
        /// </summary>
        internal bool IsQuern(Block b) => b?.Code != null && b.Code.Domain == "game" && b.Code.Path.StartsWith("quern-");
        internal bool IsAxe(Item i) => i?.Code != null && i.Tool == EnumTool.Axe;
        internal bool IsSaw(Block b) => b?.Code != null && Work.IsStation("woodcutter", b);
        internal bool IsLoom2(Block b) => b?.Code != null && Work.IsStation("weaver", b);
        internal bool IsNull(object x) => x == null;
        internal bool IsEntity(Entity x) => x != null;
        internal int StackSize2(ItemSlot x) => x.StackSize;
        internal int StackSize3(ItemSlot x) => x.StackSize;
        internal int StackSize4(ItemSlot x) => x.StackSize;
    }

    /// <summary>
    /// The audit pad, passed by reference: its `corner`, the `stone` it is built of and the
    /// warrior's duty task `duty`.
    /// </summary>
    struct AuditPad
    {
        public BlockPos corner;
        public Block stone;
        public AiTaskDuty duty;
    }
    /// <summary>
    /// The audit's measurements, passed by reference; NaN means not taken yet. `watchTop` is the
    /// top being watched and `leftTopAtZ` where the warrior left it, from `watchZ0`; `airFrom` and
    /// `airPeak` follow a jump, and `overshoot` keeps the largest extra height while `trackOver`
    /// is on. `fightPad` is the fight pad and `wolfT` its wolf; `partTick` on `partSys` is the
    /// entity partition pass that Tick runs.
    /// </summary>
    struct AuditMeasures
    {
        public EntityProperties wolfT;
        public double watchTop, leftTopAtZ, watchZ0, airFrom, airPeak, overshoot;
        public bool trackOver;
        public BlockPos fightPad;
        public MethodInfo partTick;
        public EntityPartitioning partSys;
    }
    sealed class AuditBench
    {
        public EntitySubject miller, warrior;
        public IBlockAccessor ba;
        public IServerWorldAccessor w;

        internal Work.Step MillerNext() => Work.Next(miller);
        internal string MillerRole() => miller.Role;
        internal BlockPos MillerStation() => miller.StationPos;
        /// <summary>
        /// `k` indexes the warrior's inventory directly, so an index beyond the inventory throws.
        /// </summary>
        internal bool IsIssued(int k) => InventorySubject.IsIssued(warrior.Inv[k].Itemstack);

        /// <summary>
        /// Sets the three blocks from `floor` to `floor`+2 at column (`x`, `z`) above `a.corner` to
        /// air (id 0), opening a gap tall enough to walk through.
        /// </summary>
        internal void OpenDoorway(int x, int floor, int z, ref AuditPad a) { for (int b = floor; b < floor + 3; b++) ba.SetBlock(0, a.corner.AddCopy(x, b, z)); }
        /// <summary>
        /// Lays an 18 by 18 `stone` slab one block below the corner, spanning offsets -1 to 16,
        /// and clears eight air layers above it. With `ox`=20 and `oz`=0, the slab runs from
        /// `basePos`+(19,-1,-1) to `basePos`+(36,-1,16).
        /// </summary>
        internal BlockPos LayPad(int ox, int oz, ref AuditPad a)
        {
            BlockPos c = basePos.AddCopy(ox, 0, oz);
            for (int x = -1; x < 17; x++) for (int z = -1; z < 17; z++)
            {
                ba.SetBlock(a.stone.Id, c.AddCopy(x, -1, z));
                for (int n = 0; n < 8; n++) ba.SetBlock(0, c.AddCopy(x, n, z));
            }
            return c;
        }
        /// <summary>
        /// Health is forced to 200 only after spawning. An entity without a health behaviour keeps
        /// its own values.
        /// </summary>
        internal Entity SpawnWolf(Vec3d at, ref AuditMeasures a)
        {
            Entity e = w.ClassRegistry.CreateEntity(a.wolfT);
            e.Pos.SetPos(at);
            w.SpawnEntity(e);
            e.State = EnumEntityState.Active;
            EntityBehaviorHealth bh = e.GetBehavior<EntityBehaviorHealth>();
            if (bh != null) { bh.MaxHealth = 200; bh.Health = 200; }
            return e;
        }
        /// <summary>
        /// Hires by placing a north-facing bed for the role and calling `Hire` on its block entity.
        /// The result is null when the block entity is not a `BESubjectBed`, when no registry
        /// record exists, or when the entity is not an `EntitySubject`.
        /// </summary>
        internal EntitySubject Hire(BlockPos p, string role)
        {
            Block bl = w.GetBlock(new AssetLocation("pelsabex", "bed-" + role + "-north"));
            ba.SetBlock(bl.Id, p);
            BESubjectBed be = ba.GetBlockEntity(p) as BESubjectBed; if (be == null) return null;
            be.Role = role;
            be.Hire("selftest-audit", "Аудит", null);
            SubjectRecord r = Registry.Get(be.Uid);
            return r == null ? null : w.GetEntityById(r.EntityId) as EntitySubject;
        }
    }
    sealed class IssuedSlots
    {
        public EntitySubject e;

        internal bool IsIssued(int k) => InventorySubject.IsIssued(e.Inv[k].Itemstack);
    }
    sealed class IssuedSlots2 { public EntitySubject e; internal bool IsIssued(int i) => InventorySubject.IsIssued(e.Inv[i].Itemstack); }
    sealed class GrainCheck
    {
        public Item grain;

        /// <summary>
        /// This is a reference comparison, so only the exact `grain` item matches.
        /// </summary>
        internal bool IsGrain(ItemSlot x) => x.Itemstack?.Collectible == grain;
        /// <summary>
        /// Asks the slot whether it would accept one grain through a `DummySlot`, so the real slot
        /// contents are never touched.
        /// </summary>
        internal bool CanHold(ItemSlot x) => x.CanHold(new DummySlot(new ItemStack(grain, 1)));
        internal bool CanHold2(ItemSlot x) => x.CanHold(new DummySlot(new ItemStack(grain, 1)));
    }
    sealed class BenchPairs
    {
        public List<string> paths; public List<AssetLocation> codes; public EntitySubject warrior;

        /// <summary>
        /// `CountLogPathSplit` and `CountLogPath` count the same `paths` under the two log-path
        /// tests, so their results can be compared directly.
        /// </summary>
        internal int CountLogPathSplit() { int n = 0; foreach (string i in paths) if (Work.IsLogPathSplit(i)) n++; return n; }
        internal int CountLogPath() { int n = 0; foreach (string i in paths) if (Work.IsLogPath(i)) n++; return n; }
        /// <summary>
        /// `CountComputedEnemy` recomputes the hostility test while `CountCachedEnemy` reads the
        /// cached result, for the same codes.
        /// </summary>
        internal int CountComputedEnemy() { int n = 0; foreach (var cl in codes) if (Hostility.ComputeEnemyType(cl)) n++; return n; }
        internal int CountCachedEnemy() { int n = 0; foreach (var cl in codes) if (Hostility.CachedEnemyType(cl)) n++; return n; }
        /// <summary>
        /// Reads `Points[1]` directly, which throws with fewer than two points, whereas `PointAtOne`
        /// goes through `PointAt`.
        /// </summary>
        internal BlockPos PointsOne() => warrior.Points[1];
        internal BlockPos PointAtOne() => warrior.PointAt(1);
    }
    sealed class StationCheck
    {
        public string role;

        internal bool IsStation(Block b) => b?.Code != null && Work.IsStation(role, b);
    }
    sealed class ClothSwap
    {
        public int slot; public AssetLocation issuedCode; public AuditBench bench;

        /// <summary>
        /// Matches clothing other than the issued item that fits the type of the warrior's slot
        /// number `slot`.
        /// That slot must be an `ItemSlotCharacter`, or the cast throws.
        /// </summary>
        internal bool IsOwnPiece(Item x) => x?.Code != null && x.Code != issuedCode && x.Code.Path.StartsWith("clothes-") && ItemSlotCharacter.IsDressType(new ItemStack(x), ((ItemSlotCharacter)bench.warrior.Inv[slot]).Type);
    }
    sealed class ArmourCheck
    {
        public ItemSlotCharacter slot;

        internal bool IsBrigandine(Item x) => x?.Code != null && x.Code.Domain == "game" && x.Code.Path.Contains("brigandine") && ItemSlotCharacter.IsDressType(new ItemStack(x), slot.Type);
    }
    sealed class MissingAnimations
    {
        public Dictionary<string, AnimationMetaData> byCode;

        /// <summary>
        /// True for animation codes that are absent from `byCode`.
        /// </summary>
        internal bool IsMissing(string c) => !byCode.ContainsKey(c);
    }
    sealed class WallCheck
    {
        public BlockPos o;

        /// <summary>
        /// `PastEnds` is true outside the Z band from `o.Z` to `o.Z`+10. `InDoorway` is true inside
        /// the single column X = `o.X`+6 within that band and below `o.Y`+3. For example,
        /// (`o.X`+6.7, `o.Y`+1, `o.Z`+4) matches.
        /// </summary>
        internal bool PastEnds(Vec3d p) => p.Z < o.Z || p.Z > o.Z + 10;
        internal bool InDoorway(Vec3d p) => (int)Math.Floor(p.X) == o.X + 6 && p.Z >= o.Z && p.Z < o.Z + 10 && p.Y < o.Y + 3;
    }
    sealed class AuditRunner
    {
        public bool reached, stuck;
        public Vintagestory.Essentials.WaypointsTraverser pt;
        public EntityBehaviorControlledPhysics phys; public AiTaskManager tm;
        public AuditBench bench;

        /// <summary>
        /// These only ever set the flags, so a reused instance keeps `true` from an earlier run.
        /// </summary>
        internal void MarkReached() { reached = true; }
        internal void MarkStuck() { stuck = true; }
        /// <summary>
        /// Teleports the warrior to the centre of `a` and gives it the patrol pair [`a`, `b`] with
        /// 30-tick waits. `PatrolIndex` 1 sends it toward `b` first. Each tick advances `duty`,
        /// the traverser and physics by 1/30 s. Success means coming within 1.6 blocks of `b`'s
        /// centre horizontally and within 0.9 vertically.
        /// </summary>
        internal bool Patrol(BlockPos a, BlockPos b, int maxTicks, out string tr, out double maxDrop, ref AuditPad c, ref AuditMeasures d)
        {
            bench.warrior.Pos.SetPos(a.ToVec3d().Add(0.5, 0, 0.5));
            bench.warrior.Pos.Motion.Set(0, 0, 0);
            bench.warrior.Points = new List<BlockPos> { a.Copy(), b.Copy() };
            bench.warrior.PointWaits = new int[] { 30, 30 };
            bench.warrior.Mode = "patrol"; bench.warrior.PatrolIndex = 1; bench.warrior.PatrolDir = 1;
            c.duty.StartExecute();
            StringBuilder sb = new();
            maxDrop = 0;
            double lastY = bench.warrior.Pos.Y;
            bool arrived = false;
            int i = 0; for (; i < maxTicks; i++)
            {
                c.duty.ContinueExecute(1f / 30);
                pt.OnGameTick(1f / 30);
                phys?.OnPhysicsTick(1f / 30);
                phys?.AfterPhysicsTick(1f / 30);
                // `lastY` is sampled only on ground, so this captures the largest fall between
                // ground contacts. Standing at Y 5 and landing at 3 records a drop of 2.
                if (bench.warrior.OnGround) { maxDrop = Math.Max(maxDrop, lastY - bench.warrior.Pos.Y); lastY = bench.warrior.Pos.Y; }
                // Records, once only, the Z offset where the warrior first sinks 0.5 below
                // `watchTop`. After that `leftTopAtZ` is no longer NaN. A NaN `watchTop` disables
                // the check.
                if (!double.IsNaN(d.watchTop) && double.IsNaN(d.leftTopAtZ)) { if (bench.warrior.Pos.Y < d.watchTop - 0.5) d.leftTopAtZ = bench.warrior.Pos.Z - d.watchZ0; }
                // While airborne the peak is tracked, and on landing the overshoot is that peak
                // minus the higher of take-off and landing Y. Leaving at 4, peaking at 5.3 and
                // landing at 5 gives 0.3.
                if (d.trackOver)
                {
                    if (!bench.warrior.OnGround) { if (double.IsNaN(d.airFrom)) { d.airFrom = bench.warrior.Pos.Y; d.airPeak = bench.warrior.Pos.Y; } d.airPeak = Math.Max(d.airPeak, bench.warrior.Pos.Y); }
                    else if (!double.IsNaN(d.airFrom)) { d.overshoot = Math.Max(d.overshoot, d.airPeak - Math.Max(d.airFrom, bench.warrior.Pos.Y)); d.airFrom = double.NaN; }
                }
                else lastY = Math.Max(lastY, bench.warrior.Pos.Y);
                // Appends a trace every 30 ticks, one simulated second, with position relative to
                // `a` and "бой" added while fighting.
                if (i % 30 == 0) sb.Append($"[{i}] {bench.warrior.Pos.X - a.X:0.0},{bench.warrior.Pos.Y - a.Y:0.0},{bench.warrior.Pos.Z - a.Z:0.0} {bench.warrior.Status}{(bench.warrior.InFight ? " бой" : "")} ");
                // The threshold is squared to match the squared horizontal distance.
                if (bench.warrior.Pos.XYZ.HorizontalSquareDistanceTo(b.ToVec3d().Add(0.5, 0, 0.5)) < 1.6 * 1.6 && Math.Abs(bench.warrior.Pos.Y - b.Y) < 0.9) { arrived = true; break; }
                Thread.Sleep(33);
            }
            // Runs after both an early arrival and a timeout, so the task and the traverser are
            // always stopped.
            c.duty.FinishExecute(true);
            pt.Stop();
            tr = sb.ToString();
            return arrived;
        }

        /// <summary>
        /// Arms the warrior with one `weapon`, sets it to stand at `fightPad`+(4.5,0,8.5) and spawns
        /// a wolf five blocks east. It ticks up to 600 times, about 20 s at 33 ms, and returns the
        /// number of hits counted.
        /// </summary>
        internal int FightWolf(Item weapon, string label, ref AuditMeasures a)
        {
            ItemStack hold = bench.warrior.RightHandItemSlot.Itemstack;
            bench.warrior.RightHandItemSlot.Itemstack = new ItemStack(weapon, 1);
            bench.warrior.Points = new List<BlockPos>(); bench.warrior.SetPos("post", a.fightPad.AddCopy(4, 0, 8)); bench.warrior.Mode = "stand";
            bench.warrior.Pos.SetPos(a.fightPad.ToVec3d().Add(4.5, 0, 8.5)); bench.warrior.Pos.Motion.Set(0, 0, 0);
            EntityBehaviorHealth bh = bench.warrior.GetBehavior<EntityBehaviorHealth>();
            // The warrior is refilled here and on every tick, so only the wolf can be worn down
            // and the bout ends by the wolf dying or by timeout.
            bh.Health = bh.MaxHealth;
            Entity wolf = bench.SpawnWolf(a.fightPad.ToVec3d().Add(9.5, 0, 8.5), ref a);
            EntityBehaviorHealth ch = wolf.GetBehavior<EntityBehaviorHealth>();
            // Without a health behaviour on the wolf, `ch` is null and `hits` stays 0.
            int hits = 0; float w = ch?.Health ?? 0;
            StringBuilder sb = new();
            for (int i = 0; i < 600; i++)
            {
                Tick(i, new Entity[] { bench.warrior, wolf }, ref a);
                bh.Health = bh.MaxHealth;
                // A hit is any health drop above 0.01 since the last one, so several strikes
                // landing in the same tick count once.
                if (ch != null && ch.Health < w - 0.01f) { hits++; w = ch.Health; }
                if (i % 30 == 0) sb.Append($"[{i}] d{bench.warrior.Pos.DistanceTo(wolf.Pos.XYZ):0.0} {string.Join("+", tm?.ActiveTasksBySlot?.Where(x => x != null).Select(x => x.GetType().Name.Replace("AiTask", "")) ?? Enumerable.Empty<string>())} | ");
                if (!wolf.Alive || !bench.warrior.Alive) break;
                Thread.Sleep(33);
            }
            api.Logger.Notification($"[pelsabex] стенд «бой» ({label}): ударов {hits} за 20 с; " + sb);
            // The wolf is removed and the original hand item restored, so bouts with different
            // weapons do not affect each other.
            wolf.Die(EnumDespawnReason.Removed);
            bench.warrior.RightHandItemSlot.Itemstack = hold;
            bh.Health = bh.MaxHealth;
            return hits;
        }
    }
    sealed partial class ArenaBench
    {
        public BlockPos at; public IBlockAccessor ba; public Block stone; public IServerWorldAccessor w;
        public int bedN; public Item arrow; public List<EntitySubject> hired; public MethodInfo partTick;
        public EntityPartitioning partSys;
        public string Only; public Item sword; public EntityProperties wolfT; public int wolfBouts; public float wolfDmg; public int wolfWins;
        public Item spear;
        public EntityProperties drifterT;
        public EntityProperties bearT;
        public Item bow;

        /// <summary>
        /// Lays a stone floor one block down over X -8 to `sx` and Z -1 to `sz`, and clears ten
        /// layers above it. The margin at X -8 covers the bed column at -6. With `sx`=12 and
        /// `sz`=10 the floor is 21 by 12.
        /// </summary>
        internal BlockPos Site(int sx, int sz)
        {
            BlockPos o = at.Copy();
            for (int x = -8; x <= sx; x++) for (int z = -1; z <= sz; z++)
                {
                    ba.SetBlock(stone.Id, o.AddCopy(x, -1, z));
                    for (int y = 0; y < 10; y++) ba.SetBlock(0, o.AddCopy(x, y, z));
                }
            return o;
        }

        /// <summary>
        /// Fills the inclusive box relative to `o` with stone. A bound given higher than its
        /// partner leaves that axis empty.
        /// </summary>
        internal void Wall(BlockPos o, int x0, int y0, int z0, int x1, int y1, int z1)
              { for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++) ba.SetBlock(stone.Id, o.AddCopy(x, y, z)); }
        /// <summary>
        /// The bed goes to `at`+(-6,0,2+3·(`bedN` mod 10)), so the eleventh hire reuses the first
        /// spot. `bedN` advances even when the hire fails. Fight state is reset (`LastFightMs` far
        /// in the past, no `EngagePos`), and any arrows go into slot 17.
        /// </summary>
        internal EntitySubject Hire(string role, BlockPos o, Vec3d stand, Item hand, int arrows = 0)
        {
            Block b = w.GetBlock(new AssetLocation("pelsabex", "bed-" + role + "-north"));
            BlockPos p = at.AddCopy(-6, 0, 2 + (bedN++ % 10) * 3); ba.SetBlock(b.Id, p);
            BESubjectBed be = ba.GetBlockEntity(p) as BESubjectBed; if (be == null) return null;
            be.Role = role; be.Hire(CombatOwner, "Арена", null);
            SubjectRecord r = Registry.Get(be.Uid);
            if (r == null || w.GetEntityById(r.EntityId) is not EntitySubject e) return null;
            e.Points = new List<BlockPos>();
            e.Pos.SetPos(o.ToVec3d().Add(stand)); e.Pos.Motion.Set(0, 0, 0);
            e.SetPos("post", e.Pos.AsBlockPos); e.Mode = "stand"; e.LastFightMs = -100000; e.EngagePos = null;
            e.State = EnumEntityState.Active;
            e.RightHandItemSlot.Itemstack = hand == null ? null : new ItemStack(hand, 1);
            e.RightHandItemSlot.MarkDirty();
            if (arrows > 0) { e.Inv[InventorySubject.Ammo].Itemstack = new ItemStack(arrow, arrows); e.Inv[InventorySubject.Ammo].MarkDirty(); }
            e.SyncHands();
            hired.Add(e);
            return e;
        }

        /// <summary>
        /// The yaw is random. A positive `hp` sets the base maximum and current health, while the
        /// default -1 keeps the species' own values.
        /// </summary>
        internal Entity Mob(EntityProperties t, BlockPos o, Vec3d stand, float hp = -1)
        {
            Entity e = w.ClassRegistry.CreateEntity(t);
            e.Pos.SetPos(o.ToVec3d().Add(stand));
            e.Pos.Yaw = (float)(w.Rand.NextDouble() * GameMath.TWOPI);
            w.SpawnEntity(e);
            e.State = EnumEntityState.Active;
            EntityBehaviorHealth bh = e.GetBehavior<EntityBehaviorHealth>();
            if (bh != null && hp > 0) {
                bh.BaseMaxHealth = hp; bh.UpdateMaxHealth(); bh.Health = hp;
            }
            return e;
        }

        /// <summary>
        /// Subjects are labelled as role plus their 1-based place in `hired`, giving #0 when not
        /// listed. Other entities use the first dash-separated part of their code and the id modulo
        /// 1000, so "wolf-male" with id 12345 becomes "wolf#345".
        /// </summary>
        internal string Name(Entity e) => e is EntitySubject s
            ? s.Role + "#" + (hired.IndexOf(s) + 1) : e.Code.Path.Split('-')[0] + "#" + e.EntityId % 1000;
    }
}
