/*
 * Makes hostile creatures also target the mod's subjects, and answers whether an entity counts as
 * an enemy. Patch walks every creature type's server behaviors and finds each taskai task whose
 * entityCodes lists "player". It appends the subject pattern to that task, and records the type as
 * hostile when the task is an attack task with no emotion-state condition. ReloadLists turns the
 * config's include and exclude lists into patterns. IsEnemy answers per type from a locked cache,
 * which both Patch and ReloadLists clear. Until Patch runs, the recorded set is empty, so only the
 * extra list can make a type hostile.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace PelsaBex;

/// <summary>
/// Враждебность существ к подданным: задачи ИИ, нацеленные на игрока,
/// нацеливаются и на подданных; атакующие типы запоминаются.
/// </summary>
public static class Hostility
{
    public const string TargetCode = "elvalio-*";

    /// <summary>враждебные типы, собранные при патче: атакующая задача с player в entityCodes
    /// и без whenInEmotionState</summary>
    private static readonly HashSet<string> hostileTypes = new();

    /// <summary>задачи на атаку</summary>
    private static readonly string[] AttackTasks =
        { "meleeattack", "seekentity", "rangedattack", "throwatentity", "fireprojectile" };

    /// <summary>кэш принадлежности типа; ключ — копия кода (Clone())</summary>
    private static readonly Dictionary<AssetLocation, bool> byType = new();

    /// <summary>дополнительные и исключённые коды врагов из конфига</summary>
    private static AssetLocation[] extra;
    private static AssetLocation[] exclude;

    /// <summary>добавляет код подданных в задачи ИИ, нацеленные на игрока, и собирает враждебные типы</summary>
    public static void Patch(ICoreServerAPI api)
    {
        hostileTypes.Clear();
        // Cached answers depend on the recorded set that is about to be rebuilt, so they are
        // dropped here.
        lock (byType) byType.Clear();

        int tasks = 0;
        foreach (EntityProperties type in api.World.EntityTypes)
        {
            if (type?.Code == null || type.Code.Path == "player" || type.Code.Domain == "pelsabex")
                continue;
            var behaviors = type.Server?.BehaviorsAsJsonObj;
            if (behaviors == null) continue;

            foreach (var behavior in behaviors)
            {
                if (behavior?["code"].AsString() != "taskai") continue;
                if (behavior["aitasks"].Token is not JArray tasksArr) continue;

                foreach (JToken taskToken in tasksArr)
                {
                    if (taskToken is not JObject task || task["entityCodes"] is not JArray arr)
                        continue;
                    // A task is skipped only when "enabled" is an explicit boolean false; a
                    // missing or non-boolean value counts as enabled.
                    if (task["enabled"] is JValue { Type: JTokenType.Boolean } enabled && !(bool)enabled)
                        continue;

                    bool hasPlayer = false, hasSubject = false;
                    foreach (JToken token in arr)
                    {
                        string s = token.ToString();
                        if (s == "player") hasPlayer = true;
                        else if (s == TargetCode) hasSubject = true;
                    }
                    if (!hasPlayer) continue;

                    // This keeps the subject code from being added twice, so the counter reports
                    // only tasks that were actually extended.
                    if (!hasSubject)
                    {
                        arr.Add(TargetCode);
                        tasks++;
                    }

                    string taskCode = task["code"]?.ToString() ?? "";
                    // Tasks gated on an emotion state still get the subject added above, but they
                    // do not mark the type hostile.
                    if (task["whenInEmotionState"] != null && task["whenInEmotionState"].Type != JTokenType.Null)
                        continue; // задача только расширена
                    if (System.Array.IndexOf(AttackTasks, taskCode) < 0) continue;
                    // The full "domain:path" string is stored, which is the form that
                    // ComputeEnemyType looks up.
                    hostileTypes.Add(type.Code.ToString());
                }
            }
        }
        // The lists are reloaded after the set is rebuilt, and this call also clears the cache
        // again.
        ReloadLists();
        api.Logger.Notification("[pelsabex] подданные для ИИ как игрок: задач {0}, враждебных типов {1}",
            tasks, hostileTypes.Count);
    }

    /// <summary>перечитывает списки из конфига и сбрасывает кэш</summary>
    public static void ReloadLists()
    {
        var c = SubjectsConfig.Current;
        extra = Parse(c.EnemyCodes);
        exclude = Parse(c.EnemyExclude);
        lock (byType) byType.Clear();
    }

    /// <summary>
    /// Null input gives an empty array, blank entries are dropped, and the other entries are
    /// trimmed before they become locations.
    /// </summary>
    private static AssetLocation[] Parse(string[] src)
    {
        var list = new List<AssetLocation>();
        if (src != null)
            foreach (string s in src)
                if (!string.IsNullOrWhiteSpace(s))
                    list.Add(new AssetLocation(s.Trim()));
        return list.ToArray();
    }

    /// <summary>
    /// WildcardUtil.Match lets list entries be patterns, such as the subject code ending in "*".
    /// </summary>
    private static bool Match(AssetLocation code, AssetLocation[] list)
    {
        if (list == null) return false;
        foreach (var pattern in list)
            if (WildcardUtil.Match(pattern, code)) return true;
        return false;
    }

    /// <summary>живое существо, не игрок и не из этого мода, чей тип враждебен</summary>
    public static bool IsEnemy(Entity e)
    {
        if (e?.Code == null || !e.Alive || e is EntityPlayer || e.Code.Domain == "pelsabex")
            return false;
        return IsEnemyType(e.Code);
    }

    private static bool IsEnemyType(AssetLocation code)
    {
        lock (byType)
        {
            if (byType.TryGetValue(code, out bool found)) return found;
            bool value = ComputeEnemyType(code);
            // The key is cloned so that later changes to the entity's own code object cannot alter
            // a stored key.
            byType[code.Clone()] = value;
            return value;
        }
    }

    /// <summary>чистая логика типа, без поведений существ: exclude, собранное в патче, лист доп. типов</summary>
    internal static bool ComputeEnemyType(AssetLocation code)
    {
        // Exclusion takes precedence over both sources, so a type recorded by Patch that also
        // matches an exclude pattern is never an enemy.
        if (Match(code, exclude)) return false;
        return hostileTypes.Contains(code.ToString()) || Match(code, extra);
    }

    internal static IEnumerable<string> HostileTypes => hostileTypes;

    /// <summary>
    /// This goes through the same lock and cache as IsEnemy, but without the checks on the entity.
    /// </summary>
    internal static bool CachedEnemyType(AssetLocation code) => IsEnemyType(code);
}
