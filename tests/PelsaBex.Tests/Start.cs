/*
 * The start, for tests: the stand-in loader creates SubjectsSystem from the mod's assembly and
 * its assets on a server and a client side, and a player joins, as in the example. A test then
 * drives a job through the host's calls and reads what came of it. The example's build ships the
 * stand-ins of the optional mods, which a test may install in its world's Mods folder.
 */
using System.Reflection;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public sealed class Game : IDisposable
{
    public readonly GameHost Host;
    public ServerPlayer Player => Host.Player;
    public World World => Host.Server.HostWorld;

    Game(string dataPath)
    {
        Host = new GameHost(dataPath, typeof(SubjectsSystem).Assembly, Path.Combine(AppContext.BaseDirectory, "assets"));
        Host.Start();
        Host.Join("player-1", "Player");
    }

    /// <summary>A new world in a fresh data folder, with the example's stand-in mods of those folder names installed.</summary>
    public static Game Start(params string[] mods) => new(NewDataPath(mods));

    /// <summary>The example's build output (the tests' build builds it).</summary>
    public static readonly string ExampleDir = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExampleDir").Value;

    /// <summary>A fresh data folder, holding in its Mods folder a copy of each named mod folder the example ships.</summary>
    public static string NewDataPath(params string[] mods)
    {
        var path = Path.Combine(Path.GetTempPath(), "pelsabex-tests", Guid.NewGuid().ToString("N"));
        foreach (var mod in mods)
        {
            var from = Path.Combine(ExampleDir, "mods", mod);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(path, "Mods", mod, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
        }
        return path;
    }

    /// <summary>Saved, stopped and started again on the same data folder.</summary>
    public Game Restart()
    {
        Host.Save();
        Host.Stop();
        return new Game(Host.DataPath);
    }

    /// <summary>Runs a chat command as the player; the chat lines it brought.</summary>
    public List<string> Chat(string line)
    {
        int before = Player.Messages.Count;
        Host.Server.Execute(line, Player);
        return Player.Messages.Skip(before).ToList();
    }

    /// <summary>A subject of the role hired by placing its bed at pos, facing north.</summary>
    public EntitySubject Hire(string role, BlockPos pos)
    {
        Host.Give("pelsabex:bed-" + role + "-north");
        Assert.True(Host.Place("pelsabex:bed-" + role + "-north", pos, "north", out var fail), fail);
        return World.LoadedEntities.Values.OfType<EntitySubject>().OrderBy(e => e.EntityId).Last();
    }

    public void Dispose() => Host.Stop();
}
