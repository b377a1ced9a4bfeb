/*
 * Stand-in for the game's chunk columns: a column is loaded while it is kept loaded, asked for,
 * near a player or holding what the unloader has yet to write down, and loading one runs the
 * caller's OnLoaded. A chunk lists the loaded entities standing in it; an unloaded column keeps
 * its entities as data and makes them anew when it loads. Force-loaded columns (KeepLoaded)
 * refuse to unload until released. Columns far from every player unload, and load again when a
 * player comes near (see Simulation.cs).
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public partial interface IWorldChunk
    {
        Entity[] Entities { get; }
    }

    public partial interface IWorldAccessor
    {
        Dictionary<long, Entity> LoadedEntities { get; }
    }

    public partial interface IBlockAccessor
    {
        /// <summary>Null while the chunk's column is unloaded.</summary>
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }
}

namespace Vintagestory.API.Server
{
    public class ChunkLoadOptions
    {
        public bool KeepLoaded;
        public Action OnLoaded;
    }

    public partial interface IWorldManagerAPI
    {
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null);
        void LoadChunkColumn(int chunkX, int chunkZ, bool keepLoaded = false);
        void UnloadChunkColumn(int chunkX, int chunkZ);
        long MapChunkIndex2D(int chunkX, int chunkZ);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IWorldChunk GetChunk(BlockPos pos);
    }
}

namespace Vintagestory.StandIn
{
    /// <summary>A 32-block cube of a loaded column.</summary>
    public class WorldChunk : IWorldChunk
    {
        readonly World world;
        readonly int cx, cy, cz;

        public WorldChunk(World world, int cx, int cy, int cz) { this.world = world; this.cx = cx; this.cy = cy; this.cz = cz; }

        public Entity[] Entities => world.LoadedEntities.Values.Where(e =>
            (int)Math.Floor(e.Pos.X / GlobalConstants.ChunkSize) == cx && (int)Math.Floor(e.Pos.Y / GlobalConstants.ChunkSize) == cy
            && (int)Math.Floor(e.Pos.Z / GlobalConstants.ChunkSize) == cz).ToArray();
    }

    public partial class World
    {
        public readonly HashSet<long> UnloadedColumns = new();
        public readonly HashSet<long> ForceLoaded = new();

        public static long Index2D(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        /// <summary>Columns loaded on request (LoadChunkColumn), with when; the unloader leaves them to the asker for a while.</summary>
        public readonly Dictionary<long, long> Requested = new();

        /// <summary>
        /// On the server a column is loaded while it is kept loaded, asked for, within a player's
        /// view, or still holds what the unloader has yet to write down; a column far off that
        /// nothing ever touched was never loaded. A client sees what the server has.
        /// </summary>
        public bool IsLoaded(int cx, int cz)
        {
            long i = Index2D(cx, cz);
            if (UnloadedColumns.Contains(i)) return false;
            return Side == EnumAppSide.Client || ForceLoaded.Contains(i) || Requested.ContainsKey(i) || InPlayerView(cx, cz) || Holds(cx, cz);
        }

        public IWorldChunk ChunkAt(int cx, int cy, int cz) => IsLoaded(cx, cz) ? new WorldChunk(this, cx, cy, cz) : null;

        public IWorldChunk GetChunkAtBlockPos(BlockPos pos)
            => ChunkAt(Floor(pos.X), Floor(pos.Y), Floor(pos.Z));

        static int Floor(int v) => (int)Math.Floor(v / (double)GlobalConstants.ChunkSize);

        /// <summary>Entities of unloaded columns, kept as the game keeps them in the column's data until it loads again.</summary>
        readonly Dictionary<long, List<Newtonsoft.Json.Linq.JObject>> stored = new();

        /// <summary>Each entity standing in the column leaves the world as unloaded and is kept for its reload.</summary>
        public void UnloadEntitiesOf(int cx, int cz)
        {
            var gone = LoadedEntities.Values.Where(e => Floor((int)Math.Floor(e.Pos.X)) == cx && Floor((int)Math.Floor(e.Pos.Z)) == cz).ToList();
            foreach (var e in gone)
            {
                e.State = EnumEntityState.Despawned;
                e.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Unload });
                LoadedEntities.Remove(e.EntityId);
            }
            if (gone.Count > 0) stored[Index2D(cx, cz)] = gone.Select(WorldStore.EntityToJson).Where(j => j != null).ToList();
        }

        /// <summary>The column's kept entities come back as new entities made from what was kept, as from the save.</summary>
        public void LoadEntitiesOf(int cx, int cz)
        {
            if (!stored.Remove(Index2D(cx, cz), out var back)) return;
            foreach (var j in back) WorldStore.EntityFromJson(this, j);
        }

        /// <summary>The column's block entities start again, as the game makes them anew when a column loads.</summary>
        public void InitBlockEntitiesOf(int cx, int cz)
        {
            foreach (var be in blockEntities.Values.Where(b => Floor(b.Pos.X) == cx && Floor(b.Pos.Z) == cz).ToList()) be.Initialize(Api);
        }

        /// <summary>Lets a kept-loaded column unload again (the game's own name for it); out of every player's view it unloads.</summary>
        public void RemoveChunkColumnFromForceLoadedList(long index2d)
        {
            ForceLoaded.Remove(index2d);
            int cx = (int)(index2d >> 32), cz = (int)(uint)index2d;
            if (!InPlayerView(cx, cz)) UnloadColumn(cx, cz);
        }

        /// <summary>A column is asked for: an unloaded one loads, its kept entities come back and its block entities start again.</summary>
        public void LoadColumn(int cx, int cz)
        {
            Requested[Index2D(cx, cz)] = ElapsedMilliseconds;
            if (UnloadedColumns.Remove(Index2D(cx, cz))) { LoadEntitiesOf(cx, cz); InitBlockEntitiesOf(cx, cz); }
        }

        /// <summary>Unloads the column unless it is kept loaded: its entities leave the world as unloaded, then its chunks go.</summary>
        public void UnloadColumn(int cx, int cz)
        {
            long i = Index2D(cx, cz);
            if (ForceLoaded.Contains(i) || UnloadedColumns.Contains(i)) return;
            UnloadEntitiesOf(cx, cz);
            UnloadedColumns.Add(i);
            Requested.Remove(i);
        }
    }

    public partial class ServerApi
    {
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null)
        {
            HostWorld.LoadColumn(chunkX, chunkZ);
            if (options?.KeepLoaded == true) HostWorld.ForceLoaded.Add(Vintagestory.StandIn.World.Index2D(chunkX, chunkZ));
            options?.OnLoaded?.Invoke();
        }

        public void LoadChunkColumn(int chunkX, int chunkZ, bool keepLoaded = false)
            => LoadChunkColumnPriority(chunkX, chunkZ, new ChunkLoadOptions { KeepLoaded = keepLoaded });

        /// <summary>Unloads the column unless it is kept loaded; its entities leave the world as unloaded.</summary>
        public void UnloadChunkColumn(int chunkX, int chunkZ) => HostWorld.UnloadColumn(chunkX, chunkZ);

        public long MapChunkIndex2D(int chunkX, int chunkZ) => Vintagestory.StandIn.World.Index2D(chunkX, chunkZ);
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => HostWorld.ChunkAt(chunkX, chunkY, chunkZ);
        public IWorldChunk GetChunk(BlockPos pos) => HostWorld.GetChunkAtBlockPos(pos);
    }
}
