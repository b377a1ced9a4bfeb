/*
 * Registers the mod's blocks, entities, items, behaviours, AI tasks and network messages on both
 * sides, then runs the server's orders, purchases, lists, friend and door-group settings and chat
 * commands. Client packets and chat commands lead to handlers that check the sender owns a live
 * subject or active record, then change either the loaded entity or its record. Each change ends
 * with Snapshot or SendList so the record and the client's list match the entity. A remote mode
 * change for an unloaded subject is stored in its record as a pending mode instead of being
 * applied. The static Api and ClientChannel are shared with the rest of the mod, and sapi is set
 * in StartServerSide before any server handler is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex
{
    /// <summary>
    /// Подданные: наниматели покупают себе людей, держат их в кроватях и
    /// отдают им приказы.
    /// </summary>
    public class SubjectsSystem : ModSystem
    {
        /// <summary>
        /// The channel name is also used as the asset domain when bed blocks and recruiter types
        /// are looked up, so renaming it changes those asset codes too.
        /// </summary>
        public const string Channel = "pelsabex";

        /// <summary>
        /// Set on every Start call, so static code elsewhere in the mod can reach the game API
        /// without being handed a reference.
        /// </summary>
        public static ICoreAPI Api;
        /// <summary>
        /// Only StartClientSide assigns this, so it stays null where no client side starts; client
        /// windows send their requests through it.
        /// </summary>
        public static IClientNetworkChannel ClientChannel;
        ICoreServerAPI sapi;

        /// <summary>
        /// Runs on both sides, so class and AI task registrations and the channel's message types
        /// match between client and server, which each side needs to decode the other's packets.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            Api = api;

            api.RegisterBlockClass("PelsaBex.Bed", typeof(BlockSubjectBed));
            api.RegisterBlockClass("PelsaBex.BedFeet", typeof(BlockSubjectBedFeet));
            api.RegisterBlockEntityClass("PelsaBex.Bed", typeof(BESubjectBed));
            api.RegisterEntityBehaviorClass("pelsabex.inventory", typeof(EntityBehaviorSubjectInv));
            api.RegisterEntity("PelsaBex.Subject", typeof(EntitySubject));
            api.RegisterItemClass("PelsaBex.Baton", typeof(ItemBaton));
            api.RegisterItemClass("PelsaBex.SubjectsBook", typeof(ItemSubjectsBook));
            api.RegisterEntity("PelsaBex.Recruiter", typeof(EntityRecruiter));
            AiTaskRegistry.Register<AiTaskDuty>("pelsabex-duty");
            AiTaskRegistry.Register<AiTaskSubjectMelee>("pelsabex-melee");
            AiTaskRegistry.Register<AiTaskSubjectSeek>("pelsabex-seek");
            AiTaskRegistry.Register<AiTaskSubjectFlee>("pelsabex-flee");
            AiTaskRegistry.Register<AiTaskSubjectShoot>("pelsabex-shoot");
            AiTaskRegistry.Register<AiTaskSubjectKite>("pelsabex-kite");

            // Every packet either side sends must be in this chain, so a new message type needs a
            // registration here and a handler on the side that receives it.
            api.Network.RegisterChannel(Channel)
                .RegisterMessageType<BuyMsg>()
                .RegisterMessageType<OrderMsg>()
                .RegisterMessageType<ListReq>()
                .RegisterMessageType<ListMsg>()
                .RegisterMessageType<RemoteMsg>()
                .RegisterMessageType<RouteReq>()
                .RegisterMessageType<RouteMsg>()
                .RegisterMessageType<FriendReq>()
                .RegisterMessageType<FriendsMsg>()
                .RegisterMessageType<DoorGroupReq>()
                .RegisterMessageType<DoorGroupsMsg>();
        }

        /// <summary>
        /// Подданным добавляются анимации игрока, которые моды внесли в `game:player`.
        /// </summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            // Animation merging runs on both sides so client and server hold the same animation
            // lists for subjects; Hostility.Patch takes the server API and runs only on the
            // server.
            MergePlayerAnims(api);
            if (api is ICoreServerAPI serverApi)
                Hostility.Patch(serverApi);
        }

        /// <summary>
        /// Добавляет всем подданным моделям анимации `game:player`, которых у них
        /// ещё нет (кроме анимаций от первого лица). Возвращает число добавленных.
        /// </summary>
        public static int MergePlayerAnims(ICoreAPI api)
        {
            // The null-conditional chain yields null when the player entity type or its client
            // properties are missing, and then nothing is merged and 0 is returned.
            var playerAnims = api.World.GetEntityType(new AssetLocation("game", "player"))?.Client?.Animations;
            if (playerAnims == null) return 0;

            int added = 0;
            foreach (var entProps in api.World.EntityTypes)
            {
                // Only entity types in the pelsabex domain whose path starts with "elvalio-" and
                // that have client properties are extended; every other type is left as it is.
                if (entProps == null || entProps.Code?.Domain != "pelsabex" ||
                    !entProps.Code.Path.StartsWith("elvalio-") || entProps.Client == null)
                    continue;
                var list = (entProps.Client.Animations ?? Array.Empty<AnimationMetaData>()).ToList();
                // Codes are compared ignoring case, so a subject's own "Walk" keeps a player
                // "walk" out. The set also grows as clones are added, so a code repeated in the
                // player list is added only once.
                var have = new HashSet<string>(list.Select(a => a.Code), StringComparer.OrdinalIgnoreCase);
                foreach (var a in playerAnims)
                {
                    if (a == null || a.Code == null || have.Contains(a.Code)) continue;
                    // Codes ending in "-fp" or "-ifp" are skipped; the summary treats them as
                    // first-person animations, which subjects do not use.
                    if (a.Code.EndsWith("-fp") || a.Code.EndsWith("-ifp")) continue;
                    var clone = a.Clone();
                    // TriggeredBy is cleared on the clone so the player's trigger conditions do
                    // not start these animations on subjects. Init runs after that change and
                    // before the clone is indexed by CodeCrc32 below.
                    clone.TriggeredBy = null;
                    clone.Init();
                    list.Add(clone);
                    have.Add(clone.Code);
                    // Both lookup tables are updated along with the array, so finding an animation
                    // by code or by CRC sees the added ones.
                    entProps.Client.AnimationsByMetaCode[clone.Code] = clone;
                    entProps.Client.AnimationsByCrc32[clone.CodeCrc32] = clone;
                    added++;
                }
                // The array is replaced once per entity type, after all of its additions.
                entProps.Client.Animations = list.ToArray();
            }
            if (added > 0)
                api.Logger.Notification("[pelsabex] анимаций игрока от модов добавлено подданным: {0}", added);
            // The count covers all types together: two subject types each missing five player
            // animations return 10.
            return added;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // The config is loaded first so SubjectsConfig.Current is set before anything below
            // reads it.
            SubjectsConfig.Load(api);
            Hostility.ReloadLists();

            // The three stores load only after the save game is loaded and are written together on
            // every world save, so they stay in step with each other and with the world file.
            api.Event.SaveGameLoaded += () => { Registry.Load(api); People.Load(api); DoorGroups.Load(api); };
            api.Event.GameWorldSave += () => { Registry.Save(api); People.Save(api); DoorGroups.Save(api); };
            api.Event.BreakBlock += BreakIn.OnBreakBlock;
            // On join the player gets the notices TellOwner queued while they were offline, a
            // registry warning if they can control the server, and their friend and door-group
            // lists so the subject window has them before it asks.
            api.Event.PlayerNowPlaying += pl =>
            {
                foreach (string[] notice in Registry.TakeNotices(pl.PlayerUID))
                    Tell(pl, notice[0], notice.Skip(1).Cast<object>().ToArray());
                if (Registry.Broken && pl.HasPrivilege(Privilege.controlserver))
                    Tell(pl, "msg-registry-broken", "pelsabex-registry-broken");
                SendFriends(pl);
                SendDoorGroups(pl);
            };
            // Acting-as is cleared on disconnect, so an admin who logs back in is seen by subjects
            // as themselves again.
            api.Event.PlayerDisconnect += pl => People.SetActAs(pl.PlayerUID, null, null);

            var channel = api.Network.GetChannel(Channel);
            // Route requests go to one RoutePreview instance, which gets the channel so it can
            // answer with RouteMsg.
            var routes = new RoutePreview(api, channel);
            channel
                .SetMessageHandler<BuyMsg>(OnBuy)
                .SetMessageHandler<OrderMsg>(OnOrder)
                .SetMessageHandler<ListReq>((pl, _) => SendList(pl))
                .SetMessageHandler<RemoteMsg>(OnRemote)
                .SetMessageHandler<RouteReq>(routes.OnRequest)
                .SetMessageHandler<FriendReq>(OnFriend)
                .SetMessageHandler<DoorGroupReq>(OnDoorGroup);

            SelfTest.Hook(api);
            LifeTest.Hook(api);

            StationFx.Patch();
            // StationFx ticks once a second with the server world.
            api.Event.RegisterGameTickListener(_ => StationFx.Tick(api.World), 1000);

            var p = api.ChatCommands.Parsers;
            // A bare /subjects lists the player's own people. Recruiter, actas and removerecruiter
            // need controlserver, while friend and doorgroup only need chat. OptionalAll lets a
            // door-group name contain spaces, and a nick stays a single word.
            api.ChatCommands.Create("subjects")
                .WithDescription("Подданные: список своих людей; вербовщик (админ)")
                .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                .HandleWith(a => ListOwn(a.Caller.Player as IServerPlayer))
                .BeginSubCommand("recruiter")
                    .WithDescription("Поставить вербовщика там, где вы стоите")
                    .RequiresPrivilege(Privilege.controlserver).RequiresPlayer()
                    .HandleWith(a => SpawnRecruiter(a.Caller.Player as IServerPlayer))
                .EndSubCommand()
                .BeginSubCommand("actas")
                    .WithDescription("Проверка: подданные считают вас другим игроком (ник) или чужаком (без ника); повтор без ника — снова собой")
                    .RequiresPrivilege(Privilege.controlserver).RequiresPlayer()
                    .WithArgs(p.OptionalWord("nick"))
                    .HandleWith(a => ActAs(a.Caller.Player as IServerPlayer, a[0] as string))
                .EndSubCommand()
                .BeginSubCommand("friend")
                    .WithDescription("Свои для ваших подданных: /subjects friend [add|remove] [ник] — без слов показать список")
                    .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                    .WithArgs(p.OptionalWord("add|remove"), p.OptionalWord("nick"))
                    .HandleWith(a => FriendCmd(a.Caller.Player as IServerPlayer, a[0] as string, a[1] as string))
                .EndSubCommand()
                .BeginSubCommand("doorgroup")
                    .WithDescription("Группы, чьи запертые двери открывают ваши подданные: /subjects doorgroup [add|remove] [группа] — без слов показать список")
                    .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                    .WithArgs(p.OptionalWord("add|remove"), p.OptionalAll("group"))
                    .HandleWith(a => DoorGroupCmd(a.Caller.Player as IServerPlayer, a[0] as string, a[1] as string))
                .EndSubCommand()
                .BeginSubCommand("removerecruiter")
                    .WithDescription("Убрать ближайшего вербовщика (до 5 блоков)")
                    .RequiresPrivilege(Privilege.controlserver).RequiresPlayer()
                    .HandleWith(a => RemoveRecruiter(a.Caller.Player as IServerPlayer))
                .EndSubCommand();
        }

        public override void Dispose()
        {
            // Patches are removed and static state is reset on dispose, so nothing from this
            // world's session stays in static fields if another world starts in the same process.
            StationFx.Unpatch();
            Work.ResetStatics();
            PathPlanner.ResetStatics();
            base.Dispose();
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.RegisterEntityRendererClass("PelsaBex.SubjectRenderer", typeof(SubjectRenderer));
            // A list reply goes to both the list window and the subjects book. Route, friends and
            // door-group replies each go to one client handler.
            ClientChannel = api.Network.GetChannel(Channel)
                .SetMessageHandler<ListMsg>(m => { GuiSubjects.OnList(m); GuiSubjectsBook.OnList(m); })
                .SetMessageHandler<RouteMsg>(BatonHighlighter.OnRoute)
                .SetMessageHandler<FriendsMsg>(GuiSubject.OnFriends)
                .SetMessageHandler<DoorGroupsMsg>(GuiSubject.OnDoorGroups);

            GuiSubjects.RegisterHotkey(api);
            new BatonHighlighter(api);
            // In-world input actions go to GuiSubject.OnWorldAction, which can mark them handled
            // through the ref argument.
            api.Input.InWorldAction += (EnumEntityAction action, bool on, ref EnumHandling handled) => GuiSubject.OnWorldAction(api, action, on, ref handled);
        }

        /// <summary>
        /// Appends one patrol point with its wait, refusing past MaxPatrolPoints. Before the
        /// append, waits are cut or padded to match the point count: 3 points with waits [0] become
        /// [0,10,10], then the new point makes 4 points with waits [0,10,10,wait]. Both lists are
        /// assigned back through the subject's setters, and the message gets the new count and the
        /// wait.
        /// </summary>
        static void AddPoint(IServerPlayer pl, EntitySubject s, BlockPos p, int wait, string msg)
        {
            var cfg = SubjectsConfig.Current;
            var points = s.Points;
            if (points.Count >= cfg.MaxPatrolPoints) { Tell(pl, "err-points", cfg.MaxPatrolPoints); return; }
            var waits = s.PointWaits.Take(points.Count).ToList();
            while (waits.Count < points.Count) waits.Add(EntitySubject.DefaultWait);
            points.Add(p.Copy());
            waits.Add(wait);
            s.Points = points;
            s.PointWaits = waits.ToArray();
            Tell(pl, msg, points.Count, wait);
        }

        /// <summary>Сообщение игроку на его языке. Все тексты мода — ключи в lang.</summary>
        public static void Tell(IServerPlayer p, string key, params object[] args)
        {
            // With p null the null-conditional skips the whole call, including reading
            // p.LanguageCode. Every key gets the "pelsabex:" domain, so callers pass bare keys.
            p?.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(p.LanguageCode, "pelsabex:" + key, args), EnumChatType.Notification);
        }

        /// <summary>
        /// Сообщение владельцу записи — онлайн или нет. В сети уходит как
        /// обычно; вне сети раздаётся при входе.
        /// </summary>
        public static void TellOwner(IWorldAccessor w, string ownerUid, string key, params object[] args)
        {
            // A player counts as online only when in the Playing state; otherwise the message is
            // queued in the registry and sent by the PlayerNowPlaying handler at their next join.
            // A null owner drops the message.
            if (ownerUid == null) return;
            var owner = w?.PlayerByUid(ownerUid) as IServerPlayer;
            if (owner != null && owner.ConnectionState == EnumClientState.Playing)
                Tell(owner, key, args);
            else
                Registry.AddNotice(ownerUid, key, args);
        }

        void SendFriends(IServerPlayer pl)
        {
            if (pl == null) return;
            sapi.Network.GetChannel(Channel)
                .SendPacket(new FriendsMsg { Names = People.FriendsOf(pl.PlayerUID).ToList() }, pl);
        }

        /// <summary>
        /// AddFriend returns an error key or null. A removal is reported only when something was
        /// removed. The list is always resent, so the client window matches the server even after
        /// an error.
        /// </summary>
        void OnFriend(IServerPlayer pl, FriendReq m)
        {
            if (pl == null || m == null) return;
            if (m.Add)
            {
                string err = People.AddFriend(pl.PlayerUID, pl.PlayerName, m.Name);
                // The error key is told with 32 as its format argument.
                if (err != null) Tell(pl, err, People.MaxFriends);
                else Tell(pl, "msg-friend-added", m.Name.Trim());
            }
            else if (People.RemoveFriend(pl.PlayerUID, m.Name))
                Tell(pl, "msg-friend-removed", m.Name);
            SendFriends(pl);
        }

        void SendDoorGroups(IServerPlayer pl)
        {
            if (pl == null) return;
            sapi.Network.GetChannel(Channel)
                .SendPacket(new DoorGroupsMsg { Names = DoorGroups.Labels(pl.PlayerUID) }, pl);
        }

        void OnDoorGroup(IServerPlayer pl, DoorGroupReq m)
        {
            if (pl == null || m == null) return;
            // A null name becomes empty, then it is trimmed and cut to 64 characters before both
            // add and remove, so a remove is matched against the same form an add used.
            string name = (m.Name ?? "").Trim();
            if (name.Length > 64) name = name.Substring(0, 64);
            if (m.Add)
            {
                string err = DoorGroups.Add(pl, name);
                // The error key gets the name and 8 as its arguments.
                if (err != null) Tell(pl, err, name, DoorGroups.Max);
                else Tell(pl, "msg-dgroup-added", name);
            }
            else if (DoorGroups.Remove(pl.PlayerUID, name))
                Tell(pl, "msg-dgroup-removed", name);
            // The list is resent whatever happened, so the client window follows the server.
            SendDoorGroups(pl);
        }

        /// <summary>
        /// /subjects doorgroup [add|remove] [группа] — без слов показать список.
        /// </summary>
        TextCommandResult DoorGroupCmd(IServerPlayer pl, string verb, string name)
        {
            // Any verb other than "add" or "remove", including none or an unknown word, falls
            // through to showing the list.
            if (verb == "add" || verb == "remove")
            {
                if (string.IsNullOrWhiteSpace(name))
                    return TextCommandResult.Error(Lang.GetL(pl.LanguageCode, "pelsabex:err-dgroup-none", ""));
                // The chat path reuses the network handler, so both routes get the same checks and
                // messages, and the window list is resent.
                OnDoorGroup(pl, new DoorGroupReq { Add = verb == "add", Name = name });
                return TextCommandResult.Success();
            }
            var groups = DoorGroups.Labels(pl.PlayerUID);
            return TextCommandResult.Success(groups.Count == 0
                ? Lang.GetL(pl.LanguageCode, "pelsabex:msg-dgroups-none")
                : Lang.GetL(pl.LanguageCode, "pelsabex:msg-dgroups", string.Join(", ", groups)));
        }

        /// <summary>
        /// /subjects friend [add|remove] [ник] — без слов показать список.
        /// </summary>
        TextCommandResult FriendCmd(IServerPlayer pl, string verb, string nick)
        {
            // As with door groups, an unknown or missing verb only lists friends, and add or
            // remove without a nick is an error.
            if (verb == "add" || verb == "remove")
            {
                if (string.IsNullOrWhiteSpace(nick))
                    return TextCommandResult.Error(Lang.GetL(pl.LanguageCode, "pelsabex:err-friend-bad"));
                // The nick goes through OnFriend, so friend changes from chat also refresh the
                // client list.
                OnFriend(pl, new FriendReq { Add = verb == "add", Name = nick });
                return TextCommandResult.Success();
            }
            var friends = People.FriendsOf(pl.PlayerUID);
            return TextCommandResult.Success(friends.Count == 0
                ? Lang.GetL(pl.LanguageCode, "pelsabex:msg-friends-none")
                : Lang.GetL(pl.LanguageCode, "pelsabex:msg-friends", string.Join(", ", friends)));
        }

        /// <summary>
        /// /subjects actas ник — считают игрока с таким ником; без ника —
        /// чужаком. Повтор без ника (или с ником самого игрока) — снова собой.
        /// </summary>
        TextCommandResult ActAs(IServerPlayer pl, string nick)
        {
            // A bare command toggles. If the admin is already acting as someone it switches back
            // to themselves; otherwise it acts as a stranger named by the localized label, with a
            // UID from StrangerUid.
            if (string.IsNullOrWhiteSpace(nick))
            {
                if (People.ActingAs(pl.PlayerUID, out _))
                {
                    People.SetActAs(pl.PlayerUID, null, null);
                    return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-actas-off"));
                }
                string name = Lang.GetL(pl.LanguageCode, "pelsabex:actas-stranger");
                People.SetActAs(pl.PlayerUID, People.StrangerUid(name), name);
                return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-actas-stranger"));
            }
            nick = nick.Trim();
            // Giving one's own name, in any letter case, also turns acting-as off instead of
            // acting as oneself.
            if (string.Equals(nick, pl.PlayerName, StringComparison.OrdinalIgnoreCase))
            {
                People.SetActAs(pl.PlayerUID, null, null);
                return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-actas-off"));
            }
            // Известный ник — UID этого игрока; несуществующий ник даёт
            // чужаку свой UID.
            IServerPlayerData player = sapi.PlayerData.GetPlayerDataByLastKnownName(nick);
            // A known last name maps to that player's UID and their stored spelling, so "bob" can
            // act as "Bob". An unknown name gets a stranger UID derived from the nick.
            string uid = player?.PlayerUID ?? People.StrangerUid(nick);
            People.SetActAs(pl.PlayerUID, uid, player?.LastKnownPlayername ?? nick);
            return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-actas", player?.LastKnownPlayername ?? nick));
        }

        /// <summary>/subjects recruiter — вербовщик там, где стоит игрок.</summary>
        TextCommandResult SpawnRecruiter(IServerPlayer pl)
        {
            // The male or female recruiter type is picked at random. If the asset is missing, the
            // command fails without spawning.
            var type = sapi.World.GetEntityType(
                new AssetLocation(Channel, "recruiter-" + (sapi.World.Rand.Next(2) == 0 ? "male" : "female")));
            if (type == null) return TextCommandResult.Error("нет типа pelsabex:recruiter-*");
            var npc = sapi.World.ClassRegistry.CreateEntity(type);
            npc.Pos.SetFrom(pl.Entity.Pos);
            // Adding π to the player's yaw turns the recruiter to face the player who placed it.
            npc.Pos.Yaw = pl.Entity.Pos.Yaw + GameMath.PI;
            // The nametag is set once in the placing player's language and stored on the entity,
            // so every viewer sees that same text.
            npc.WatchedAttributes.GetOrAddTreeAttribute("nametag").SetString("name", Lang.GetL(pl.LanguageCode, "pelsabex:recruiter-name"));
            sapi.World.SpawnEntity(npc);
            return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-recruiter"));
        }

        /// <summary>/subjects removerecruiter — убрать ближайшего вербовщика.</summary>
        TextCommandResult RemoveRecruiter(IServerPlayer pl)
        {
            // Searches 5 blocks horizontally and vertically around the player and only matches
            // recruiters, so other entities nearby are never removed.
            var found = sapi.World.GetNearestEntity(pl.Entity.Pos.XYZ, 5, 5, x => x is EntityRecruiter);
            if (found == null) return TextCommandResult.Error(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-norecruiter"));
            found.Die(EnumDespawnReason.Removed);
            return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-recruiter-removed"));
        }

        // ------------------------------------------------------------------
        // Покупка. Сервер выдаёт кровать этого типа.
        internal void OnBuy(IServerPlayer pl, BuyMsg m)
        {
            // The role must be a known role that the config sells, and the recruiter must exist
            // and be within 10 blocks; squared distance 100 equals 10 blocks. If any check fails,
            // nothing happens and no message is sent.
            if (m == null || m.Role == null || !Roles.All.Contains(m.Role) || !SubjectsConfig.Sells(m.Role)) return;
            var rec = sapi.World.GetEntityById(m.Recruiter) as EntityRecruiter;
            if (rec == null || rec.Pos.SquareDistanceTo(pl.Entity.Pos.XYZ) > 100) return;

            // Every role is sold as its north-facing bed block; a role without that asset is
            // refused before any payment.
            Block bedBlock = sapi.World.GetBlock(new AssetLocation(Channel, "bed-" + m.Role + "-north"));
            if (bedBlock == null) return;
            // A role missing from Prices leaves price at 0.
            SubjectsConfig.Current.Prices.TryGetValue(m.Role, out long price);
            // Payment happens before the bed is created. A failed payment reports the needed
            // amount and gives nothing.
            if (!Coins.TryPay(pl, price))
            {
                Tell(pl, "err-money", Coins.Format(price));
                return;
            }
            var stack = new ItemStack(bedBlock, 1);
            // If the inventory has no room, the paid bed is dropped at the player's feet so it is
            // not lost.
            if (!pl.InventoryManager.TryGiveItemstack(stack, true))
                sapi.World.SpawnItemEntity(stack, pl.Entity.Pos.XYZ);
            Tell(pl, "msg-bought", Roles.Name(m.Role), Coins.Format(price));
        }

        // ------------------------------------------------------------------
        // Приказ. Только своему живому подданному.
        internal void OnOrder(IServerPlayer pl, OrderMsg m)
        {
            if (m == null) return;
            var s = sapi.World.GetEntityById(m.Entity) as EntitySubject;
            // Orders apply only to a living subject owned by the sender; anything else is ignored
            // without a message.
            if (s == null || !s.Alive || !s.IsOwner(pl)) return;

            SubjectsConfig cfg = SubjectsConfig.Current;
            BlockPos bed = s.BedPos;
            IBlockAccessor ba = sapi.World.BlockAccessor;
            // "here" is the ground position under the player, used for posts. "at" is the target
            // from the message in the player's dimension, and it is snapped to ground only for
            // point orders.
            BlockPos here = Ground.Stand(ba, pl.Entity.Pos.AsBlockPos);
            BlockPos at = new BlockPos(m.X, m.Y, m.Z, pl.Entity.Pos.Dimension);
            if (m.Action == "pointat" || m.Action == "pointtype")
                at = Ground.Stand(ba, at);
            bool crafter = Roles.IsCrafter(s.Role);

            // With no bed every position passes. Otherwise the squared distance to the bed is
            // compared with WorkRadius squared: for a radius of 32, positions up to 1024 squared
            // blocks away pass.
            bool NearBed(BlockPos p) => bed == null || p.DistanceSqTo(bed.X, bed.Y, bed.Z) <= cfg.WorkRadius * cfg.WorkRadius;
            // Targeted orders must be within 8 blocks of the player, compared as squared distance
            // against 64.
            bool Reach(BlockPos p) => p.DistanceSqTo(pl.Entity.Pos.X, pl.Entity.Pos.Y, pl.Entity.Pos.Z) <= 8 * 8;
            // The finally block runs Snapshot after every action, including breaks, rejected
            // orders and exceptions, so the registry record always mirrors the entity afterwards.
            try
            {
                switch (m.Action)
                {
                    case "hand":
                        // Swapping hands and opening the inventory both need the same dimension
                        // and at most 10 blocks between player and subject.
                        if (s.Pos.Dimension != pl.Entity.Pos.Dimension || s.Pos.SquareDistanceTo(pl.Entity.Pos.XYZ) > 100) break;
                        s.SwapHand(pl, pl.InventoryManager.ActiveHotbarSlot);
                        break;
                    case "openinv":
                        if (s.Inv == null || s.Pos.Dimension != pl.Entity.Pos.Dimension || s.Pos.SquareDistanceTo(pl.Entity.Pos.XYZ) > 100) break;
                        pl.InventoryManager.OpenInventory(s.Inv);
                        break;
                    case "closeinv":
                        // Closing has no distance or dimension check, so a player who walked away
                        // can still close the subject's inventory.
                        if (s.Inv != null) pl.InventoryManager.CloseInventory(s.Inv);
                        break;
                    case "home":
                        s.Mode = "home";
                        Tell(pl, "ord-home", s.GetName());
                        break;
                    // Стоять там, где я сейчас: y — не игрока, а земли под ним.
                    case "stand":
                        // Crafters are refused stand, baton, point and patrol orders; they only
                        // take station, storage and work orders.
                        if (crafter) break;
                        if (!NearBed(here)) { Tell(pl, "err-far", (int)cfg.WorkRadius); break; }
                        s.SetPos("post", here);
                        s.Mode = "stand";
                        Tell(pl, "ord-stand", s.GetName());
                        break;
                    case "baton":
                    {
                        ItemSlot slot = pl.InventoryManager.ActiveHotbarSlot;
                        if (crafter || !(slot?.Itemstack?.Collectible is ItemBaton)) break;
                        // The baton stores the subject's entity id, UID and name, which ties the
                        // held baton to this subject.
                        slot.Itemstack.Attributes.SetLong("lhsubjEid", s.EntityId);
                        slot.Itemstack.Attributes.SetString("lhsubjUid", s.Uid ?? "");
                        slot.Itemstack.Attributes.SetString("lhsubjName", s.GetName());
                        slot.MarkDirty();
                        Tell(pl, "ord-baton", s.GetName());
                        break;
                    }
                    // Туда, куда смотрю. Та же точка уже есть — убрать; новая —
                    // с остановкой или проходом; далеко от кровати — ошибка.
                    case "pointat":
                    {
                        if (crafter || !Reach(at)) break;
                        var points = s.Points;
                        // A stored point matches if it equals the target or snaps to the same
                        // ground block, because "at" was snapped above and older points may not
                        // have been.
                        int near = points.FindIndex(p => p.Equals(at) || Ground.Stand(sapi.World.BlockAccessor, p).Equals(at));
                        if (near >= 0)
                        {
                            var waits = s.PointWaits.ToList();
                            while (waits.Count < points.Count) waits.Add(EntitySubject.DefaultWait);
                            points.RemoveAt(near);
                            waits.RemoveAt(near);
                            s.Points = points;
                            s.PointWaits = waits.ToArray();
                            // A patrol needs at least two points, so a patrolling subject left
                            // with fewer goes home.
                            if (s.Mode == "patrol" && points.Count < 2) s.Mode = "home";
                            Tell(pl, "ord-point-removed", near + 1);
                            break;
                        }
                        if (!NearBed(at)) { Tell(pl, "err-far", (int)cfg.WorkRadius); break; }
                        // Value 1 adds a pass-through point with wait 0; any other value adds a
                        // stop with wait 10.
                        AddPoint(pl, s, at, m.Value == 1 ? EntitySubject.PassWait : EntitySubject.DefaultWait, m.Value == 1 ? "ord-point-pass" : "ord-point-baton");
                        break;
                    }
                    // Точка под взглядом: новая — проходная, уже отмеченная —
                    // переключает проход и остановку.
                    case "pointtype":
                    {
                        if (crafter || !Reach(at)) break;
                        var points = s.Points;
                        // An unmarked target becomes a new pass-through point, and a marked one
                        // toggles between pass and stop.
                        int near = points.FindIndex(p => p.Equals(at) || Ground.Stand(sapi.World.BlockAccessor, p).Equals(at));
                        if (near < 0)
                        {
                            if (!NearBed(at)) { Tell(pl, "err-far", (int)cfg.WorkRadius); break; }
                            AddPoint(pl, s, at, EntitySubject.PassWait, "ord-point-pass");
                            break;
                        }
                        var waits = s.PointWaits.ToList();
                        while (waits.Count < points.Count) waits.Add(EntitySubject.DefaultWait);
                        // The toggle is 0 ↔ 10, so a stop with any other wait, such as 30, becomes
                        // a pass and returns later as 10.
                        waits[near] = waits[near] == EntitySubject.PassWait ? EntitySubject.DefaultWait : EntitySubject.PassWait;
                        s.PointWaits = waits.ToArray();
                        Tell(pl, waits[near] == EntitySubject.PassWait ? "ord-point-topass" : "ord-point-tostop", near + 1, waits[near]);
                        break;
                    }
                    case "pointwait":
                    {
                        if (crafter) break;
                        var waits = s.PointWaits.ToList();
                        int n = s.Points.Count;
                        // Here m.X is a point index, not a coordinate; it must lie within the
                        // current points and the value must be one of WaitSteps.
                        if (m.X < 0 || m.X >= n || !EntitySubject.WaitSteps.Contains(m.Value)) break;
                        while (waits.Count < n) waits.Add(EntitySubject.DefaultWait);
                        waits[m.X] = m.Value;
                        s.PointWaits = waits.ToArray();
                        break;
                    }
                    case "removelast":
                    {
                        if (crafter) break;
                        var points = s.Points;
                        if (points.Count == 0) break;
                        points.RemoveAt(points.Count - 1);
                        s.Points = points;
                        // Waits are cut to the new point count, so the last wait goes with the
                        // last point.
                        s.PointWaits = s.PointWaits.Take(points.Count).ToArray();
                        if (s.Mode == "patrol" && points.Count < 2) s.Mode = "home";
                        break;
                    }
                    case "clearpoints":
                        // Clearing has no crafter check, so it also works on crafters.
                        s.Points = new List<BlockPos>();
                        s.PointWaits = new int[0];
                        if (s.Mode == "patrol") s.Mode = "home";
                        Tell(pl, "ord-cleared");
                        break;
                    case "patrol":
                    {
                        if (crafter) break;
                        if (s.Points.Count < 2) { Tell(pl, "err-nopoints"); break; }
                        // Patrol always restarts at the first point going forward.
                        s.PatrolIndex = 0;
                        s.PatrolDir = 1;
                        s.Mode = "patrol";
                        Tell(pl, "ord-patrol", s.GetName());
                        break;
                    }
                    case "bind-station":
                    {
                        if (!crafter || !Reach(at)) break;
                        // Только там, где у игрока есть доступ.
                        if (!sapi.World.Claims.TryAccess(pl, at, EnumBlockAccessFlags.Use)) break;
                        // The block must be a station for this role; other roles' stations are
                        // rejected with the role name.
                        if (!Work.IsStation(s.Role, sapi.World.BlockAccessor.GetBlock(at)))
                        {
                            Tell(pl, "err-notstation", Roles.Name(s.Role));
                            break;
                        }
                        if (!NearBed(at)) { Tell(pl, "err-far", (int)cfg.WorkRadius); break; }
                        s.SetPos("station", at);
                        Tell(pl, "ord-station");
                        break;
                    }
                    case "bind-in":
                    case "bind-out":
                    {
                        if (!crafter || !Reach(at)) break;
                        // Только там, где у игрока есть доступ.
                        if (!sapi.World.Claims.TryAccess(pl, at, EnumBlockAccessFlags.Use)) break;
                        // Input and output need a block with an inventory at the target.
                        if (Work.InvAt(sapi.World, at) == null) { Tell(pl, "err-notchest"); break; }
                        if (!NearBed(at)) { Tell(pl, "err-far", (int)cfg.WorkRadius); break; }
                        s.SetPos(m.Action == "bind-in" ? "in" : "out", at);
                        Tell(pl, m.Action == "bind-in" ? "ord-in" : "ord-out");
                        break;
                    }
                    case "work":
                    {
                        if (!crafter) break;
                        // Work needs all three positions bound: station, input and output.
                        if (s.StationPos == null || s.InPos == null || s.OutPos == null) { Tell(pl, "err-notready"); break; }
                        // Rules.WorkOrderMovesMark decides whether the switch from the current
                        // mode resets LastWorkHours to now.
                        if (Rules.WorkOrderMovesMark(s.Mode, "work"))
                            s.LastWorkHours = sapi.World.Calendar.TotalHours;
                        s.Mode = "work";
                        Tell(pl, "ord-work", s.GetName());
                        break;
                    }
                    case "pursue":
                        if (crafter) break;
                        // Values 1..N pick a setting directly. Anything else cycles to the next
                        // one, and an unknown current setting (index -1) goes to the first: with N
                        // = 3 and current index 2, (2+1) % 3 = 0.
                        s.Pursue = m.Value >= 1 && m.Value <= Pursuit.All.Length ? Pursuit.All[m.Value - 1]
                                   : Pursuit.All[(Array.IndexOf(Pursuit.All, s.Pursue) + 1) % Pursuit.All.Length];
                        Tell(pl, "ord-pursue", s.GetName(), Lang.GetL(pl.LanguageCode, "pelsabex:pursue-" + s.Pursue));
                        break;
                    case "people":
                        if (crafter) break;
                        s.People = m.Value >= 1 && m.Value <= PeopleStance.All.Length ? PeopleStance.All[m.Value - 1]
                                   : PeopleStance.All[(Array.IndexOf(PeopleStance.All, s.People) + 1) % PeopleStance.All.Length];
                        Tell(pl, "ord-people", s.GetName(), Lang.GetL(pl.LanguageCode, "pelsabex:people-" + s.People));
                        break;
                    // Вскрытие дома без ключа.
                    case "breakin":
                        if (crafter) break;
                        // 1 turns break-in on, 2 turns it off, and any other value toggles it.
                        s.BreakIn = m.Value == 1 ? true : m.Value == 2 ? false : !s.BreakIn;
                        Tell(pl, s.BreakIn ? "ord-breakin-on" : "ord-breakin-off", s.GetName());
                        break;
                    case "firerange":
                        if (s.Role != "archer") break;
                        // A value found in FireRanges.All is taken as is; any other value cycles
                        // to the next range, the same way pursuit does.
                        s.FireRange = Array.IndexOf(FireRanges.All, m.Value) >= 0 ? m.Value
                                      : FireRanges.All[(Array.IndexOf(FireRanges.All, s.FireRange) + 1) % FireRanges.All.Length];
                        Tell(pl, "ord-firerange", s.GetName(), s.FireRange);
                        break;
                    case "sawmode":
                        if (s.Role != "sawyer") break;
                        // Цикл выпускаемого из подходящего сырья: доски ↔ брус.
                        s.SawMode = m.Value == 1 ? "planks" : m.Value == 2 ? "beams"
                                    : s.SawMode == "beams" ? "planks" : "beams";
                        break;
                    case "wage":
                    {
                        var rec = Registry.Get(s.Uid);
                        // Wages need a registry record and a positive DailyWage; otherwise the
                        // order is ignored.
                        if (rec == null || cfg.DailyWage <= 0) break;
                        // Days are clamped to 1..30 and the cost is DailyWage times days: a wage
                        // of 5 for 7 days is 35.
                        m.Value = GameMath.Clamp(m.Value, 1, 30);
                        long owe = cfg.DailyWage * m.Value;
                        if (!Coins.TryPay(pl, owe))
                        {
                            Tell(pl, "err-money", Coins.Format(owe));
                            break;
                        }
                        var now = sapi.World.Calendar.TotalHours;
                        // LastWorkHours moves to now only when Registry.Pay returns true. The
                        // paid-through time is copied into entity data and marked dirty so it is
                        // synced.
                        if (Registry.Pay(rec, owe, now, cfg.DailyWage)) s.LastWorkHours = now;
                        s.Data.SetDouble("paidUntil", Registry.PaidThrough(rec, cfg.DailyWage));
                        s.MarkData();
                        Tell(pl, "ord-wage", s.GetName(), Coins.Format(owe), m.Value);
                        break;
                    }
                }
            }
            finally
            {
                s.Snapshot();
            }
        }

        /// <summary>
        /// Причина, по которой прогруженный подданный не может принять режим;
        /// null — может.
        /// </summary>
        public static string ModeAllowed(EntitySubject s, string mode)
        {
            // Crafters may only work, and only with station, input and output bound. Non-crafters
            // may stand with a post and patrol with at least two points. Home is always allowed,
            // and unknown modes get the role error.
            bool crafter = Roles.IsCrafter(s.Role);
            switch (mode)
            {
                // «Дома» нет отказа.
                case "home":    return null;
                case "stand":   return crafter ? "err-mode-role" : s.PostPos == null ? "err-nopost" : null;
                case "patrol":  return crafter ? "err-mode-role" : s.Points.Count < 2 ? "err-nopoints" : null;
                case "work":    return crafter ? (s.StationPos == null || s.InPos == null || s.OutPos == null ? "err-notready" : null) : "err-mode-role";
                default:        return "err-mode-role";
            }
        }

        /// <summary>
        /// Та же проверка по записи непрогруженного подданного: «стоять» нужен
        /// пост, «патруль» — два пункта, «работать» — прописанные место и хранилища.
        /// </summary>
        public static string ModeAllowed(SubjectRecord r, string mode)
        {
            // Mirrors the entity version from record fields, so any rule changed in one must be
            // changed in the other, or loaded and unloaded subjects would accept different modes.
            bool crafter = Roles.IsCrafter(r.Role);
            switch (mode)
            {
                case "home":    return null;
                case "stand":   return crafter ? "err-mode-role" : r.HasPost ? null : "err-nopost";
                case "patrol":  return crafter ? "err-mode-role" : r.Points < 2 ? "err-nopoints" : null;
                case "work":    return crafter ? (r.WorkReady ? null : "err-notready") : "err-mode-role";
                default:        return "err-mode-role";
            }
        }

        /// <summary>
        /// Применяет изменённый состав отряда к прогруженным живым подданным.
        /// </summary>
        public static void ApplyGroupChange(IWorldAccessor w, IEnumerable<SubjectRecord> changed)
        {
            if (w == null || changed == null) return;
            // Distinct keeps a record listed twice from syncing twice. Subjects that are unloaded
            // or dead are skipped and keep the group data stored in their record.
            foreach (SubjectRecord rec in changed.Distinct())
                if (w.GetEntityById(rec.EntityId) is EntitySubject s && s.Alive)
                    s.SyncGroup(rec);
        }

        /// <summary>
        /// Строки списка подданных владельца. Читает runtime-состояние, когда
        /// подданный прогружен, и запись — когда не прогружен. Перед чтением
        /// записи начисляются прошедшие часы.
        /// </summary>
        public static List<SubjectRow> BuildRows(IWorldAccessor w, string ownerUid)
        {
            var rows = new List<SubjectRow>();
            long dailyWage = SubjectsConfig.Current.DailyWage;
            double now = w.Calendar.TotalHours;
            foreach (var rec in Registry.OfOwner(ownerUid).Where(x => x.Active))
            {
                var s = w.GetEntityById(rec.EntityId) as EntitySubject;
                // A dead entity still in the world is treated as unloaded, so its row comes from
                // the record.
                if (s != null && !s.Alive) s = null;
                // Snapshot and Charge run before the record is read, so the row's position and
                // balance are current.
                s?.Snapshot();                         // местоположение подданного — то, где он сейчас
                Registry.Charge(rec, now);             // начисление за прошедшее время

                var hp = s?.GetBehavior<EntityBehaviorHealth>();
                rows.Add(new SubjectRow
                {
                    Uid = rec.Uid,
                    Name = rec.Name,
                    Role = rec.Role,
                    Mode = rec.Mode ?? "home",
                    Status = rec.Status ?? "",
                    Group = rec.Group,
                    GroupIndex = rec.GroupIndex,
                    EntityId = rec.EntityId,
                    Loaded = s != null,
                    HasPost = rec.HasPost,
                    WorkReady = rec.WorkReady,
                    Points = rec.Points,
                    X = rec.HasLast ? rec.LastX : rec.BedX,
                    Y = rec.HasLast ? rec.LastY : rec.BedY,
                    Z = rec.HasLast ? rec.LastZ : rec.BedZ,
                    BedX = rec.BedX,
                    BedY = rec.BedY,
                    BedZ = rec.BedZ,
                    Health = hp?.Health ?? -1f,
                    MaxHealth = hp?.MaxHealth ?? -1f,
                    PaidDays = Rules.PaidDays(rec.PaidUntil, rec.Balance, dailyWage, now),
                    Pending = rec.PendingMode,
                    Pursue = s?.Pursue,
                    People = s?.People,
                    FireRange = s?.FireRange ?? 0,
                    Arrows = s?.Inv?[InventorySubject.Ammo]?.StackSize ?? 0,
                    Gear = GearCodes(s)
                });
            }
            // Grouped subjects come first, then by group name and member index, then by position
            // in Roles.All, then by name. A role missing from Roles.All gets index -1 and sorts
            // before the known roles.
            return rows.OrderBy(x => x.Group == null ? 1 : 0).ThenBy(x => x.Group ?? "")
                       .ThenBy(x => x.GroupIndex).ThenBy(x => Array.IndexOf(Roles.All, x.Role))
                       .ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Снаряжение для кукол-списка.
        /// </summary>
        static List<string> GearCodes(EntitySubject e)
        {
            var inv = e?.Inv;
            // An unloaded subject gets null, not an empty list, so "not known" and "no gear" can
            // be told apart.
            if (inv == null) return null;
            var codes = new List<string>();
            // Only slots from 12 upward are listed as gear, and slot 17 is skipped because arrows
            // are reported as a count instead.
            for (int i = InventorySubject.Clothes; i < inv.Count; i++)
            {
                CollectibleObject item = inv[i]?.Itemstack?.Collectible;
                if (item?.Code == null || i == InventorySubject.Ammo) continue;
                // Блок («b:») или предмет («i:»).
                codes.Add((inv[i].Itemstack.Class == EnumItemClass.Block ? "b:" : "i:") + item.Code);
            }
            return codes;
        }

        void SendList(IServerPlayer pl)
        {
            if (pl == null) return;
            sapi.Network.GetChannel(Channel)
                .SendPacket(new ListMsg { Rows = BuildRows(sapi.World, pl.PlayerUID), MaxPerPlayer = SubjectsConfig.Current.MaxPerPlayer,
                                             MaxGroupSize = SubjectsConfig.Current.MaxGroupSize }, pl);
        }

        internal void OnRemote(IServerPlayer pl, RemoteMsg m)
        {
            // A null message gives a null UID and so no record. Only the owner's active records
            // are accepted.
            SubjectRecord rec = Registry.Get(m?.Uid);
            if (rec == null || rec.OwnerUid != pl.PlayerUID || !rec.Active) return;
            var s = sapi.World.GetEntityById(rec.EntityId) as EntitySubject;
            if (s != null && !s.Alive) s = null;             // мёртвый, но ещё прогруженный — как оффлайновый

            switch (m.Action)
            {
                // Режим на расстоянии: прогруженному — сразу, иначе — отложенно
                // в его запись.
                case "home": case "post": case "work": case "patrol":
                {
                    // The remote "post" action is the "stand" mode, and the other three names
                    // match modes directly.
                    string mode = m.Action == "post" ? "stand" : m.Action;
                    // Loaded subjects are checked against live state and unloaded ones against
                    // their record, so one rule set covers both.
                    string refuse = s != null ? ModeAllowed(s, mode) : ModeAllowed(rec, mode);
                    if (refuse != null) { Tell(pl, refuse); break; }
                    if (s != null)
                    {
                        // Only the patrol index is reset here, so a remote patrol starts at the
                        // first point.
                        if (mode == "patrol") s.PatrolIndex = 0;
                        if (Rules.WorkOrderMovesMark(s.Mode, mode))
                            s.LastWorkHours = sapi.World.Calendar.TotalHours;
                        s.Mode = mode;
                        s.Snapshot();
                        Tell(pl, "ord-remote", rec.Name, Lang.GetL(pl.LanguageCode, "pelsabex:mode-" + mode));
                    }
                    else
                    {
                        // For an unloaded subject the mode waits in PendingMode, and the row shows
                        // it as pending.
                        rec.PendingMode = mode;
                        Tell(pl, "ord-pending", rec.Name, Lang.GetL(pl.LanguageCode, "pelsabex:mode-" + mode));
                    }
                    break;
                }
                // Состав отряда.
                case "join":
                {
                    SubjectRecord leader = Registry.Get(m.Leader);
                    // An unknown leader or one owned by someone else returns at once, without
                    // resending the list.
                    if (leader == null || leader.OwnerUid != pl.PlayerUID) return;
                    string err = Registry.Join(leader, rec, out var changed);
                    // Group changes are applied even when Join returns an error, so loaded
                    // subjects sync with whatever it did change.
                    ApplyGroupChange(sapi.World, changed);
                    if (err != null) Tell(pl, err, SubjectsConfig.Current.MaxGroupSize);
                    else Tell(pl, "ord-grp-join", rec.Name, leader.Name);
                    break;
                }
                case "leave":
                    ApplyGroupChange(sapi.World, Registry.Leave(rec));
                    Tell(pl, "ord-grp-leave", rec.Name);
                    break;
                case "lead":
                    ApplyGroupChange(sapi.World, Registry.MakeLeader(rec));
                    Tell(pl, "ord-grp-lead", rec.Name);
                    break;
            }
            // Every handled action, and any unknown one, ends by resending the list so the window
            // shows the new state.
            SendList(pl);
        }

        /// <summary>
        /// /subjects — список своих живых, не уволенных подданных с
        /// координатами их кроватей.
        /// </summary>
        TextCommandResult ListOwn(IServerPlayer pl)
        {
            var lines = new System.Text.StringBuilder();
            // This list filters on Alive and not Dismissed, not on Active as the window list does.
            var own = Registry.OfOwner(pl.PlayerUID).Where(r => r.Alive && !r.Dismissed).ToList();
            if (own.Count == 0)
                return TextCommandResult.Success(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-none"));
            // X and Z are given relative to the world's default spawn and Y as stored: a bed at X
            // 512000 with spawn at X 512100 shows as -100.
            BlockPos origin = sapi.World.DefaultSpawnPosition.AsBlockPos;
            foreach (var r in own)
                lines.AppendLine(Lang.GetL(pl.LanguageCode, "pelsabex:cmd-line", r.Name, Roles.Name(r.Role),
                    r.BedX - origin.X, r.BedY, r.BedZ - origin.Z));
            return TextCommandResult.Success(lines.ToString().TrimEnd());
        }
    }
}
