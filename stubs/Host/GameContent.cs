/*
 * Stand-in for the game's own content mod (Vintagestory.GameContent): doors, as a block behaviour
 * with a behaviour on its block entity (opened by hand or not, paired with the door beside) and as
 * legacy door blocks whose state is a code variant, and block reinforcement, kept in the save
 * game.
 */
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent;

/// <summary>
/// The block side of a door ("Door" in a block type's behaviors): whether a hand may open it and
/// the sounds it makes, from the block's attributes. A placed door takes the facing the player
/// looks in.
/// </summary>
public class BlockBehaviorDoor : BlockBehavior
{
    public bool handopenable = true;
    public AssetLocation OpenSound, CloseSound;

    public BlockBehaviorDoor(Block block) : base(block) { }

    public override void Initialize(JsonObject properties)
    {
        handopenable = block.Attributes["handopenable"].AsBool(true);
        OpenSound = CloseSound = AssetLocation.Create(block.Attributes["triggerSound"].AsString("sounds/block/door"), block.Code.Domain);
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        world.BlockAccessor.SetBlock(block.Id, blockSel.Position);
        getDoorAt(world, blockSel.Position)?.OnBlockPlaced(byItemStack, byPlayer, blockSel);
        return true;
    }

    /// <summary>The door behaviour of the block entity at pos, if any.</summary>
    public static BEBehaviorDoor getDoorAt(IWorldAccessor world, BlockPos pos)
        => world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDoor>();
}

/// <summary>
/// A door's state, kept on its block entity ("Door" in the type's entityBehaviors): open or shut,
/// its facing, and the door beside it that makes a pair with it and swings with it.
/// </summary>
public class BEBehaviorDoor : BlockEntityBehavior
{
    public BlockBehaviorDoor doorBh;
    public string StoryLockedCode;
    public bool Opened;
    /// <summary>The way the door faces, a quarter turn per step: 0 east, π/2 north, π west, 3π/2 south.</summary>
    public float RotateYRad;
    bool leftPaired, rightPaired;

    public BEBehaviorDoor(BlockEntity be) : base(be) { }

    BlockFacing Facing => BlockFacing.HORIZONTALS_ANGLEORDER[(int)Math.Round(RotateYRad / (Math.PI / 2)) & 3];

    /// <summary>The door in the cell to the left (or right) of this one, looking the way it faces.</summary>
    BEBehaviorDoor Beside(bool left)
    {
        var f = Facing;
        return BlockBehaviorDoor.getDoorAt(Api.World, left ? Pos.AddCopy(f.dz, 0, -f.dx) : Pos.AddCopy(-f.dz, 0, f.dx));
    }

    public BEBehaviorDoor LeftDoor => leftPaired ? Beside(true) : null;
    public BEBehaviorDoor RightDoor => rightPaired ? Beside(false) : null;

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        doorBh = Block.BlockBehaviors.OfType<BlockBehaviorDoor>().FirstOrDefault();
    }

    /// <summary>Faces the way the player looks; a lone door beside it facing the same way becomes its pair.</summary>
    public void OnBlockPlaced(ItemStack byItemStack, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (byPlayer?.Entity is { } e)
        {
            double dx = Pos.X + 0.5 - e.Pos.X, dz = Pos.Z + 0.5 - e.Pos.Z;
            var f = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST) : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            RotateYRad = f.HorizontalAngleIndex * (float)(Math.PI / 2);
        }
        if (Beside(true) is { LeftDoor: null, RightDoor: null } l && l.RotateYRad == RotateYRad) leftPaired = l.rightPaired = true;
        else if (Beside(false) is { LeftDoor: null, RightDoor: null } r && r.RotateYRad == RotateYRad) rightPaired = r.leftPaired = true;
    }

    /// <summary>Opens or shuts the door and its pair; the server plays the door's sound.</summary>
    public void ToggleDoorState(IPlayer byPlayer, bool opened)
    {
        Opened = opened;
        Blockentity.MarkDirty(true);
        if ((LeftDoor ?? RightDoor) is { } pair)
        {
            pair.Opened = opened;
            pair.Blockentity.MarkDirty(true);
        }
        if (Api.Side == EnumAppSide.Server) Api.World.PlaySoundAt(opened ? doorBh.OpenSound : doorBh.CloseSound, Pos, 0, byPlayer);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetBool("opened", Opened);
        tree.SetFloat("rotateYRad", RotateYRad);
        tree.SetBool("leftPaired", leftPaired);
        tree.SetBool("rightPaired", rightPaired);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        Opened = tree.GetBool("opened");
        RotateYRad = tree.GetFloat("rotateYRad");
        leftPaired = tree.GetBool("leftPaired");
        rightPaired = tree.GetBool("rightPaired");
    }
}

/// <summary>A door block of the older kind: opened and closed are two block variants.</summary>
public class BlockBaseDoor : Block
{
    public bool IsOpened() => Variant["state"] == "opened";

