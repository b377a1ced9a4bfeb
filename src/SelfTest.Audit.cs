/*
 * Runs the in-game audit (Audit) that builds stone test pads, hires test characters by placing
 * beds and then drives patrol and combat trials tick by tick, pacing each tick with real sleeps.
 * The small `cj`, `cp`, `cr`, `ct`, `cu`, `cv` and `cw` classes hold captured values and expose
 * predicates and selectors for filtering AI tasks, blocks, items, slots and positions. `ck` and
 * `ArenaBench` build terrain and obtain a hired `EntitySubject`: the bed's block entity hires it,
 * and the entity is found through `Registry` by the bed's `Uid`. `cy` runs the patrol and fight
 * loops on the `ck` warrior and writes its measurements into the caller's `cn` fields; `cm` holds
 * the pad, its stone and the warrior's duty. `ArenaBench` shares the `bedN` counter and the
 * `hired` list across every hire. The audit ends with timings (Bench) of the pairs `cq` holds.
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
        var k = new ck { w = w, ba = w.BlockAccessor };
        var c = new cm { stone2 = w.GetBlock(new AssetLocation("game:rock-granite")) };
        // NaN marks a measurement as not taken yet; the partition pass is the one the arena uses.
        var d = new cn
        {
            wolfT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game" && t.Code.Path.StartsWith("wolf-") && t.Code.Path.Contains("adult")),
            watchTop = double.NaN, leftTopAtZ = double.NaN, airFrom = double.NaN, airPeak = double.NaN,
            partSys = api.ModLoader.GetModSystem<EntityPartitioning>(),
            partTick = typeof(EntityPartitioning).GetMethod("OnServerTick", BindingFlags.NonPublic | BindingFlags.Instance)
        };
        try
        {
            c.q = k.abo(20, 0, ref c);
            k.warrior = k.abq(c.q.AddCopy(0, 0, 15), "warrior");
            k.miller = k.abq(c.q.AddCopy(2, 0, 15), "miller");
            var ai = k.warrior?.GetBehavior<EntityBehaviorTaskAI>();
            c.duty2 = k.warrior == null ? null : FindDuty(k.warrior);
            Check(k.miller != null && c.duty2 != null, "аудит: ратник и мельник наняты койками");
            if (k.miller == null || c.duty2 == null) return;

            // Issued clothing sits in the clothing slots; an own piece for the same place replaces
            // it, and the issued piece is not handed out.
            var cloth = Enumerable.Range(0, InventorySubject.Clothes);
            int issued = cloth.Count(k.abm);
            Check(issued > 0 && cloth.Any(new cl { e = k.miller }.abr), "аудит: ратнику и мельнику выдана одежда (" + issued + ")");
            var swap = new ct { ci = cloth.FirstOrDefault(k.abm, -1), ace = k };
            swap.issuedCode = swap.ci < 0 ? null : k.warrior.Inv[swap.ci].Itemstack.Collectible.Code;
            Item own = swap.ci < 0 ? null : w.Items.FirstOrDefault(swap.acf);
            if (own != null)
            {
                var held = new DummySlot(new ItemStack(own));
                bool flipped = k.warrior.Inv[swap.ci].TryFlipWith(held);
                Check(flipped && held.Empty && k.warrior.Inv[swap.ci].Itemstack?.Collectible == own
                        && cloth.Count(new co { a3 = k.warrior }.abs) == issued - 1,
                    "аудит: своя вещь поверх выданной — выданная заменена и не отдана (" + own.Code + ")");
            }
            var armour = new cu { slot = (ItemSlotCharacter)k.warrior.Inv[InventorySubject.Body] };
            Item brigandine = w.Items.FirstOrDefault(armour.acg);
            if (brigandine != null) Check(k.warrior.Inv.SlotFor(new ItemStack(brigandine)) == armour.slot, "аудит: бригантина идёт в ячейку доспеха тела");
            var g = new cp { grain = w.GetItem(new AssetLocation("game:grain-spelt")) };
            var mi = k.miller.Inv;
            if (g.grain != null) Check(g.abu(mi[InventorySubject.RightHand]) && !new[] { mi[0], mi[InventorySubject.Ammo], mi[InventorySubject.Carry] }.Any(g.abv),
                "аудит: зерно берётся в руку, но не в одежду, колчан и ношу");

            // Stations per crafting role, and the animations the tasks start that the subject lacks.
            api.Logger.Notification("[pelsabex] аудит: станки — {0}", string.Join(", ", Roles.All.Where(Roles.IsCrafter)
                .Select(r => r + " " + (w.Blocks.FirstOrDefault(new cr { role = r }.acd)?.Code?.ToString() ?? "нет"))));
            var anims = new cv { ab2 = k.warrior.Properties.Client.AnimationsByMetaCode };
            api.Logger.Notification("[pelsabex] аудит: у подданного нет анимаций — {0}", string.Join(", ",
                new[] { "walk", "run", "interactstatic", "bowaim", "bowhit", "wave", "idle2", "idle3", "coldidle" }.Where(anims.ach)));

            // Patrol on flat ground.
            var y = new cy { ack = k, tm = ai.TaskManager, pt = ai.PathTraverser, phys = k.warrior.GetBehavior<EntityBehaviorControlledPhysics>() };
            bool flat = y.acn(c.q.AddCopy(1, 0, 1), c.q.AddCopy(14, 0, 1), 600, out string tr, out double drop, ref c, ref d);
            Trial("обход по ровному — дошёл, не падал", flat && drop < 0.6, tr);

            // A wall 3 high across the pad: without a doorway the route goes round its ends, with
            // one it goes through; the traverser then walks the route on its own.
            var wall = new cw { o = c.q.AddCopy(0, 0, 3) };
            for (int z = 0; z <= 10; z++) for (int h = 0; h < 3; h++) k.ba.SetBlock(c.stone2.Id, wall.o.AddCopy(6, h, z));
            Vec3d p0 = c.q.ToVec3d().Add(2.5, 0, 8.5), p1 = c.q.ToVec3d().Add(11.5, 0, 8.5);
            List<Vec3d> round = Plan(p0, p1);
            Check(round != null && round.Any(wall.aci) && !round.Any(wall.acj), "аудит: стена без проёма — путь в обход");
            k.abn(6, 0, 8, ref c);
            List<Vec3d> through = Plan(p0, p1);
            Check(through != null && through.Any(wall.acj) && !through.Any(wall.aci), "аудит: в стене проём — путь сквозь него");
            y.reached = y.stuck = false;
            bool went = through != null && PathPlanner.Follow(y.pt, through, 0.018f, 0.45f, y.acl, y.acm);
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
                k.ba.SetBlock(c.stone2.Id, c.q.AddCopy(x, h, z));
            BlockPos top = c.q.AddCopy(12, 3, 4), foot = c.q.AddCopy(12, 0, 14);
            d.trackOver = true;
            bool up = y.acn(foot, top, 600, out tr, out drop, ref c, ref d);
            d.trackOver = false;
            Trial("на помост по ступеням — дошёл, лишняя высота прыжков " + d.overshoot.ToString("0.0"), up && d.overshoot < 1, tr);
            d.watchTop = top.Y; d.watchZ0 = c.q.Z;
            bool down = y.acn(top, foot, 600, out tr, out drop, ref c, ref d);
            Trial("с помоста — сошёл у ступеней (" + d.leftTopAtZ.ToString("0.0") + "), падал не больше блока (" + drop.ToString("0.0") + ")",
                down && d.leftTopAtZ >= 9.5 && drop < 1.6, tr);

            // Pairs that must agree, then their timings. Points still holds the last patrol pair.
            var q2 = new cq { paths = w.Blocks.Where(b => b?.Code != null).Select(b => b.Code.Path).ToList(),
                codes = w.EntityTypes.Select(t => t.Code).ToList(), pw = k.warrior };
            Check(q2.abw() == q2.abx(), "аудит: IsLogPath и IsLogPathSplit согласны (брёвен " + q2.abx() + ")");
            Check(q2.aby() == q2.abz(), "аудит: враждебность из кэша — как вычисленная (враждебных типов " + q2.abz() + ")");
            Check(Equals(q2.aca(), q2.acb()), "аудит: Points[1] и PointAt(1) — одна точка");
            Bench("IsLogPathSplit по всем блокам", 20, q2.abw);
            Bench("IsLogPath по всем блокам", 20, q2.abx);
            Bench("ComputeEnemyType по всем типам", 20, q2.aby);
            Bench("CachedEnemyType по всем типам", 20, q2.abz);
            Bench("Points[1]", 1000, q2.aca);
            Bench("PointAt(1)", 1000, q2.acb);
            Bench("Work.Next мельника", 1000, k.abj);
            Bench("Role мельника", 1000, k.abk);
            Bench("StationPos мельника", 1000, k.abl);

            // A fight on the second pad: the warrior at its post hits a wolf with each weapon.
            d.b0 = k.abo(40, 0, ref c);
            Item sword = w.GetItem(new AssetLocation("game:blade-falx-iron"))
                ?? w.Items.FirstOrDefault(x => x?.Code != null && x.Tool == EnumTool.Sword);
            Item spear = w.Items.FirstOrDefault(x => x?.Code != null && x.Tool == EnumTool.Spear);
            foreach (Item weapon in new[] { sword, spear })
                if (weapon != null && d.wolfT != null)
                    Check(y.aco(weapon, weapon.Code.Path, ref d) > 0, "аудит: бой — ратник бьёт волка (" + weapon.Code.Path + ")");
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

    sealed partial class cj
    {
        /// <summary>
        /// The runtime type name loses its "AiTask" text, so `AiTaskSubjectSeek` becomes
        /// "SubjectSeek". A null task throws, which is why the null checks `zt`, `aal` and `aap`
        /// exist alongside it.
        /// </summary>
        internal string zs(IAiTask x) => x.GetType().Name.Replace("AiTask", "");
        internal bool zt(IAiTask x) => x != null;
        internal string zu(IAiTask x) => x.GetType().Name.Replace("AiTask", "");
        /// <summary>
        /// Only the first element is inspected, and an empty array throws instead of returning
        /// false.
        /// </summary>
        internal bool zv(string[] n) => n[0] == "msg-dismissed";
        internal bool zw(string[] n) => n[0] == "msg-died";
        /// <summary>
        /// A block with no code is rejected before `Work.IsStation` sees it.
        /// </summary>
        internal bool zx(Block b) => b?.Code != null && Work.IsStation("weaver", b);
        internal bool zy(Block b) => b?.Code != null && b.EntityClass == "GenericTypedContainer";
        internal int zz(ItemSlot x) => x.StackSize;
        internal long aai(Entity x) => x.EntityId;
        internal bool aaj(Fighter x) => x.E is not EntitySubject;
        internal bool aak(Fighter x) => x.E is not EntitySubject;
        internal bool aal(IAiTask x) => x != null;
        /// <summary>
        /// Falls back to the runtime type name when `Id` is null, whereas `aaq` returns `Id`
        /// unchanged, even if it is null.
        /// </summary>
        internal string aam(IAiTask x) => x.Id ?? x.GetType().Name;
        internal bool aan(IAiTask x) => x is AiTaskSubjectSeek;
        internal bool aao(Fighter x) => x.E.Alive;
        internal bool aap(IAiTask x) => x != null;
        internal string aaq(IAiTask x) => x.Id;
        internal bool aar(Fighter f) => f.E is EntitySubject;
        internal bool aas(Fighter f) => !f.E.Alive;
        internal bool aat(Fighter f) => f.E is not EntitySubject;
        internal bool aau(Fighter f) => !f.E.Alive;
        /// <summary>
        /// Only the first three tuple items are formatted and the int is ignored. For example,
        /// (1.234, 5.67, 0.5, 3) becomes " (1.23;5.7;0.50)". The decimal mark follows the current
        /// culture.
        /// </summary>
        internal string aav((double, double, double, int) c) => $" ({c.Item1:0.00};{c.Item2:0.0};{c.Item3:0.00})";
        /// <summary>
        /// Only quern blocks in the "game" domain match, so a quern under another domain is not
        /// counted.
        /// </summary>
        internal bool aay(Block b) => b?.Code != null && b.Code.Domain == "game" && b.Code.Path.StartsWith("quern-");
        internal bool aaz(Item i) => i?.Code != null && i.Tool == EnumTool.Axe;
        internal bool aba(Block b) => b?.Code != null && Work.IsStation("woodcutter", b);
        internal bool abb(Block b) => b?.Code != null && Work.IsStation("weaver", b);
        internal bool abc(object x) => x == null;
        internal bool abf(Entity x) => x != null;
        internal int abg(ItemSlot x) => x.StackSize;
        internal int abh(ItemSlot x) => x.StackSize;
        internal int abi(ItemSlot x) => x.StackSize;
    }

    /// <summary>
    /// The audit pad, passed by reference: its corner `q`, the `stone2` it is built of and the
    /// warrior's duty task `duty2`.
    /// </summary>
    struct cm
    {
        public BlockPos q;
        public Block stone2;
        public AiTaskDuty duty2;
    }
    /// <summary>
    /// The audit's measurements, passed by reference; NaN means not taken yet. `watchTop` is the
    /// top being watched and `leftTopAtZ` where the warrior left it, from `watchZ0`; `airFrom` and
    /// `airPeak` follow a jump, and `overshoot` keeps the largest extra height while `trackOver`
    /// is on. `b0` is the fight pad and `wolfT` its wolf; `partTick` on `partSys` is the entity
    /// partition pass that Tick runs.
    /// </summary>
    struct cn
    {
        public EntityProperties wolfT;
        public double watchTop, leftTopAtZ, watchZ0, airFrom, airPeak, overshoot;
        public bool trackOver;
        public BlockPos b0;
        public MethodInfo partTick;
        public EntityPartitioning partSys;
    }
    sealed class ck
    {
        public EntitySubject miller, warrior;
        public IBlockAccessor ba;
        public IServerWorldAccessor w;

        internal Work.Step abj() => Work.Next(miller);
        internal string abk() => miller.Role;
        internal BlockPos abl() => miller.StationPos;
        /// <summary>
        /// `k` indexes the warrior's inventory directly, so an index beyond the inventory throws.
        /// </summary>
        internal bool abm(int k) => InventorySubject.IsIssued(warrior.Inv[k].Itemstack);

        /// <summary>
        /// Sets the three blocks from `floor` to `floor`+2 at column (`x`, `z`) above `a.q` to air
        /// (id 0), opening a gap tall enough to walk through.
        /// </summary>
        internal void abn(int x, int floor, int z, ref cm a) { for (int b = floor; b < floor + 3; b++) ba.SetBlock(0, a.q.AddCopy(x, b, z)); }
        /// <summary>
        /// Lays an 18 by 18 `stone2` slab one block below the corner, spanning offsets -1 to 16,
        /// and clears eight air layers above it. With `ox`=20 and `oz`=0, the slab runs from
        /// `basePos`+(19,-1,-1) to `basePos`+(36,-1,16).
        /// </summary>
        internal BlockPos abo(int ox, int oz, ref cm a)
        {
            BlockPos c = basePos.AddCopy(ox, 0, oz);
            for (int bo = -1; bo < 17; bo++) for (int p2 = -1; p2 < 17; p2++)
            {
                BlockPos bq = c.AddCopy(bo, -1, p2); ba.SetBlock(a.stone2.Id, bq);
                for (int n = 0; n < 8; n++) ba.SetBlock(0, c.AddCopy(bo, n, p2));
            }
            return c;
        }
        /// <summary>
        /// Health is forced to 200 only after spawning. An entity without a health behaviour keeps
        /// its own values.
        /// </summary>
        internal Entity abp(Vec3d at, ref cn a)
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
        internal EntitySubject abq(BlockPos p, string role)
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
    sealed class cl
    {
        public EntitySubject e;

        internal bool abr(int k) => InventorySubject.IsIssued(e.Inv[k].Itemstack);
    }
    sealed class co { public EntitySubject a3; internal bool abs(int i) => InventorySubject.IsIssued(a3.Inv[i].Itemstack); }
    sealed class cp
    {
        public Item grain;

        /// <summary>
        /// This is a reference comparison, so only the exact `grain` item matches.
        /// </summary>
        internal bool abt(ItemSlot x) => x.Itemstack?.Collectible == grain;
        /// <summary>
        /// Asks the slot whether it would accept one grain through a `DummySlot`, so the real slot
        /// contents are never touched.
        /// </summary>
        internal bool abu(ItemSlot x) => x.CanHold(new DummySlot(new ItemStack(grain, 1)));
        internal bool abv(ItemSlot x) => x.CanHold(new DummySlot(new ItemStack(grain, 1)));
    }
    sealed class cq
    {
        public List<string> paths; public List<AssetLocation> codes; public EntitySubject pw;

        /// <summary>
        /// `abw` and `abx` count the same `paths` under the two log-path tests, so their results
        /// can be compared directly.
        /// </summary>
        internal int abw() { int n = 0; foreach (string i in paths) if (Work.IsLogPathSplit(i)) n++; return n; }
        internal int abx() { int n = 0; foreach (string i in paths) if (Work.IsLogPath(i)) n++; return n; }
        /// <summary>
        /// `aby` recomputes the hostility test while `abz` reads the cached result, for the same
        /// codes.
        /// </summary>
        internal int aby() { int n = 0; foreach (var cl in codes) if (Hostility.ComputeEnemyType(cl)) n++; return n; }
        internal int abz() { int n = 0; foreach (var cl in codes) if (Hostility.CachedEnemyType(cl)) n++; return n; }
        /// <summary>
        /// Reads `Points[1]` directly, which throws with fewer than two points, whereas `acb` goes
        /// through `PointAt`.
        /// </summary>
        internal BlockPos aca() => pw.Points[1];
        internal BlockPos acb() => pw.PointAt(1);
    }
    sealed class cr
    {
        public string role;

        internal bool acd(Block b) => b?.Code != null && Work.IsStation(role, b);
    }
    sealed class ct
    {
        public int ci; public AssetLocation issuedCode; public ck ace;

        /// <summary>
        /// Matches clothing other than the issued item that fits the type of warrior slot `ci`.
        /// That slot must be an `ItemSlotCharacter`, or the cast throws.
        /// </summary>
        internal bool acf(Item x) => x?.Code != null && x.Code != issuedCode && x.Code.Path.StartsWith("clothes-") && ItemSlotCharacter.IsDressType(new ItemStack(x), ((ItemSlotCharacter)ace.warrior.Inv[ci]).Type);
    }
    sealed class cu
    {
        public ItemSlotCharacter slot;

        internal bool acg(Item x) => x?.Code != null && x.Code.Domain == "game" && x.Code.Path.Contains("brigandine") && ItemSlotCharacter.IsDressType(new ItemStack(x), slot.Type);
    }
    sealed class cv
    {
        public Dictionary<string, AnimationMetaData> ab2;

        /// <summary>
        /// True for animation codes that are absent from `ab2`.
        /// </summary>
        internal bool ach(string c) => !ab2.ContainsKey(c);
    }
    sealed class cw
    {
        public BlockPos o;

        /// <summary>
        /// `aci` is true outside the Z band from `o.Z` to `o.Z`+10. `acj` is true inside the single
        /// column X = `o.X`+6 within that band and below `o.Y`+3. For example, (`o.X`+6.7, `o.Y`+1,
        /// `o.Z`+4) matches.
        /// </summary>
        internal bool aci(Vec3d p) => p.Z < o.Z || p.Z > o.Z + 10;
        internal bool acj(Vec3d p) => (int)Math.Floor(p.X) == o.X + 6 && p.Z >= o.Z && p.Z < o.Z + 10 && p.Y < o.Y + 3;
    }
    sealed class cy
    {
        public bool reached, stuck;
        public Vintagestory.Essentials.WaypointsTraverser pt;
        public EntityBehaviorControlledPhysics phys; public AiTaskManager tm;
        public ck ack;

        /// <summary>
        /// These only ever set the flags, so a reused instance keeps `true` from an earlier run.
        /// </summary>
        internal void acl() { reached = true; }
        internal void acm() { stuck = true; }
        /// <summary>
        /// Teleports the warrior to the centre of `a` and gives it the patrol pair [`a`, `b`] with
        /// 30-tick waits. `PatrolIndex` 1 sends it toward `b` first. Each tick advances `duty2`,
        /// the traverser and physics by 1/30 s. Success means coming within 1.6 blocks of `b`'s
        /// centre horizontally and within 0.9 vertically.
        /// </summary>
        internal bool acn(BlockPos a, BlockPos b, int maxTicks, out string tr, out double maxDrop, ref cm c, ref cn d)
        {
            ack.warrior.Pos.SetPos(a.ToVec3d().Add(0.5, 0, 0.5));
            ack.warrior.Pos.Motion.Set(0, 0, 0);
            ack.warrior.Points = new List<BlockPos> { a.Copy(), b.Copy() };
            ack.warrior.PointWaits = new int[] { 30, 30 };
            ack.warrior.Mode = "patrol"; ack.warrior.PatrolIndex = 1; ack.warrior.PatrolDir = 1;
            c.duty2.StartExecute();
            StringBuilder sb = new();
            maxDrop = 0;
            double lastY = ack.warrior.Pos.Y;
            bool vr = false;
            int i = 0; for (; i < maxTicks; i++)
            {
                c.duty2.ContinueExecute(1f / 30);
                pt.OnGameTick(1f / 30);
                phys?.OnPhysicsTick(1f / 30);
                phys?.AfterPhysicsTick(1f / 30);
                // `lastY` is sampled only on ground, so this captures the largest fall between
                // ground contacts. Standing at Y 5 and landing at 3 records a drop of 2.
                if (ack.warrior.OnGround) { maxDrop = Math.Max(maxDrop, lastY - ack.warrior.Pos.Y); lastY = ack.warrior.Pos.Y; }
                // Records, once only, the Z offset where the warrior first sinks 0.5 below
                // `watchTop`. After that `leftTopAtZ` is no longer NaN. A NaN `watchTop` disables
                // the check.
                if (!double.IsNaN(d.watchTop) && double.IsNaN(d.leftTopAtZ)) { if (ack.warrior.Pos.Y < d.watchTop - 0.5) d.leftTopAtZ = ack.warrior.Pos.Z - d.watchZ0; }
                // While airborne the peak is tracked, and on landing the overshoot is that peak
                // minus the higher of take-off and landing Y. Leaving at 4, peaking at 5.3 and
                // landing at 5 gives 0.3.
                if (d.trackOver)
                {
                    if (!ack.warrior.OnGround) { if (double.IsNaN(d.airFrom)) { d.airFrom = ack.warrior.Pos.Y; d.airPeak = ack.warrior.Pos.Y; } d.airPeak = Math.Max(d.airPeak, ack.warrior.Pos.Y); }
                    else if (!double.IsNaN(d.airFrom)) { d.overshoot = Math.Max(d.overshoot, d.airPeak - Math.Max(d.airFrom, ack.warrior.Pos.Y)); d.airFrom = double.NaN; }
                }
                else lastY = Math.Max(lastY, ack.warrior.Pos.Y);
                // Appends a trace every 30 ticks, one simulated second, with position relative to
                // `a` and "бой" added while fighting.
                if (i % 30 == 0) sb.Append($"[{i}] {ack.warrior.Pos.X - a.X:0.0},{ack.warrior.Pos.Y - a.Y:0.0},{ack.warrior.Pos.Z - a.Z:0.0} {ack.warrior.Status}{(ack.warrior.InFight ? " бой" : "")} ");
                // The threshold is squared to match the squared horizontal distance.
                if (ack.warrior.Pos.XYZ.HorizontalSquareDistanceTo(b.ToVec3d().Add(0.5, 0, 0.5)) < 1.6 * 1.6 && Math.Abs(ack.warrior.Pos.Y - b.Y) < 0.9) { vr = true; break; }
                Thread.Sleep(33);
            }
            // Runs after both an early arrival and a timeout, so the task and the traverser are
            // always stopped.
            c.duty2.FinishExecute(true);
            pt.Stop();
            tr = sb.ToString();
            return vr;
        }

        /// <summary>
        /// Arms the warrior with one `weapon`, sets it to stand at `b0`+(4.5,0,8.5) and spawns a
        /// wolf five blocks east. It ticks up to 600 times, about 20 s at 33 ms, and returns the
        /// number of hits counted.
        /// </summary>
        internal int aco(Item weapon, string label, ref cn a)
        {
            ItemStack hold = ack.warrior.RightHandItemSlot.Itemstack;
            ack.warrior.RightHandItemSlot.Itemstack = new ItemStack(weapon, 1);
            ack.warrior.Points = new List<BlockPos>(); ack.warrior.SetPos("post", a.b0.AddCopy(4, 0, 8)); ack.warrior.Mode = "stand";
            ack.warrior.Pos.SetPos(a.b0.ToVec3d().Add(4.5, 0, 8.5)); ack.warrior.Pos.Motion.Set(0, 0, 0);
            EntityBehaviorHealth bh = ack.warrior.GetBehavior<EntityBehaviorHealth>();
            // The warrior is refilled here and on every tick, so only the wolf can be worn down
            // and the bout ends by the wolf dying or by timeout.
            bh.Health = bh.MaxHealth;
            Entity coward = ack.abp(a.b0.ToVec3d().Add(9.5, 0, 8.5), ref a);
            EntityBehaviorHealth ch = coward.GetBehavior<EntityBehaviorHealth>();
            // Without a health behaviour on the wolf, `ch` is null and `hits` stays 0.
            int hits = 0; float w = ch?.Health ?? 0;
            StringBuilder sb = new();
            for (int i = 0; i < 600; i++)
            {
                Tick(i, new Entity[] { ack.warrior, coward }, ref a);
                bh.Health = bh.MaxHealth;
                // A hit is any health drop above 0.01 since the last one, so several strikes
                // landing in the same tick count once.
                if (ch != null && ch.Health < w - 0.01f) { hits++; w = ch.Health; }
                if (i % 30 == 0) sb.Append($"[{i}] d{ack.warrior.Pos.DistanceTo(coward.Pos.XYZ):0.0} {string.Join("+", tm?.ActiveTasksBySlot?.Where(x => x != null).Select(x => x.GetType().Name.Replace("AiTask", "")) ?? Enumerable.Empty<string>())} | ");
                if (!coward.Alive || !ack.warrior.Alive) break;
                Thread.Sleep(33);
            }
            api.Logger.Notification($"[pelsabex] стенд «бой» ({label}): ударов {hits} за 20 с; " + sb);
            // The wolf is removed and the original hand item restored, so bouts with different
            // weapons do not affect each other.
            coward.Die(EnumDespawnReason.Removed);
            ack.warrior.RightHandItemSlot.Itemstack = hold;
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
            if (arrows > 0) { e.Inv[17].Itemstack = new ItemStack(arrow, arrows); e.Inv[17].MarkDirty(); }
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
