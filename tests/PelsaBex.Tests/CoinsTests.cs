/*
 * Coins without the coin mod loaded: payments succeed free, payouts and drops do nothing, and
 * amounts are formatted through the plain lang key.
 */
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class CoinsTests
{
    [Fact]
    public void WithoutTheCoinModEverythingIsFree()
    {
        var api = Host.NewServer();
        var p = new ServerPlayer { PlayerUID = "p1", PlayerName = "Ann" };

        Assert.False(Coins.Available);
        Assert.True(Coins.TryPay(p, 500));
        Coins.Give(p, 500);
        Coins.Drop(api.World, new Vec3d(1, 2, 3), 500);

        Assert.Empty(api.HostWorld.LoadedEntities);
        Assert.Equal(Lang.Get("pelsabex:coins-plain", 500L), Coins.Format(500));
    }
}
