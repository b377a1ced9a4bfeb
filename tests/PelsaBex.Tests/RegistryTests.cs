/*
 * The registry of hired subjects (its saving, loading and broken-save backup are in
 * ModStartTests): wages (Charge, Pay, PaidThrough); squads (Join, Leave, MakeLeader).
 */
using Xunit;

namespace PelsaBex.Tests;

/// <summary>
/// Most tests begin with LoadFrom(null) or Squad() so that each starts from an empty registry.
/// </summary>
public class RegistryTests
{
    static SubjectRecord Hire(string uid, string owner = "p1", string role = Roles.Warrior)
    {
        var r = new SubjectRecord { Uid = uid, OwnerUid = owner, Role = role };
        Registry.Add(r);
        return r;
    }

    /// <summary>A fresh registry holding the squad a, b, c led by a, with room for three.</summary>
    static (SubjectRecord, SubjectRecord, SubjectRecord) Squad()
    {
        Registry.LoadFrom(null);
        // This replaces the shared config, so only the group size of 3 is set for these tests.
        SubjectsConfig.Current = new SubjectsConfig { MaxGroupSize = 3 };
        var (a, b, c) = (Hire("a"), Hire("b"), Hire("c"));
        // The first argument is the squad to join through and the second is the newcomer. Indexes
        // follow the joining order.
        Registry.Join(a, b, out _);
        Registry.Join(a, c, out _);
        return (a, b, c);
    }

    [Fact]
    public void ChargeBuysWholeDaysWhileTheBalanceLasts()
    {
        SubjectsConfig.Current = new SubjectsConfig { DailyWage = 10 };
        var r = new SubjectRecord { PaidUntil = 10, Balance = 25 };
        // With a daily wage of 10 and a balance of 25, two 24-hour days cost 20. PaidUntil moves
        // from 10 to 58 and 5 is left. That remainder cannot buy a day, so Charge at 60 fails.
        Assert.True(Registry.Charge(r, 40));
        Assert.Equal((58.0, 5L), (r.PaidUntil, r.Balance));
        Assert.False(Registry.Charge(r, 60));
        // With a wage of 0, Charge succeeds and changes nothing.
        Assert.True(Registry.Charge(r, 1000, 0));
        Assert.Equal((58.0, 5L), (r.PaidUntil, r.Balance));
    }

    [Fact]
    public void PayAfterALapseStartsTheCountAtNow()
    {
        var lapsed = new SubjectRecord { PaidUntil = 10 };
        // The record lapsed at 10, so payment restarts the count at now (40) and Pay returns true.
        // The balance of 20 at a wage of 10 reaches 40 + 2 × 24 = 88.
        Assert.True(Registry.Pay(lapsed, 20, 40, 10));
        Assert.Equal((40.0, 20L, 88.0), (lapsed.PaidUntil, lapsed.Balance, Registry.PaidThrough(lapsed, 10)));

        var current = new SubjectRecord { PaidUntil = 50 };
        // A record still paid to 50 is not lapsed, so Pay returns false. Its balance of 10 adds
        // one day, giving 74. With no wage, PaidThrough is unbounded.
        Assert.False(Registry.Pay(current, 10, 40, 10));
        Assert.Equal((50.0, 74.0), (current.PaidUntil, Registry.PaidThrough(current, 10)));
        Assert.Equal(double.MaxValue, Registry.PaidThrough(current, 0));
    }

    [Fact]
    public void JoinFormsASquadBehindTheLeader()
    {
        var (a, b, c) = Squad();
        Assert.Equal((a.Uid, 0, a.Uid, 1, 2), (a.Group, a.GroupIndex, b.Group, b.GroupIndex, c.GroupIndex));
        // Joining a member who is already in the squad is a no-op that reports no changed records.
        // A fourth member is refused because the limit is 3.
        Assert.Null(Registry.Join(a, c, out var changed));
        Assert.Empty(changed);
        Assert.Equal("err-grp-full", Registry.Join(a, Hire("d"), out _));

        // Joining through a plain member puts the newcomer in that member's squad.
        Registry.Leave(c);
        Assert.Null(Registry.Join(b, c, out changed));
        // c joins through plain member b but lands in a's squad at the end, index 2.
        Assert.Equal((a.Uid, 2), (c.Group, c.GroupIndex));
        Assert.Contains(c, changed);
    }

    [Fact]
    public void JoinRefusesBadPairs()
    {
        Registry.LoadFrom(null);
        var (a, dead) = (Hire("a"), Hire("x"));
        dead.Alive = false;
        Assert.Equal("err-grp-bad", Registry.Join(a, a, out _));
        Assert.Equal("err-grp-bad", Registry.Join(a, Hire("o", owner: "p2"), out _));
        Assert.Equal("err-grp-bad", Registry.Join(a, dead, out _));
        // Refused pairs are joining oneself, a subject of another owner, and a dead subject. A
        // miller is refused on separate grounds. a stays ungrouped through all of these.
        Assert.Equal("err-grp-crafter", Registry.Join(a, Hire("m", role: Roles.Miller), out _));
        Assert.Null(a.Group);
    }

    [Fact]
    public void LeavingHandsTheSquadOnOrDisbandsIt()
    {
        var (a, b, c) = Squad();
        Registry.Leave(a);
        // When leader a leaves, b leads at index 0 and the group id becomes b's uid.
        Assert.Equal((b.Uid, 0, b.Uid, 1), (b.Group, b.GroupIndex, c.Group, c.GroupIndex));
        // c leaving leaves b alone, so b's group is dissolved, and b is among the returned changed
        // records.
        Assert.Contains(b, Registry.Leave(c));
        Assert.Null(b.Group);
    }

    [Fact]
    public void MakeLeaderPutsTheSubjectFirstAndKeepsTheOrder()
    {
        var (_, _, c) = Squad();
        Registry.MakeLeader(c);
        // Squads are keyed by the leader's uid, so after the change the old key "a" finds nothing.
        Assert.Equal(new[] { "c", "a", "b" }, Registry.GroupOf("c").Select(r => r.Uid));
        Assert.Empty(Registry.GroupOf("a"));
        // Making the current leader leader again changes no record.
        Assert.Empty(Registry.MakeLeader(c));
    }
}
