/*
 * Server-side store of hired subjects keyed by UID, plus a per-owner queue of deferred notices,
 * both saved as JSON in the world save. If the registry cannot be read, Load sets Broken and
 * copies the raw bytes once to a backup key. Save then writes nothing until a later load succeeds.
 * Squad methods rewrite Group and GroupIndex into dense order and return the touched records,
 * which callers must persist. Wage methods turn a coin Balance into PaidUntil game hours, at 24
 * hours per wage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace PelsaBex;

/// <summary>
/// Serialized field for field by Newtonsoft, while the computed properties are marked JsonIgnore.
/// </summary>
public class SubjectRecord
{
    public string Uid;
    public string Role;
    public string OwnerUid;
    public string OwnerName;
    public string Name; // имя подданного
    public long EntityId;
    public int BedX, BedY, BedZ, BedDim;
    public bool Dismissed;
    public long Balance;       // в монетах
    public double PaidUntil;   // в игровых часах — до каких пор заплачено
    public string Mode;
    public string Status;      // код состояния
    public int LastX, LastY, LastZ;
    public bool HasLast;
    public bool HasPost;    // стоит пост
    public bool WorkReady;  // сырьё для работы на месте
    public string PendingMode; // на какой режим встанет, придя к посту
    public string Group;    // UID лидера или null
    public int GroupIndex;  // 0 лидер, иначе позиция в строю
    public int Points;

    [JsonIgnore] public BlockPos BedPos => new(BedX, BedY, BedZ, BedDim);
    [JsonIgnore] public bool Active => Alive && !Dismissed;
    /// <summary>
    /// The initializer makes a record whose JSON lacks Alive load as alive.
    /// </summary>
    public bool Alive = true;
}

public static class Registry
{
    const string Key = "pelsabex-registry";
    /// <summary>Копия нечитаемого реестра.</summary>
    public const string BrokenKey = "pelsabex-registry-broken";
    const string NoticesKey = "pelsabex-notices";
    const int MaxNotices = 20;

    /// <summary>Реестр не прочитан — его сохранять нельзя.</summary>
    public static bool Broken { get; private set; }

    /// <summary>
    /// Rebuilt from scratch on every LoadFrom call.
    /// </summary>
    static Dictionary<string, SubjectRecord> byUid = new();
    /// <summary>
    /// Owner UID maps to a list of entries. Each entry is a translation key followed by its
    /// arguments as strings.
    /// </summary>
    static Dictionary<string, List<string[]>> notices = new();

    public static void Load(ICoreServerAPI api)
    {
        var save = api.WorldManager.SaveGame;
        // Declared outside the try so the catch can back up the bytes that failed to parse.
        byte[] data = null;
        try
        {
            data = save.GetData(Key);
            LoadFrom(data);
        }
        catch (Exception e)
        {
            Broken = true;
            api.Logger.Error("[pelsabex] реестр подданных не читается — подданные и койки без записи НЕ исчезнут, сохранение реестра отключено до исправления: {0}", e.Message);
            byte[] copy = null;
            try
            {
                // A backup is made only if data is non-empty and no earlier backup exists, so the
                // first broken copy is kept.
                copy = BrokenBackup(data, save.GetData(BrokenKey));
                if (copy != null) save.StoreData(BrokenKey, copy);
            }
            catch (Exception e2) { api.Logger.Warning("[pelsabex] копию нечитаемого реестра сохранить не удалось: {0}", e2.Message); }
            if (copy != null) api.Logger.Error("[pelsabex] нечитаемый реестр ({0} байт) сохранён под ключом «{1}» — для починки", copy.Length, BrokenKey);
        }
        try
        {
            // Notices load on their own path. A failure here empties them but does not set Broken.
            notices = Parse<Dictionary<string, List<string[]>>>(api.WorldManager.SaveGame.GetData(NoticesKey))
                      ?? new Dictionary<string, List<string[]>>();
        }
        catch (Exception e)
        {
            notices = new();
            api.Logger.Warning("[pelsabex] отложенные сообщения не читаются: {0}", e.Message);
        }
    }

    public static void LoadFrom(byte[] data)
    {
        byUid = new Dictionary<string, SubjectRecord>();
        // Broken is reset before parsing, and null data, as in a world with no registry key,
        // counts as a readable empty registry.
        Broken = false;
        if (data == null) return;
        List<SubjectRecord> list;
        try { list = Parse<List<SubjectRecord>>(data); }
        catch { Broken = true; throw; }
        if (list != null)
            foreach (var r in list)
                if (r != null && r.Uid != null) byUid[r.Uid] = r;
    }

    /// <summary>Копия нечитаемого реестра под BrokenKey: прежнюю копию не затирать,
    /// пустые данные не копировать.</summary>
    public static byte[] BrokenBackup(byte[] registryData, byte[] existingBackup)
        => registryData is { Length: > 0 } && existingBackup is not { Length: > 0 } ? registryData : null;

    static T Parse<T>(byte[] data) where T : class
        => data == null ? null : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));

    public static void Save(ICoreServerAPI api)
    {
        // Непрочитанный реестр не перезаписывается.
        if (Broken) { api.Logger.Warning("[pelsabex] реестр не прочитан при загрузке — не сохраняю, чтобы не затереть"); return; }
        // While Broken, both keys are left untouched, notices included.
        api.WorldManager.SaveGame.StoreData(Key, ToBytes());
        api.WorldManager.SaveGame.StoreData(NoticesKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(notices)));
    }

    /// <summary>
    /// Only the values are written, because each record's Uid rebuilds its key on load.
    /// </summary>
    public static byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(byUid.Values.ToList()));

    /// <summary>Отложенное сообщение владельцу: ключ перевода и аргументы. Хранятся последние MaxNotices.</summary>
    public static void AddNotice(string ownerUid, string key, params object[] args)
    {
        if (ownerUid == null || key == null) return;
        if (!notices.TryGetValue(ownerUid, out var l)) notices[ownerUid] = l = new List<string[]>();
        // A null args array gives an entry holding only the key.
        var entry = new string[1 + (args?.Length ?? 0)];
        entry[0] = key;
        for (int i = 1; i < entry.Length; i++) entry[i] = args[i - 1]?.ToString() ?? "";
        // The oldest entries are dropped first. For example, a 21st notice pushes out the first
        // one.
        l.Add(entry);
        while (l.Count > MaxNotices) l.RemoveAt(0);
    }

    /// <summary>Забрать отложенные сообщения владельца.</summary>
    public static List<string[]> TakeNotices(string ownerUid)
    {
        // Hands back the stored list and removes it, so each notice is delivered once. With no
        // notices, it returns a new empty list.
        if (ownerUid == null || !notices.TryGetValue(ownerUid, out var l)) return new List<string[]>();
        notices.Remove(ownerUid);
        return l;
    }

    public static SubjectRecord Get(string uid) => uid != null && byUid.TryGetValue(uid, out var r) ? r : null;

    public static void Add(SubjectRecord r) { if (r != null && r.Uid != null) byUid[r.Uid] = r; }

    public static void Forget(string uid) { if (uid != null) byUid.Remove(uid); }

    public static int CountAlive(string ownerUid)
        => byUid.Values.Count(r => r.OwnerUid == ownerUid && r.Alive && !r.Dismissed);

    public static IEnumerable<SubjectRecord> OfOwner(string ownerUid)
        => byUid.Values.Where(r => r.OwnerUid == ownerUid);

    public static IEnumerable<SubjectRecord> All => byUid.Values;

    public static List<SubjectRecord> GroupOf(string leaderUid)
        => leaderUid == null ? new() : byUid.Values.Where(r => r.Group == leaderUid && r.Active).OrderBy(r => r.GroupIndex).ToList();

    public static IEnumerable<SubjectRecord> GroupMembers(string leaderUid)
    {
        if (leaderUid == null) yield break;
        // Lazy and unordered, unlike GroupOf.
        foreach (var r in byUid.Values)
            if (r.Group == leaderUid && r.Active) yield return r;
    }

    /// <summary>
    /// Плотная рассадка 0..n-1 по порядку GroupIndex. Возвращает затронутых — вызывающий сохраняет реестр.
    /// Отряд из одного — распускается.
    /// </summary>
    static List<SubjectRecord> Renumber(string leaderUid)
    {
        var members = GroupOf(leaderUid); // уже по GroupIndex
        var changed = new List<SubjectRecord>(members);
        // A squad reduced to one member is disbanded, and that member is cleared.
        if (members.Count == 1) { members[0].Group = null; members[0].GroupIndex = 0; return changed; }
        if (members.Count == 0) return changed;
        // Whoever sorts first becomes the leader, and every member's Group is rewritten to that
        // UID. So when a leader leaves, the squad key moves to the next member.
        var leader = members[0].Uid;
        for (int i = 0; i < members.Count; i++) { members[i].Group = leader; members[i].GroupIndex = i; }
        return changed;
    }

    /// <summary>
    /// Вступить: member уходит из своего отряда в отряд leader.
    /// Уже в том же отряде — null без changed. Ошибка — ключ перевода.
    /// </summary>
    public static string Join(SubjectRecord leader, SubjectRecord member, out List<SubjectRecord> changed)
    {
        changed = new();
        if (leader == null || member == null || leader.Uid == member.Uid || !leader.Active || !member.Active)
            return "err-grp-bad";
        if (leader.OwnerUid != member.OwnerUid) return "err-grp-bad";
        if (Roles.IsCrafter(leader.Role) || Roles.IsCrafter(member.Role)) return "err-grp-crafter"; // ремесленников в отряд не ведут
        // The cap is never below 2, so a leader can always take at least one member.
        var cap = System.Math.Max(2, SubjectsConfig.Current.MaxGroupSize);
        // The squad key is the leader's Group. If the leader is a plain member of another squad,
        // the newcomer joins that squad, and its actual leader stays in place.
        var leaderGroup = leader.Group ?? leader.Uid;
        // Тот же отряд — повторный приказ ничего не меняет.
        if (member.Group == leaderGroup) return null;
        // Лидер без отряда считается за одного.
        if ((leader.Group == null ? 1 : GroupOf(leaderGroup).Count) >= cap) return "err-grp-full";
        // The member leaves its old squad first, which renumbers that squad and may disband it.
        changed.AddRange(Leave(member));
        if (leader.Group == null) { leader.Group = leader.Uid; leader.GroupIndex = 0; changed.Add(leader); }
        member.Group = leader.Group;
        // Index 99 puts the newcomer last before renumbering. For example, 0, 1 and 99 become 0, 1
        // and 2.
        member.GroupIndex = 99;
        changed.AddRange(Renumber(leader.Group));
        return null;
    }

    /// <summary>Уйти из отряда. Остаток отряда — Renumber.</summary>
    public static List<SubjectRecord> Leave(SubjectRecord r)
    {
        var changed = new List<SubjectRecord>();
        if (r == null || r.Group == null) return changed;
        // The old key is kept so the rest of the squad can be renumbered after this record is
        // cleared.
        var old = r.Group;
        r.Group = null;
        r.GroupIndex = 0;
        changed.Add(r);
        changed.AddRange(Renumber(old));
        return changed;
    }

    /// <summary> Сделать лидером отряда: он становится первым, остальные сохраняют порядок. Уже лидер — ничего не меняется. </summary>
    public static List<SubjectRecord> MakeLeader(SubjectRecord r)
    {
        if (r == null || r.Group == null || r.GroupIndex == 0) return new List<SubjectRecord>();
        // -1 sorts ahead of 0, so renumbering puts r first and keeps the others in order. For
        // example, 0, 1 and r at 2 become r at 0, then 1 and 2, and Group becomes r's UID.
        foreach (var m in GroupOf(r.Group)) if (m.Uid == r.Uid) m.GroupIndex = -1;
        return Renumber(r.Group);
    }

    /// <summary>Списать плату за прошедшие сутки. True — заплачено. nowHours — серверное игровое время.</summary>
    public static bool Charge(SubjectRecord r, double nowHours)
        => Charge(r, nowHours, SubjectsConfig.Current.DailyWage);

    /// <summary>С явной ставкой.</summary>
    public static bool Charge(SubjectRecord r, double nowHours, long wage)
    {
        if (r == null) return false;
        // A zero or negative wage means everyone counts as paid and nothing is charged.
        if (wage <= 0) return true;
        // Each pass buys 24 hours for one wage. For example, PaidUntil 10, now 40, Balance 25 and
        // wage 10 give PaidUntil 34 with Balance 15, then 58 with Balance 5, and the result is
        // true.
        while (r.PaidUntil < nowHours && r.Balance >= wage)
        {
            r.Balance -= wage;
            r.PaidUntil += 24;
        }
        return r.PaidUntil >= nowHours;
    }

    /// <summary>Внесено: True — был без оплаты, отсчёт начат с сейчас.</summary>
    public static bool Pay(SubjectRecord r, long sum, double nowHours, long wage)
    {
        // Time that lapsed unpaid is not billed afterwards, because the count restarts at now. For
        // example, PaidUntil 10 and now 40 set PaidUntil to 40 before charging.
        bool fresh = r.PaidUntil < nowHours;
        if (fresh) r.PaidUntil = nowHours;
        r.Balance += sum;
        Charge(r, nowHours, wage);
        return fresh;
    }

    /// <summary>До какого игрового часа заплачено, если дальше только списывать.</summary>
    public static double PaidThrough(SubjectRecord r, long wage)
        => wage <= 0 ? double.MaxValue : r.PaidUntil + (double)r.Balance / wage * 24;
}
