/*
 * Keeps, per owner uid, the player-group uids allowed at that owner's doors, saved as JSON in the
 * save game. Load must run first: it installs the server API used for name and membership lookups,
 * and it replaces the whole map. Add and Remove change memory only, until Save runs.
 */
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
namespace PelsaBex;

// На какие группы игрока рассчитывать на своих дверях.
public static class DoorGroups {
    /// <summary>
    /// This limit is per owner; with eight uids stored, a ninth Add returns err-dgroup-max.
    /// </summary>
    public const int Max = 8;
    const string Key = "pelsabex-doorgroups";
    static Dictionary<string, List<int>> groups = new();     // uid игрока → uid групп
    static ICoreServerAPI? sapi;

    public static IReadOnlyList<int> Of(string? ownerUid)
        => ownerUid != null && groups.TryGetValue(ownerUid, out var l) ? l : Array.Empty<int>();

    // Тест подключаем: иначе без живого сервера не проверишь.
    internal static Func<string, int, bool>? TestMember;

    static bool Member(string ownerUid, int groupUid) {
        if (TestMember != null) return TestMember(ownerUid, groupUid);
        var d = sapi?.PlayerData.GetPlayerDataByUid(ownerUid);
        return d?.PlayerGroupMemberships != null && d.PlayerGroupMemberships.ContainsKey(groupUid);
    }

    // Право на звонок: хозяин этой двери, и группа — его, и он до сих пор в ней.
    // Проверяется на звонке, а не снимается — выход из группы не оставляет
    // дверь открытой навсегда.
    public static bool Allows(string? ownerUid, int groupUid) {
        // Group uid 0 is rejected outright, as is an owner with no entry.
        if (ownerUid == null || groupUid == 0) return false;
        return groups.TryGetValue(ownerUid, out var l) && l.Contains(groupUid) && Member(ownerUid, groupUid);
    }

    public static string? Name(int uid) {
        if (sapi == null || !sapi.Groups.PlayerGroupsById.TryGetValue(uid, out var g)) return null;
        return g.Name;
    }

    // null — добавлена, иначе причина.
    public static string? Add(IServerPlayer owner, string name) {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "err-dgroup-none";
        var g = sapi?.Groups.GetPlayerGroupByName(name);
        if (g == null) return "err-dgroup-none";
        // The owner must belong to the group at the time of adding, so nobody can list a group
        // they are not in.
        if (owner.GetGroup(g.Uid) == null) return "err-dgroup-member";
        if (!groups.TryGetValue(owner.PlayerUID, out var l)) groups[owner.PlayerUID] = l = new();
        // The duplicate check comes before the limit, so re-adding a listed group when the list is
        // full reports err-dgroup-have.
        if (l.Contains(g.Uid)) return "err-dgroup-have";
        if (l.Count >= Max) return "err-dgroup-max";
        l.Add(g.Uid);
        return null;
    }

    // Удалить по имени как есть, а коли группа уже распущена — по «#номеру».
    public static bool Remove(string? ownerUid, string name) {
        if (ownerUid == null || !groups.TryGetValue(ownerUid, out var l)) return false;
        name = (name ?? "").Trim();
        // A disbanded group has no name, so only its "#uid" form, as produced by Labels, can match
        // it; every matching entry is removed.
        var n = l.RemoveAll(u => string.Equals(Name(u), name, StringComparison.OrdinalIgnoreCase)
                              || "#" + u == name);
        // Empty lists are dropped, so Of falls back to an empty array and the saved JSON leaves
        // the owner out.
        if (l.Count == 0) groups.Remove(ownerUid);
        return n > 0;
    }

    public static List<string> Labels(string? ownerUid)
        => Of(ownerUid).Select(u => Name(u) ?? ("#" + u)).ToList();

    public static void Load(ICoreServerAPI api) {
        sapi = api;
        try {
            var raw = api.WorldManager.SaveGame.GetData(Key);
            // Missing data or a JSON null both give an empty map; a read or parse error also does,
            // and logs a warning.
            groups = raw != null
                ? JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(System.Text.Encoding.UTF8.GetString(raw)) ?? new()
                : new();
        } catch (Exception e) {
            groups = new();
            api.Logger.Warning("[pelsabex] группы для дверей не читаются: {0}", e.Message);
        }
    }

    public static void Save(ICoreServerAPI api) {
        api.WorldManager.SaveGame.StoreData(Key, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(groups)));
    }

    internal static void Reset(ICoreServerAPI api) { sapi = api; groups = new(); }
    /// <summary>
    /// Skips Add's name lookup, membership check and Max limit.
    /// </summary>
    internal static void Grant(string ownerUid, int groupUid) {
        if (!groups.TryGetValue(ownerUid, out var l)) groups[ownerUid] = l = new();
        if (!l.Contains(groupUid)) l.Add(groupUid);
    }
}
