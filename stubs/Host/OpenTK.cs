/*
 * Stand-in for OpenTK.Mathematics as the game ships it: the two vector structs the UI uses.
 */
namespace OpenTK.Mathematics;

public struct Vector2
{
    public float X, Y;

    public Vector2(float x, float y) { X = x; Y = y; }
}

public struct Vector4
{
    public float X, Y, Z, W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}
