/*
 * The mod's start, persistence and shutdown as the loader runs them (jobs 1-9), and the daily
 * wage ledger and the coins bridge without the coin mod (jobs 70-71): classes, AI tasks and the
 * channel; player animations merged into subjects; the hostility patch; the config raised and
 * rewritten; the stores loaded and saved, a broken registry kept safe; join and leave; the server's
 * and client's wiring; and what Dispose undoes.
 */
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
    static string SaveFile(string dataPath, string key) => Path.Combine(dataPath, "Saves", Uri.EscapeDataString(key) + ".bin");

    /// <summary>A start on a data folder, as a new process would make it (the mod's statics as the last session left them).</summary>
    static GameHost StartOn(string dataPath)
    {
        var host = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, Path.Combine(AppContext.BaseDirectory, "assets"));
        host.Start();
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
        Assert.Same(game.Host.Client, SubjectsSystem.Api);

        // The last of the 11 types has the same index on both sides: the client's request is answered.
        SubjectsSystem.ClientChannel.SendPacket(new DoorGroupReq { Add = true, Name = "nobody" });
        Assert.NotEmpty(game.Player.Messages);
    }

    [Fact]
    public void SubjectsGetThePlayersThirdPersonAnimations()
    {
        using var game = Game.Start();
        var props = game.Host.Client.HostWorld.GetEntityType(new AssetLocation("pelsabex:elvalio-warrior-male")).Client;
        var anims = props.Animations;
        Assert.Single(anims, a => a.Code == "sneakidle");
        Assert.Null(props.AnimationsByMetaCode["sneakidle"].TriggeredBy);
        Assert.DoesNotContain(anims, a => a.Code.EndsWith("-fp"));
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
        Assert.Contains("elvalio-*", tasks[0]["entityCodes"].Values<string>());
        Assert.Null(tasks[2]["entityCodes"]);
        Assert.True(Hostility.IsEnemy(game.Host.Spawn("game:wolf-adult-male", new BlockPos(5, 1, 5))));
    }

    [Fact]
    public void AnOldConfigIsRaisedAndWrittenBack()
    {
        using var game = Game.Start();
        var file = Path.Combine(game.Host.DataPath, "ModConfig", "pelsabex.json");
        File.WriteAllText(file, "{\"WorkRadius\": 48, \"MaxPatrolPoints\": 8, \"EnemyExclude\": [\"game:wolf*\"]}");
        using var again = game.Restart();
        Assert.Equal(192, SubjectsConfig.Current.WorkRadius);
        Assert.Equal(16, SubjectsConfig.Current.MaxPatrolPoints);
        Assert.Contains("\"DailyWage\"", File.ReadAllText(file));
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
        Registry.LoadFrom(null);

        var again = StartOn(game.Host.DataPath);
        again.Tick(1000);
        Assert.NotNull(again.Server.HostWorld.GetEntityById(subject.EntityId));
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
        File.WriteAllText(SaveFile(path, "pelsabex-registry"), "{not json");

        var again = StartOn(path);
        Assert.True(Registry.Broken);
        Assert.Contains(again.Player.Messages, l => l.Contains("pelsabex-registry-broken"));
        again.Tick(1000);
        Assert.Single(again.Server.HostWorld.LoadedEntities.Values.OfType<EntitySubject>());
        again.Save();
        again.Stop();
        Assert.Equal("{not json", File.ReadAllText(SaveFile(path, "pelsabex-registry")));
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
        Assert.False(People.ActingAs("player-1", out _));
        subject.Die();
        GuiSubject.OnFriends(null);

        using var again = game.Restart();
        Assert.Contains(again.Player.Messages, l => l.Contains(subject.GetName()) && l.Contains("died"));
        var mine = again.Hire(Roles.Warrior, new BlockPos(6, 1, 6));
        again.Host.Interact(mine.EntityId);
        Assert.Contains(again.Host.Client.OpenedGuis.OfType<GuiSubject>().Single().TextLines(), l => l.Contains("Bob"));
    }

    [Fact]
    public void TheServerAnswersPacketsAndShowsAQuernGrinding()
    {
        using var game = Game.Start();
        var pos = new BlockPos(4, 1, 4);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:quern-granite")).Id, pos);
        var quern = (BlockEntityQuern)game.World.GetBlockEntity(pos);

        StationFx.Grind(game.World, pos, true);
        Assert.Contains(-7351, GrindIds(quern));
        game.Host.Tick(4500);
        Assert.DoesNotContain(-7351, GrindIds(quern));

        SubjectsSystem.ClientChannel.SendPacket(new FriendReq { Add = true, Name = "Bob" });
        Assert.Contains("Bob", People.FriendsOf("player-1"));

        // A stranger breaking a block reinforced by someone else sets off the warrior who sees it.
        game.Hire(Roles.Warrior, new BlockPos(8, 1, 8));
        var rock = new BlockPos(6, 0, 6);
        game.Host.Server.ModLoader.GetModSystem<ModSystemBlockReinforcement>(true).SetReinforcment(rock, new BlockReinforcement { PlayerUID = "player-2", Strength = 5 });
        game.Chat("/subjects actas");
        int alarms = BreakIn.Alarms;
        game.Host.Break(rock);
        Assert.Equal(alarms + 1, BreakIn.Alarms);
        Assert.Contains(game.World.Log, l => l.Contains("trumpet"));
    }

    [Fact]
    public void TheClientHasItsRendererAndTheListOnKeyN()
    {
        using var game = Game.Start();
        Assert.Equal(typeof(SubjectRenderer), game.Host.Client.EntityRendererClasses["PelsaBex.SubjectRenderer"]);
        var archer = game.Hire(Roles.Archer, new BlockPos(3, 1, 3));
        Assert.True(game.Host.Client.PressKey(GlKeys.N));
        game.Host.Tick(100);
        Assert.IsType<SubjectRenderer>(game.Host.Client.EntityRenderers[archer.EntityId]);
        var list = game.Host.Client.OpenedGuis.OfType<GuiSubjects>().Single();
        Assert.Contains(list.TextLines(), l => l.Contains("Archer", StringComparison.OrdinalIgnoreCase));

        // A baton bound to the archer, held: the highlighter's tick marks its bed for the player.
        game.Host.Give("pelsabex:baton");
        game.Host.Interact(archer.EntityId);
        game.Host.Tick(500);
        Assert.Contains(game.Host.Client.HostWorld.Log, l => l.StartsWith("highlight 7351") && l.Contains("3, 1, 2"));

        // A bind from the woodcutter's window takes the next right click in the world.
        var woodcutter = game.Hire(Roles.Woodcutter, new BlockPos(8, 1, 8));
        game.Player.InventoryManager.ActiveHotbarSlot.TakeOutWhole();
        game.Host.Interact(woodcutter.EntityId);
        Assert.True(game.Host.Client.OpenedGuis.OfType<GuiSubject>().Single().Click("Set"));
        game.Player.CurrentBlockSelection = new BlockSelection { Position = new BlockPos(9, 0, 9), Face = BlockFacing.UP };
        Assert.Equal(EnumHandling.PreventDefault, game.Host.Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true));
        Assert.Contains(game.Player.Messages, l => l.StartsWith("That is not a workstation"));
    }

    [Fact]
    public void DisposeUnpatchesTheQuernAndClearsMarks()
    {
        var game = Game.Start();
        var pos = new BlockPos(4, 1, 4);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:quern-granite")).Id, pos);
        StationFx.Grind(game.World, pos, true);
        game.Dispose();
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
        Assert.Equal(hired + 24, rec.PaidUntil, 3);

        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = subject.EntityId, Action = "wage", Value = 3 });
        Assert.Equal(30, rec.Balance);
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
        Assert.Contains(game.Player.Messages, l => l.StartsWith("Bought") && l.Contains(" coins"));

        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        SubjectsSystem.ClientChannel.SendPacket(new OrderMsg { Entity = subject.EntityId, Action = "wage", Value = 2 });
        Assert.Contains(game.Player.Messages, l => l.Contains("20 coins"));
        game.Host.Break(new BlockPos(3, 1, 3));
        game.Host.Tick(100);
        Assert.Null(game.World.GetEntityById(subject.EntityId));
        Assert.All(game.World.LoadedEntities.Values.OfType<EntityItem>(), i => Assert.StartsWith("bed-", i.Itemstack.Collectible.Code.Path));
    }
}
