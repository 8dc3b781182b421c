// Stand-in for the outside single-file SimpleJSON library (no registry serves it). It holds only
// the members CYEULA calls, and parses and writes real JSON on System.Text.Json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => JSONNode.wrap(JsonNode.Parse(text));
    }

    public class JSONNode
    {
        internal JsonNode node;

        internal static JSONNode wrap(JsonNode n) => n switch
        {
            null => null,
            JsonObject o => new JSONObject { node = o },
            _ => new JSONNode { node = n },
        };

        /// <summary>The value under key of an object, or null when there is none.</summary>
        public JSONNode this[string key]
        {
            get => node is JsonObject o && o.TryGetPropertyValue(key, out var v) ? wrap(v) : null;
            set => ((JsonObject)node)[key] = value?.node?.DeepClone();
        }

        public bool IsBoolean => node is JsonValue v && (v.GetValueKind() is JsonValueKind.True or JsonValueKind.False);
        public bool AsBool => IsBoolean && node.GetValue<bool>();

        public static implicit operator JSONNode(bool b) => new JSONNode { node = JsonValue.Create(b) };

        public override string ToString() => node?.ToJsonString() ?? "null";
    }

    public class JSONObject : JSONNode
    {
        public JSONObject() { node = new JsonObject(); }
    }
}
