/*
 * The registry of hired subjects: saved and loaded through the save game, kept safe when the
 * saved registry cannot be read.
 */
using Xunit;

namespace PelsaBex.Tests;

public class RegistryTests
{
    [Fact]
    public void SavedRecordsComeBackAfterARestart()
    {
        var api = Host.NewServer();
        Registry.LoadFrom(null);
        Registry.Add(new SubjectRecord { Uid = "s1", Role = Roles.Archer, OwnerUid = "p1", BedX = 4, BedY = 5, BedZ = 6 });
        Registry.AddNotice("p1", "msg-died", "Ada");
        Registry.Save(api);

        Registry.LoadFrom(null);
        Registry.Load(Host.Restart(api));

        Assert.Equal(Roles.Archer, Registry.Get("s1").Role);
        Assert.Equal(5, Registry.Get("s1").BedPos.Y);
        Assert.Equal(new[] { "msg-died", "Ada" }, Assert.Single(Registry.TakeNotices("p1")));
    }
}
