/*
 * Keeps each owner's friend list and an in-memory act-as map. Friend lists are keyed by owner UID
 * and store nicknames, compared after trimming and lowercasing. They are saved as JSON under one
 * world-save key. The act-as map lets a real player UID stand in for another identity: Who
 * resolves it, and SetActAs sets or clears it. That map is never saved, and Load and Reset clear
 * it. Load must run before the friend queries reflect the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBuf;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace PelsaBex;

/// <summary>За кого вступается подданный.</summary>
public static class PeopleStance
{
    public const string Defend = "defend";
    public const string Strangers = "strangers";
    public const string Never = "never";

    /// <summary>
    /// All fixes the order of stances, and that order is the only thing that ties them to a
    /// sequence.
    /// </summary>
    public static readonly string[] All = { Defend, Strangers, Never };
}

/// <summary>
/// Список «своих» у каждого владельца — по именам, не по UID.
/// </summary>
public static class People
{
    public const int MaxFriends = 32;
    private const string Key = "pelsabex-friends";

    /// <summary>
    /// The dictionary is replaced wholesale on Load and Reset. FriendsOf hands out the live inner
    /// lists, so a held list goes stale after a reload.
    /// </summary>
    private static Dictionary<string, List<string>> friends = new();

    /// <summary>
    /// От чьего имени действует игрок: реальный UID → (UID, имя).
    /// </summary>
    private static readonly Dictionary<string, (string Uid, string Name)> actAs = new();

    /// <summary>
    /// Returns the mapped identity if one is set, otherwise the player's own UID and name. A null
    /// player gives (null, null).
    /// </summary>
    public static (string Uid, string Name) Who(IPlayer p)
    {
        if (p == null) return (null, null);
        lock (actAs)
            return actAs.TryGetValue(p.PlayerUID, out var r) ? r : (p.PlayerUID, p.PlayerName);
    }

    /// <summary>Действует ли игрок от чужого имени.</summary>
    public static bool ActingAs(string realUid, out string name)
    {
        lock (actAs)
            if (realUid != null && actAs.TryGetValue(realUid, out var r)) { name = r.Name; return true; }
        name = null;
        return false;
    }

    /// <summary>uid == null — сброс.</summary>
    public static void SetActAs(string realUid, string uid, string name)
    {
        lock (actAs)
            if (uid == null) actAs.Remove(realUid);
            else actAs[realUid] = (uid, name);
    }

    /// <summary>
    /// Lowercasing makes one name in any case map to one UID. For example, "Bob" and "BOB" both
    /// give "pelsabex-stranger:bob", and null gives the bare prefix.
    /// </summary>
    public static string StrangerUid(string name) => "pelsabex-stranger:" + (name ?? "").ToLowerInvariant();

    /// <summary>
    /// Null becomes empty, so comparisons never throw on missing names.
    /// </summary>
    private static string Norm(string nick) => (nick ?? "").Trim().ToLowerInvariant();

    /// <summary>Ник — без пробелов, от 2 до MaxFriends знаков.</summary>
    public static bool ValidNick(string nick)
    {
        var n = (nick ?? "").Trim();
        // Length is checked after trimming, so " ab " passes as "ab". The upper bound reuses
        // MaxFriends (32) as a character count.
        return n.Length >= 2 && n.Length <= MaxFriends && !n.Any(char.IsWhiteSpace);
    }

    public static IReadOnlyList<string> FriendsOf(string ownerUid)
        => ownerUid != null && friends.TryGetValue(ownerUid, out var l) ? l : Array.Empty<string>();

    /// <summary>Свой ли: ник стоит в списке владельца.</summary>
    public static bool IsFriendName(string ownerUid, string nick)
        => ownerUid != null && !string.IsNullOrEmpty(nick)
           && friends.TryGetValue(ownerUid, out var l) && l.Any(f => Norm(f) == Norm(nick));

    /// <summary>null — добавлено; иначе ключ ошибки перевода.</summary>
    public static string AddFriend(string ownerUid, string ownerName, string nick)
    {
        if (!ValidNick(nick)) return "err-friend-bad";
        nick = nick.Trim();
        // The self check compares normalized forms, so "Bob " against the owner name "bob" is
        // refused.
        if (Norm(nick) == Norm(ownerName)) return "err-friend-self";
        if (!friends.TryGetValue(ownerUid, out var l)) friends[ownerUid] = l = new List<string>();
        if (IsFriendName(ownerUid, nick)) return "err-friend-have";
        if (l.Count >= MaxFriends) return "err-friend-max";
        // The nick is stored trimmed, but with its original case.
        l.Add(nick);
        return null;
    }

    public static bool RemoveFriend(string ownerUid, string nick)
    {
        if (ownerUid == null || !friends.TryGetValue(ownerUid, out var l)) return false;
        // Removes every case-insensitive match. An owner left with no friends loses its key, so
        // Save writes no empty entry.
        var n = l.RemoveAll(f => Norm(f) == Norm(nick));
        if (l.Count == 0) friends.Remove(ownerUid);
        return n > 0;
    }

    public static void Load(ICoreServerAPI api)
    {
        // Act-as mappings are cleared first, so none carry over into the loaded world.
        lock (actAs) actAs.Clear();
        try
        {
            var data = api.WorldManager.SaveGame.GetData(Key);
            // Missing data gives an empty dictionary. JSON that deserializes to null also falls
            // back to empty.
            friends = data == null ? new() : JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(Encoding.UTF8.GetString(data)) ?? new();
        }
        catch (Exception e)
        {
            friends = new();
            api.Logger.Warning("[pelsabex] список своих не читается: {0}", e.Message);
        }
    }

    public static void Save(ICoreServerAPI api)
        => api.WorldManager.SaveGame.StoreData(Key, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(friends)));

    /// <summary>
    /// Clears both stores in memory only; nothing is written to the save.
    /// </summary>
    internal static void Reset()
    {
        friends = new();
        lock (actAs) actAs.Clear();
    }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FriendReq
{
    public bool Add;
    public string Name;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class FriendsMsg
{
    public List<string> Names = new();
}
