/*
 * People: each owner's friend list (added, refused, removed, saved and loaded by name) and the
 * in-memory act-as map that lets a player stand in for another identity.
 */
using System.Text;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

/// <summary>
/// People keeps static state, so each test calls Reset first.
/// </summary>
public class PeopleTests
{
    [Fact]
    public void FriendsAreKeptByNameAcrossARestartAndUnreadableOnesLoadEmpty()
    {
        var api = Host.NewServer();
        People.Reset();
        // A null return means the friend was added. The surrounding spaces are trimmed, so "Bob"
        // is stored.
        Assert.Null(People.AddFriend("p1", "Ann", " Bob "));
        People.Save(api);
        People.Reset();
        People.Load(Host.Restart(api));
        Assert.Equal(new[] { "Bob" }, People.FriendsOf("p1"));
        // Matching ignores case and is kept separately for each owner.
        Assert.True(People.IsFriendName("p1", "BOB"));
        Assert.False(People.IsFriendName("p2", "Bob"));

        // Unreadable data under the friends key loads as an empty list and logs a warning line.
        api.SaveGame.StoreData("pelsabex-friends", Encoding.UTF8.GetBytes("[bad"));
        People.Load(api);
        Assert.Empty(People.FriendsOf("p1"));
        Assert.Contains(api.HostLogger.Lines, l => l.StartsWith("[Warning]"));
    }

    [Fact]
    public void AddFriendRefusesBadSelfKnownAndTooMany()
    {
        People.Reset();
        People.AddFriend("p1", "Ann", "Bob");
        Assert.Equal("err-friend-bad", People.AddFriend("p1", "Ann", "b"));
        Assert.Equal("err-friend-bad", People.AddFriend("p1", "Ann", "Bo b"));
        // A one-letter name, a name with an inner space and a 33-character name are all refused as
        // bad.
        Assert.Equal("err-friend-bad", People.AddFriend("p1", "Ann", new string('x', 33)));
        // After trimming and ignoring case, "ANN " equals the owner's own name.
        Assert.Equal("err-friend-self", People.AddFriend("p1", "Ann", "ANN "));
        Assert.Equal("err-friend-have", People.AddFriend("p1", "Ann", "bob"));
        // Bob already fills one place, so MaxFriends - 1 more additions reach the limit and the
        // next one is refused.
        for (int i = 1; i < People.MaxFriends; i++) Assert.Null(People.AddFriend("p1", "Ann", "f" + i));
        Assert.Equal("err-friend-max", People.AddFriend("p1", "Ann", "late"));
    }

    [Fact]
    public void RemoveFriendMatchesAnyCaseAndDropsAnEmptyOwner()
    {
        var api = Host.NewServer();
        People.Reset();
        People.AddFriend("p1", "Ann", "Bob");
        // Removing a name that is not on the list returns false.
        Assert.False(People.RemoveFriend("p1", "Cid"));
        Assert.True(People.RemoveFriend("p1", "bOB"));
        People.Save(api);
        // With its last friend removed, the owner is left out of the save entirely, so it holds an
        // empty map.
        Assert.Equal("{}", Encoding.UTF8.GetString(api.SaveGame.GetData("pelsabex-friends")));
    }

    [Fact]
    public void ActAsStandsInUntilClearedOrReloaded()
    {
        var api = Host.NewServer();
        People.Reset();
        var real = new ServerPlayer { PlayerUID = "r1", PlayerName = "Real" };
        People.SetActAs("r1", "u2", "Zed");
        // While set, Who returns the stood-in identity instead of the player's own. Passing nulls
        // clears it.
        Assert.Equal(("u2", "Zed"), People.Who(real));
        Assert.True(People.ActingAs("r1", out var name) && name == "Zed");

        People.SetActAs("r1", null, null);
        Assert.Equal(("r1", "Real"), People.Who(real));
        Assert.False(People.ActingAs("r1", out _));

        People.SetActAs("r1", "u2", "Zed");
        // The act-as map is not persisted, and Load leaves the player as itself.
        People.Load(api);
        Assert.Equal(("r1", "Real"), People.Who(real));
    }
}
