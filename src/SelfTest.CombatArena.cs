/*
 * Stages scripted fights around the block position passed to CombatArena, logging weapon and
 * creature stats and recording results through Check, and Finish then reports the tally.
 * CombatArena first resolves items and creature types, using fixed asset codes with scans as
 * fallback, and returns before any bout if a required one is missing. It then fills one
 * ArenaBench with what it found and runs the scenarios in the order written, each through
 * ArenaBench.One, so LH_SUBJECTS_ARENA can pick scenarios by name and an exception fails only its
 * own scenario. Each scenario builds its own granite site, hires its fighters through beds and
 * clears them, their beds and stray arrows afterwards.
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
            // Every scenario runs on one bench, which adds each hire to hired in order and gives
            // the next bed its own spot.
            var hired = new List<EntitySubject>();

            string Only = Environment.GetEnvironmentVariable("LH_SUBJECTS_ARENA");
            var bench = new ArenaBench
            {
                at = at, ba = ba, stone = stone, w = w, bedN = 0, arrow = arrow, hired = hired,
                partTick = partTick, partSys = partSys, Only = Only, sword = sword, spear = spear,
                bow = bow, wolfT = wolfT, drifterT = drifterT, bearT = bearT
            };
            // Three sword bouts are run and their counters accumulate on the bench. Each bout adds
            // the damage the wolf took.
            for (int s = 1; s <= 3; s++) bench.One("меч против волка", bench.SwordVsWolf);
            // The summary and check appear only if at least one bout body actually incremented
            // wolfBouts.
            if (bench.wolfBouts > 0)
            {
                api.Logger.Notification("[pelsabex] арена: меч против волка — побед {0} из {1}, урона волкам {2:0.#}",
                    bench.wolfWins, bench.wolfBouts, bench.wolfDmg);
                // Passes when the damage summed over all bouts is above zero, even if every bout
                // was lost.
                Check(bench.wolfDmg > 0, "арена: ратник ранит волка (за " + bench.wolfBouts + " боя " + bench.wolfDmg.ToString("0.#") + ", побед " + bench.wolfWins + ")");
            }
            bench.One("без оружия против волка", bench.NoArmsVsWolf);
            // Runs only when a spear was found; a missing bear skips only the bear scenario.
            if (spear != null) bench.One("копьё против дрифтера", bench.SpearVsDrifter);
            if (bearT != null) bench.One("медведь", bench.BearVsSword);
            bench.One("лучник против волка", bench.BowVsWolf);
            // The foreach variable is fresh on each iteration, so each scenario keeps its own dist
            // of 10 or 20.
            foreach (int dist in new[] { 10, 20 }) bench.One("меткость " + dist, new AccuracyScenario { dist = dist, arena = bench }.Run);
            bench.One("стрелы кончились", bench.BowNoArrowsVsWolf);
            bench.One("группа против трёх", bench.PackVsWolf);
            bench.One("враг на столбе", bench.EnemyOnPillar);
            foreach (string m in new[] { "careful", "hold", "chase" }) bench.One("стена " + m, new WallDescentScenario { mode = m, arena = bench }.Run);
            foreach (string m in new[] { "hold", "careful" }) bench.One("зов " + m, new AllyCallScenario { mode = m, arena = bench }.Run);
            bench.One("за стеной", bench.EnemyBehindWall);
            bench.One("лучник догоняет", bench.ChasingArcherBehindWall);
            bench.One("поводок", bench.Leash);
            bench.One("смерть в бою", bench.DeathInBattle);
        }

    }
}
