/*
 * Holds the add-on's tunable game values as public fields with built-in defaults, and keeps one
 * shared instance in Current. Load must run before these values matter. It reads the settings file
 * into Current, or uses a fresh default instance when the file is absent or unreadable. It then
 * raises a few known old defaults to new ones and writes the result back. Sells always consults
 * Current, while OutfitsFor works on the instance it is called on, picking a role's own outfit
 * list or the shared "*" list.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace PelsaBex
{
    /// <summary>Игровые параметры аддона — ModConfig/pelsabex.json: цены и жалованье,
    /// радиусы дисциплины, длины циклов работ.</summary>
    public class SubjectsConfig
    {
        /// <summary>Максимум подданных на одного игрока.</summary>
        public int MaxPerPlayer = 6;

        /// <summary>Роль → цена.</summary>
        public Dictionary<string, long> Prices = new()
        {
            ["warrior"] = 400,
            ["archer"] = 450,
            // добыча и обработка ресурса
            ["woodcutter"] = 250,
            ["sawyer"] = 250,
            ["miller"] = 200,
            ["weaver"] = 300,
        };

        /// <summary>Какие роли продаются прямо сейчас.</summary>
        public string[] ForSale = { "warrior", "archer" };

        /// <summary>Ежедневное жалованье.</summary>
        public long DailyWage = 10;

        /// <summary>Прочность NPC.</summary>
        public float Health = 30f;

        /// <summary>Урон бойца рукой (без оружия).</summary>
        public float BareHandDamage = 3f;

        /// <summary>Поводок группы.</summary>
        public float LeashRange = 24f;

        /// <summary>Дальность, с которой боец идёт на помощь рядом с боем.</summary>
        public float HelpRange = 24f;

        /// <summary>Дальность дистанционной тревоги.</summary>
        public float AlarmRange = 24f;

        /// <summary>Кол-во точек маршрута у персонажа.</summary>
        public int MaxPatrolPoints = 16;

        /// <summary>Лимит группы.</summary>
        public int MaxGroupSize = 3;

        /// <summary>Рабочий радиус, в блоках.</summary>
        public float WorkRadius = 192f;

        /// <summary>Враги бойца — коды сущностей.</summary>
        public string[] EnemyCodes = { };

        /// <summary>Чёрный список: сущности с этими кодами (или по маске с *) никогда
        /// не становятся врагами бойца.</summary>
        public string[] EnemyExclude = { "game:bee*", "game:butterfly*" };

        /// <summary>Полные циклы работ в секундах.</summary>
        public Dictionary<string, float> CycleSeconds = new()
        {
            ["woodcutter"] = 12f,
            ["sawyer"] = 40f,
            ["miller"] = 10f,
            ["weaver"] = 90f,
        };

        /// <summary>Анимация рук за рабочим местом, по ролям.</summary>
        public Dictionary<string, string> WorkAnims = new()
        {
            ["woodcutter"] = "axechop",
            ["sawyer"] = "saw",
            ["miller"] = "interactstatic",
            ["weaver"] = "interactstaticlong",
        };

        /// <summary>Внешность по ролям — варианты полного комплекта одежды, пробуются
        /// по порядку; "*" — для ролей без своего списка.</summary>
        public Dictionary<string, string[][]> Outfits = new()
        {
            ["warrior"] = new[]
            {
                new[] { "game:clothes-upperbody-warrior", "game:clothes-lowerbody-warrior", "game:clothes-foot-warrior", "game:clothes-waist-warrior" },
                new[] { "game:clothes-upperbody-squire-shirt", "game:clothes-lowerbody-squire-pants", "game:clothes-foot-squire-boots", "game:clothes-waist-squire-belt", "game:clothes-shoulder-squire-tunic" },
                new[] { "game:clothes-upperbody-commoner-shirt", "game:clothes-lowerbody-commoner-trousers", "game:clothes-foot-commoner-boots", "game:clothes-waist-sturdy-belt" },
            },
            ["archer"] = new[]
            {
                new[] { "game:clothes-upperbody-hunter-shirt", "game:clothes-lowerbody-hunter-leggings", "game:clothes-foot-hunter-boots", "game:clothes-head-bycocket" },
                new[] { "game:clothes-upperbody-ruralhunter", "game:clothes-lowerbody-braiesbrown", "game:clothes-foot-worn-leather-boots", "game:clothes-shoulder-ruralhunter", "game:clothes-waist-ruralhunter" },
            },
            ["*"] = new[]
            {
                new[] { "game:clothes-upperbody-farmhand", "game:clothes-lowerbody-farmhand", "game:clothes-foot-farmhand", "game:clothes-waist-farmhand" },
                new[] { "game:clothes-upperbody-homespun-shirt", "game:clothes-lowerbody-homespun-pants", "game:clothes-foot-commoner-boots", "game:clothes-waist-linen-rope" },
                new[] { "game:clothes-upperbody-pastoral-shirt", "game:clothes-lowerbody-pastoral-pants", "game:clothes-foot-peasent-slippers", "game:clothes-waist-peasant-strap" },
                new[] { "game:clothes-upperbody-ruralfarmer", "game:clothes-lowerbody-braiesplain", "game:clothes-foot-strawsandals", "game:clothes-waist-ruralfarmer" },
            },
        };

        /// <summary>Станции работ по ролям — коды блоков (с * — по маске).</summary>
        public Dictionary<string, string[]> Stations = new()
        {
            ["woodcutter"] = new[] { "immersivewoodworking:choppingblock*" },
            ["sawyer"] = new[] { "immersivewoodworking:sawhorse*" },
            ["miller"] = new[] { "game:quern*" },
            ["weaver"] = new[] { "weaverscraft:loom*" },
        };

        /// <summary>Выход с одного бревна.</summary>
        public int FirewoodPerLog = 8;
        /// <summary>
        /// Counts of pieces per log, like FirewoodPerLog above. Load does no range check, so zero
        /// or negative values from the file pass through unchanged.
        /// </summary>
        public int PlanksPerLog = 24;
        public int BeamsPerLog = 6;
        /// <summary>
        /// This one is counted per unit of linen, not per log, though it sits beside the log
        /// outputs.
        /// </summary>
        public int TwinePerLinen = 4;

        /// <summary>Лимит catch-up.</summary>
        public int MaxCatchUp = 64;

        /// <summary>
        /// This is the single shared instance, and it starts with the built-in defaults. Load
        /// replaces the whole object, so a reference taken before Load keeps seeing the old values.
        /// </summary>
        public static SubjectsConfig Current = new SubjectsConfig();

        /// <summary>Продаётся ли роль сейчас.</summary>
        public static bool Sells(string role)
        {
            // Checks for an exact, case-sensitive match against Current.ForSale, not against this
            // instance. A null ForSale counts as empty, so every role reads as not for sale. With
            // the defaults, "warrior" gives true and "woodcutter" gives false, even though
            // woodcutter has a price.
            return Array.IndexOf(Current.ForSale ?? Array.Empty<string>(), role) >= 0;
        }

        /// <summary>Варианты одежды роли, иначе общий "*".</summary>
        public string[][] OutfitsFor(string role)
        {
            string[][] outfits;
            // The role's own list wins, and "*" is tried only when the role has no key. For
            // example, "woodcutter" has no entry, so it gets the four "*" variants, while "archer"
            // gets its own two. A key that is present with a null value returns null rather than
            // falling back.
            if(Outfits == null || (!Outfits.TryGetValue(role, out outfits) && !Outfits.TryGetValue("*", out outfits)))
            {
                // A null table, or no match for either key, yields an empty array rather than
                // null, so callers can loop over the result directly.
                return Array.Empty<string[]>();
            }
            return outfits;
        }

        /// <summary>Читает ModConfig/pelsabex.json, поднимает старые дефолты до новых
        /// и сохраняет файл обратно.</summary>
        public static void Load(ICoreAPI api)
        {
            try
            {
                // A null result is treated like a missing file: defaults are used with no log
                // entry.
                Current = api.LoadModConfig<SubjectsConfig>("pelsabex.json") ?? new SubjectsConfig();
            }
            catch(Exception e)
            {
                // Any read or parse failure is logged with only the exception message and replaced
                // by defaults. The save at the end then overwrites the unreadable file with those
                // defaults.
                api.Logger.Error("[pelsabex] ModConfig/pelsabex.json не читается, беру значения по умолчанию: {0}", e.Message);
                Current = new SubjectsConfig();
            }
            // This is an exact-value check. A file still holding the old default 48 is moved to
            // 192, while any other custom radius, such as 64, is kept.
            if(Current.WorkRadius == 48f) Current.WorkRadius = 192f;
            // Same exact-value rule: only a stored 8 becomes 16, and any other count stays as
            // written.
            if(Current.MaxPatrolPoints == 8) Current.MaxPatrolPoints = 16;
            // Iterates a fresh default instance, so only the four built-in roles are checked;
            // extra roles added in the file are left alone.
            foreach(KeyValuePair<string, string> anim in new SubjectsConfig().WorkAnims)
            {
                string current;
                // An entry is reset when it is missing, null or starts with "balanced-". For
                // example, sawyer set to "balanced-saw" becomes "saw", while a custom "chop"
                // stays.
                if(!Current.WorkAnims.TryGetValue(anim.Key, out current) || current == null || current.StartsWith("balanced-"))
                {
                    Current.WorkAnims[anim.Key] = anim.Value;
                }
            }
            // Saving after the upgrades makes them permanent. It also writes every field,
            // including ones absent from the old file, with its current value.
            api.StoreModConfig(Current, "pelsabex.json");
        }
    }
}
