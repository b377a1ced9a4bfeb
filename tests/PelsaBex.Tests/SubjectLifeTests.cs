/*
 * A subject's life from the start: the hire bed (hire, dismiss, removal, load check, display),
 * interacting with the recruiter and a subject, dressing, reconciling with the registry, death,
 * the inventory's rules, self-heal, held animations, armour, friendly fire, doors and the
 * break-in alarm.
 */
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.StandIn;
using Vintagestory.GameContent;
using Xunit;

namespace PelsaBex.Tests;

public class SubjectLifeTests
{
    /// <summary>
    /// Feet and head cells of one bed laid along z, the head one block toward negative z, so
    /// game.Hire at Feet leaves the head block at Head.
    /// </summary>
    static readonly BlockPos Feet = new(3, 1, 3), Head = new(3, 1, 2);

    /// <summary>
    /// Returns the full code of the block at pos, or null when the block there has no code.
    /// </summary>
    static string Code(Game game, BlockPos pos) => game.World.GetBlock(pos).Code?.ToString();

    [Fact]
    public void PlacingABedHiresASubjectBesideItUpToTheLimit()
    {
        using var game = Game.Start();
        // The hour is read before hiring so the paid-up time below can be checked against it.
        double now = game.World.Calendar.TotalHours;
        var s = game.Hire(Roles.Warrior, Feet);
        Assert.Equal("pelsabex:bedfeet-south", Code(game, Feet));
        Assert.Equal("pelsabex:bed-warrior-south", Code(game, Head));
        var rec = Registry.Get(s.Uid);
        // Hiring pays one day ahead: PaidUntil is 24 in-game hours past the hire, compared to
        // three decimal places.
        Assert.Equal(now + 24, rec.PaidUntil, 3);
        Assert.StartsWith("pelsabex:elvalio-warrior-", s.Code.ToString());
        Assert.Equal(SubjectsConfig.Current.Health, s.GetBehavior<EntityBehaviorHealth>().Health);
        Assert.Contains(game.Player.Messages, m => m.StartsWith(rec.Name + " the Warrior has moved into the bed"));
        // The bed item used to hire is taken from the player's active slot.
        Assert.True(game.Player.InventoryManager.ActiveHotbarSlot.Empty);

        // One subject is already hired, so a limit of 1 makes the second bed's placement fail; the
        // change stays on the shared current config.
        SubjectsConfig.Current.MaxPerPlayer = 1;
        string fail = null;
        game.Host.Give("pelsabex:bed-archer-north");
        Assert.False(game.Host.Place("pelsabex:bed-archer-north", new BlockPos(8, 1, 8), "north", out fail));
        // The refusal carries the code "__ignore__", and the reason reaches the player as an
        // LHNotice instead.
        Assert.Equal("__ignore__", fail);
        Assert.Contains(LHNotice.Shown, n => n.Text.Contains("You already have 1 subjects"));
    }

