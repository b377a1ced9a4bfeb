/*
 * The mod's opt-in in-game self-tests, each chosen by its environment variable as the game would
 * be started: the network test (LH_SUBJECTS_SELFTEST=net), the combat arena (=combat, its bouts
 * narrowed by LH_SUBJECTS_ARENA), the route stands (=routes, narrowed by LH_SUBJECTS_ROUTES_ONLY)
 * and the life test's first phase (LH_SUBJECTS_LIFETEST=1, which ends in a server shutdown). Each
 * runs from the start on the stand-in world to its tally line in the server log.
 */
using Xunit;

namespace PelsaBex.Tests;

public class SelfTestModeTests
{
    /// <summary>Starts a game with the variables set, ticks until the tally line shows up (or the time runs out), and returns it.</summary>
    static string RunToTally(string tally, int seconds, params (string name, string value)[] vars)
    {
        foreach (var (n, v) in vars) Environment.SetEnvironmentVariable(n, v);
        try
        {
            using var game = Game.Start();
            var lines = game.Host.Server.HostLogger.Lines;
            for (int s = 0; s < seconds && !lines.Any(l => l.Contains(tally)); s++) game.Host.Tick(1000);
            Assert.DoesNotContain(lines, l => l.Contains("ошибка"));
            return Assert.Single(lines, l => l.Contains(tally));
        }
        finally
        {
            foreach (var (n, _) in vars) Environment.SetEnvironmentVariable(n, null);
        }
    }

    [Fact]
    public void TheNetSelfTestPassesEveryCheck()
    {
        var tally = RunToTally("самопроверка: готово", 10, ("LH_SUBJECTS_SELFTEST", "net"));
        Assert.Contains("нет 0", tally);
    }

    [Fact]
    public void TheCombatSelfTestFindsItsFightersAndFinishes()
    {
        var tally = RunToTally("самопроверка: готово", 10, ("LH_SUBJECTS_SELFTEST", "combat"), ("LH_SUBJECTS_ARENA", "-"));
        Assert.Contains("да 2, нет 0", tally);
    }

    [Fact]
    public void TheRoutesSelfTestHiresItsWarriorsAndFinishes()
    {
        var tally = RunToTally("самопроверка: готово", 10, ("LH_SUBJECTS_SELFTEST", "routes"), ("LH_SUBJECTS_ROUTES_ONLY", "-"));
        Assert.Contains("нет 0", tally);
    }

    [Fact]
    public void TheLifeTestFirstPhaseReportsAndShutsTheServerDown()
    {
        Environment.SetEnvironmentVariable("LH_SUBJECTS_LIFETEST", "1");
        try
        {
            using var game = Game.Start();
            var lines = game.Host.Server.HostLogger.Lines;
            for (int s = 0; s < 120 && !game.Host.Server.Stopped; s++) game.Host.Tick(1000);
            Assert.True(game.Host.Server.Stopped);
            Assert.Contains(lines, l => l.Contains("жизнь: фаза 1 готово — да"));
            Assert.Contains(lines, l => l.Contains("жизнь: да — S1: койка на стыке столбцов — изголовье и изножье, человек нанят"));
            // The far miller rests until the check drives his duty: the catch-up is there to count.
            Assert.Contains(lines, l => l.Contains("жизнь: да — S4: досчитано"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LH_SUBJECTS_LIFETEST", null);
        }
    }
}
