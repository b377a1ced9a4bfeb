/*
 * SubjectsConfig: loading ModConfig/pelsabex.json when it is missing, unreadable or written by an
 * older version (old defaults raised, the file written back).
 */
using Newtonsoft.Json;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class ConfigTests
{
    static string FileOf(ServerApi api) => Path.Combine(api.DataPath, "ModConfig", "pelsabex.json");

    static SubjectsConfig Written(ServerApi api)
        => JsonConvert.DeserializeObject<SubjectsConfig>(File.ReadAllText(FileOf(api)));

    static ServerApi WithFile(string json)
    {
        var api = Host.NewServer();
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf(api)));
        File.WriteAllText(FileOf(api), json);
        return api;
    }

    [Theory]
    [InlineData(null)]                  // missing
    [InlineData("{ \"DailyWage\": ")]   // unreadable: logged
    public void AMissingOrUnreadableFileGivesDefaultsAndIsWritten(string json)
    {
        var api = json == null ? Host.NewServer() : WithFile(json);
        SubjectsConfig.Current = new SubjectsConfig { DailyWage = 99 };
        SubjectsConfig.Load(api);
        Assert.Equal(10, SubjectsConfig.Current.DailyWage);
        Assert.Equal(10, Written(api).DailyWage);
        Assert.Equal(json != null, api.HostLogger.Lines.Any(l => l.StartsWith("[Error]")));
    }

    [Theory]
    [InlineData(48f, 8, 192f, 16)]   // the old defaults are raised
    [InlineData(64f, 12, 64f, 12)]   // values set by hand stay
    public void AnOldFileIsRaisedAndWrittenBack(float radius, int points, float newRadius, int newPoints)
    {
        var api = WithFile($$"""
            { "WorkRadius": {{radius}}, "MaxPatrolPoints": {{points}}, "DailyWage": 25,
              "WorkAnims": { "sawyer": "balanced-saw", "woodcutter": "chop", "miller": null } }
            """);
        SubjectsConfig.Load(api);
        var c = SubjectsConfig.Current;
        Assert.Equal((newRadius, newPoints, 25L), (c.WorkRadius, c.MaxPatrolPoints, c.DailyWage));
        Assert.Equal(("saw", "chop", "interactstatic"), (c.WorkAnims["sawyer"], c.WorkAnims["woodcutter"], c.WorkAnims["miller"]));
        var w = Written(api);
        Assert.Equal((newRadius, newPoints, "saw"), (w.WorkRadius, w.MaxPatrolPoints, w.WorkAnims["sawyer"]));
    }
}
