/*
 * The mod's opt-in in-game self-tests, each chosen by its environment variable as the game would
 * be started, each running one real piece of its mode from the start on the stand-in world: the
 * network stage (LH_SUBJECTS_SELFTEST=net; "=1" runs the same stage before its real-time audit),
 * one combat bout (=combat, LH_SUBJECTS_ARENA), one route stand (=routes,
 * LH_SUBJECTS_ROUTES_ONLY) and the two life-test phases on one data folder (LH_SUBJECTS_LIFETEST=1,
 * which ends in a server shutdown, then =2). Each asserts on the pass lines its piece logs.
 */
using Xunit;

namespace PelsaBex.Tests;

public class SelfTestModeTests
{
    /// <summary>Ticks the game until a log line holds done (or the time runs out); the server log.</summary>
    static List<string> RunUntil(Game game, string done, int seconds)
    {
        var lines = game.Host.Server.HostLogger.Lines;
        for (int s = 0; s < seconds && !game.Host.Server.Stopped && !lines.Any(l => l.Contains(done)); s++) game.Host.Tick(1000);
        Assert.DoesNotContain(lines, l => l.Contains(": ошибка") || l.Contains("НЕТ — исключение") || l.Contains("НЕТ — таймаут"));
        return lines;
    }

    /// <summary>Starts a game with the variables set, runs it to the tally, and checks the named checks passed and none failed.</summary>
    static void RunToTally(string[] passed, params (string name, string value)[] vars)
    {
        foreach (var (n, v) in vars) Environment.SetEnvironmentVariable(n, v);
        try
        {
            using var game = Game.Start();
            var lines = RunUntil(game, "самопроверка: готово", 20);
            Assert.Contains(", нет 0", Assert.Single(lines, l => l.Contains("самопроверка: готово")));
            foreach (var p in passed) Assert.Contains(lines, l => l.Contains("самопроверка: да — " + p));
        }
        finally
        {
            foreach (var (n, _) in vars) Environment.SetEnvironmentVariable(n, null);
        }
    }

    [Fact]
    public void TheNetStagePassesItsChecks()
        => RunToTally(new[]
        {
            "сеть: чужой игрок приказывает моему подданному (окно и издалека) — отказ",
            "сеть: честный «Пост здесь» — пост встал",
            "сеть: «Работать» хозяином — работает",
            "сеть: Shift+ПКМ хозяином — кремень в руке, меч вернулся хозяину",
            "сеть: группа не больше 3 (послали 5, вышло 3)",
            "сеть: список «Мои подданные» — только свои живые",
        }, ("LH_SUBJECTS_SELFTEST", "net"));

    [Fact]
    public void TheCombatBoutOfADeathInBattlePassesItsChecks()
        => RunToTally(new[]
        {
            "арена: есть меч, лук, стрелы, волк, дрифтер",
            "арена: ратник с 3 здоровья пал от волка",
            "арена: пал в бою — койки и записи нет",
            "арена: пал — меч из рук на земле",
        }, ("LH_SUBJECTS_SELFTEST", "combat"), ("LH_SUBJECTS_ARENA", "смерть в бою"));

    [Fact]
    public void TheRouteStandOfAPostOnAPlatformPassesItsChecks()
        => RunToTally(new[]
        {
            "маршруты2: наняты три ратника",
            "маршруты2: пост на помосте — поднялся лестницей и стоит на месте",
            "маршруты2: маршрут жезла по помосту — все отрезки",
        }, ("LH_SUBJECTS_SELFTEST", "routes"), ("LH_SUBJECTS_ROUTES_ONLY", "post"));

    [Fact]
    public void TheLifeTestPhasesPassTheirChecksAcrossTheShutdown()
    {
        try
        {
            Environment.SetEnvironmentVariable("LH_SUBJECTS_LIFETEST", "1");
            var game = Game.Start();
            var lines = RunUntil(game, "останавливаю сервер", 120);
            Assert.True(game.Host.Server.Stopped);
            foreach (var p in new[] { "мир новый: реестр пуст и прочитан", "S1: койка на стыке столбцов — изголовье и изножье, человек нанят",
                         "S3: это новая сущность из сохранения",
                         "S4: досчитано", "S5: копия при загрузке ушла", "перед остановкой: R2 «погиб», R3 «уволен»" })
                Assert.Contains(lines, l => l.Contains("жизнь: да — " + p));

            Environment.SetEnvironmentVariable("LH_SUBJECTS_LIFETEST", "2");
            using var again = game.Restart();
            // The phase's tally is logged once a process (the mod's flag is static), so the run
            // goes to its last check.
            lines = RunUntil(again, "жизнь: да — предел:", 60);
            foreach (var p in new[] { "реестр прочитан после перезапуска", "отложенные сообщения хозяину пережили перезапуск",
                         "R4: койка и запись целы", "R1: запись жива, id сущности прежний", "R3: человек ушёл",
                         "предел: мёртвые и уволенные не считаются" })
                Assert.Contains(lines, l => l.Contains("жизнь: да — " + p));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LH_SUBJECTS_LIFETEST", null);
        }
    }
}
