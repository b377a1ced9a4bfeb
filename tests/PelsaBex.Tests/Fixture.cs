/*
 * A fresh stand-in server over its own temporary data folder, for tests that drive the mod's
 * stores and rules directly. Tests share the mod's static state, so they run one at a time.
 */
using Vintagestory.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaBex.Tests;

public static class Host
{
    /// <summary>A server whose data folder is new and empty.</summary>
    public static ServerApi NewServer()
        => new(Path.Combine(Path.GetTempPath(), "pelsabex-tests", Guid.NewGuid().ToString("N")));

    /// <summary>A second server on the same data folder, as after a restart.</summary>
    public static ServerApi Restart(ServerApi old) => new(old.DataPath);
}
