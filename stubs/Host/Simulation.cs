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

    static int ColumnOf(double v) => (int)Math.Floor(v / GlobalConstants.ChunkSize);

    IEnumerable<EntityPlayer> PlayerEntities => LoadedEntities.Values.OfType<EntityPlayer>();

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
    /// Loads the columns a player came near, and unloads the columns holding entities, block
    /// entities or placed blocks that no player is near, as the game's chunk systems do each tick.
    /// </summary>
    public void LoadAroundPlayers()
    {
        LoadNearPlayers();
        var held = new HashSet<(int, int)>();
        foreach (var e in LoadedEntities.Values) if (e is not EntityPlayer) held.Add((ColumnOf(e.Pos.X), ColumnOf(e.Pos.Z)));
        foreach (var p in blockEntities.Keys.Concat(solid.Keys)) held.Add((ColumnOf(p.X), ColumnOf(p.Z)));
        foreach (var (cx, cz) in held)
            if (!InPlayerView(cx, cz)) UnloadColumn(cx, cz);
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
