/*
 * Part of the stand-in for the Vintage Story game (namespace Vintagestory.StandIn): what the game
 * keeps of its players and their groups. A player's hotbar, clothes, group memberships and
 * where it stood (the game's player data) go into the save game when the world is saved and come back when the
 * player joins again; the player groups are kept there too. The server's /group command makes a
 * group (create), lets its owner invite a player (invite), lets an invited player join
 * (acceptinvite) and a member leave (leave), as the game's command of that name does.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn;

public static class PlayerStore
{
    const string GroupsKey = "standin-playergroups";
    static string Key(string playerUid) => "standin-playerdata-" + playerUid;

    /// <summary>The groups, then each player's inventories and memberships, into the save game.</summary>
    public static void Save(ServerApi api)
    {
        api.SaveGame.StoreData(GroupsKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(api.PlayerGroupsById.Values)));
        foreach (var p in api.Players.Where(p => p.InventoryManager is PlayerInventoryManager))
        {
            var inv = (PlayerInventoryManager)p.InventoryManager;
            var tree = new TreeAttribute();
            inv.Hotbar.ToTreeAttributes(tree.GetOrAddTreeAttribute("hotbar"));
            inv.Character.ToTreeAttributes(tree.GetOrAddTreeAttribute("character"));
            var json = new JObject { ["inventory"] = TreeCodec.ToJson(tree), ["groups"] = JArray.FromObject(p.PlayerGroupMemberships.Values) };
            if (p.Entity != null) json["pos"] = new JArray(p.Entity.Pos.X, p.Entity.Pos.Y, p.Entity.Pos.Z);
            api.SaveGame.StoreData(Key(p.PlayerUID), Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }
    }

    /// <summary>The player groups as last saved.</summary>
    public static void LoadGroups(ServerApi api)
    {
        if (api.SaveGame.GetData(GroupsKey) is not { } raw) return;
        foreach (var g in JsonConvert.DeserializeObject<List<PlayerGroup>>(Encoding.UTF8.GetString(raw))) api.PlayerGroupsById[g.Uid] = g;
    }

    /// <summary>A joining player's inventories, with what was saved of them, and its memberships.</summary>
    public static PlayerInventoryManager Load(ServerApi api, ServerPlayer player)
    {
        var inv = new PlayerInventoryManager(player, api);
        if (api.SaveGame.GetData(Key(player.PlayerUID)) is not { } raw) return inv;
        var json = JObject.Parse(Encoding.UTF8.GetString(raw));
        var tree = TreeCodec.FromJson((JObject)json["inventory"], api.World);
        inv.Hotbar.FromTreeAttributes(tree.GetTreeAttribute("hotbar"));
        inv.Character.FromTreeAttributes(tree.GetTreeAttribute("character"));
        foreach (var m in json["groups"].ToObject<List<PlayerGroupMembership>>()) player.PlayerGroupMemberships[m.GroupUid] = m;
        return inv;
    }

    /// <summary>Where the player stood when the world was last saved; null for one never saved.</summary>
    public static Vintagestory.API.MathTools.Vec3d SavedPos(ServerApi api, string playerUid)
        => api.SaveGame.GetData(Key(playerUid)) is { } raw && JObject.Parse(Encoding.UTF8.GetString(raw))["pos"] is JArray p
            ? new Vintagestory.API.MathTools.Vec3d((double)p[0], (double)p[1], (double)p[2]) : null;

    /// <summary>The game's /group command: create, invite, acceptinvite and leave.</summary>
    public static void RegisterGroupCommand(ServerApi api)
    {
        var invites = new HashSet<(int group, string playerUid)>();
        var parsers = api.ChatCommands.Parsers;
        PlayerGroup Group(TextCommandCallingArgs args) => api.GetPlayerGroupByName((string)args[0]);
        api.ChatCommands.Create("group").WithDescription("Create and manage player groups").RequiresPlayer().RequiresPrivilege(Privilege.chat)
            .BeginSubCommand("create").WithArgs(parsers.Word("groupname")).HandleWith(args =>
            {
                var name = (string)args[0];
                if (Group(args) != null) return TextCommandResult.Error("This group name is already taken");
                var me = (IServerPlayer)args.Caller.Player;
                var g = new PlayerGroup { Uid = api.PlayerGroupsById.Keys.DefaultIfEmpty(0).Max() + 1, Name = name, OwnerUID = me.PlayerUID };
                api.PlayerGroupsById[g.Uid] = g;
                ((ServerPlayer)me).PlayerGroupMemberships[g.Uid] = new PlayerGroupMembership { GroupUid = g.Uid, GroupName = name };
                return TextCommandResult.Success($"Group {name} created");
            }).EndSubCommand()
            .BeginSubCommand("invite").WithArgs(parsers.Word("groupname"), parsers.Word("playername")).HandleWith(args =>
            {
                var g = Group(args);
                if (g == null) return TextCommandResult.Error("No such group");
                if (g.OwnerUID != args.Caller.Player.PlayerUID) return TextCommandResult.Error("Only the group's owner may invite");
                if (api.GetPlayerDataByLastKnownName((string)args[1]) is not ServerPlayer p) return TextCommandResult.Error("No such player");
                invites.Add((g.Uid, p.PlayerUID));
                p.SendMessage(0, $"{args.Caller.Player.PlayerName} invites you to the group {g.Name}: /group acceptinvite {g.Name}", EnumChatType.Notification);
                return TextCommandResult.Success($"{p.PlayerName} invited to {g.Name}");
            }).EndSubCommand()
            .BeginSubCommand("acceptinvite").WithArgs(parsers.Word("groupname")).HandleWith(args =>
            {
                var g = Group(args);
                var me = (ServerPlayer)args.Caller.Player;
                if (g == null || !invites.Remove((g.Uid, me.PlayerUID))) return TextCommandResult.Error("You have no invite to this group");
                me.PlayerGroupMemberships[g.Uid] = new PlayerGroupMembership { GroupUid = g.Uid, GroupName = g.Name };
                return TextCommandResult.Success($"You joined {g.Name}");
            }).EndSubCommand()
            .BeginSubCommand("leave").WithArgs(parsers.Word("groupname")).HandleWith(args =>
            {
                var g = Group(args);
                if (g == null || !((ServerPlayer)args.Caller.Player).PlayerGroupMemberships.Remove(g.Uid)) return TextCommandResult.Error("You are not in this group");
                return TextCommandResult.Success($"You left {g.Name}");
            }).EndSubCommand();
    }
}
