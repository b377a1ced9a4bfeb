/*
 * SubjectsConfig: loading ModConfig/pelsabex.json when it is missing or unreadable (an older
 * file raised at the start is in ModStartTests).
 */
using Newtonsoft.Json;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class ConfigTests
{
    /// <summary>
    /// The config path sits under the server's data folder. WithFile and Written use the same path,
    /// so a test reads back exactly what Load wrote.
    /// </summary>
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
        // A value that differs from the default is set first, so the asserts prove that Load
        // replaced Current and did not keep what was there.
        SubjectsConfig.Current = new SubjectsConfig { DailyWage = 99 };
        SubjectsConfig.Load(api);
        Assert.Equal(10, SubjectsConfig.Current.DailyWage);
        Assert.Equal(10, Written(api).DailyWage);
        // An error line is expected only for the unreadable file. A missing file must load without
        // logging one.
        Assert.Equal(json != null, api.HostLogger.Lines.Any(l => l.StartsWith("[Error]")));
    }
}
