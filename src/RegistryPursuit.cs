/*
 * Constant sets for pursuit modes and fire ranges, plus Rules: pure functions over plain values
 * for offline work catch-up, fetch sizing, death and copy checks, inventory reach and days paid
 * ahead.
 */
namespace PelsaBex;

/// <summary> Режимы погони. </summary>
public static class Pursuit
{
    public const string Chase = "chase";
    public const string Hold = "hold";
    public const string Careful = "careful";
    public const float CarefulRange = 8f;
    public static readonly string[] All = { Chase, Careful, Hold };
}

/// <summary> Дистанции стрельбы. </summary>
public static class FireRanges
{
    public static readonly int[] All = { 24, 16, 8 };
}

public static class Rules
{
    /// <summary>
    /// Сколько рабочих циклов нагнать за время с lastHours до min(nowHours, paidUntilHours), не больше max.
    /// lastHours == 0 — первое наблюдение, нагонять нечего.
    /// </summary>
    public static int CatchUpOps(double lastHours, double nowHours, double paidUntilHours,
        double gameSecPerRealSec, float cycleSec, int max)
    {
        // Counting stops at the paid limit. For example, last 10, now 12, paid 11, a ratio of 60
        // and a 30 s cycle give one game hour, which is 60 real seconds, so 2 cycles.
        double countTo = System.Math.Min(nowHours, paidUntilHours);
        if (lastHours <= 0 || countTo <= lastHours || cycleSec <= 0 || max <= 0) return 0;
        // The time ratio is floored at 1, so a zero or fractional ratio never inflates the result.
        double realSec = (countTo - lastHours) * 3600.0 / System.Math.Max(1, gameSecPerRealSec);
        return (int)System.Math.Min(max, System.Math.Floor(realSec / cycleSec));
    }

    public static bool CatchUpWhileUnpaid(bool caughtUp, bool paid, bool modeWork) => !caughtUp && !paid && modeWork;

    public static bool WorkOrderMovesMark(string currentMode, string newMode) => newMode == "work" && currentMode != "work";

    /// <summary>Не больше maxStack за раз и кратно need.</summary>
    public static int FetchAmount(int totalInChest, int maxStack, int need)
    {
        need = System.Math.Max(1, need);
        if (totalInChest <= 0 || maxStack <= 0) return 0;
        // For example, 50 in the chest, a stack of 32 and a need of 5 give 30.
        return System.Math.Min(totalInChest, maxStack) / need * need;
    }

    public static bool RemovalCountsAsDeath(bool recordActive, long recordEntityId, long entityId, bool unloadOrDisconnect)
        => recordActive && !unloadOrDisconnect && recordEntityId == entityId;

    public static bool FetchSureFromFirst(int firstStack, int maxStack, int need)
    {
        need = System.Math.Max(1, need);
        return firstStack >= need && (maxStack >= need);
    }

    public static bool InvAccess(bool alive, bool owner, bool inWorld, bool sameDim, double dist2, double range)
        => alive && inWorld && owner && sameDim && dist2 <= range * range;

    /// <summary>
    /// A record id of 0 means no entity is tied to the record, so nothing is a copy.
    /// </summary>
    public static bool IsCopy(long recordEntityId, long entityId) => recordEntityId != 0 && recordEntityId != entityId;

    public static bool FeetOrphan(bool headLoaded, bool headIsBed) => headLoaded && !headIsBed;

    /// <summary>На сколько игровых дней вперёд заплачено; -1 — платы нет.</summary>
    public static float PaidDays(double paidUntil, long balance, long wage, double nowHours)
        => wage <= 0 ? -1f : (float)System.Math.Max(0, (paidUntil + (double)balance / wage * 24 - nowHours) / 24);
}
