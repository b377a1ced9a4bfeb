/*
 * Stand-in for the game's small shared types: the enums the mod reads, and the player types that
 * only appear in signatures (spawn positions, roles, entitlements).
 */
namespace Vintagestory.API.Common
{
    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }
    public enum EnumCharacterDressType { Unknown = -1, Head, Shoulder, UpperBody, LowerBody, Foot, Hand, Neck, Emblem, Face, Waist, Arm, UpperBodyOver, ArmorHead, ArmorBody, ArmorLegs }
    public interface IPlayerRole { }
    public class PlayerSpawnPos { }
    public class Entitlement { }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumClientState { Offline, Connecting, Connected, Queued, Playing }
    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, JoinLeave, AllGroups }
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
    public enum EnumEntityAction { None = -1, Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, FloorSit, LeftMouseDown, RightMouseDown, Up, Down, CtrlKey, ShiftKey, InWorldLeftMouseDown, InWorldRightMouseDown }
    public class FuzzyEntityPos { }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAnimation, PreventDefaultAction }
    public enum EnumInteractMode { Attack, Interact }
    public enum EnumMouseButton { None = -1, Left, Middle, Right, Button4, Button5 }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
    public enum EnumEntityState { Active, Inactive, Despawned }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mace, Polearm, Halberd, Javelin, Crossbow, Firearm }
}
namespace Vintagestory.API.Server
{
    public static class Privilege { public const string useblock = "useblock", buildblocks = "build", chat = "chat", controlserver = "controlserver"; }
}
namespace Vintagestory.ServerMods
{
    /// <summary>The game's server mods; the mod imports the namespace and uses nothing of it.</summary>
    internal class ServerMods { }
}
