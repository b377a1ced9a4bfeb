/*
 * Stand-in for the game's own content mod (Vintagestory.GameContent): doors, as a behaviour on a
 * block entity and as legacy door blocks whose state is a code variant, and block reinforcement.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>The block side of a door: whether a hand may open it.</summary>
public class BlockBehaviorDoor
{
    public bool handopenable = true;

    /// <summary>The door behaviour of the block entity at pos, if any.</summary>
    public static BEBehaviorDoor getDoorAt(IWorldAccessor world, BlockPos pos)
        => world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDoor>();
}

/// <summary>A door's state, kept on its block entity.</summary>
public class BEBehaviorDoor : BlockEntityBehavior
{
    public BlockBehaviorDoor doorBh = new();
    public string StoryLockedCode;
    public bool Opened;

    public BEBehaviorDoor(BlockEntity be) : base(be) { }

    public void ToggleDoorState(IPlayer byPlayer, bool opened) { Opened = opened; }
}

/// <summary>A door block of the older kind: opened and closed are two block variants.</summary>
public class BlockBaseDoor : Block
{
    public bool IsOpened() => Variant["state"] == "opened";

    /// <summary>Swaps the block and its other half (up or down) for their other state.</summary>
    protected void Open(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        string state = IsOpened() ? "closed" : "opened";
        world.BlockAccessor.SetBlock(world.GetBlock(CodeWithVariant("state", state)).Id, pos);
        var other = Variant["part"] == "up" ? pos.DownCopy() : pos.UpCopy();
        if (world.BlockAccessor.GetBlock(other) is BlockBaseDoor half && half.FirstCodePart() == FirstCodePart())
            world.BlockAccessor.SetBlock(world.GetBlock(half.CodeWithVariant("state", state)).Id, other);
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

/// <summary>Reinforcement per block, kept per chunk by the block's index inside its chunk.</summary>
public class ModSystemBlockReinforcement : ModSystem
{
    const int Size = 32;
    readonly Dictionary<(int, int, int, int), Dictionary<int, BlockReinforcement>> byChunk = new();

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
