/*
 * The /subjects chat command and its sub-commands (list, recruiter, removerecruiter, actas,
 * friend, doorgroup), and the list, remote-order, friend and door-group packets the client sends,
 * all run through the start: the server's replies are read where the client's handlers store them.
 */
using System.Reflection;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class CommandTests
{
    /// <summary>A list the client's handler stored in a private static field.</summary>
    static List<T> Stored<T>(Type t, string field)
        => (List<T>)t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    static List<string> Send<T>(Game game, T packet)
    {
        int before = game.Player.Messages.Count;
        SubjectsSystem.ClientChannel.SendPacket(packet);
        return game.Player.Messages.Skip(before).ToList();
    }

    static void Group(Game game, int uid, string name, bool member)
    {
        game.Host.Server.PlayerGroupsById[uid] = new PlayerGroup { Uid = uid, Name = name };
        if (member) game.Player.PlayerGroupMemberships[uid] = new PlayerGroupMembership { GroupUid = uid, GroupName = name };
    }

    [Fact]
    public void ListShowsOwnSubjectsWithTheBedRelativeToSpawn()
    {
        using var game = Game.Start();
        Assert.Equal(new[] { "You have no subjects." }, game.Chat("/subjects"));
        var s = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var r = Registry.Get(s.Uid);
        game.World.DefaultSpawnPosition = new EntityPos { X = 10.5, Y = 1, Z = -4.5 };
        Assert.Equal(new[] { $"{s.GetName()}, Warrior: bed at {r.BedX - 10}, {r.BedY}, {r.BedZ + 5}" }, game.Chat("/subjects"));
    }

    [Fact]
    public void RecruiterStandsWhereTheCallerStandsFacingThem()
    {
        using var game = Game.Start();
        game.Player.Entity.Pos.SetPos(4.5, 1, -2.5);
        Assert.Equal(new[] { "A recruiter stands here now." }, game.Chat("/subjects recruiter"));
        var rec = Assert.Single(game.World.LoadedEntities.Values.OfType<EntityRecruiter>());
        Assert.Matches("^pelsabex:recruiter-(male|female)$", rec.Code.ToString());
        Assert.Equal((4.5, 1.0, -2.5), (rec.Pos.X, rec.Pos.Y, rec.Pos.Z));
        Assert.Equal(game.Player.Entity.Pos.Yaw + Math.PI, rec.Pos.Yaw, 4);
        Assert.Equal("Recruiter", rec.WatchedAttributes.GetTreeAttribute("nametag").GetString("name"));
    }

    [Fact]
    public void RemoveRecruiterTakesOnlyOneWithinFiveBlocks()
    {
        using var game = Game.Start();
        game.Chat("/subjects recruiter");
        var at = game.Player.Entity.Pos.XYZ;
        game.Player.Entity.Pos.SetPos(at.X + 7, at.Y, at.Z);
        Assert.Equal(new[] { "No recruiter within 5 blocks." }, game.Chat("/subjects removerecruiter"));
        game.Player.Entity.Pos.SetPos(at.X + 4, at.Y, at.Z);
        Assert.Equal(new[] { "Recruiter removed." }, game.Chat("/subjects removerecruiter"));
        game.Host.Tick(100);
        Assert.Empty(game.World.LoadedEntities.Values.OfType<EntityRecruiter>());
    }

    [Fact]
    public void ActAsAKnownPlayerAStrangerOrOneself()
    {
        using var game = Game.Start();
        game.Host.Join("player-2", "Bob");
        game.Host.Join("player-1", "Player");
        Assert.Equal(new[] { "Subjects now see you as Bob." }, game.Chat("/subjects actas bob"));
        Assert.Equal(("player-2", "Bob"), People.Who(game.Player));
        Assert.Equal(new[] { "Subjects see you as yourself again." }, game.Chat("/subjects actas"));
        Assert.Equal(new[] { "Subjects now see you as a stranger." }, game.Chat("/subjects actas"));
        Assert.Equal(People.StrangerUid("Stranger"), People.Who(game.Player).Uid);
        Assert.Equal(new[] { "Subjects see you as yourself again." }, game.Chat("/subjects actas PLAYER"));
        Assert.Equal(("player-1", "Player"), People.Who(game.Player));
    }

    [Fact]
    public void FriendCommandListsAddsAndRemoves()
    {
        using var game = Game.Start();
        var friends = () => Stored<string>(typeof(GuiSubject), "friends");
        Assert.Equal(new[] { "No own people listed." }, game.Chat("/subjects friend"));
        Assert.Equal(new[] { "Give a player's nick: 2 to 32 characters, no spaces." }, game.Chat("/subjects friend add"));
        Assert.Equal(new[] { "Bob is now one of your own people." }, game.Chat("/subjects friend add Bob"));
        Assert.Equal(new[] { "Bob" }, friends());
        Assert.Equal(new[] { "Your own people: Bob" }, game.Chat("/subjects friend"));
        Assert.Equal(new[] { "Bob is no longer one of your own people." }, game.Chat("/subjects friend remove Bob"));
        Assert.Empty(friends());
    }

    [Fact]
    public void DoorGroupCommandListsAddsAndRemoves()
    {
        using var game = Game.Start();
        Group(game, 7, "Stone Guild", true);
        var labels = () => Stored<string>(typeof(GuiSubject), "doorGroups");
        Assert.Equal(new[] { "No door groups listed." }, game.Chat("/subjects doorgroup"));
        Assert.Equal(new[] { "No player group by that name." }, game.Chat("/subjects doorgroup remove"));
        Assert.Equal(new[] { "Your subjects will open doors locked for Stone Guild." }, game.Chat("/subjects doorgroup add Stone Guild"));
        Assert.Equal(new[] { "Stone Guild" }, labels());
        Assert.Equal(new[] { "Door groups: Stone Guild" }, game.Chat("/subjects doorgroup"));
        Assert.Equal(new[] { "Your subjects no longer open doors locked for Stone Guild." }, game.Chat("/subjects doorgroup remove Stone Guild"));
        Assert.Empty(labels());
    }

    [Fact]
    public void ListRequestSendsLiveRowsAfterChargingWages()
    {
        using var game = Game.Start();
        var here = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var away = game.Hire(Roles.Archer, new BlockPos(-8, 1, 3));
        game.Host.Server.UnloadChunkColumn(-1, 0);
        long wage = SubjectsConfig.Current.DailyWage;
        Registry.Get(away.Uid).Balance = 2 * wage;
        game.World.Calendar.Add(30);

        Send(game, new ListReq());
        var rows = Stored<SubjectRow>(typeof(GuiSubjects), "rows");
        Assert.Equal(new[] { here.Uid, away.Uid }, rows.Select(r => r.Uid));
        Assert.True(rows[0].Loaded);
        Assert.Equal(here.GetBehavior<EntityBehaviorHealth>().Health, rows[0].Health);
        Assert.False(rows[1].Loaded);
        Assert.Equal(-1f, rows[1].Health);
        Assert.Equal(wage, Registry.Get(away.Uid).Balance);
    }

    [Fact]
    public void RemoteModeAppliesNowOrWaitsForAnUnloadedSubject()
    {
        using var game = Game.Start();
        var here = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var away = game.Hire(Roles.Warrior, new BlockPos(-8, 1, 3));
        here.Mode = "stand";
        Assert.Equal(new[] { "A patrol needs at least two points." }, Send(game, new RemoteMsg { Action = "patrol", Uid = here.Uid }));
        Assert.Equal(new[] { $"{here.GetName()}: Home." }, Send(game, new RemoteMsg { Action = "home", Uid = here.Uid }));
        Assert.Equal("home", here.Mode);

        game.Host.Server.UnloadChunkColumn(-1, 0);
        Assert.Equal(new[] { "No post set yet." }, Send(game, new RemoteMsg { Action = "post", Uid = away.Uid }));
        Assert.Equal(new[] { $"{away.GetName()} is out of reach; the order waits: Home." }, Send(game, new RemoteMsg { Action = "home", Uid = away.Uid }));
        Assert.Equal("home", Registry.Get(away.Uid).PendingMode);
        Assert.Equal("home", Stored<SubjectRow>(typeof(GuiSubjects), "rows").Single(r => r.Uid == away.Uid).Pending);
    }

    [Fact]
    public void RemoteSquadOrdersRenumberLoadedSubjects()
    {
        using var game = Game.Start();
        var a = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var b = game.Hire(Roles.Archer, new BlockPos(-3, 1, 3));
        var c = game.Hire(Roles.Woodcutter, new BlockPos(3, 1, -6));
        Assert.Equal(new[] { $"{b.GetName()} joins the squad of {a.GetName()}." }, Send(game, new RemoteMsg { Action = "join", Uid = b.Uid, Leader = a.Uid }));
        Assert.Equal((a.Uid, 1), (b.GroupUid, b.GroupIndex));
        Assert.Equal(a.GetName(), b.GroupLeaderName);
        Assert.StartsWith("Crafters do not join squads", Assert.Single(Send(game, new RemoteMsg { Action = "join", Uid = c.Uid, Leader = a.Uid })));

        Send(game, new RemoteMsg { Action = "lead", Uid = b.Uid });
        Assert.Equal((b.Uid, 0, b.Uid, 1), (b.GroupUid, b.GroupIndex, a.GroupUid, a.GroupIndex));
        Assert.Equal(b.Uid, Stored<SubjectRow>(typeof(GuiSubjects), "rows")[0].Uid);
        Assert.Equal(new[] { $"{a.GetName()} leaves the squad." }, Send(game, new RemoteMsg { Action = "leave", Uid = a.Uid }));
        Assert.Null(a.GroupUid);
        Assert.Null(b.GroupUid);
    }

    [Fact]
    public void FriendPacketAlwaysResendsTheList()
    {
        using var game = Game.Start();
        Send(game, new FriendReq { Add = true, Name = "Carl" });
        Assert.Equal(new[] { "Give a player's nick: 2 to 32 characters, no spaces." }, Send(game, new FriendReq { Add = true, Name = "x" }));
        Assert.Equal(new[] { "Carl" }, Stored<string>(typeof(GuiSubject), "friends"));
        Assert.Equal(new[] { "Carl is no longer one of your own people." }, Send(game, new FriendReq { Name = "Carl" }));
        Assert.Empty(Stored<string>(typeof(GuiSubject), "friends"));
    }

    [Fact]
    public void DoorGroupPacketAlwaysResendsTheList()
    {
        using var game = Game.Start();
        Group(game, 7, "Guild", true);
        Group(game, 8, "Others", false);
        Assert.Equal(new[] { "Your subjects will open doors locked for Guild." }, Send(game, new DoorGroupReq { Add = true, Name = " Guild " }));
        Assert.Equal(new[] { "You are not a member of Others (up to 8 groups)." }, Send(game, new DoorGroupReq { Add = true, Name = "Others" }));
        Assert.Equal(new[] { "Guild" }, Stored<string>(typeof(GuiSubject), "doorGroups"));
        Assert.True(DoorGroups.Allows(game.Player.PlayerUID, 7));
        Assert.Equal(new[] { "Your subjects no longer open doors locked for Guild." }, Send(game, new DoorGroupReq { Name = "Guild" }));
        Assert.Empty(Stored<string>(typeof(GuiSubject), "doorGroups"));
    }
}
