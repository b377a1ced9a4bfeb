/*
 * With the coin mod installed (the stand-in LHCoins in the world's Mods folder), run as a player
 * runs the example: the mod finds that mod once a process, so the example runs in a process of its
 * own. Prices show in coins, a purchase without the money is refused, a wage is paid in coins and
 * a dismissed subject's balance drops as coins at its bed.
 */
using System.Diagnostics;
using Xunit;

namespace PelsaBex.Tests;

public class CoinModTests
{
    /// <summary>The example over the data folder, the script on its standard input; the lines it printed.</summary>
    static string[] RunExample(string dataPath, string script)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Game.ExampleDir, "Example.dll"));
        start.ArgumentList.Add(dataPath);
        using var example = Process.Start(start);
        example.StandardInput.Write(script);
        example.StandardInput.Close();
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output.Split('\n').Select(l => l.Trim()).ToArray();
    }

    [Fact]
    public void PricesShowInCoinsAPurchaseWithoutThemIsRefusedAndADismissedSubjectsWageDropsAsCoins()
    {
        var lines = RunExample(Game.NewDataPath("lhcoins"), """
            /subjects recruiter
            interact 2
            show
            click Hire
            give lhcoins:coin-gold 4
            give lhcoins:coin-silver 1
            click Hire
            place pelsabex:bed-warrior-north 515 1 515 north
            interact 3
            click Pay 1 d: 1 silver
            break 515 1 514
            """);
        Assert.Contains(lines, l => l.StartsWith("| Archer") && l.Contains("4 gold, 5 silver"));
        Assert.Contains("chat: Not enough money: 4 gold needed.", lines);
        Assert.Contains("chat: Bought: Warrior bed for 4 gold. Place it to hire.", lines);
        Assert.Contains(lines, l => l.StartsWith("chat: ") && l.EndsWith(" is paid 1 silver for 1 day(s)."));
        Assert.Contains("world: item lhcoins:coin-silver x1 dropped at x=515.5, y=1.5, z=514.5", lines);
    }
}
