/*
 * Part of the stand-in for the Vintage Story game: what the game keeps in its chunks, saved to one
 * JSON file and read back after a restart. Blocks are kept by code, block entities by the class
 * they were made from and their saved tree, entities by type code, id, position and their trees.
 * Players' entities are left out; the mod's own data goes through the save game instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn;

/// <summary>Saves a world's blocks, block entities and entities to a file, and loads them into a fresh world.</summary>
public static class WorldStore
{
    /// <summary>Writes every solid and fluid cell, block entity and non-player entity (kept-away ones too).</summary>
    public static void Save(World world, string file)
    {
        var blocks = new JArray(world.Cells().Select(c => new JObject { ["pos"] = PosToJson(c.pos), ["code"] = world.Blocks[c.id].Code.ToString() }));
        var blockEntities = new JArray();
        foreach (var be in world.BlockEntities())
        {
            var className = ClassNameOf(world, be);
            if (className == null)
            {
                world.Logger.Warning("Block entity {0} at {1} not saved: its class is not registered", be.GetType().Name, be.Pos);
                continue;
            }
            var tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            blockEntities.Add(new JObject { ["pos"] = PosToJson(be.Pos), ["class"] = className, ["tree"] = TreeCodec.ToJson(tree) });
        }
        var entities = new JArray(world.LoadedEntities.Values.Select(EntityToJson).Where(j => j != null).Concat(world.StoredEntities()));
        var root = new JObject { ["blocks"] = blocks, ["blockEntities"] = blockEntities, ["entities"] = entities };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        File.WriteAllText(file, root.ToString(Formatting.None));
    }

    /// <summary>
    /// Reads the file into the world, when it exists: blocks first, then block entities (their
    /// behaviours made and their saved tree read before Initialize), then entities (trees and position set before Initialize, then
    /// added to the world and told they were loaded). Unknown codes and classes are logged and skipped.
    /// </summary>
    public static void Load(World world, string file)
    {
        if (!File.Exists(file)) return;
        var root = JObject.Parse(File.ReadAllText(file));

        world.Loading = true;
        foreach (JObject c in root["blocks"])
        {
            var block = world.GetBlock(new AssetLocation((string)c["code"]));
            if (block == null) world.Logger.Warning("Saved block {0} not loaded: no such block", (string)c["code"]);
            else world.SetBlock(block.Id, PosFromJson(c["pos"]));
        }
        world.Loading = false;

        foreach (JObject j in root["blockEntities"])
        {
            if (!world.HostClassRegistry.BlockEntityClasses.TryGetValue((string)j["class"], out var type))
            {
                world.Logger.Warning("Saved block entity {0} not loaded: no such class", (string)j["class"]);
                continue;
            }
            var be = (BlockEntity)Activator.CreateInstance(type);
            be.Pos = PosFromJson(j["pos"]);
            be.Block = world.GetBlock(be.Pos);
            be.CreateBehaviors(be.Block, world);
            be.FromTreeAttributes(TreeCodec.FromJson((JObject)j["tree"], world), world);
            world.SetBlockEntity(be);
            be.Initialize(world.Api);
        }

        foreach (JObject j in root["entities"]) EntityFromJson(world, j);
    }

    /// <summary>
    /// What the game keeps of an entity; null for a player's entity, for one that should despawn
    /// (dead or removed, gone at the next tick) and for what cannot be made again.
    /// </summary>
    public static JObject EntityToJson(Entity e)
    {
        if (e is EntityPlayer || e.ShouldDespawn || e is EntityItem { Itemstack: null } || (e.Code == null && e is not EntityItem)) return null;
        foreach (var b in e.SidedBehaviors) b.ToBytes(false);
        var json = new JObject
        {
            ["id"] = e.EntityId,
            ["x"] = e.Pos.X, ["y"] = e.Pos.Y, ["z"] = e.Pos.Z,
            ["yaw"] = e.Pos.Yaw, ["pitch"] = e.Pos.Pitch, ["dim"] = e.Pos.Dimension,
            ["alive"] = e.Alive,
            ["watched"] = TreeCodec.ToJson(e.WatchedAttributes),
            ["attributes"] = TreeCodec.ToJson(e.Attributes)
        };
        if (e is EntityItem item) json["itemstack"] = TreeCodec.StackToJson(item.Itemstack);
        else json["code"] = e.Code.ToString();
        return json;
    }

    /// <summary>A new entity made from what was kept, put into the world and told it was loaded.</summary>
    public static void EntityFromJson(World world, JObject j)
    {
        long id = (long)j["id"];
        Entity entity;
        EntityProperties type = null;
        if (j.ContainsKey("itemstack"))
        {
            var stack = TreeCodec.StackFromJson((JObject)j["itemstack"], world);
            if (stack == null) return;
            entity = new EntityItem { Itemstack = stack };
        }
        else
        {
            type = world.GetEntityType(new AssetLocation((string)j["code"]));
            if (type == null)
            {
                world.Logger.Warning("Saved entity {0} ({1}) not loaded: no such entity type", id, (string)j["code"]);
                return;
            }
            entity = world.ClassRegistry.CreateEntity(type);
        }
        entity.EntityId = id;
        world.KeepEntityIdsAbove(id);
        entity.World = world;
        entity.Pos.SetPos((double)j["x"], (double)j["y"], (double)j["z"]);
        entity.Pos.Yaw = (float)j["yaw"];
        entity.Pos.Pitch = (float)j["pitch"];
        entity.Pos.Dimension = (int)j["dim"];
        entity.Alive = (bool)j["alive"];
        TreeCodec.Fill(entity.WatchedAttributes, (JObject)j["watched"], world);
        TreeCodec.Fill(entity.Attributes, (JObject)j["attributes"], world);
        if (type != null) entity.Initialize(type, world.Api, 0);
        world.LoadedEntities[id] = entity;
        entity.OnEntityLoaded();
    }

    /// <summary>The block's own EntityClass when it names this type, else the first class registered for it.</summary>
    static string ClassNameOf(World world, BlockEntity be)
    {
        var classes = world.HostClassRegistry.BlockEntityClasses;
        var own = be.Block?.EntityClass;
        if (own != null && classes.TryGetValue(own, out var t) && t == be.GetType()) return own;
        return classes.FirstOrDefault(kv => kv.Value == be.GetType()).Key;
    }

    static JArray PosToJson(BlockPos p) => new(p.X, p.Y, p.Z, p.dimension);

    static BlockPos PosFromJson(JToken p) => new((int)p[0], (int)p[1], (int)p[2], (int)p[3]);
}

public partial class World
{
    /// <summary>Every set cell of both layers with its block id; a cell holding a solid and a fluid is listed twice.</summary>
    internal IEnumerable<(BlockPos pos, int id)> Cells() => solid.Concat(fluid).Select(kv => (kv.Key, kv.Value));

    /// <summary>The block entities by position, as placed.</summary>
    internal IEnumerable<BlockEntity> BlockEntities() => blockEntities.Values;

    /// <summary>The entities an unloaded column keeps until it loads again.</summary>
    internal IEnumerable<JObject> StoredEntities() => stored.Values.SelectMany(list => list);

    /// <summary>Makes later spawns take ids above one that was loaded from a save.</summary>
    internal void KeepEntityIdsAbove(long id) => nextEntityId = Math.Max(nextEntityId, id + 1);
}
