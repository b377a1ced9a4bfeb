/*
 * Reaches an optional coin mod only through reflection, so this code runs with or without it. Init
 * resolves the mod's static methods once and caches them. Each operation then calls its method or
 * falls back: charging succeeds for free, paying out and dropping do nothing, and formatting shows
 * a plain localized number.
 */
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
namespace PelsaBex;

// Монеты LHCoins без ссылки на эту сборку: её может и не быть.
public static class Coins {
    /// <summary>
    /// Each stays null when the type, or a method of that exact name, is not found.
    /// </summary>
    static MethodInfo? pay, give, fmt, toStacks;
    static bool tried;

    static void Init() {
        // Runs once even if nothing was found, so a coin mod loaded after the first call is never
        // picked up.
        if (tried) return;
        tried = true;

        var t = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => { try { return a.GetType("LHCoins.LHMoney", false); } catch { return null; } })
            .FirstOrDefault(x => x != null);
        pay      = t?.GetMethod("TryPay",   BindingFlags.Public | BindingFlags.Static);
        give     = t?.GetMethod("Give",     BindingFlags.Public | BindingFlags.Static);
        fmt      = t?.GetMethod("Format",   BindingFlags.Public | BindingFlags.Static);
        toStacks = t?.GetMethod("ToStacks", BindingFlags.Public | BindingFlags.Static);
    }

    // Установлены ли монеты — это и есть включатель монетной экономики.
    public static bool Available { get { Init(); return pay != null && give != null; } }

    public static bool TryPay(IServerPlayer p, long amount) {
        if (amount <= 0) return true;
        Init();
        if (pay == null) return true;                        // нет монет — не берём
        // Reflection wraps the callee's exception, so the inner message is logged, and any failure
        // counts as unpaid.
        try { return (bool)pay.Invoke(null, new object[] { p, amount, 0L })!; }
        catch (Exception e) {
            p.Entity.Api.Logger.Error("[pelsabex] оплата не прошла: {0}",
                e.InnerException?.Message ?? e.Message);
            return false;
        }
    }

    public static void Give(IServerPlayer p, long amount) {
        Init();
        if (amount > 0) give?.Invoke(null, new object[] { p, amount });
    }

    // Вернуть через отказ или выселение: монеты падают на пол.
    public static void Drop(IWorldAccessor world, Vec3d pos, long amount) {
        if (amount <= 0) return;
        Init();
        if (toStacks == null) return;                        // нет монет — нечего и крутить
        try {
            // Anything other than a List of ItemStack spawns nothing; each stack lands at pos with
            // no velocity.
            if (toStacks.Invoke(null, new object[] { amount }) is List<ItemStack> stacks)
                foreach (var st in stacks)
                    world.SpawnItemEntity(st, pos, null);
        } catch (Exception e) {
            world.Logger.Error("[pelsabex] монеты не выпали: {0}",
                e.InnerException?.Message ?? e.Message);
        }
    }

    public static string Format(long amount) {
        Init();
        try { if (fmt != null) return (string)fmt.Invoke(null, new object[] { amount })!; }
        catch { }
        return Lang.Get("pelsabex:coins-plain", amount);
    }
}
