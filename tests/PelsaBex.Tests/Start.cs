/*
 * The start, for tests: the stand-in loader creates SubjectsSystem from the mod's assembly and
 * its assets on a server and a client side, and a player joins, as in the example. A test then
 * drives a job through the host's calls and reads what came of it.
 */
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

    /// <summary>A new world in a fresh data folder.</summary>
    public static Game Start() => new(Path.Combine(Path.GetTempPath(), "pelsabex-tests", Guid.NewGuid().ToString("N")));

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
