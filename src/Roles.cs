/*
 * Role identifiers and their localized names. Only warrior and archer are non-crafters, so any
 * other non-null string counts as a crafter, listed or not.
 */
using Vintagestory.API.Config;

namespace PelsaBex;

/// <summary>Профессии.</summary>
public static class Roles
{
    public const string Warrior = "warrior";
    public const string Archer = "archer";
    public const string Woodcutter = "woodcutter";
    public const string Sawyer = "sawyer";
    public const string Miller = "miller";
    public const string Weaver = "weaver";

    public static readonly string[] All = { Warrior, Archer, Woodcutter, Sawyer, Miller, Weaver };

    /// <summary>Ремесленник — всё, кроме воина и лучника.</summary>
    public static bool IsCrafter(string role) => role != null && role != Warrior && role != Archer;

    /// <summary>
    /// Looks up the key "pelsabex:role-" plus the role, for example "pelsabex:role-miller".
    /// </summary>
    public static string Name(string role) => Lang.Get("pelsabex:role-" + role);
}
