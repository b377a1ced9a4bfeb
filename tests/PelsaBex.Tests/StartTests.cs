/*
 * The mod started as the game starts it: classes registered, the bed hires a subject, and the
 * world and the records come back after a restart.
 */
using Vintagestory.API.MathTools;
using Xunit;

namespace PelsaBex.Tests;

public class StartTests
{
    [Fact]
    public void AHiredSubjectAndItsRecordSurviveARestart()
    {
        using var game = Game.Start();
        var subject = game.Hire(Roles.Warrior, new BlockPos(3, 1, 3));
        Assert.Contains(game.Chat("/subjects"), l => l.Contains(subject.GetName()));

        using var again = game.Restart();
        var back = again.World.GetEntityById(subject.EntityId) as EntitySubject;
        Assert.NotNull(back);
        Assert.Equal(Roles.Warrior, Registry.Get(back.Uid).Role);
    }
}
