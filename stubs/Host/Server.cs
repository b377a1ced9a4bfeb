/*
 * Stand-in for the game's Vintagestory.API.Server: the server API, its save game, chunk loading,
 * players and player groups.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

/// <summary>The server's own world: the same calls as any world, on the server side.</summary>
public interface IServerWorldAccessor : IWorldAccessor { }

/// <summary>The running server itself.</summary>
public interface IServerAPI
{
    /// <summary>Saves the world and stops the server.</summary>
    void ShutDown();
}

public partial interface ICoreServerAPI : ICoreAPI
{
    new IServerWorldAccessor World { get; }
    IServerAPI Server { get; }
    IWorldManagerAPI WorldManager { get; }
    IGroupManager Groups { get; }
    IPlayerDataManager PlayerData { get; }
    new IServerNetworkAPI Network { get; }
    new IServerEventAPI Event { get; }
    IChatCommandApi ChatCommands { get; }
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
    string LanguageCode { get; }
    EnumClientState ConnectionState { get; }
    bool HasPrivilege(string privilegeCode);
    void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
}

public class PlayerGroup
{
    public int Uid;
    public string Name;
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
    string LastKnownPlayername { get; }
    Dictionary<int, PlayerGroupMembership> PlayerGroupMemberships { get; }
}

public partial interface IPlayerDataManager
{
    IServerPlayerData GetPlayerDataByUid(string playerUid);
    /// <summary>The player last seen under that name, ignoring case.</summary>
    IServerPlayerData GetPlayerDataByLastKnownName(string playerName);
}
