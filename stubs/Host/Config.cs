/*
 * Stand-in for the game's Vintagestory.API.Config: translated strings looked up by "domain:key"
 * from the loaded lang files. A key that is not loaded comes back as itself.
 */
namespace Vintagestory.API.Config;

public static class Lang
{
    static readonly Dictionary<string, string> entries = new();

    /// <summary>Adds one lang file's entries under its domain ("pelsabex", "game").</summary>
    public static void Load(string domain, IDictionary<string, string> file)
    {
        foreach (var kv in file) entries[Full(kv.Key, domain)] = kv.Value;
    }

    /// <summary>Forgets every entry, as when the game process ends.</summary>
    public static void Unload() => entries.Clear();

    static string Full(string key, string domain = "game") => key.Contains(':') ? key : domain + ":" + key;

    /// <summary>Only one language is loaded here, so every language code reads it.</summary>
    public static string GetL(string langcode, string key, params object[] args) => Get(key, args);

    public static string Get(string key, params object[] args)
    {
        if (!entries.TryGetValue(Full(key), out var text)) return key;
        return args == null || args.Length == 0 ? text : string.Format(text, args);
    }
}

/// <summary>Fixed values of the game world.</summary>
public static class GlobalConstants
{
    public const int ChunkSize = 32;
    public const int GeneralChatGroup = 0;
    public const float PhysicsFrameTime = 1 / 30f;
    public const float GravityPerSecond = 0.37f;
    /// <summary>Range in blocks within which an entity is simulated on the server.</summary>
    public static int DefaultSimulationRange = 128;
    public static float OverallSpeedMultiplier = 1;
    public static string[] IgnoredStackAttributes = { "temperature" };
}
