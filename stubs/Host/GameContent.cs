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
    public bool IsOpened() => Code.Path.EndsWith("-opened");

    /// <summary>Swaps the block for its other variant.</summary>
    protected void Open(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        var other = Code.Path[..^7] + (IsOpened() ? "-closed" : "-opened");
        world.BlockAccessor.SetBlock(world.GetBlock(new AssetLocation(Code.Domain, other)).Id, pos);
    }
}

public class BlockReinforcement
{
    public int Strength;
    public string PlayerUID;
    public int GroupUid;
    public bool Locked;
}

/// <summary>Reinforcement per block position.</summary>
public class ModSystemBlockReinforcement : ModSystem
{
    public readonly Dictionary<BlockPos, BlockReinforcement> ByPos = new();

    public BlockReinforcement GetReinforcment(BlockPos pos) => ByPos.TryGetValue(pos, out var r) ? r : null;
}
