/*
 * Stand-in for the game's Vintagestory.API.Datastructures: JsonObject, a read view over a
 * Newtonsoft token where a missing key reads as an empty object with defaults.
 */
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

public class JsonObject
{
    public JToken Token { get; }

    public JsonObject(JToken token) { Token = token; }

    public JsonObject this[string key] => new(Token is JObject o ? o[key] : null);

    public bool Exists => Token != null && Token.Type != JTokenType.Null;

    public string AsString(string defaultValue = null)
        => Token is JValue v && v.Type != JTokenType.Null ? v.ToString() : defaultValue;

    public float AsFloat(float defaultValue = 0)
        => Token is JValue v && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (float)v : defaultValue;

    public JsonObject[] AsArray()
        => Token is JArray a ? a.Select(t => new JsonObject(t)).ToArray() : null;
}
