/*
 * The fixed goal words a subject's modes use: home, stand, patrol and work, as string constants.
 */
namespace PelsaBex;

public delegate Vintagestory.API.MathTools.Cuboidf[] BoxesAt(Vintagestory.API.MathTools.BlockPos p);

/// <summary>Goal words.</summary>
public static class Modes
{
    public const string Home   = "home";
    public const string Stand  = "stand";
    public const string Patrol = "patrol";
    public const string Work   = "work";
}
