/*
 * DoorGroups: the player groups an owner lets through their doors. Add checks the name and the
 * owner's membership, Allows re-checks membership on every call, Remove works by name or "#uid",
 * and the lists are saved and loaded through the save game.
 */
using System.Text;
using Vintagestory.API.Server;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class DoorGroupsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server and player. The
    /// static DoorGroups state is cleared in the constructor.
    /// </summary>
    readonly ServerApi api = Host.NewServer();
    readonly ServerPlayer ann = new() { PlayerUID = "p1", PlayerName = "Ann" };

    /// <summary>Ann, in group 7 "Guards"; group 8 "Other" exists without her.</summary>
    public DoorGroupsTests()
    {
        api.Players.Add(ann);
        Group(7, "Guards", true);
        Group(8, "Other", false);
        // TestMember is cleared and Reset is called so that nothing set by an earlier test is
        // still in effect.
        DoorGroups.TestMember = null;
        DoorGroups.Reset(api);
    }

    void Group(int uid, string name, bool member)
    {
        api.PlayerGroupsById[uid] = new PlayerGroup { Uid = uid, Name = name };
        if (member) ann.PlayerGroupMemberships[uid] = new PlayerGroupMembership { GroupUid = uid, GroupName = name };
    }

    [Fact]
    public void AnAddedGroupPassesOnlyWhileTheOwnerIsInIt()
    {
        // " guards " matches "Guards", so Add trims the name and compares it without case. A null
        // result means the group was accepted.
        Assert.Null(DoorGroups.Add(ann, " guards "));
        Assert.True(DoorGroups.Allows("p1", 7));
        Assert.False(DoorGroups.Allows("p2", 7));
        // Group uid 0 was never added, so it is refused even for the owner.
        Assert.False(DoorGroups.Allows("p1", 0));
        // Her membership is dropped after Add, and Allows now refuses. So membership is checked on
        // each call, not only when the group was added.
        ann.PlayerGroupMemberships.Remove(7);
        Assert.False(DoorGroups.Allows("p1", 7));
    }

    [Fact]
    public void AddRefusesUnknownForeignKnownAndTooMany()
    {
        Assert.Equal("err-dgroup-none", DoorGroups.Add(ann, "  "));
        Assert.Equal("err-dgroup-none", DoorGroups.Add(ann, "Nobody"));
        Assert.Equal("err-dgroup-member", DoorGroups.Add(ann, "Other"));
        for (int uid = 10; uid < 19; uid++) Group(uid, "g" + uid, true);
        for (int uid = 10; uid < 18; uid++) Assert.Null(DoorGroups.Add(ann, "g" + uid));
        // The first three calls were refused, so g10 to g17 are the eight accepted groups. The
        // ninth is refused, which puts the cap at eight per owner.
        Assert.Equal("err-dgroup-max", DoorGroups.Add(ann, "g18"));
        // At the cap, a duplicate still reports err-dgroup-have and not err-dgroup-max, so the
        // duplicate check comes first.
        Assert.Equal("err-dgroup-have", DoorGroups.Add(ann, "g10"));
    }

    [Fact]
    public void RemoveByNameOrByNumberOnceDisbanded()
    {
        Group(9, "Gone", true);
        DoorGroups.Add(ann, "Guards");
        DoorGroups.Add(ann, "Gone");
        // Group 9 is disbanded after it was added. Its name can no longer be looked up, so Labels
        // shows it as "#9", and only that form removes it.
        api.PlayerGroupsById.Remove(9);
        Assert.Equal(new[] { "Guards", "#9" }, DoorGroups.Labels("p1"));
        Assert.False(DoorGroups.Remove("p1", "Gone"));
        Assert.True(DoorGroups.Remove("p1", "#9"));
        // "GUARDS" removes "Guards", so removal by name ignores case.
        Assert.True(DoorGroups.Remove("p1", "GUARDS"));
        Assert.Empty(DoorGroups.Of("p1"));
    }

    [Fact]
    public void ListsComeBackAfterARestartAndUnreadableOnesLoadEmpty()
    {
        DoorGroups.Add(ann, "Guards");
        DoorGroups.Save(api);
        var again = Host.Restart(api);
        DoorGroups.Reset(again);
        DoorGroups.Load(again);
        Assert.Equal(new[] { 7 }, DoorGroups.Of("p1"));

        // The stored key is overwritten with invalid JSON. Load must then leave the lists empty
        // and log a warning rather than keep the old lists.
        again.SaveGame.StoreData("pelsabex-doorgroups", Encoding.UTF8.GetBytes("{bad"));
        DoorGroups.Load(again);
        Assert.Empty(DoorGroups.Of("p1"));
        Assert.Contains(again.HostLogger.Lines, l => l.StartsWith("[Warning]"));
    }
}
