/*
 * Stand-in for the game's Vintagestory.API.Server: the server API, its save game, players and
 * player groups.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public partial interface ICoreServerAPI : ICoreAPI
{
    IWorldManagerAPI WorldManager { get; }
    IGroupManager Groups { get; }
    IPlayerDataManager PlayerData { get; }
}

public partial interface IWorldManagerAPI
{
    ISaveGame SaveGame { get; }
}

/// <summary>Key/value data kept with the world.</summary>
public interface ISaveGame
{
    byte[] GetData(string key);
    void StoreData(string key, byte[] data);
}

public partial interface IServerPlayer : IPlayer
{
    PlayerGroupMembership GetGroup(int groupId);
}

public class PlayerGroup
{
    public int Uid;
    public string Name;
    public string OwnerUID;
}

public class PlayerGroupMembership
{
    public int GroupUid;
    public string GroupName;
}

public interface IGroupManager
{
    Dictionary<int, PlayerGroup> PlayerGroupsById { get; }
    PlayerGroup GetPlayerGroupByName(string name);
}

public partial interface IServerPlayerData
{
    string PlayerUID { get; }
    Dictionary<int, PlayerGroupMembership> PlayerGroupMemberships { get; }
}

public partial interface IPlayerDataManager
{
    IServerPlayerData GetPlayerDataByUid(string playerUid);
}
