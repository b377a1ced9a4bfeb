/*
 * Stand-in for the game's small shared types: the enums the mod reads, and the player types that
 * only appear in signatures (spawn positions, roles, entitlements).
 */
namespace Vintagestory.API.Common
{
    public enum EnumMergePriority { AutoMerge }
    /// <summary>The kinds of slot a collectible may be put into.</summary>
    [Flags] public enum EnumItemStorageFlags { General = 1, Offhand = 256 }
    public enum EnumCharacterDressType { Unknown = -1, Head, Shoulder, UpperBody, LowerBody, Foot, Hand, Neck, Emblem, Face, Waist, Arm, UpperBodyOver, ArmorHead, ArmorBody, ArmorLegs }
    public interface IPlayerRole { }
    public class PlayerSpawnPos { }
    public class Entitlement { }
    public enum EnumGameMode { Survival = 1, Creative, Spectator }
    public enum EnumClientState { Offline, Playing = 3 }
    public enum EnumChatType { CommandSuccess, CommandError, Notification = 4 }
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
    public enum EnumEntityAction { InWorldRightMouseDown = 16 }
    public class FuzzyEntityPos { }
    public enum EnumHandling { PassThrough, PreventDefault = 2 }
    public enum EnumHandHandling { NotHandled, PreventDefaultAction = 3, PreventDefault = 4 }
    public enum EnumInteractMode { Attack, Interact }
    public enum EnumMouseButton { Left, Right = 2 }
    public enum EnumDespawnReason { Death, OutOfRange = 2, Unload = 4, Disconnect, Removed = 7 }
    public enum EnumEntityState { Active, Inactive, Despawned }
    public enum EnumTool { Axe = 2, Sword, Spear = 6, Bow, Saw = 11 }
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
