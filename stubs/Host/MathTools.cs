/*
 * Stand-in for the game's Vintagestory.API.MathTools: block positions, vectors and collision
 * boxes, with the plain arithmetic the mod calls.
 */
namespace Vintagestory.API.MathTools;

/// <summary>A whole-block position in one dimension of the world.</summary>
public partial class BlockPos : IEquatable<BlockPos>
{
    public int X, Y, Z;
    public int dimension;

    public BlockPos() { }
    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
    public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

    public BlockPos Copy() => new(X, Y, Z, dimension);
    public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz, dimension);
    public BlockPos UpCopy(int n = 1) => AddCopy(0, n, 0);
    public BlockPos DownCopy(int n = 1) => AddCopy(0, -n, 0);
    public BlockPos Up(int n = 1) { Y += n; return this; }
    public BlockPos Down(int n = 1) { Y -= n; return this; }
    public BlockPos NorthCopy(int n = 1) => AddCopy(0, 0, -n);
    public Vec3d ToVec3d() => new(X, Y, Z);
    public double DistanceSqTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);

    public bool Equals(BlockPos o) => o is not null && o.X == X && o.Y == Y && o.Z == Z && o.dimension == dimension;
    public override bool Equals(object o) => o is BlockPos p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => $"{X}, {Y}, {Z}" + (dimension != 0 ? $" : {dimension}" : "");
}

/// <summary>A point or direction in double precision.</summary>
public partial class Vec3d
{
    public double X, Y, Z;

    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public Vec3d Clone() => new(X, Y, Z);
    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    public Vec3d Set(Vec3d o) => Set(o.X, o.Y, o.Z);
    public Vec3d Add(double dx, double dy, double dz) { X += dx; Y += dy; Z += dz; return this; }
    public Vec3d Add(Vec3d o) => Add(o.X, o.Y, o.Z);
    public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
    public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(Vec3d o) => Math.Sqrt(SquareDistanceTo(o));

    /// <summary>Scales to length 1; a zero vector stays zero.</summary>
    public Vec3d Normalize()
    {
        double l = Length();
        if (l > 0) { X /= l; Y /= l; Z /= l; }
        return this;
    }

    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator *(Vec3d a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public Vec3d AddCopy(double dx, double dy, double dz) => new(X + dx, Y + dy, Z + dz);
    public double SquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
    public double HorizontalSquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Z - o.Z) * (Z - o.Z);
    public override string ToString() => $"x={X}, y={Y}, z={Z}";
}

/// <summary>A box inside one block cell, in block units.</summary>
public partial class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidf() { }
    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
    }

    public Cuboidf Clone() => new(X1, Y1, Z1, X2, Y2, Z2);
    public Cuboidd ToDouble() => new(X1, Y1, Z1, X2, Y2, Z2);
}

public class Cuboidd
{
    public double X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
    }

    /// <summary>Moves the box in place.</summary>
    public Cuboidd Translate(double dx, double dy, double dz)
    {
        X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz;
        return this;
    }

    /// <summary>The distance from the point to the nearest point of the box; 0 inside it.</summary>
    public double ShortestDistanceFrom(Vec3d p)
    {
        double dx = Math.Max(0, Math.Max(X1 - p.X, p.X - X2)), dy = Math.Max(0, Math.Max(Y1 - p.Y, p.Y - Y2)), dz = Math.Max(0, Math.Max(Z1 - p.Z, p.Z - Z2));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

public static class GameMath
{
    public const float PI = (float)Math.PI;
    public const float TWOPI = (float)(Math.PI * 2);
    public const float DEG2RAD = (float)Math.PI / 180;

    /// <summary>The remainder that is never negative.</summary>
    public static int Mod(int k, int n) => ((k % n) + n) % n;
    public static float Mod(float k, float n) => ((k % n) + n) % n;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    /// <summary>The signed shortest turn from one angle to another, in radians.</summary>
    public static float AngleRadDistance(float start, float end) => Mod(end - start + PI, TWOPI) - PI;

    /// <summary>Rounds up with the probability of the fraction.</summary>
    public static int RoundRandom(Random rand, float value) => (int)value + (rand.NextDouble() < value - (int)value ? 1 : 0);
}
