/*
 * Stand-in for the game's BlockFacing (Vintagestory.API.MathTools): the six faces of a block cell,
 * each with its code, its step to the neighbouring cell and its opposite.
 */
namespace Vintagestory.API.MathTools;

public partial class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", 0, 0, -1, 1);
    public static readonly BlockFacing EAST = new("east", 1, 0, 0, 0);
    public static readonly BlockFacing SOUTH = new("south", 0, 0, 1, 3);
    public static readonly BlockFacing WEST = new("west", -1, 0, 0, 2);
    public static readonly BlockFacing UP = new("up", 0, 1, 0, -1);
    public static readonly BlockFacing DOWN = new("down", 0, -1, 0, -1);

    static readonly BlockFacing[] all = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
    public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
    /// <summary>The horizontal faces by angle: 0° east, 90° north, 180° west, 270° south.</summary>
    public static readonly BlockFacing[] HORIZONTALS_ANGLEORDER = { EAST, NORTH, WEST, SOUTH };

    public readonly string Code;
    /// <summary>Index in HORIZONTALS_ANGLEORDER; -1 for up and down.</summary>
    public readonly int HorizontalAngleIndex;
    internal readonly int dx, dy, dz;

    BlockFacing(string code, int dx, int dy, int dz, int horizontalAngleIndex)
    {
        Code = code; this.dx = dx; this.dy = dy; this.dz = dz; HorizontalAngleIndex = horizontalAngleIndex;
    }

    public BlockFacing Opposite => all.First(f => f.dx == -dx && f.dy == -dy && f.dz == -dz);

    /// <summary>The face with that code, ignoring case; null for an unknown or null code.</summary>
    public static BlockFacing FromCode(string code) => all.FirstOrDefault(f => string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Code;
}
