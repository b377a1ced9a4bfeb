/*
 * Stand-in for the game's Vintagestory.API.Datastructures: JsonObject, a read view over a
 * Newtonsoft token where a missing key reads as an empty object with defaults.
 */
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

public partial class JsonObject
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

/// <summary>A value kept in an attribute tree.</summary>
public interface IAttribute { }

/// <summary>Named values of any kind, nested trees included.</summary>
public partial interface ITreeAttribute : IAttribute
{
    object this[string key] { get; set; }
    bool HasAttribute(string key);
    void RemoveAttribute(string key);
    string GetString(string key, string defaultValue = null);
    void SetString(string key, string value);
    int GetInt(string key, int defaultValue = 0);
    void SetInt(string key, int value);
    long GetLong(string key, long defaultValue = 0);
    void SetLong(string key, long value);
    double GetDouble(string key, double defaultValue = 0);
    void SetDouble(string key, double value);
    float GetFloat(string key, float defaultValue = 0);
    void SetFloat(string key, float value);
    bool GetBool(string key, bool defaultValue = false);
    void SetBool(string key, bool value);
    ITreeAttribute GetTreeAttribute(string key);
    ITreeAttribute GetOrAddTreeAttribute(string key);
    ITreeAttribute Clone();
}

public partial class TreeAttribute : ITreeAttribute
{
    /// <summary>
    /// Values are kept here as plain objects, where the game's TreeAttribute stores each as an
    /// IAttribute wrapper such as IntAttribute or FloatAttribute. The indexer likewise takes and
    /// gives object here, not IAttribute.
    /// </summary>
    protected readonly Dictionary<string, object> values = new();

    public object this[string key]
    {
        get => values.TryGetValue(key, out var v) ? v : null;
        set { values[key] = value; Changed(key); }
    }

    /// <summary>Called after a value changed; watched trees pass it on.</summary>
    protected virtual void Changed(string key) { }

    public bool HasAttribute(string key) => values.ContainsKey(key);
    public void RemoveAttribute(string key) { if (values.Remove(key)) Changed(key); }

    T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

    public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
    public void SetString(string key, string value) => this[key] = value;
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public void SetInt(string key, int value) => this[key] = value;
    public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
    public void SetLong(string key, long value) => this[key] = value;
    public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
    public void SetDouble(string key, double value) => this[key] = value;
    public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
    public void SetFloat(string key, float value) => this[key] = value;
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => this[key] = value;
    public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);

    public ITreeAttribute GetOrAddTreeAttribute(string key)
    {
        var t = GetTreeAttribute(key);
        if (t == null) this[key] = t = new TreeAttribute();
        return t;
    }

    /// <summary>A deep copy: nested trees are cloned too.</summary>
    public ITreeAttribute Clone()
    {
        var c = new TreeAttribute();
        foreach (var kv in values) c.values[kv.Key] = kv.Value is ITreeAttribute t ? t.Clone() : kv.Value;
        return c;
    }
}

/// <summary>A tree whose changes are marked dirty for sending, and reported to listeners by path.</summary>
public partial class SyncedTreeAttribute : TreeAttribute
{
    readonly List<(string path, Action action)> listeners = new();
    public readonly HashSet<string> DirtyPaths = new();

    public void RegisterModifiedListener(string path, Action listener) => listeners.Add((path, listener));

    public void MarkPathDirty(string path)
    {
        DirtyPaths.Add(path);
        foreach (var (p, a) in listeners.ToList()) if (p == path) a();
    }

    protected override void Changed(string key) => MarkPathDirty(key);
}
