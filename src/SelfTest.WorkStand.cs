/*
 * Runs the worker self-test bench: it shortens every role's work cycle to one second, builds an
 * 18×18 stone-floored pad, and sets up three lines of input chest, work station and output chest.
 * A miller, a woodcutter and a weaver are hired in turn. The miller runs live through its duty
 * task and is then driven step by step through the Work helpers (LoadStation, Process, Next,
 * Deliver, CanWork, CatchUp), and every outcome goes through Check. A WorkBench hires, counts
 * dropped items and finishes: it writes the saved cycle lengths back, either on the early abort
 * or after UnloadStand finishes, and only then is done called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace PelsaBex
{
    public static partial class SelfTest
    {
        static void WorkStand(Action done)
        {
            var w = api.World;
            var ba = w.BlockAccessor;
            var cfg = SubjectsConfig.Current;
            // Copies the cycle lengths before they are overwritten, so that the bench can put back
            // exactly the values that were there before the bench started.
            var oldCycles = new Dictionary<string, float>(cfg.CycleSeconds);
            // короткий цикл работы на время стенда
            foreach (var r in Roles.All) cfg.CycleSeconds[r] = 1f;
            var bench = new WorkBench { cfg = cfg, oldCycles = oldCycles, w = w, ba = ba, done = done };
            try
            {
                var stone = w.GetBlock(new AssetLocation("game:rock-granite"));
                var chest = w.GetBlock(new AssetLocation("game:chest-east"));
                // Takes the first block in the game domain whose path starts with "quern-",
                // whatever variant that is.
                var quern = w.Blocks.FirstOrDefault(b => b?.Code != null && b.Code.Domain == "game" && b.Code.Path.StartsWith("quern-"));
                var grain = w.GetItem(new AssetLocation("game:grain-spelt"));
                var rye = w.GetItem(new AssetLocation("game:grain-rye"));
                var log = w.GetBlock(new AssetLocation("game:log-placed-oak-ud"));
                var firewood = w.GetItem(new AssetLocation("game:firewood"));
                var stick = w.GetItem(new AssetLocation("game:stick"));
                var twine = w.GetItem(new AssetLocation("game:flaxtwine"));
                // Falls back to any item whose Tool is Axe when the copper felling axe cannot be
                // resolved.
                var axe = w.GetItem(new AssetLocation("game:axe-felling-copper"))
                          ?? w.Items.FirstOrDefault(i => i?.Code != null && i.Tool == EnumTool.Axe);
                var saw = w.Blocks.FirstOrDefault(b => b?.Code != null && Work.IsStation("woodcutter", b));
                var loom = w.Blocks.FirstOrDefault(b => b?.Code != null && Work.IsStation("weaver", b));
                // If any single block or item failed to resolve, the bench aborts: cycle lengths
                // are restored and done is called directly, so UnloadStand is never reached on
                // this path.
                if (new object[] { stone, chest, quern, grain, rye, log, firewood, stick, twine, axe, saw, loom }.Any(x => x == null))
                {
                    Check(false, "работа: нет блоков/предметов для стенда");
                    bench.Finish();
                    return;
                }
                // perGrain is the size of the ground stack for one grain, so 6 grains should give
                // 6 × perGrain flour; with a ground stack of 1 that is 6.
                var flour = grain.GrindingProps.GroundStack.ResolvedItemstack;
                int perGrain = flour.StackSize;

                var b0 = basePos.AddCopy(10, 0, 30);
                // Offsets from -1 to 16 on both axes give an 18×18 area. Each column gets stone at
                // y-1 and air for six blocks above it, which clears anything left from earlier
                // runs.
                for (int dx = -1; dx < 17; dx++)
                for (int dz = -1; dz < 17; dz++)
                {
                    ba.SetBlock(stone.Id, b0.AddCopy(dx, -1, dz));
                    for (int dy = 0; dy < 6; dy++) ba.SetBlock(0, b0.AddCopy(dx, dy, dz));
                }
                // Input chest, station and output chest sit on one line along x, four blocks
                // apart. The woodcutter and weaver lines below repeat this layout at z 8 and z 0.
                var inMill = b0.AddCopy(2, 0, 4);    // сундук сырья жёрнова
                var mill = b0.AddCopy(6, 0, 4);      // жёрнов
                var outMill = b0.AddCopy(10, 0, 4);  // сундук муки
                ba.SetBlock(chest.Id, inMill);
                ba.SetBlock(quern.Id, mill);
                ba.SetBlock(chest.Id, outMill);
                var inMillInv = Work.InvAt(w, inMill);
                var outMillInv = Work.InvAt(w, outMill);
                var miller1 = bench.HireAt(b0.AddCopy(3, 0, 12), "miller");
                // The duty task is looked up only when hiring succeeded, because FindDuty would
                // otherwise be given a null entity.
                var m1duty = miller1 == null ? null : FindDuty(miller1);
                Check(miller1 != null && m1duty != null && inMillInv != null && outMillInv != null, "работа: мельник нанят на стенде, сундуки на месте");
                if (miller1 != null && m1duty != null && inMillInv != null && outMillInv != null)
                {
                    miller1.SetPos("station", mill);
                    miller1.SetPos("in", inMill);
                    miller1.SetPos("out", outMill);
                    miller1.Mode = "work";
                    // Setting LastWorkHours to the current game time means any elapsed-time count
                    // starts from now rather than from when the worker was hired.
                    miller1.LastWorkHours = w.Calendar.TotalHours;
                    miller1.Pos.SetPos(b0.ToVec3d().Add(6.5, 0, 8.5));
                    miller1.Pos.Motion.Set(0, 0, 0);

                    // Часть А — «вживую», строго по действиям мельника.
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 6));
                    m1duty.StartExecute();
                    var ms = new MillerState { outInv = outMillInv, flour = flour, perGrain = perGrain, miller = miller1, md = m1duty, qp = mill, r0 = b0, grain = grain };
                    var seen = new MillerTrace { statuses = new HashSet<string>(), trace = new StringBuilder(), state = ms };
                    Work.StationInv(miller1);
                    // The success condition needs all six grains' flour in the output chest plus
                    // empty hands and no pending "made" stack. The callback runs on every step t,
                    // records lid, grinding and status sightings, and logs a position line every
                    // 60 steps.
                    bool solved = RunDuty(miller1, m1duty, 1500, ms.AllGround, seen.Observe);
                    api.Logger.Notification("[pelsabex] стенд «мельник вживую»: " + seen.trace);
                    // Grain left anywhere counts against the result: in the input chest, in the
                    // station's slots, in the worker's hands, or dropped on the ground near him.
                    int restIn = CountIn(inMillInv, grain) + CountIn(Work.StationInv(miller1), grain)
                               + CarriedCount(miller1, grain)
                               + bench.Drop(miller1.Pos.XYZ, grain, false);
                    // Flour is counted wherever it may sit, so a batch still being carried is not
                    // mistaken for a loss; the check needs exactly 6 × perGrain.
                    int restOut = CountIn(outMillInv, flour.Collectible) + MadeCount(miller1, flour.Collectible)
                               + CarriedCount(miller1, flour.Collectible) + CountIn(Work.StationInv(miller1), flour.Collectible);
                    Check(solved && restIn == 0 && restOut == 6 * perGrain,
                          $"работа вживую: мельник сходил за зерном, смолол у жёрнова, отнёс — зерна 6 → муки {restOut} (осталось зерна {restIn})");
                    Check(seen.statuses.Contains("st-fetching") && seen.statuses.Contains("st-working") && seen.statuses.Contains("st-delivering"),
                          "работа вживую: шаги — за сырьём, у станка, отнести (" + string.Join(",", seen.statuses) + ")");
                    // The lid must have been seen open at least once during the run and be closed
                    // once the task is done.
                    Check(seen.lidSeen && m1duty.LidOpenAt == null, "работа вживую: крышку сундука открывал и закрыл");
                    Check(seen.grindSeen, "работа вживую: жёрнов крутился, пока мелет");
                    m1duty.FinishExecute(true);
                    // After FinishExecute the quern must no longer report grinding, so ending the
                    // duty also stops the station effect.
                    Check(!StationFx.GrindingAt(mill), "работа: «служба» прервана — жёрнов остановлен");

                    // Часть Б — дело прервано у открытого сундука: крышка должна закрыться.
                    ClearInventory(outMillInv);
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 3));
                    m1duty.StartExecute();
                    // Waits until the lid is open and then cuts the task off at once, to catch a
                    // lid left open by an interrupted task.
                    bool adv = RunDuty(miller1, m1duty, 600, ms.LidOpen);
                    m1duty.FinishExecute(true);
                    Check(adv && m1duty.LidOpenAt == null, "крышка: «служба» прервана посреди дела у сундука — крышка закрыта");
                    m1duty.StartExecute();
                    bool used = RunDuty(miller1, m1duty, 600, ms.LidOpenAgain);
                    // Emptying the input chest while the lid is open forces the worker to change
                    // step; the lid then has 60 steps to close.
                    ClearInventory(inMillInv);                                  // сырья под рукой нет — шаг сменился
                    bool cls = RunDuty(miller1, m1duty, 60, ms.LidShut);
                    Check(used && cls, "крышка: сырьё забрали посреди дела у сундука (шаг сменился) — крышка закрыта");
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 3));
                    bool reo = RunDuty(miller1, m1duty, 600, ms.LidOpenThird);
                    // Switching Mode to "stand" while the lid is open is the order-change case.
                    // Mode goes back to "work" afterwards so the despawn case can open the lid
                    // again.
                    miller1.Mode = "stand";
                    cls = RunDuty(miller1, m1duty, 300, ms.LidShutAgain);
                    Check(reo && cls, "крышка: приказ сменили посреди дела у сундука — крышка закрыта");
                    miller1.Mode = "work";
                    bool opd = RunDuty(miller1, m1duty, 600, ms.LidOpenLast);
                    // Simulates an unload despawn in the middle of the chest interaction;
                    // LidOpenAt must be cleared by the despawn handler alone.
                    m1duty.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Unload });
                    Check(opd && m1duty.LidOpenAt == null, "крышка: выгрузка (гибель) посреди дела у сундука — крышка закрыта");
                    m1duty.FinishExecute(true);

                    // Часть В — занятый вход жёрнова, полный сундук готового, поломки станка и сундуков.
                    DropWork(miller1);
                    ClearInventory(inMillInv); ClearInventory(outMillInv); ClearInventory(Work.StationInv(miller1));
                    var qi = Work.StationInv(miller1);     // входной слот жёрнова
                    var qb = ba.GetBlockEntity(mill) as BlockEntityQuern;

                    // вход занят другим зерном — своё остаётся в руках
                    if (qi != null && qb != null)
                    {
                        // The quern input is taken by the rye stack. LoadStation must then keep
                        // the carried grain stack of 5 in hand rather than mix or misplace it.
                        qb.InputSlot.Itemstack = new ItemStack(rye, 2);
                        qb.InputSlot.MarkDirty();
                        Work.Carry(miller1).Itemstack = new ItemStack(grain, 5);
                        Work.LoadStation(miller1);
                        Check(Work.Carrying(miller1) == 5 && qi.Count(ms.IsGrain) == 0,
                              "жёрнов: вход занят рожью — полба осталась в руках, в выход жёрнова не легла");
                        qb.InputSlot.Itemstack = null; qb.InputSlot.MarkDirty();
                        Work.LoadStation(miller1);
                        // Once the input slot is free, the same LoadStation call moves all 5 grain
                        // in and leaves the carry slot empty.
                        Check(Work.Carry(miller1).Empty && qb.InputSlot.Itemstack?.StackSize == 5, "жёрнов: вход свободен — полба во входе");
                    }
                    ClearInventory(qi);
                    DropWork(miller1);

                    // сундук готового полон — мука остаётся при мельнике
                    foreach (var slot in outMillInv)
                    {
                        slot.Itemstack = new ItemStack(stick, stick.MaxStackSize);
                        slot.MarkDirty();
                    }
                    Work.Carry(miller1).Itemstack = new ItemStack(grain, 3);
                    Work.LoadStation(miller1);
                    // One Process call per grain: 3 grains loaded, 3 calls, 3 × perGrain flour.
                    for (int i = 0; i < 3; i++) Work.Process(miller1);
                    // With the output chest full, Deliver returns "st-full" and the flour must
                    // stay with the worker, in the carry slot or the "made" attribute.
                    Check(Work.Next(miller1) == Work.Step.Deliver && Work.Deliver(miller1) == "st-full", "сундук готового полон — «некуда класть»");
                    int kept = CarriedCount(miller1, flour.Collectible) + MadeCount(miller1, flour.Collectible);
                    Check(kept == 3 * perGrain, $"сундук готового полон — мука при нём ({kept}), не пропала");
                    PutInSlot(outMillInv, 0, null);
                    // A null return from Deliver means success. After one slot is freed, the whole
                    // batch must be in the chest and nothing left on the worker.
                    Check(Work.Deliver(miller1) == null && CountIn(outMillInv, flour.Collectible) == 3 * perGrain && Work.Made(miller1) == null && Work.Carry(miller1).Empty,
                          "место в сундуке появилось — мука отнесена целиком");
                    ClearInventory(outMillInv);

                    // жёрнов сломали посреди работы — зерно выпало, смолотое отнесено
                    Work.Carry(miller1).Itemstack = new ItemStack(grain, 5);
                    Work.LoadStation(miller1);
                    Work.Process(miller1);
                    Work.Process(miller1);
                    ba.BreakBlock(mill, null);
                    int qLost = bench.Drop(mill.ToVec3d(), grain, true);
                    // The quern position is set to air and the dropped quern is gathered so later
                    // ground counts are not confused; the quern is placed again after the checks.
                    ba.SetBlock(0, mill);
                    bench.Drop(mill.ToVec3d(), quern, true);
                    var step = Work.Next(miller1);
                    string delivered = Work.Deliver(miller1);
                    Check(qLost == 3 && step == Work.Step.Deliver && delivered == null && CountIn(outMillInv, flour.Collectible) == 2 * perGrain,
                          $"жёрнов сломали: зерно выпало ({qLost} из 3), смолотое ({CountIn(outMillInv, flour.Collectible)}) отнесено");
                    Check(Work.CanWork(miller1) == "st-nostation", $"жёрнов сломали — «нет станка» ({Work.CanWork(miller1)})");
                    ba.SetBlock(quern.Id, mill);

                    // сундук сырья сломали — зерно выпало; сундук готового сломали — мука при нём.
                    ClearInventory(outMillInv);
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 10));
                    // A broken input chest spills its 10 grains, and CanWork must then report
                    // "st-noinput". The inventory is looked up again after the chest is replaced,
                    // because the old reference belongs to the broken block.
                    ba.BreakBlock(inMill, null);
                    int bin = bench.Drop(inMill.ToVec3d(), grain, true);
                    bench.Drop(inMill.ToVec3d(), chest, true);
                    Check(bin == 10 && Work.CanWork(miller1) == "st-noinput", $"сундук сырья сломали: зерно выпало ({bin}), «нет сундука сырья»");
                    ba.SetBlock(chest.Id, inMill);
                    inMillInv = Work.InvAt(w, inMill);
                    Work.Carry(miller1).Itemstack = new ItemStack(grain, 2);
                    Work.LoadStation(miller1);
                    Work.Process(miller1);
                    Work.Process(miller1);
                    Work.Next(miller1);
                    // Breaking the output chest after two portions are ground leaves nowhere to
                    // deliver. Deliver returns "st-nooutput" and the 2 × perGrain flour stays with
                    // the worker until the chest is placed again.
                    ba.BreakBlock(outMill, null);            // носить некуда
                    bench.Drop(outMill.ToVec3d(), chest, true);
                    Check(Work.Deliver(miller1) == "st-nooutput" && CarriedCount(miller1, flour.Collectible) + MadeCount(miller1, flour.Collectible) == 2 * perGrain,
                          "сундук готового сломали — мука при нём, «нет сундука для готового»");
                    ba.SetBlock(chest.Id, outMill);
                    outMillInv = Work.InvAt(w, outMill);
                    Check(Work.Deliver(miller1) == null && CountIn(outMillInv, flour.Collectible) == 2 * perGrain, "сундук поставили снова — мука отнесена");

                    // Часть Г — досчёт: зерно из рук и со входа жёрнова смалывается без тиков.
                    ClearInventory(outMillInv); DropWork(miller1); ClearInventory(inMillInv); ClearInventory(Work.StationInv(miller1));
                    // Catch-up input is 4 grains in hand and 2 in the quern's input slot.
                    Work.Carry(miller1).Itemstack = new ItemStack(grain, 4);
                    qb = ba.GetBlockEntity(mill) as BlockEntityQuern;
                    qb.InputSlot.Itemstack = new ItemStack(grain, 2); qb.InputSlot.MarkDirty();
                    var cal = w.Calendar;
                    // Converts 10 real seconds into game hours with SpeedOfTime and
                    // CalendarSpeedMul. For example, 60 and 0.5 give 10 × 60 × 0.5 / 3600 ≈ 0.083
                    // hours. With a one-second cycle that leaves time for all 6 portions, which
                    // CatchUp returns as its count.
                    miller1.LastWorkHours = cal.TotalHours - 10 * cal.SpeedOfTime * cal.CalendarSpeedMul / 3600.0;
                    int caught = Work.CatchUp(miller1);
                    Check(caught == 6 && CountIn(outMillInv, flour.Collectible) == 6 * perGrain
                                      && Work.Carry(miller1).Empty && qb.InputSlot.Empty,
                          $"досчёт: зерно из рук (4) и с жёрнова (2) смолото ({caught} порций, муки {CountIn(outMillInv, flour.Collectible)})");
                    ClearInventory(outMillInv);

                    // сундук сырья в незагруженной земле — досчёт откладывается, пока земля не загрузится.
                    var farInv = basePos.AddCopy(1280, 0, 0);
                    Check(w.BlockAccessor.GetChunkAtBlockPos(farInv) == null, "досчёт: дальняя земля не загружена");
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 5));
                    miller1.SetPos("in", farInv);
                    var cal2 = w.Calendar;
                    miller1.LastWorkHours = cal2.TotalHours - 10 * cal2.SpeedOfTime * cal2.CalendarSpeedMul / 3600.0;
                    // With the input chest in unloaded land, CatchUp returns -1 and changes
                    // nothing, so the 5 grains are still there for the next call.
                    Check(Work.CatchUp(miller1) == -1, "досчёт: сундук в незагруженной земле — отложен (−1)");
                    miller1.SetPos("in", inMill);
                    // Pointing "in" back at the loaded chest lets the same stored LastWorkHours be
                    // counted again, and all 5 grains are ground.
                    Check(Work.CatchUp(miller1) == 5 && CountIn(outMillInv, flour.Collectible) == 5 * perGrain,
                          "досчёт: земля загрузилась — досчитано (5)");

                    // работник уснул и проснулся — пропущенное время досчитывается при пробуждении
                    ClearInventory(outMillInv); ClearInventory(inMillInv); DropWork(miller1); ClearInventory(Work.StationInv(miller1));
                    // Thirty grains is more than the few portions of live work plus the roughly 8
                    // portions of the simulated gap can use, so input never runs out during the
                    // test.
                    PutInSlot(inMillInv, 0, new ItemStack(grain, 30));
                    miller1.Mode = "work";
                    miller1.LastWorkHours = w.Calendar.TotalHours;
                    m1duty.StartExecute();
                    // caught2 snapshots all flour once live work has caught up, so only portions
                    // made after the sleep are counted.
                    bool tc = RunDuty(miller1, m1duty, 900, ms.CaughtUpWorking);
                    int caught2 = CountIn(outMillInv, flour.Collectible) + MadeCount(miller1, flour.Collectible) + CarriedCount(miller1, flour.Collectible);
                    // 8 секунд реального времени в игровых часах
                    var cal3 = w.Calendar;
                    // Eight real seconds in game hours, using the same conversion as above; with
                    // one-second cycles about 8 portions are expected.
                    float gap = (float)(8.0 * cal3.SpeedOfTime * cal3.CalendarSpeedMul / 3600.0);
                    // OnStateChanged receives the state the entity is leaving, so each call passes
                    // the opposite of the state just set. The calendar is moved forward while the
                    // worker is inactive.
                    miller1.State = EnumEntityState.Inactive;
                    m1duty.OnStateChanged(EnumEntityState.Active);
                    cal3.Add(gap);
                    miller1.State = EnumEntityState.Active;
                    m1duty.OnStateChanged(EnumEntityState.Inactive);
                    bool timed = RunDuty(miller1, m1duty, 60, ms.CaughtUp);
                    int caught3 = CountIn(outMillInv, flour.Collectible) + MadeCount(miller1, flour.Collectible) + CarriedCount(miller1, flour.Collectible);
                    // Max(1, perGrain) avoids dividing by zero. The accepted range of 7 to 10
                    // allows for a cycle boundary on either side of the 8 seconds.
                    int caughtN = (caught3 - caught2) / System.Math.Max(1, perGrain);
                    Check(tc && timed && caughtN >= 7 && caughtN <= 10,
                          $"досчёт: проснулся (игрок подошёл) — досчитано {caughtN} порций за 8 с без тиков");
                    int gr1 = CountIn(inMillInv, grain) + CountIn(Work.StationInv(miller1), grain) + CarriedCount(miller1, grain);
                    // Grain still unground plus flour converted back into portions must add up to
                    // the 30 grains that were put in.
                    Check(gr1 + caught3 / System.Math.Max(1, perGrain) == 30, $"досчёт: баланс — зерна {gr1} + муки {caught3} = 30 порций");
                    m1duty.FinishExecute(true);
                }

                // --- дровосек: бревна из сундука, колка топором, дрова в сундук.
                var twI = b0.AddCopy(2, 0, 8);
                var twW = b0.AddCopy(6, 0, 8);
                var twO = b0.AddCopy(10, 0, 8);
                ba.SetBlock(chest.Id, twI);
                ba.SetBlock(saw.Id, twW);
                ba.SetBlock(chest.Id, twO);
                var twIn = Work.InvAt(w, twI);
                var twOut = Work.InvAt(w, twO);
                var wc = bench.HireAt(b0.AddCopy(9, 0, 12), "woodcutter");
                Check(wc != null && twIn != null && twOut != null, "работа: дровосек нанят на стенде");
                if (wc != null && twIn != null && twOut != null)
                {
                    wc.SetPos("station", twW);
                    wc.SetPos("in", twI);
                    wc.SetPos("out", twO);
                    wc.Mode = "work";
                    PutInSlot(twIn, 0, new ItemStack(log, 3));
                    var hand = wc.RightHandItemSlot;        // топор на нём — дрова в сундук
                    hand.Itemstack = new ItemStack(axe, 1);
                    hand.MarkDirty();
                    // По числам Immersive Woodworking: бревно — 3 прочности топора, 4 — пилы
                    int axeHit = Work.ToolWear("woodcutter"), sawHit = Work.ToolWear("sawyer");
                    Check(axeHit == 3 && sawHit == 4, $"износ — по числам Immersive Woodworking: топор {axeHit} за бревно, пила {sawHit}");
                    int dur1 = axe.GetRemainingDurability(hand.Itemstack);
                    // One Fetch takes all 3 logs from the input chest in a single trip.
                    Check(Work.Next(wc) == Work.Step.Fetch && Work.Fetch(wc) == null && CarriedCount(wc, log) == 3, "дровосек взял 3 бревна");
                    Check(Work.Process(wc) == null && MadeCount(wc, firewood) > 0, $"дровосек расколол бревно ({MadeCount(wc, firewood)} дров)");
                    int cut1 = MadeCount(wc, firewood);
                    // Splitting one log must cost the axe exactly axeHit durability.
                    Check(axe.GetRemainingDurability(hand.Itemstack) == dur1 - axeHit, $"топор потерял {dur1 - axe.GetRemainingDurability(hand.Itemstack)} прочности за бревно");

                    // топор взяли прямо у колоды — потом вернули: станок не требует его один раз и навсегда;
                    var taken = hand.Itemstack;
                    hand.Itemstack = null;
                    hand.MarkDirty();
                    // Taking the axe from the hand makes CanWork report "st-noaxe". Next then
                    // picks Deliver: the split firewood goes to the chest and the 2 unsplit logs
                    // stay with the worker.
                    Check(Work.CanWork(wc) == "st-noaxe", "отняли топор — «нет топора»");
                    Check(Work.Next(wc) == Work.Step.Deliver && Work.Deliver(wc) == null && CountIn(twOut, firewood) == cut1 && CarriedCount(wc, log) == 2,
                          $"отняли топор — дрова отнёс ({CountIn(twOut, firewood)}), 2 бревна при нём");
                    hand.Itemstack = taken;
                    hand.MarkDirty();
                    // Putting the same stack back returns Next to Station, so a missing axe is
                    // checked again each time rather than once.
                    Check(Work.Next(wc) == Work.Step.Station && Work.CanWork(wc) == null, "вернули топор — снова к колоде");

                    // топор сломался на последнем бревне — дрова есть, работы нет;
                    hand.Itemstack.Attributes.SetInt("durability", 2);
                    Check(Work.Process(wc) == null && hand.Empty && MadeCount(wc, firewood) == cut1 && Work.CanWork(wc) == "st-noaxe",
                          "топор сломался на последнем бревне — дрова есть, «нет топора»");
                    hand.Itemstack = new ItemStack(axe, 1);
                    hand.MarkDirty();

                    // гибель с запасом — бревна, дрова и топор падают на землю
                    var cpos = wc.Pos.XYZ;
                    bench.Drop(cpos, log, true); bench.Drop(cpos, firewood, true); bench.Drop(cpos, axe, true);
                    int wclog = CarriedCount(wc, log), wcfw = MadeCount(wc, firewood);
                    wc.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.BluntAttack });
                    int gLog = bench.Drop(cpos, log, true), gFw = bench.Drop(cpos, firewood, true),
                        gAxe = bench.Drop(cpos, axe, true);
                    // Everything the worker held must land on the ground: the logs he carried, the
                    // firewood he made, and the single axe.
                    Check(gLog == wclog && gFw == wcfw && gAxe == 1,
                          $"гибель с запасом: на земле бревен {gLog}/{wclog}, дров {gFw}/{wcfw}, топор {gAxe}");
                }

                // --- ткач: один цикл берёт нити из двух кучек
                var loomIn  = b0.AddCopy(2, 0, 0);
                var loomAt  = b0.AddCopy(6, 0, 0);
                var loomOut = b0.AddCopy(10, 0, 0);
                ba.SetBlock(chest.Id, loomIn);
                ba.SetBlock(loom.Id, loomAt);
                ba.SetBlock(chest.Id, loomOut);
                var weaver = bench.HireAt(b0.AddCopy(13, 0, 12), "weaver");
                var loomInInv  = Work.InvAt(w, loomIn);
                var loomOutInv = Work.InvAt(w, loomOut);
                if (weaver != null && loomInInv != null && loomOutInv != null)
                {
                    weaver.SetPos("station", loomAt);
                    weaver.SetPos("in", loomIn);
                    weaver.SetPos("out", loomOut);
                    // Twine is split into two stacks of 3, so one cycle has to draw TwinePerLinen
                    // across both slots. The output must then hold one linen and the input 6 −
                    // TwinePerLinen twine.
                    PutInSlot(loomInInv, 0, new ItemStack(twine, 3));
                    PutInSlot(loomInInv, 1, new ItemStack(twine, 3));
                    Check(Work.Cycle(weaver) == null && CountIn(loomOutInv, w.GetBlock(new AssetLocation("game:linen-normal-down"))) == 1 && CountIn(loomInInv, twine) == 6 - SubjectsConfig.Current.TwinePerLinen,
                          $"досчёт ткача: нити из двух кучек (3+3) — лён соткан, нитей осталось {CountIn(loomInInv, twine)}");
                    weaver.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.BluntAttack });
                }
                else Check(false, "работа: ткач не нанят на стенде");

                // The miller is killed only if he was hired and is still alive; the woodcutter and
                // weaver were already killed inside their own sections.
                if (miller1 != null && miller1.Alive) miller1.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.BluntAttack });
            }
            catch (Exception e)
            {
                api.Logger.Error("[pelsabex] стенд работы: ошибка {0}", e);
                Check(false, "стенд работы: исключение " + e.GetType().Name);
            }

            // Reached after a normal run and after a caught exception. Cycle lengths are restored
            // and done is called only when UnloadStand ends, through the bench's Finish.
            UnloadStand(bench.Finish);
        }
    }
}