    /// <summary>Swaps the block for its other variant, and the door's other half (up or down) with it.</summary>
    protected void Open(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        world.BlockAccessor.SetBlock(world.GetBlock(CodeWithVariant("state", IsOpened() ? "closed" : "opened")).Id, pos);
        if (Variant["part"] is not { } part) return;
        var other = part == "down" ? pos.UpCopy() : pos.DownCopy();
        if (world.BlockAccessor.GetBlock(other) is BlockBaseDoor half && half.Variant["part"] != part && half.IsOpened() == IsOpened())
            world.BlockAccessor.SetBlock(world.GetBlock(half.CodeWithVariant("state", IsOpened() ? "closed" : "opened")).Id, other);
    }
}

public class BlockReinforcement
{
    public int Strength;
    public string PlayerUID;
    public int GroupUid;
    public bool Locked;
    public string LockedByItemCode;
}

/// <summary>
/// Reinforcement per block, kept per chunk by the block's index inside its chunk, and in the
/// save game (the game keeps it in the chunk's mod data) from one run to the next.
/// </summary>
public class ModSystemBlockReinforcement : ModSystem
{
    const int Size = 32;
    const string SaveKey = "standin-blockreinforcements";
    readonly Dictionary<(int, int, int, int), Dictionary<int, BlockReinforcement>> byChunk = new();
    ICoreAPI api;

    /// <summary>On the server, reads what was saved and saves with the world.</summary>
    public override void Start(ICoreAPI api)
    {
        this.api = api;
        if (api is not ICoreServerAPI sapi) return;
        if (sapi.WorldManager.SaveGame.GetData(SaveKey) is { } raw)
            foreach (var (chunk, d) in JsonConvert.DeserializeObject<Dictionary<string, Dictionary<int, BlockReinforcement>>>(Encoding.UTF8.GetString(raw)))
            {
                var c = chunk.Split(',').Select(int.Parse).ToArray();
                byChunk[(c[0], c[1], c[2], c[3])] = d;
            }
        sapi.Event.GameWorldSave += () => sapi.WorldManager.SaveGame.StoreData(SaveKey, Encoding.UTF8.GetBytes(
            JsonConvert.SerializeObject(byChunk.Where(kv => kv.Value.Count > 0).ToDictionary(kv => $"{kv.Key.Item1},{kv.Key.Item2},{kv.Key.Item3},{kv.Key.Item4}", kv => kv.Value))));
    }

    /// <summary>
    /// Reinforces an unreinforced block for the player, or for one of the player's groups when
    /// forGroupUid is set; false on the client or where a reinforcement is already.
    /// </summary>
    public bool StrengthenBlock(BlockPos pos, IPlayer byPlayer, int strength, int forGroupUid = 0)
    {
        if (api.Side == EnumAppSide.Client || GetReinforcment(pos) is { Strength: > 0 }) return false;
        var d = getOrCreateReinforcmentsAt(pos);
        d[toLocalIndex(pos)] = new BlockReinforcement { PlayerUID = byPlayer.PlayerUID, GroupUid = forGroupUid, Strength = strength };
        SaveReinforcments(d, pos);
        return true;
    }

    /// <summary>Locks a reinforced block with the item (a padlock); only its reinforcer or a member of its group may.</summary>
    public bool TryLock(BlockPos pos, IPlayer byPlayer, string itemCode)
    {
        var r = GetReinforcment(pos);
        if (r == null || r.Locked || (r.PlayerUID != byPlayer.PlayerUID && (r.GroupUid == 0 || (byPlayer as IServerPlayer)?.GetGroup(r.GroupUid) == null))) return false;
        r.Locked = true;
        r.LockedByItemCode = itemCode;
        SaveReinforcments(getOrCreateReinforcmentsAt(pos), pos);
        return true;
    }

    static (int, int, int, int) ChunkOf(BlockPos pos)
        => ((int)Math.Floor(pos.X / (double)Size), (int)Math.Floor(pos.Y / (double)Size), (int)Math.Floor(pos.Z / (double)Size), pos.dimension);

    protected int toLocalIndex(BlockPos pos)
    {
        int x = pos.X - (int)Math.Floor(pos.X / (double)Size) * Size, y = pos.Y - (int)Math.Floor(pos.Y / (double)Size) * Size, z = pos.Z - (int)Math.Floor(pos.Z / (double)Size) * Size;
        return (y * Size + z) * Size + x;
    }

    protected Dictionary<int, BlockReinforcement> getOrCreateReinforcmentsAt(BlockPos pos)
    {
        if (!byChunk.TryGetValue(ChunkOf(pos), out var d)) byChunk[ChunkOf(pos)] = d = new();
        return d;
    }

    protected void SaveReinforcments(Dictionary<int, BlockReinforcement> reinforcements, BlockPos pos) => byChunk[ChunkOf(pos)] = reinforcements;

    public BlockReinforcement GetReinforcment(BlockPos pos)
        => byChunk.TryGetValue(ChunkOf(pos), out var d) && d.TryGetValue(toLocalIndex(pos), out var r) ? r : null;

    public void SetReinforcment(BlockPos pos, BlockReinforcement r) => getOrCreateReinforcmentsAt(pos)[toLocalIndex(pos)] = r;

    public void ClearReinforcement(BlockPos pos)
    {
        if (byChunk.TryGetValue(ChunkOf(pos), out var d)) d.Remove(toLocalIndex(pos));
    }
}
