/*
 * Stand-in for the optional coin mod LHCoins, written from PelsaBex's calls alone (src/Coins.cs,
 * src/LifeTest.cs): coins are the items of the lhcoins domain, each worth its lhvalue attribute
 * (copper 1, silver 10, gold 100 in its assets). TryPay takes coins from the player's own
 * inventories and gives back the change, Give and ToStacks make an amount of the fewest coins,
 * and Format names the amount by those coins.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LHCoins;

/// <summary>Keeps the server's API for LHMoney, whose calls bring none.</summary>
public class LHCoinsModSystem : ModSystem
{
    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api) => LHMoney.Api = api;
}

/// <summary>Money as coin items.</summary>
public static class LHMoney
{
    internal static ICoreServerAPI Api;

    static long Value(CollectibleObject c) => c.Code?.Domain == "lhcoins" ? c.Attributes?["lhvalue"].AsInt(0) ?? 0 : 0;

    /// <summary>
    /// The fewest coins for the amount, as coin type and count: the most valuable coin first,
    /// which for these values gives the fewest.
    /// </summary>
    static IEnumerable<(Item coin, long count)> Split(long amount)
    {
        foreach (var coin in Api.World.Items.Where(i => Value(i) > 0).OrderByDescending(Value))
        {
            if (amount / Value(coin) > 0) yield return (coin, amount / Value(coin));
            amount %= Value(coin);
        }
    }

    /// <summary>
    /// Takes coins worth the amount from the player's hotbar and backpack, the least valuable
    /// first, and gives back the change; false, taking nothing, when they hold too little.
    /// </summary>
    /// <param name="reserved">The callers pass 0 and tell nothing more of it, so it is not used.</param>
    public static bool TryPay(IServerPlayer player, long amount, long reserved)
    {
        var slots = new[] { "hotbar", "backpack" }.Select(player.InventoryManager.GetOwnInventory).Where(inv => inv != null)
            .SelectMany(inv => inv).Where(s => !s.Empty && Value(s.Itemstack.Collectible) > 0).ToList();
        if (slots.Sum(s => Value(s.Itemstack.Collectible) * s.StackSize) < amount) return false;
        long paid = 0;
        foreach (var slot in slots.OrderBy(s => Value(s.Itemstack.Collectible)))
        {
            if (paid >= amount) break;
            long value = Value(slot.Itemstack.Collectible);
            int n = (int)Math.Min(slot.StackSize, (amount - paid + value - 1) / value);
            slot.TakeOut(n);
            slot.MarkDirty();
            paid += n * value;
        }
        Give(player, paid - amount);
        return true;
    }

    /// <summary>The fewest coins for the amount into the player's inventory; what does not fit drops at its feet.</summary>
    public static void Give(IServerPlayer player, long amount)
    {
        foreach (var stack in ToStacks(amount))
            if (!player.InventoryManager.TryGiveItemstack(stack, true) || stack.StackSize > 0)
                Api.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
    }

    /// <summary>The fewest coins for the amount, as stacks no bigger than a coin's stack size.</summary>
    public static List<ItemStack> ToStacks(long amount)
    {
        var stacks = new List<ItemStack>();
        foreach (var (coin, count) in Split(amount))
            for (long left = count; left > 0; left -= coin.MaxStackSize)
                stacks.Add(new ItemStack(coin, (int)Math.Min(left, coin.MaxStackSize)));
        return stacks;
    }

    /// <summary>The amount by its fewest coins, e.g. 450 as "4 gold, 5 silver".</summary>
    public static string Format(long amount)
    {
        var parts = Split(amount).Select(p => Lang.Get("lhcoins:amount-" + p.coin.Code.Path, p.count)).ToList();
        return parts.Count > 0 ? string.Join(", ", parts) : Lang.Get("lhcoins:amount-coin-copper", 0);
    }
}