    [Fact]
    public void BreakingTheFeetDismissesAndDropsTheNorthBed()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, Feet);
        string name = Registry.Get(s.Uid).Name;
        Assert.True(game.Host.Break(Feet));
        // The tick lets the removal of both halves and the dismissal finish before anything is
        // checked.
        game.Host.Tick(100);
        Assert.Equal(0, game.World.GetBlock(Head).Id);
        Assert.Equal(0, game.World.GetBlock(Feet).Id);
        Assert.Null(Registry.Get(s.Uid));
        Assert.Null(game.World.GetEntityById(s.EntityId));
        // The two halves drop a single item, and it is the north variant although the bed was laid
        // facing south.
        Assert.Single(game.World.Log, l => l.StartsWith("item pelsabex:bed-archer-north x1 dropped"));
        Assert.Contains(name + " has been dismissed.", game.Player.Messages);
    }

    [Fact]
    public void RemovingTheBedAcrossAnUnloadedChunkClearsItsFeetOnceLoaded()
    {
        using var game = Game.Start();
        // x 31 is the last cell of chunk column 0 and the head at x 32 is the first of column 1,
        // so the bed straddles a column border.
        var feet = new BlockPos(31, 1, 3);
        game.Host.Give("pelsabex:bed-warrior-east");
        Assert.True(game.Host.Place("pelsabex:bed-warrior-east", feet, "east", out var fail), fail);
        // The hired subject is the only EntitySubject loaded, which Single also checks.
        var s = game.World.LoadedEntities.Values.OfType<EntitySubject>().Single();
        // The player walks east until the feet's column, five off, unloads; the head's stays.
        game.Player.Entity.Pos.SetPos(170.5, 1, 3.5);
        game.Host.Tick(100);
        // The head is removed while its feet sit in the unloaded column.
        game.World.SetBlock(0, feet.AddCopy(BlockFacing.EAST));
        // Right after the head goes, the feet are still there.
        Assert.NotEqual(0, game.World.GetBlock(feet).Id);
        game.Host.Tick(100);
        // After a further tick the feet are cleared as well.
        Assert.Equal(0, game.World.GetBlock(feet).Id);
        // Either outcome is accepted: the record is removed or is kept marked as dismissed.
        Assert.True(Registry.Get(s.Uid) == null || Registry.Get(s.Uid).Dismissed);
        Assert.Contains(game.Player.Messages, m => m.EndsWith("has been dismissed."));
    }

    [Fact]
    public void AfterARestartACopiedBedIsUnlinkedAndADeadOnesBedVanishes()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var d = game.Hire(Roles.Archer, new BlockPos(10, 1, 10));
        var copy = new BlockPos(-5, 1, -5);
        // A second head block is set at copy with no hire behind it, and the next line points it
        // at s's Uid, so two beds claim the same subject.
        game.World.SetBlock(game.World.GetBlock(Head).Id, copy);
        ((BESubjectBed)game.World.GetBlockEntity(copy)).Uid = s.Uid;
        // d is marked dead in the registry only; its entity and bed stay in place.
        Registry.Get(d.Uid).Alive = false;

        using var again = game.Restart();
        // After the restart the ticks let the beds be checked against the registry.
        again.Host.Tick(200);
        // The copy loses its link while the bed at Head keeps s's Uid.
        Assert.Null(((BESubjectBed)again.World.GetBlockEntity(copy)).Uid);
        Assert.Equal(s.Uid, ((BESubjectBed)again.World.GetBlockEntity(Head)).Uid);
        Assert.Null(Registry.Get(d.Uid));
        Assert.Equal(0, again.World.GetBlock(new BlockPos(10, 1, 9)).Id);
        Assert.Contains(again.World.Log, l => l.StartsWith("sound game:sounds/block/cloth"));
    }

    [Fact]
    public void TheBedShowsItsNameInfoNorthDropAndRotation()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var feet = game.World.GetBlock(Feet);
        var head = (BlockSubjectBed)game.World.GetBlock(Head);
        // Picking the feet yields the head's item, and both give the north variant whatever way
        // the bed faces.
        Assert.Equal("pelsabex:bed-warrior-north", feet.OnPickBlock(game.World, Feet).Collectible.Code.ToString());
        Assert.Equal("pelsabex:bed-warrior-north", head.GetDrops(game.World, Head, game.Player).Single().Collectible.Code.ToString());
        // Rotating the south-facing head by 90 gives the west variant.
        Assert.Equal("pelsabex:bed-warrior-west", head.GetRotatedBlockCode(90).ToString());
        Assert.Equal("Warrior's bed", feet.GetPlacedBlockName(game.World, Feet));
        // The feet show the subject's name, its role and the name of the player it serves.
        Assert.Equal(Registry.Get(s.Uid).Name + ", Warrior, serves Player", feet.GetPlacedBlockInfo(game.World, Feet, game.Player).Trim());
        // Copying the head's block to a fresh cell gives a bed with no subject, which reads "Empty
        // bed".
        game.World.SetBlock(game.World.GetBlock(Head).Id, new BlockPos(9, 1, 9));
        Assert.Equal("Empty bed", head.GetPlacedBlockInfo(game.World, new BlockPos(9, 1, 9), game.Player).Trim());
    }

    [Fact]
    public void TalkingToTheRecruiterOpensItsWindowAndItGreets()
    {
        using var game = Game.Start();
        // The chat command spawns a recruiter, which Single below expects to be the only one.
        game.Chat("/subjects recruiter");
        var r = game.World.LoadedEntities.Values.OfType<EntityRecruiter>().Single();
        Assert.Equal("Recruiter", r.WatchedAttributes.GetTreeAttribute("nametag").GetString("name"));
        Assert.True(r.WatchedAttributes.GetTreeAttribute("lhprices").HasAttribute(Roles.Warrior));
        // The recruiter refuses damage: ReceiveDamage returns false.
        Assert.False(r.ReceiveDamage(new DamageSource(), 5));
        game.Host.Tick(100);
        game.Host.Interact(r.EntityId);
        Assert.Contains(game.Host.Client.OpenedGuis, g => g is GuiRecruiter);
        // The greet animation starts on interaction and has stopped once Tick(2500) has run.
        Assert.True(r.AnimManager.ActiveAnimationsByAnimCode.ContainsKey("greet"));
        game.Host.Tick(2500);
        Assert.False(r.AnimManager.ActiveAnimationsByAnimCode.ContainsKey("greet"));
    }

    [Fact]
    public void InteractingWithASubjectOpensItsWindowSwapsHandsBindsTheBatonOrSaysWhomItServes()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        // A plain interaction with an empty hand opens the subject window.
        game.Host.Interact(s.EntityId);
        Assert.Contains(game.Host.Client.OpenedGuis, g => g is GuiSubject);
        // Every open window is closed before the next interaction.
        game.Host.Client.OpenedGuis.ToList().ForEach(g => g.TryClose());

        game.Host.Give("game:blade-falx-iron");
        // Sneaking while holding a weapon hands it over, and it lands in the subject's right hand.
        game.Player.Entity.Controls.Sneak = true;
        game.Host.Interact(s.EntityId);
        Assert.Equal("game:blade-falx-iron", s.RightHandItemSlot.Itemstack?.Collectible.Code.ToString());
        game.Player.Entity.Controls.Sneak = false;

        game.Host.Give("pelsabex:baton");
        game.Host.Interact(s.EntityId);
        // Interacting with a baton binds it by writing the subject's entity id into the stack
        // under "lhsubjEid".
        Assert.Equal(s.EntityId, game.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetLong("lhsubjEid"));

        // From here game.Player and the host's actions are the newly joined player, who does not
        // own the subject and is told whom it serves.
        game.Host.Join("player-2", "Bob");
        game.Host.Interact(s.EntityId);
        Assert.Contains("I serve Player.", game.Player.Messages);
    }

    [Fact]
    public void HoverInfoShowsRoleOwnerAndStatus()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Archer, Feet);
        // The ticks give the subject time to settle into a status, which is read as a "pelsabex:"
        // lang key.
        game.Host.Tick(1000);
        string info = s.GetInfoText();
        Assert.Contains("Role: Archer", info);
        Assert.Contains("Serves: Player", info);
        Assert.False(string.IsNullOrEmpty(s.Status));
        Assert.Contains(Vintagestory.API.Config.Lang.Get("pelsabex:" + s.Status), info);
    }

    [Fact]
    public void AFemaleSubjectIsDressedOnceInIssuedClothesWithoutBeard()
    {
        using var game = Game.Start();
        // Spawned directly rather than hired, so only the dressing done on spawn applies.
        var s = (EntitySubject)game.Host.Spawn("pelsabex:elvalio-warrior-female", Feet);
        var parts = s.WatchedAttributes.GetTreeAttribute("skinConfig").GetTreeAttribute("appliedParts");
        Assert.Equal("none", parts.GetString("beard"));
        Assert.Equal("none", parts.GetString("mustache"));
        // Slots 0 to 11 are the worn slots; the empty ones are skipped.
        var worn = Enumerable.Range(0, 12).Select(i => s.Inv[i].Itemstack).Where(x => x != null).ToList();
        Assert.NotEmpty(worn);
        Assert.All(worn, x => Assert.True(InventorySubject.IsIssued(x)));
        // Calling EnsureLook again adds nothing: the count of filled worn slots is unchanged.
        s.EnsureLook();
        Assert.Equal(worn.Count, Enumerable.Range(0, 12).Count(i => !s.Inv[i].Empty));
    }

    [Fact]
    public void ASubjectWhoseBedWasBrokenWhileUnloadedLeavesOnLoad()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        // A held blade gives the later drop something to find in the log.
        s.RightHandItemSlot.Itemstack = new ItemStack(game.World.GetItem(new AssetLocation("game:blade-falx-iron")));
        // Walked off beyond the player's view: his column unloads and the record keeps where he stood.
        s.Pos.SetPos(200.5, 1, 200.5);
        game.Host.Tick(100);
        var rec = Registry.Get(s.Uid);
        // The record keeps the block the subject stood on, 200 for x 200.5.
        Assert.Equal(200, rec.LastX);
        // The head is broken while the subject is unloaded: the record is only marked dismissed
        // and is kept.
        game.Host.Break(Head);
        Assert.True(rec.Dismissed);

        // Standing two blocks from the subject loads his column again; on that load the record
        // goes, the entity leaves and the blade drops.
        game.Player.Entity.Pos.SetPos(198.5, 1, 200.5);
        game.Host.Tick(100);
        Assert.Null(Registry.Get(s.Uid));
        Assert.Null(game.World.GetEntityById(s.EntityId));
        Assert.Contains(game.World.Log, l => l.StartsWith("item game:blade-falx-iron x1 dropped"));
    }

    [Fact]
    public void DeathDropsGearMarksTheRecordVanishesTheBedAndTellsTheOwner()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        s.RightHandItemSlot.Itemstack = new ItemStack(game.World.GetItem(new AssetLocation("game:blade-falx-iron")));
        var rec = Registry.Get(s.Uid);
        s.Die();
        Assert.False(rec.Alive);
        Assert.Equal(0, game.World.GetBlock(Head).Id);
        // Held gear drops on death, but issued clothes do not.
        Assert.Contains(game.World.Log, l => l.StartsWith("item game:blade-falx-iron x1 dropped"));
        Assert.DoesNotContain(game.World.Log, l => l.StartsWith("item game:clothes"));
        Assert.Contains(rec.Name + " the Warrior has died.", game.Player.Messages);
    }

    /// <summary>
    /// A stack of n of the item or block with the given code.
    /// </summary>
    static ItemStack Stack(Game game, string code, int n = 1) => new(GameHost.Collectible(game.World, code), n);

    /// <summary>The subject's window on its gear tab, as the player opens it beside the subject.</summary>
    static LhDialog GearTab(Game game, EntitySubject s)
    {
        game.Host.Interact(s.EntityId);
        // The window opened last is taken, as earlier windows may still be listed.
        var window = game.Host.Client.OpenedGuis.OfType<LhDialog>().Last();
        Assert.True(window.Click("Gear"));
        return window;
    }

    [Fact]
    public void TheInventoryKeepsIssuedClothesAmmoAndCarrySlotsAndOnlyItsNearOwnerIn()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var inv = s.Inv;
        var mouse = game.Player.InventoryManager.MouseItemSlot;
        // The subject inventory has 21 slots; the first 12 are worn.
        Assert.Equal(21, inv.Count);
        int issued = Enumerable.Range(0, 12).First(i => InventorySubject.IsIssued(inv[i].Itemstack));
        var window = GearTab(game, s);
        // Clicking an issued piece with an empty cursor leaves the cursor empty, so issued clothes
        // cannot be taken out.
        Assert.True(window.ClickSlot(issued));
        Assert.True(mouse.Empty);
        mouse.Itemstack = Stack(game, "game:blade-falx-iron");
        // The Ammo slot, the left hand and the carry slot all refuse the blade.
        Assert.True(window.ClickSlot(InventorySubject.Ammo));
        Assert.True(inv[InventorySubject.Ammo].Empty);
        window.ClickSlot(InventorySubject.LeftHand);
        Assert.True(inv[InventorySubject.LeftHand].Empty);
        Assert.False(inv[InventorySubject.Carry].CanHold(mouse));

        // Eleven blocks away the click goes through but the right hand stays empty.
        game.Player.Entity.Pos.SetPos(s.Pos.X + 11, s.Pos.Y, s.Pos.Z);
        Assert.True(window.ClickSlot(InventorySubject.RightHand));
        Assert.True(inv[InventorySubject.RightHand].Empty);
        game.Player.Entity.Pos.SetPos(s.Pos.X + 3, s.Pos.Y, s.Pos.Z);
        // Three blocks away but with the owner changed to another uid, the right hand still
        // refuses.
        s.Data.SetString("owner", "player-2");
        Assert.True(window.ClickSlot(InventorySubject.RightHand));
        Assert.True(inv[InventorySubject.RightHand].Empty);
        // With the owner restored and the player near, the blade goes in.
        s.Data.SetString("owner", game.Player.PlayerUID);
        window.ClickSlot(InventorySubject.RightHand);
        Assert.Equal("game:blade-falx-iron", inv[InventorySubject.RightHand].Itemstack?.Collectible.Code.ToString());
        window.Click("Orders"); // the last tab is kept for the next window
    }

    [Fact]
    public void AShiftClickedShieldGoesToTheLeftHand()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        game.Host.Give("game:shield-wood");
        // Put moves one stack into the subject's inventory, and the shield picks the left hand
        // rather than the first free slot.
        Assert.Equal(1, game.Host.Put(s.Inv));
        Assert.Equal("game:shield-wood", s.Inv[InventorySubject.LeftHand].Itemstack?.Collectible.Code.ToString());
    }

    [Fact]
    public void AHurtSubjectOutsideFightsUsesAPoulticeFromItsKit()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var health = s.GetBehavior<EntityBehaviorHealth>();
        game.Host.Give("game:poultice", 2);
        // Clicking hotbar slot 0 lifts both poultices onto the cursor so the gear tab can take
        // them.
        game.Host.ClickSlot(((PlayerInventoryManager)game.Player.InventoryManager).Hotbar, 0);
        var window = GearTab(game, s);
        Assert.True(window.ClickSlot(InventorySubject.Gear1));
        // The Orders tab is clicked after the poultices go into Gear1.
        window.Click("Orders");
        // At 40 percent health, Tick(3100) is enough for one poultice: health rises by 6 and the
        // stack goes from 2 to 1.
        health.Health = health.MaxHealth * 0.4f;
        float before = health.Health;
        game.Host.Tick(3100);
        Assert.Equal(before + 6, health.Health, 2);
        Assert.Equal(1, s.Inv[InventorySubject.Gear1].StackSize);
        Assert.Contains(game.World.Log, l => l.StartsWith("sound game:sounds/player/poultice-applied"));
    }

    [Fact]
    public void HeldIdleAnimationsFollowTheHands()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        // A blade in the right hand brings in the holdbothhands animation, and emptying the hand
        // ends it.
        s.RightHandItemSlot.Itemstack = Stack(game, "game:blade-falx-iron");
        game.Host.Tick(300);
        Assert.True(s.AnimManager.IsAnimationActive("holdbothhands"));
        s.RightHandItemSlot.Itemstack = null;
        game.Host.Tick(300);
        Assert.False(s.AnimManager.IsAnimationActive("holdbothhands"));
    }

    [Fact]
    public void HitsFromTheOwnerAreRefusedAndAnAttackerBecomesTheTargetOfTheSubjectAndItsFriends()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        // A second subject of the same owner, four blocks east, stands by as the friend.
        var mate = game.Hire(Roles.Warrior, new BlockPos(7, 1, 3));
        game.Host.Tick(100);
        var health = s.GetBehavior<EntityBehaviorHealth>();
        // The owner's hit does no damage and does not make the owner a target.
        game.Host.Hit(s.EntityId);
        Assert.Equal(health.MaxHealth, health.Health);
        Assert.False(s.IsAssistTarget(game.Player.Entity));

        // After the join, game.Player is the second player: the hit lands and both subjects take
        // the attacker as a target.
        game.Host.Join("player-2", "Bob");
        game.Host.Hit(s.EntityId);
        Assert.True(health.Health < health.MaxHealth);
        Assert.True(s.IsAssistTarget(game.Player.Entity));
        Assert.True(mate.IsAssistTarget(game.Player.Entity));
    }

    /// <summary>A wall two high along z 10 with a doorway at x 3.</summary>
    static void Wall(Game game)
    {
        int rock = game.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
        // Granite fills x -24 to 23 at heights 1 and 2 along z 10, leaving only x 3 open.
        for (int x = -24; x < 24; x++)
            for (int y = 1; y < 3; y++)
                if (x != 3) game.World.SetBlock(rock, new BlockPos(x, y, 10));
    }

    /// <summary>A granite wall two high along z 10 with a closed plank door at x 3; the door's lower cell.</summary>
    static BlockPos WallWithDoor(Game game)
    {
        Wall(game);
        var door = new BlockPos(3, 1, 10);
        // A door takes two cells, the lower half at door and the upper half above it.
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:door-plank-north-down-closed-left")).Id, door);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:door-plank-north-up-closed-left")).Id, door.UpCopy());
        return door;
    }

    [Fact]
    public void ADoorOfTheDoorBehaviourOpensForASubjectAndOneNoHandOpensStaysShut()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        Wall(game);
        // One door fills the gap in the wall; the heavy one stands in the open at z 20.
        BlockPos door = new(3, 1, 10), heavy = new(0, 1, 20);
        foreach (var (code, at) in new[] { ("game:door-sleek-windowed", door), ("game:door-sleek-heavy", heavy) })
        {
            game.Host.Give(code);
            Assert.True(game.Host.Place(code, at, "north", out var fail), fail);
        }
        // The subject is set at z 16.5, beyond the wall from its bed at z 3, so going back leads
        // through the door.
        s.Pos.SetPos(3.5, 1, 16.5);
        // Up to 300 ticks of 100 are run, stopping as soon as the door is open.
        for (int i = 0; i < 300 && !Doors.IsOpen(game.World, door); i++) game.Host.Tick(100);
        Assert.True(Doors.IsOpen(game.World, door));
        // Usable returns null for the door a hand cannot open.
        Assert.Null(Doors.Usable(game.World, heavy, game.Player.PlayerUID));
    }

    [Fact]
    public void ALockedDoorIsUsedOnlyWhileTheOwnerListedItsGroupAndIsInIt()
    {
        using var game = Game.Start();
        var door = WallWithDoor(game);
        Assert.Equal(new[] { "Group Guards created" }, game.Chat("/group create Guards"));
        var reinforcement = game.Host.Server.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
        // The door is reinforced at strength 5 for the group's uid, then locked with a padlock.
        Assert.True(reinforcement.StrengthenBlock(door, game.Player, 5, game.Host.Server.GetPlayerGroupByName("Guards").Uid));
        Assert.True(reinforcement.TryLock(door, game.Player, "game:padlock-iron"));
        // Before the group is listed, the locked door is not usable.
        Assert.Null(Doors.Usable(game.World, door, game.Player.PlayerUID));
        game.Chat("/subjects doorgroup add Guards");

        // The restart checks that the listed group outlasts a save and reload.
        using var again = game.Restart();
        // While listed and a member, Usable returns the door's own position.
        Assert.Equal(door, Doors.Usable(again.World, door, again.Player.PlayerUID));
        Assert.Equal(new[] { "You left Guards" }, again.Chat("/group leave Guards"));
        Assert.Null(Doors.Usable(again.World, door, again.Player.PlayerUID));
    }

    /// <summary>A second player, Thief, standing at pos.</summary>
    static ServerPlayer Stranger(Game game, BlockPos pos)
    {
        // A second player with uid "player-2", whose entity is built from the game:player type and
        // spawned at the centre of pos.
        var thief = new ServerPlayer { PlayerUID = "player-2", PlayerName = "Thief" };
        var e = (EntityPlayer)game.World.ClassRegistry.CreateEntity(game.World.GetEntityType(new AssetLocation("game:player")));
        e.PlayerUID = thief.PlayerUID;
        e.WatchedAttributes.SetString("playerUID", thief.PlayerUID);
        e.Pos.SetPos(pos.X + 0.5, pos.Y, pos.Z + 0.5);
        thief.Entity = e;
        game.World.SpawnEntity(e);
        // Adding the player to the server's list makes the player known to the server and not only
        // to the world.
        game.Host.Server.Players.Add(thief);
        return thief;
    }

    [Fact]
    public void BreakingAReinforcedBlockRaisesTheAlarmTellsTheOwnerAndTheFightersAttack()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var block = new BlockPos(6, 1, 6);
        game.World.SetBlock(game.World.GetBlock(new AssetLocation("game:rock-granite")).Id, block);
        // Reinforced at strength 5 with no group, so the owner's subjects guard it.
        Assert.True(game.Host.Server.ModLoader.GetModSystem<ModSystemBlockReinforcement>().StrengthenBlock(block, game.Player, 5));
        var thief = Stranger(game, new BlockPos(7, 1, 6));
        float mul = 1;
        // Raising the break event as the stranger starts to break the block; mul is the break
        // speed multiplier passed by reference.
        game.Host.Server.RaiseBreakBlock(thief, new BlockSelection { Position = block }, ref mul);
        Assert.Contains(game.Player.Messages, m => m.Contains("Thief is breaking"));
        // The ticks let the subject take up the stranger as a target.
        game.Host.Tick(1200);
        Assert.True(s.IsAssistTarget(thief.Entity));

        int before = game.Player.Messages.Count;
        // Finishing the break sends the owner no further message.
        game.Host.Break(block);
        Assert.Equal(before, game.Player.Messages.Count);
    }

    [Fact]
    public void AFacingShieldAbsorbsAHitAndArmourLessensOneFromBehind()
    {
        using var game = Game.Start();
        var s = game.Hire(Roles.Warrior, Feet);
        var health = s.GetBehavior<EntityBehaviorHealth>();
        // Each piece is handed over (sneak, interact) and goes to its own slot.
        game.Player.Entity.Controls.Sneak = true;
        foreach (var code in new[] { "game:shield-wood", "game:armor-head-leather", "game:armor-body-leather", "game:armor-legs-leather" })
        {
            game.Host.Give(code);
            game.Host.Interact(s.EntityId);
        }
        game.Player.Entity.Controls.Sneak = false;
        Assert.Equal("game:armor-head-leather", s.Inv[InventorySubject.Head].Itemstack?.Collectible.Code.ToString());
        // A wolf three blocks toward positive z is the attacker.
        var wolf = game.Host.Spawn("game:wolf-adult-male", new BlockPos((int)s.Pos.X, 1, (int)s.Pos.Z + 3));
        var bite = new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.SlashingAttack, SourceEntity = wolf };
        double yaw = 0, pitch = 0;
        // GetAttackAngle gives the yaw of the bite as seen from the subject.
        bite.GetAttackAngle(s.Pos.XYZ, ref yaw, ref pitch);

        float before = health.Health;
        // Facing the bite, the shield takes all 3 damage and plays the wooden block sound.
        s.Pos.Yaw = (float)yaw;
        s.ReceiveDamage(bite, 3);
        Assert.Equal(before, health.Health);
        Assert.Contains(game.World.Log, l => l.StartsWith("sound game:sounds/held/shieldblock-wood-light"));

        // Turned half a circle away, the shield no longer faces the bite and armour cuts 10 damage
        // to 4.
        s.Pos.Yaw = (float)yaw + GameMath.PI;
        s.ReceiveDamage(bite, 10);
        Assert.Equal(before - 4, health.Health, 2);
        // Durability reads 400 when unset, so below 400 means at least one piece was worn down.
        Assert.Contains(new[] { InventorySubject.Head, InventorySubject.Body, InventorySubject.Legs },
            i => s.Inv[i].Itemstack.Attributes.GetInt("durability", 400) < 400);
    }
}
