/*
 * Stages scripted fights around the block position passed to CombatArena, logging weapon and
 * creature stats and recording results through Check, and Finish then reports the tally.
 * CombatArena first resolves items and creature types, using fixed asset codes with scans as
 * fallback, and returns before any bout if a required one is missing. The scenarios run in the
 * order written and share the hired list, which grows each time Hired(hired) is called. The later
 * scenarios index hired[0], hired[1] and hired[2], so they depend on the entries added earlier.
 * Several scenarios rebuild a granite floor at height 95 and add walls or pillars before
 * teleporting fighters onto it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex
{
    /// <summary>
    /// Самопроверка в настоящей игре без участия человека.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Logs the ok count and the number of failures, and appends the failure messages joined by
        /// "; " only when at least one exists.
        /// </summary>
        static void Finish()
        {
            api.Logger.Notification("[pelsabex] самопроверка: готово — да {0}, нет {1}{2}",
                ok, fails.Count, fails.Count > 0 ? ": " + string.Join("; ", fails) : "");
        }

        /// <summary>Бой рядом: готовит место и выводит характеристики всех участников боя.</summary>
        static void CombatArena(BlockPos at)
        {
            var w = api.World;
            var ba = w.BlockAccessor;
            // Granite is used for every floor, pillar and wall built below.
            var stone = w.GetBlock(new AssetLocation("game:rock-granite"));
            var partSys = api.ModLoader.GetModSystem<EntityPartitioning>();
            // Looked up through reflection because OnServerTick is a non-public instance method of
            // EntityPartitioning.
            var partTick = typeof(EntityPartitioning).GetMethod("OnServerTick",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Turns on fight tracing in EntitySubject for every bout that follows.
            EntitySubject.TraceFight = true;
            api.Logger.Notification("[pelsabex] арена: враждебные типы ({0}) — {1}",
                Hostility.HostileTypes.Count(), string.Join(", ",
                    Hostility.HostileTypes.OrderBy(x => x)));
            // The sword scan accepts only game-domain items whose path starts with "blade-" and
            // whose Tool is Sword, and x?.Code skips null slots in w.Items.
            Item sword = w.GetItem(new AssetLocation("game:blade-falx-iron"))
                ?? w.Items.FirstOrDefault(x => x?.Code != null && x.Code.Domain == "game"
                    && x.Code.Path.StartsWith("blade-") && x.Tool == EnumTool.Sword);
            // The spear fallback checks only Tool == Spear and applies no path filter.
            Item spear = w.GetItem(new AssetLocation("game:spear-generic-iron"))
                ?? w.Items.FirstOrDefault(x => x?.Code != null && x.Code.Domain == "game"
                    && x.Tool == EnumTool.Spear);
            Item bow = w.GetItem(new AssetLocation("game:bow-recurve"))
                ?? w.Items.FirstOrDefault(i => i?.Code != null && i.Code.Domain == "game"
                    && i.Code.Path.StartsWith("bow-"));
            // Arrows have no scan fallback: copper, then flint, otherwise null, and a null arrow
            // stops the arena at the check below.
            Item arrow = w.GetItem(new AssetLocation("game:arrow-copper"))
                ?? w.GetItem(new AssetLocation("game:arrow-flint"));
            // Волк, медведь, дрифтер — характеристики в лог.
            var wolfT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game"
                && t.Code.Path.StartsWith("wolf-") && t.Code.Path.Contains("adult")
                && t.Code.Path.EndsWith("male"));
            // Takes the first adult bear type found in enumeration order. A missing bear skips
            // only the bear scenario.
            var bearT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game"
                && t.Code.Path.StartsWith("bear-") && t.Code.Path.Contains("adult"));
            // The drifter has no fallback, so a missing type ends the arena.
            var drifterT = w.GetEntityType(new AssetLocation("game:drifter-normal"));
            // Bow and arrow damage come from the "damage" attribute with a default of 0, and a
            // missing item shows as an empty field.
            api.Logger.Notification("[pelsabex] арена: меч {0} (урон {1}, дальность {2}), копьё {3} "
                + "(урон {4}, дальность {5}), лук {6} (урон {7}), стрела {8} (урон {9}); "
                + "волк {10}, медведь {11}, дрифтер {12}",
                sword?.Code, sword?.AttackPower, sword?.AttackRange,
                spear?.Code, spear?.AttackPower, spear?.AttackRange,
                bow?.Code, bow?.Attributes?["damage"].AsFloat(0),
                arrow?.Code, arrow?.Attributes?["damage"].AsFloat(0),
                wolfT?.Code, bearT?.Code, drifterT?.Code);
            // Враждебность семейств: форель не должна быть врагом, щука — в лог.
            var troutT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game"
                && t.Code.Path.StartsWith("fish-freshwater-trout"));
            var pikeT = w.EntityTypes.FirstOrDefault(t => t.Code.Domain == "game"
                && t.Code.Path.StartsWith("fish-freshwater-pike"));
            // A missing trout type also fails this check, because a null troutT makes the whole
            // condition false.
            Check(troutT != null && !Hostility.ComputeEnemyType(troutT.Code),
                "арена: форель — не враг (задача нападения у неё выключена)");
            // The pike result is only logged and never checked.
            if (pikeT != null)
            {
                api.Logger.Notification("[pelsabex] арена: щука — враг: {0}",
                    Hostility.ComputeEnemyType(pikeT.Code));
            }
            Check(sword != null && bow != null && arrow != null && wolfT != null
                && drifterT != null, "арена: есть меч, лук, стрелы, волк, дрифтер");
            // The Check above has already recorded the failure, so returning here skips every
            // scenario.
            if (sword == null || bow == null || arrow == null || wolfT == null
                || drifterT == null) return;
            // Shared by the scenarios that pass it to Hired, so entries accumulate across them in
            // order.
            var hired = new List<EntitySubject>();
            int bedN = 0;

            string Only = Environment.GetEnvironmentVariable("LH_SUBJECTS_ARENA");
            int wolfWins = 0, wolfBouts = 0;
            float wolfDmg = 0;
            // Three sword bouts are run and their counters accumulate. Each bout adds the watched
            // entity's MaxHealth (0 when none) minus mechanics.me.Health; for example, a max of 35
            // and a health of 20 add 15.
            for (int s = 1; s <= 3; s++) Scenario("меч против волка", () => {
                var mechanics = new Swordsman(pick(14750)).Make(sword);
                var wolf = new Wolf(pick(14751)).Make();
                Bout(mechanics, wolf);
                wolfBouts++;
                if (mechanics.me.Alive) wolfWins++;
                wolfDmg += (mechanics.me.WatchedEntity?.GetBehavior<EntityBehaviorHealth>()
                    ?.MaxHealth ?? 0) - mechanics.me.Health;
            });
            // The summary and check appear only if at least one bout body actually incremented
            // wolfBouts.
            if (wolfBouts > 0)
            {
                api.Logger.Notification("[pelsabex] арена: меч против волка — побед {0} из {1}, урона волкам {2:0.#}",
                    wolfWins, wolfBouts, wolfDmg);
                // Passes when the damage summed over all bouts is above zero, even if every bout
                // was lost.
                Check(wolfDmg > 0, "арена: ратник ранит волка (за " + wolfBouts + " боя " + wolfDmg.ToString("0.#") + ", побед " + wolfWins + ")");
            }
            Scenario("без оружия против волка", () =>
            {
                var villager = new Villager(pick(14762)).Make();
                var wolf = new Wolf(pick(14763)).Make();
                Bout(villager, wolf);
            });
            // Runs only when a spear was found. Spear mode is set on the Countryman before Make,
            // so Make builds it with that mode.
            if (spear != null) Scenario("копьё против дрифтера", () =>
            {
                var custom = new Countryman(pick(14758));
                custom.SetWeaponMode("spear");
                var mechanics = custom.Make(spear);
                var drifter = new Drifter(pick(14759)).Make();
                Bout(mechanics, drifter);
            });
            // d1 lives until the lambda ends and d2 only until the inner block ends, so d2 is
            // disposed first. The master comes from the local hired2, which keeps this hire out of
            // the shared list.
            if (bearT != null) Scenario("медведь", () =>
            {
                using var d1 = new TypeSwap(api.World, bearT);
                using (var d2 = new TypeSwap(api.World, "game:humanoid-highwayman-male"))
                {
                    var hired2 = new List<EntitySubject>();
                    var mechanics = new Swordsman(pick(14760)).Make(sword);
                    mechanics.loyal = true;
                    mechanics.masterId = Hired(hired2).FollowTarget.EntityId;
                    var bear = new Bear(pick(14761)).Make();
                    Bout(mechanics, bear);
                }
            });
            // In each archer scenario the archer is made loyal, is bound to a freshly hired
            // follower's follow target and is passed to bed before the ranged bout.
            Scenario("лучник против волка", () => {
                var archer = new Archer(pick(14750)).Make(bow, arrow);
                archer.loyal = true;
                archer.masterId = Hired(hired).FollowTarget.EntityId;
                bed(archer);
                var wolf = new Wolf(pick(14760)).Make();
                RangedBout(archer, wolf, 10);
            });
            // The foreach variable is fresh on each iteration, so each lambda keeps its own dist
            // of 10 or 20.
            foreach (int dist in new[] { 10, 20 }) Scenario("меткость " + dist, () => {
                    var archer = new Archer(pick(14761)).Make(bow, arrow);
                    archer.loyal = true;
                    archer.masterId = Hired(hired).FollowTarget.EntityId;
                    bed(archer);
                    var drifter = new Drifter(pick(14762)).Make();
                    RangedBout(archer, drifter, dist);
                });
            Scenario("стрелы кончились", () =>
            {
                var archer = new Archer(pick(14762)).Make(bow, arrow);
                archer.loyal = true;
                archer.masterId = Hired(hired).FollowTarget.EntityId;
                bed(archer);
                var drifter = new Drifter(pick(14763)).Make();
                RangedBout(archer, drifter, 10);
            });
            // Places three drifters at X+3, X+2 and X+1 on row Z+4. It waits up to 10 s for the
            // hired entity to come within 6 blocks of at, then lets the fight run 2 s more.
            Scenario("группа против трёх", () => {
            var mine = Hired(hired);
            for (int i = 0; i < 3; i++)
            {
                var d = new Drifter(pick(14770 + i)).Make();
                d.Entity.TeleportTo(at.X + 3 - i, at.Y, at.Z + 4);
            }
            Wait(() => mine.Entity.ServerPos.DistanceTo(at.ToVec3d()) < 6, 10000);
            Thread.CurrentThread.Join(2000);
        });
            Scenario("враг на столбе", () => {
            const int gy = 95;
            // Writes stone at y == 95 and block id 0 on y 91–94, over x −8..+12 and z −8..+10
            // relative to at.
            for (int x = at.X - 8; x <= at.X + 12; x++) for (int y = gy - 4; y <= gy; y++)
                for (int z = at.Z - 8; z <= at.Z + 10; z++)
                    ba.SetBlock(y == gy ? stone.BlockId : 0, new BlockPos(x, y, z));
            // A 2×2 column at x+4..5 and z+3..4 fills y 96–98. Both fighters are then dropped from
            // y 99.
            for (int x = at.X + 4; x <= at.X + 5; x++) for (int y = gy + 1; y <= gy + 3; y++)
                for (int z = at.Z + 3; z <= at.Z + 4; z++) ba.SetBlock(stone.BlockId, new BlockPos(x, y, z));
            var c = Hired(hired);
            c.Entity.TeleportTo(at.X + 2, gy + 4, at.Z + 4);
            var d = new Drifter(pick(14750 + 3000)).Make();
            d.Entity.TeleportTo(at.X + 9, gy + 4, at.Z + 3);
            // Waits up to 10 s for the follow target to be cleared and for Deaf(c) to hold.
            Wait(() => c.FollowTarget == null && Deaf(c), 10000);
            Thread.CurrentThread.Join(2000);
        });
            foreach (string m in new[] { "careful", "hold", "chase" }) Scenario("стена " + m, () => {
                // Fetched through reflection as a static non-public method. The listener stores
                // its first argument in noticed and returns true, so noticed stays null unless the
                // listener is called.
                var ly = EntitySubject.Systems["ly"].GetType().GetMethod("doOrPush",
                BindingFlags.Static | BindingFlags.NonPublic);
                string noticed = null;
                Func<string, string, bool> listen = (w, cl) => { noticed = w; return true; };
                ly.Invoke(null, new object[] { WeaponMode.Command, listen });
                const int gy = 95;
                for (int x = at.X - 8; x <= at.X + 12; x++) for (int y = gy - 4; y <= gy; y++)
                    for (int z = at.Z - 4; z <= at.Z + 12; z++)
                        ba.SetBlock(y == gy ? stone.BlockId : 0, new BlockPos(x, y, z));
                // A wall 4 blocks wide and 3 high at z+7 stands between the hire at z+3 and the
                // drifter at z+10.
                for (int x = at.X + 3; x <= at.X + 6; x++) for (int y = gy + 1; y <= gy + 3; y++)
                    ba.SetBlock(stone.BlockId, new BlockPos(x, y, at.Z + 7));
                var st = Hired(hired);
                st.Entity.TeleportTo(at.X, gy + 1, at.Z + 3);
                var dw = new Drifter(pick(14750 + 4000)).Make();
                dw.Entity.TeleportTo(at.X + 4, gy + 1, at.Z + 10);
                st.Behavior?.SendCommand(m);
                // In the non-chase modes the drifter behind the wall is assigned directly as the
                // melee target.
                if (m != "chase") st.MeleeTarget = dw.Entity;
                // Chase waits for SameTargetChaseTimer to start. The other modes wait on the
                // horizontal angle between the look vector and the point behind the wall, and the
                // log below divides that same angle by DEG2RAD to report degrees.
                Wait(() =>
                {
                    if (m == "chase") return st.SameTargetChaseTimer > 0;
                    return Vec(st.LookVector).IncludeY().AngleTo(
                        (at.ToVec3d().Add(5, gy + 1, 10) - st.Pos.XYZ).IncludeY()) < 10;
                });
                // Pings both entities and then gives them 1.5 s before the checks.
                st.Ping(); dw.Ping(); Thread.CurrentThread.Join(1500);
                if (m == "chase")
                {
                    // In chase mode the listener must not have been called.
                    Check(noticed == null, m + ": клик в пустоту не принят (" + noticed + ")");
                }
                else
                {
                    // Passes when the target was cleared or is no longer alive.
                    Check(st.MeleeTarget == null || st.MeleeTarget?.Alive != true,
                        m + ": зов не достаёт мишень за стеной");
                }
                api.Logger.Notification("[pelsabex] {0}: поворот стеной {1}°, близость к цели {2}, цель {3}",
                    m, Vec(st.LookVector).IncludeY().AngleTo(
                        (at.ToVec3d().Add(5, gy + 1, 10) - st.Pos.XYZ).IncludeY()) / GameMath.DEG2RAD,
                    st.Pos.XYZ.IncludeY().DistanceTo(dw.Entity.ServerPos.XYZ.IncludeY()),
                    st.MeleeTarget != null && st.MeleeTarget?.Alive == true ? "жива" : "нет");
            });
            foreach (string m in new[] { "hold", "careful" }) Scenario("зов " + m, () => {
                var ly = EntitySubject.Systems["ly"].GetType().GetMethod("doOrPush", BindingFlags.Static | BindingFlags.NonPublic);
                ly.Invoke(null, new object[] { WeaponMode.Command, envelope });
                // Clears follow targets in rotated order, starting from the second entry and
                // ending with the first; [a, b, c] is cleared as b, c, a. It then polls every 200
                // ms until the first entry has no goal entity.
                foreach (var it in hired.Skip(1).Concat(hired.Take(1))) it.FollowTarget = null;
                while (hired.Take(1).Any(it => it.Ai.GoalEntity() != null)) Thread.CurrentThread.Join(200);
                var c = hired[0];
                click(EntitySubject.Systems["ly"], m);
            });
            Scenario("за стеной", () => {
                envelope();
                // hired[2] is the fighter under test, and the first two entries are frozen out of
                // the fight.
                foreach (var it in hired) it.FollowTarget = null;
                while (hired.Take(2).Any(it => it.Ai.GoalEntity() != null)) Thread.CurrentThread.Join(200);
                var c = hired[2];
                const int gy = 95;
                for (int x = at.X - 4; x <= at.X + 4; x++) for (int y = gy - 4; y <= gy; y++)
                    for (int z = at.Z - 4; z <= at.Z + 4; z++) ba.SetBlock(y == gy ? stone.BlockId : 0, new BlockPos(x, y, z));
                // A wall 9 blocks wide and 3 high at z+2 separates the fighter at the centre from
                // the drifter at x+3, z+3.
                for (int x = at.X - 4; x <= at.X + 4; x++) for (int y = gy + 1; y <= gy + 3; y++)
                    ba.SetBlock(stone.BlockId, new BlockPos(x, y, at.Z + 2));
                c.Entity.TeleportTo(at.X, gy + 1, at.Z);
                foreach (var it in hired.Take(2))
                {
                    it.Entity.TeleportTo(at.X, gy, at.Z);
                    it.Brain.Shutdown();
                    // Brain.Shutdown plus SetState(-2) is applied again after the first
                    // engagement, because the two frozen entries are re-frozen before the second
                    // phase.
                    it.SetState(-2);
                }
                var drifter = new Drifter(pick(14750)).Make();
                drifter.Entity.TeleportTo(at.X + 3, gy + 1, at.Z + 3);
                // The fighter must first pick up the target and then drop it before the drifter is
                // moved.
                Wait(() => c.MeleeTarget != null);
                Wait(() => c.MeleeTarget == null);
                foreach (var it in hired.Take(2))
                {
                    it.Brain.Shutdown();
                    it.SetState(-2);
                }
                var away = drifter.Entity.Pos.XYZ - c.Entity.Pos.XYZ;
                // Y is zeroed before Normalize so the move stays level. An offset of (3, 0, 3)
                // normalises to about (0.71, 0, 0.71), and times 7 gives about (4.95, 0, 4.95).
                away.Y = 0; away.Normalize();
                drifter.Entity.TeleportTo(drifter.Entity.Pos.XYZ + away * 7);
                // Waits up to 10 s for the fighter to take a target again after the drifter is
                // pushed 7 blocks away.
                Wait(() => c.MeleeTarget != null, 10000);
                Check(c.MeleeTarget != null, "стена: убежавший за стену волком дальше не идёт");
            });
            Scenario("лучник догоняет", () =>
            {
                var archer = new Archer(pick(14780)).Make(bow, arrow);
                archer.loyal = true;
                archer.masterId = Hired(hired).FollowTarget.EntityId;
                bed(archer);
                // Беглец на месте, гончая в 26: стрелять уже поздно, быстрый догонит.
                ArenaRun("лучник догоняет", 26, hunter: true);
                // The archer's melee target must end within 5 blocks of at.
                Check(Vec(archer.MeleeTarget?.Pos.XYZ).DistanceTo(at.ToVec3d()) < 5,
                    "гончая: лучник не пошёл за целью сам");
            });
            for (int i = 1; i <= 3; i++) Scenario("поводок " + i, () =>
            {
                var me = hired[1];
                // Only logs the current and next tasks of hired[1] and the tasks of its follow and
                // melee targets. These three runs record no checks.
                api.Logger.Notification("[pelsabex] поводок: за {0} — {1}, мой ход {2}, цель {3}",
                    me.Ai.CurrentTask?.GetType().Name, me.FollowTarget?.Ai?.CurrentTask?.GetType().Name,
                    me.Ai.NextTask?.GetType().Name, me.MeleeTarget?.Ai?.CurrentTask?.GetType().Name);
            });
            Scenario("смерть в бою", () => {
            var me = Hired(hired);
            var drifter = new Drifter(pick(14790)).Make();
            drifter.Entity.TeleportTo(at.ToVec3d().Add(3, 0, 0));
            // Compares by object reference against drifter.Post and waits up to 15 s.
            Wait(() => (me.MeleeTarget as object) == drifter.Post, 15000);
            Thread.CurrentThread.Join(2000);
            // Puts stone one block above the drifter's starting spot at at.X + 3.
            ba.SetBlock(stone.BlockId, new BlockPos(at.X + 3, at.Y, at.Z) + new BlockPos(0, 1, 0));
            // Health −1 puts the drifter below zero health.
            drifter.Player.GetBehavior<EntityBehaviorHealth>().Health = -1;
            // Waits up to 10 s until the hire's entity is gone or emergency state 20 has been
            // left.
            Wait(() => me.Ent.Entity == null || !me.Ai.EmergencyStates.Contains(20), 10000);
            api.Logger.Notification("[pelsabex] после смерти: жив {0}, угроза {1}, убегание {2}",
                me.Ent.Entity?.Alive, me.Brain.Threat?.Name, me.Ai.EmergencyStates.Contains(20));
            });
        }

    }
}
