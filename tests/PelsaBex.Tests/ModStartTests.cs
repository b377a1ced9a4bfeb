/*
 * The mod's start, persistence and shutdown as the loader runs them (jobs 1-9), and the daily
 * wage ledger and the coins bridge without the coin mod (jobs 70-71): classes, AI tasks and the
 * channel; player animations merged into subjects; the hostility patch; the config raised and
 * rewritten; the stores loaded and saved, a broken registry kept safe; join and leave; the quern
 * shown grinding until the server's tick ends it; and what Dispose undoes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class ModStartTests
{
    /// <summary>
    /// Each save key maps to a file under Saves: the key is escaped and given a .bin extension. The
    /// tests read and write these raw files.
    /// </summary>
    static string SaveFile(string dataPath, string key) => Path.Combine(dataPath, "Saves", Uri.EscapeDataString(key) + ".bin");

    /// <summary>A start on a data folder, as a new process would make it (the mod's statics as the last session left them).</summary>
    static GameHost StartOn(string dataPath)
    {
        // The host is given the mod's assembly and the test assets folder, and loads the mod from
        // them.
        var host = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, Path.Combine(AppContext.BaseDirectory, "assets"));
        host.Start();
        // A player joins right after start, so join-time messages can be checked.
        host.Join("player-1", "Player");
        return host;
    }

    static int[] GrindIds(BlockEntityQuern quern)
    {
        var tree = new TreeAttribute();
        quern.ToTreeAttributes(tree);
        return (tree["clientIdsGrinding"] as IntArrayAttribute)?.value ?? Array.Empty<int>();
    }

    [Fact]
    public void StartRegistersClassesTasksAndTheChannelOnBothSides()
    {
        using var game = Game.Start();
        var classes = game.World.HostClassRegistry;
        Assert.Equal(typeof(BlockSubjectBed), classes.BlockClasses["PelsaBex.Bed"]);
        Assert.Equal(typeof(EntitySubject), game.Host.Client.HostWorld.HostClassRegistry.EntityClasses["PelsaBex.Subject"]);
        Assert.Equal(typeof(AiTaskSubjectKite), AiTaskRegistry.TaskTypes["pelsabex-kite"]);
        // The static Api holds the client API after start, although the server runs in the same
        // process.
        Assert.Same(game.Host.Client, SubjectsSystem.Api);

        // The last of the 11 types has the same index on both sides: the client's request is answered.
        SubjectsSystem.ClientChannel.SendPacket(new DoorGroupReq { Add = true, Name = "nobody" });
        // Any reply message shows the server decoded the packet with the type index the client
        // used.
        Assert.NotEmpty(game.Player.Messages);
    }

    [Fact]
    public void SubjectsGetThePlayersThirdPersonAnimations()
    {
        using var game = Game.Start();
        var props = game.Host.Client.HostWorld.GetEntityType(new AssetLocation("pelsabex:elvalio-warrior-male")).Client;
        var anims = props.Animations;
        // sneakidle appears exactly once after the merge.
        Assert.Single(anims, a => a.Code == "sneakidle");
        // The merged sneakidle has no TriggeredBy.
        Assert.Null(props.AnimationsByMetaCode["sneakidle"].TriggeredBy);
        // First-person variants, those ending in -fp, are left out.
        Assert.DoesNotContain(anims, a => a.Code.EndsWith("-fp"));
        // No two animation codes differ only in letter case.
        Assert.Equal(anims.Length, anims.Select(a => a.Code.ToLowerInvariant()).Distinct().Count());
        Assert.Contains(game.Host.Server.HostLogger.Lines, l => l.StartsWith("[Notification] [pelsabex]"));
    }

    [Fact]
    public void TheWolfHuntsSubjectsAndCountsAsAnEnemy()
    {
        using var game = Game.Start();
        var taskai = game.World.GetEntityType(new AssetLocation("game:wolf-adult-male")).Server.BehaviorsAsJsonObj
            .First(b => b["code"].AsString() == "taskai");
        var tasks = (JArray)taskai["aitasks"].Token;
        // The wolf's first task gets elvalio-*. The third task had no entityCodes and is still
        // left without a list.
        Assert.Contains("elvalio-*", tasks[0]["entityCodes"].Values<string>());
        Assert.Null(tasks[2]["entityCodes"]);
        Assert.True(Hostility.IsEnemy(game.Host.Spawn("game:wolf-adult-male", new BlockPos(5, 1, 5))));
    }

    [Theory]
    [InlineData(48f, 8, 192f, 16)]   // the old defaults are raised
    [InlineData(64f, 12, 64f, 12)]   // values set by hand stay
    public void AnOldConfigIsRaisedAndWrittenBack(float radius, int points, float newRadius, int newPoints)
    {
        using var game = Game.Start();
        var file = Path.Combine(game.Host.DataPath, "ModConfig", "pelsabex.json");
        // $$ makes {{ }} the interpolation marks, so single braces stay literal JSON.
        File.WriteAllText(file, $$"""
            { "WorkRadius": {{radius}}, "MaxPatrolPoints": {{points}}, "DailyWage": 25, "EnemyExclude": ["game:wolf*"],
              "WorkAnims": { "sawyer": "balanced-saw", "woodcutter": "chop", "miller": null } }
            """);
        using var again = game.Restart();
        var c = SubjectsConfig.Current;
        // 48 and 8 become 192 and 16, while 64 and 12 stay as they are. DailyWage 25 is kept in
        // both cases.
        Assert.Equal((newRadius, newPoints, 25L), (c.WorkRadius, c.MaxPatrolPoints, c.DailyWage));
        // "balanced-saw" is read as "saw", and a null miller entry gets "interactstatic".
        Assert.Equal(("saw", "chop", "interactstatic"), (c.WorkAnims["sawyer"], c.WorkAnims["woodcutter"], c.WorkAnims["miller"]));
        var written = JsonConvert.DeserializeObject<SubjectsConfig>(File.ReadAllText(file));
        Assert.Equal((newRadius, newPoints, "saw"), (written.WorkRadius, written.MaxPatrolPoints, written.WorkAnims["sawyer"]));
        // The exclude game:wolf* from the rewritten file still applies after the restart, so the
        // wolf is not an enemy.
        Assert.False(Hostility.IsEnemy(again.Host.Spawn("game:wolf-adult-male", new BlockPos(5, 1, 5))));
    }

    [Fact]
    public void TheStoresAreBackBeforeTheWorldLoadsSoTheSubjectStays()
    {
        using var game = Game.Start();
        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Chat("/subjects friend add Bob");
        game.Host.Save();
        game.Host.Stop();
        // LoadFrom(null) is called here, so the registry content found after the next start has to
        // come from the save.
        Registry.LoadFrom(null);

        var again = StartOn(game.Host.DataPath);
        again.Tick(1000);
        Assert.NotNull(again.Server.HostWorld.GetEntityById(subject.EntityId));
        Assert.Equal(Roles.Warrior, Registry.Get(subject.Uid).Role);
        // The bed one block north of the hiring spot is still placed.
        Assert.Equal("bed-warrior-south", again.Server.HostWorld.GetBlock(new BlockPos(3, 1, 2)).Code.Path);
        Assert.Contains("Bob", People.FriendsOf("player-1"));
        again.Stop();
    }

    [Fact]
    public void ABrokenRegistryIsBackedUpNotSavedAndTheAdminIsTold()
    {
        string path;
        using (var game = Game.Start())
        {
            game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
            game.Host.Save();
            path = game.Host.DataPath;
        }
        // The registry's save file is replaced with invalid JSON.
        File.WriteAllText(SaveFile(path, "pelsabex-registry"), "{not json");

        var again = StartOn(path);
        Assert.True(Registry.Broken);
        Assert.Contains(again.Player.Messages, l => l.Contains("pelsabex-registry-broken"));
        again.Tick(1000);
        // The subject still loads, though the registry could not be read.
        Assert.Single(again.Server.HostWorld.LoadedEntities.Values.OfType<EntitySubject>());
        again.Save();
        again.Stop();
        // Save left the unreadable registry file untouched.
        Assert.Equal("{not json", File.ReadAllText(SaveFile(path, "pelsabex-registry")));
        // The backup holds the same unreadable bytes under the -broken key.
        Assert.Equal("{not json", File.ReadAllText(SaveFile(path, "pelsabex-registry-broken")));

        // The backup is made once: a later unreadable registry leaves it as it was.
        File.WriteAllText(SaveFile(path, "pelsabex-registry"), "second bad");
        StartOn(path).Stop();
        Assert.Equal("{not json", File.ReadAllText(SaveFile(path, "pelsabex-registry-broken")));
    }

    [Fact]
    public void OnJoinTheOwnerHearsWhatHappenedAndGetsTheListsAndActAsEndsOnLeave()
    {
        using var game = Game.Start();
        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        game.Chat("/subjects friend add Bob");
        game.Chat("/subjects actas");
        Assert.True(People.ActingAs("player-1", out _));
        game.Host.Leave(game.Player);
        // Leaving ends acting-as for that player.
        Assert.False(People.ActingAs("player-1", out _));
        subject.Die();
        // The client's friend list is given null before the restart, so the "Bob" the GUI shows
        // later has to come from lists sent on the new join.
        GuiSubject.OnFriends(null);

        using var again = game.Restart();
        // The owner hears on joining that a subject died while he was away.
        Assert.Contains(again.Player.Messages, l => l.Contains(subject.GetName()) && l.Contains("died"));
        var mine = again.Hire(Roles.Warrior, new BlockPos(6, 1, 6));
        again.Host.Interact(mine.EntityId);
        Assert.Contains(again.Host.Client.OpenedGuis.OfType<GuiSubject>().Single().TextLines(), l => l.Contains("Bob"));
    }

    [Fact]
    public void TheQuernShowsGrindingUntilTheServerTickEndsIt()
    {
        using var game = Game.Start();
        var pos = new BlockPos(4, 1, 4);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:quern-granite")).Id, pos);
        var quern = (BlockEntityQuern)game.World.GetBlockEntity(pos);

        StationFx.Grind(game.World, pos, true);
        // After Grind, the quern's grinding list holds the id -7351. 4.5 seconds of server ticks
        // must remove it.
        Assert.Contains(-7351, GrindIds(quern));
        game.Host.Tick(4500);
        Assert.DoesNotContain(-7351, GrindIds(quern));
    }

    [Fact]
    public void DisposeUnpatchesTheQuernAndClearsMarks()
    {
        var game = Game.Start();
        var pos = new BlockPos(4, 1, 4);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:quern-granite")).Id, pos);
        StationFx.Grind(game.World, pos, true);
        game.Dispose();
        // After Dispose, no quern patch is in place and no grinding mark remains.
        Assert.False(StationFx.Patched);
        Assert.False(StationFx.GrindingAt(pos));
        Assert.DoesNotContain(-7351, GrindIds((BlockEntityQuern)game.World.GetBlockEntity(pos)));
    }

    [Fact]
    public void EachGameDayCostsOneWageAfterTheFirstFreeDay()
    {
        using var game = Game.Start();
        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        var rec = Registry.Get(subject.Uid);
        double hired = game.World.HostCalendar.TotalHours;
        // Hiring gives one free day: PaidUntil is 24 hours after the hire time.
        Assert.Equal(hired + 24, rec.PaidUntil, 3);

        // A wage order of 3 puts 30 in Balance, 10 per day.
        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = subject.EntityId, Action = "wage", Value = 3 });
        Assert.Equal(30, rec.Balance);
        // Thirty hours on, past the free day, one day is drawn: Balance 30 − 10 = 20 and PaidUntil
        // moves to the hire time plus 48.
        game.World.HostCalendar.Add(30);
        game.Host.Tick(100);
        Assert.Equal(20, rec.Balance);
        Assert.Equal(hired + 48, rec.PaidUntil, 3);
    }

    [Fact]
    public void WithoutTheCoinModBuyingAndWagesAreFreeAndDismissalDropsNothing()
    {
        using var game = Game.Start();
        game.Chat("/subjects recruiter");
        var recruiter = game.World.LoadedEntities.Values.OfType<EntityRecruiter>().Single();
        SubjectsSystem.ClientChannel.SendPacket(new BuyMsg { Recruiter = recruiter.EntityId, Role = Roles.Warrior });
        // Without the coin mod, the purchase still goes through and its message names a coin
        // price.
        Assert.Contains(game.Player.Messages, l => l.StartsWith("Bought") && l.Contains(" coins"));

        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = subject.EntityId, Action = "wage", Value = 2 });
        // A wage order of 2 reports 20 coins.
        Assert.Contains(game.Player.Messages, l => l.Contains("20 coins"));
        game.Host.Break(new BlockPos(3, 1, 3));
        game.Host.Tick(100);
        Assert.Null(game.World.GetEntityById(subject.EntityId));
        // After the break the subject is gone, and any dropped items are beds, so no coins come
        // back.
        Assert.All(game.World.LoadedEntities.Values.OfType<EntityItem>(), i => Assert.StartsWith("bed-", i.Itemstack.Collectible.Code.Path));
    }
}
