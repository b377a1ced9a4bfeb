/*
 * Stand-in for the game's Vintagestory.API.MathTools.BlockFacing: the six faces of a block, each
 * with its code and the unit step out of that face.
 */
namespace Vintagestory.API.MathTools;

public partial class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1));
    public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0));
    public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1));
    public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0));
    public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0));
    public static readonly BlockFacing DOWN = new("down", new Vec3i(0, -1, 0));

    public readonly string Code;
    /// <summary>The step to the neighbouring cell on this side.</summary>
    public readonly Vec3i Normali;

    BlockFacing(string code, Vec3i normal) { Code = code; Normali = normal; }
}
