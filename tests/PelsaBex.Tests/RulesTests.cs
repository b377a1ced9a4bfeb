/*
 * Rules (RegistryPursuit.cs): offline work catch-up, fetch sizing, death and copy checks, and
 * days paid ahead.
 */
using Xunit;

namespace PelsaBex.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(10, 12, 11, 60, 30f, 64, 2)]     // counting stops at the paid limit
    [InlineData(0, 12, 20, 60, 30f, 64, 0)]      // first observation: nothing to catch up
    [InlineData(10, 20, 20, 60, 30f, 5, 5)]      // capped at max
    [InlineData(10, 11, 11, 0, 60f, 1000, 60)]   // a zero time ratio counts as 1
    public void CatchUpOpsCountsCyclesUpToPaidTime(double last, double now, double paid, double ratio, float cycle, int max, int ops)
        => Assert.Equal(ops, Rules.CatchUpOps(last, now, paid, ratio, cycle, max));

    [Theory]
    [InlineData(50, 32, 5, 30)]   // one stack at most, a multiple of need
    [InlineData(7, 32, 5, 5)]     // no more than the chest holds
    [InlineData(50, 32, 0, 32)]   // a need under 1 counts as 1
    [InlineData(0, 32, 5, 0)]     // empty chest
    public void FetchAmountTakesWholeNeedsFromOneStack(int total, int maxStack, int need, int amount)
        => Assert.Equal(amount, Rules.FetchAmount(total, maxStack, need));

    [Fact]
    public void OnlyTheTiedEntityDiesAndOnlyAnotherIsACopy()
    {
        Assert.True(Rules.RemovalCountsAsDeath(true, 5, 5, false));
        Assert.False(Rules.RemovalCountsAsDeath(true, 5, 5, true));
        Assert.False(Rules.RemovalCountsAsDeath(true, 5, 6, false));

        Assert.True(Rules.IsCopy(5, 6));
        Assert.False(Rules.IsCopy(5, 5));
        Assert.False(Rules.IsCopy(0, 6));
    }

    [Theory]
    [InlineData(10, 20, 10, 10, 2f)]    // balance adds wage-days
    [InlineData(10, 0, 10, 100, 0f)]    // overdue is never negative
    [InlineData(10, 20, 0, 10, -1f)]    // no wage
    public void PaidDaysCountsDaysAhead(double paidUntil, long balance, long wage, double now, float days)
        => Assert.Equal(days, Rules.PaidDays(paidUntil, balance, wage, now));
}
