/*
 * Stand-in for the game's SerializerUtil (Vintagestory.API.Util): protobuf-net bytes of a value.
 */
namespace Vintagestory.API.Util;

public static class SerializerUtil
{
    public static byte[] Serialize<T>(T data)
    {
        using var ms = new MemoryStream();
        ProtoBuf.Serializer.Serialize(ms, data);
        return ms.ToArray();
    }
}
