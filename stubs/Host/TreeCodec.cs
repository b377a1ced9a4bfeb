/*
 * Part of the stand-in for the Vintage Story game: writes an attribute tree as JSON and reads it
 * back, each value tagged with its type ({"t":"int","v":5}) so it comes back as the same type.
 * Item stacks keep their collectible's class and code and are resolved through the world on load.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.StandIn
{
    /// <summary>Attribute trees to JSON and back, keeping each value's type.</summary>
    public static class TreeCodec
    {
        /// <summary>Every value of the tree, tagged with its type; nested trees and stacks recurse.</summary>
        public static JObject ToJson(ITreeAttribute tree)
        {
            var json = new JObject();
            foreach (var (key, value) in ((TreeAttribute)tree).Entries)
                json[key] = Encode(key, value);
            return json;
        }

        /// <summary>A new tree holding the saved values.</summary>
        public static TreeAttribute FromJson(JObject json, IWorldAccessor resolver)
        {
            var tree = new TreeAttribute();
            Fill(tree, json, resolver);
            return tree;
        }

        /// <summary>Sets each saved value into an existing tree (a watched tree stays the same instance).</summary>
        public static void Fill(ITreeAttribute into, JObject json, IWorldAccessor resolver)
        {
            foreach (var (key, token) in json)
            {
                var value = Decode((JObject)token, resolver);
                if (value != null || (string)token["t"] == "null") into[key] = value;
            }
        }

        static JObject Encode(string key, object value) => value switch
        {
            null => new JObject { ["t"] = "null" },
            string s => Tagged("string", s),
            int i => Tagged("int", i),
            long l => Tagged("long", l),
            double d => Tagged("double", d),
            float f => Tagged("float", f),
            bool b => Tagged("bool", b),
            ITreeAttribute t => Tagged("tree", ToJson(t)),
            ItemStack st => Tagged("stack", StackToJson(st)),
            IntArrayAttribute a => Tagged("intarray", new JArray(a.value ?? Array.Empty<int>())),
            _ => throw new NotSupportedException($"Tree value '{key}' of type {value.GetType().Name} cannot be saved")
        };

        static JObject Tagged(string type, JToken value) => new() { ["t"] = type, ["v"] = value };

        /// <summary>Null for a stack whose block or item is no longer known (the world logs it).</summary>
        static object Decode(JObject tagged, IWorldAccessor resolver)
        {
            var v = tagged["v"];
            return (string)tagged["t"] switch
            {
                "null" => null,
                "string" => (string)v,
                "int" => (int)v,
                "long" => (long)v,
                "double" => (double)v,
                "float" => (float)v,
                "bool" => (bool)v,
                "tree" => FromJson((JObject)v, resolver),
                "stack" => StackFromJson((JObject)v, resolver),
                "intarray" => new IntArrayAttribute(v.ToObject<int[]>()),
                var t => throw new NotSupportedException($"Unknown tree value type '{t}'")
            };
        }

        /// <summary>The stack as its collectible's class and code, its size and its own attributes.</summary>
        public static JObject StackToJson(ItemStack stack) => new()
        {
            ["class"] = stack.Collectible is Block ? nameof(EnumItemClass.Block) : nameof(EnumItemClass.Item),
            ["code"] = stack.Collectible.Code.ToString(),
            ["size"] = stack.StackSize,
            ["attributes"] = ToJson(stack.Attributes)
        };

        /// <summary>The stack with its block or item looked up by code; null when the world has none by that code.</summary>
        public static ItemStack StackFromJson(JObject json, IWorldAccessor resolver)
        {
            var code = new AssetLocation((string)json["code"]);
            CollectibleObject collectible = (string)json["class"] == nameof(EnumItemClass.Block) ? resolver.GetBlock(code) : resolver.GetItem(code);
            if (collectible == null)
            {
                resolver.Logger.Warning("Saved stack of {0} {1} dropped: no such {0} is registered", (string)json["class"], code);
                return null;
            }
            return new ItemStack(collectible, (int)json["size"]) { Attributes = FromJson((JObject)json["attributes"], resolver) };
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class TreeAttribute
    {
        /// <summary>The keys and values as kept, for saving.</summary>
        internal IEnumerable<KeyValuePair<string, object>> Entries => values;
    }
}
