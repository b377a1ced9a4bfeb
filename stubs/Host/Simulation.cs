/*
 * Stand-in for the game's server systems that keep the world around its players: chunk columns
 * within a player's view load, those beyond every player's view unload (force-loaded ones stay),
 * and an entity beyond every player's simulation range turns inactive and is not ticked; the
 * change of state reaches the entity's behaviours.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace Vintagestory.StandIn;

public partial class World
{
    /// <summary>How many columns each way from a player's own column the server keeps loaded.</summary>
    public const int ViewColumns = 4;

    /// <summary>How long a column loaded on request stays for its asker before the unloader may take it.</summary>
    public const int RequestHoldMs = 2000;

    static int ColumnOf(double v) => (int)Math.Floor(v / GlobalConstants.ChunkSize);

    /// <summary>The entities of the players in the world.</summary>
    IEnumerable<EntityPlayer> PlayerEntities
        => (Api as ServerApi)?.Players.Select(p => p.Entity).Where(e => e != null && LoadedEntities.ContainsKey(e.EntityId)) ?? Enumerable.Empty<EntityPlayer>();

    /// <summary>Whether an entity (not a player), a block entity or a placed block stands in the column.</summary>
    bool Holds(int cx, int cz)
        => LoadedEntities.Values.Any(e => e is not EntityPlayer && ColumnOf(e.Pos.X) == cx && ColumnOf(e.Pos.Z) == cz)
           || blockEntities.Keys.Concat(solid.Keys).Any(p => ColumnOf(p.X) == cx && ColumnOf(p.Z) == cz);

    /// <summary>Whether the column lies within some player's view.</summary>
    public bool InPlayerView(int cx, int cz)
        => PlayerEntities.Any(p => Math.Abs(ColumnOf(p.Pos.X) - cx) <= ViewColumns && Math.Abs(ColumnOf(p.Pos.Z) - cz) <= ViewColumns);

    /// <summary>Whether the entity is a player or some player stands within its simulation range.</summary>
    public bool InSimulationRange(Entity e)
        => e is EntityPlayer || PlayerEntities.Any(p => p.Pos.SquareDistanceTo(e.Pos) <= (double)e.SimulationRange * e.SimulationRange);

    /// <summary>Loads the unloaded columns a player came near.</summary>
    public void LoadNearPlayers()
    {
        foreach (long i in UnloadedColumns.ToList())
        {
            int cx = (int)(i >> 32), cz = (int)(uint)i;
            if (InPlayerView(cx, cz)) LoadColumn(cx, cz);
        }
    }

    /// <summary>
    /// Loads the columns a player came near, and unloads the columns asked for or holding
    /// entities, block entities or placed blocks that no player is near, as the game's chunk
    /// systems do each tick.
    /// </summary>
    public void LoadAroundPlayers()
    {
        LoadNearPlayers();
        var held = Requested.Keys.Select(i => ((int)(i >> 32), (int)(uint)i)).ToHashSet();
        foreach (var e in LoadedEntities.Values) if (e is not EntityPlayer) held.Add((ColumnOf(e.Pos.X), ColumnOf(e.Pos.Z)));
        foreach (var p in blockEntities.Keys.Concat(solid.Keys)) held.Add((ColumnOf(p.X), ColumnOf(p.Z)));
        foreach (var (cx, cz) in held)
            if (!InPlayerView(cx, cz) && !(Requested.TryGetValue(Index2D(cx, cz), out long at) && ElapsedMilliseconds - at < RequestHoldMs))
                UnloadColumn(cx, cz);
    }

    /// <summary>Makes the entity active within a player's simulation range and inactive beyond it; a change reaches the entity.</summary>
    public void UpdateState(Entity e)
    {
        var before = e.State;
        var now = InSimulationRange(e) ? EnumEntityState.Active : EnumEntityState.Inactive;
        if (now == before) return;
        e.State = now;
        e.OnStateChanged(before);
    }
}
