// Stand-in for the host game's API, written from the parts' calls.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    /// <summary>A read view of a JSON token; a missing key gives an empty view whose getters return their defaults.</summary>
    public class JsonObject
    {
        public JToken Token { get; }

        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new((Token as JObject)?[key]);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;

        public string AsString(string defaultValue = null) => Exists ? Token.ToString() : defaultValue;
        /// <summary>The value as an int; a value that is not a number gives the default.</summary>
        public int AsInt(int defaultValue = 0) => Exists && Token.Type is JTokenType.Integer or JTokenType.Float ? Token.Value<int>() : defaultValue;
        public float AsFloat(float defaultValue = 0) => Exists ? Token.Value<float>() : defaultValue;
        public double AsDouble(double defaultValue = 0) => Exists ? Token.Value<double>() : defaultValue;
        public bool KeyExists(string key) => Token is JObject obj && obj.ContainsKey(key);
        public bool IsTrue(string attrName) => this[attrName].AsBool();
        public bool AsBool(bool defaultValue = false) => Exists ? Token.Value<bool>() : defaultValue;
        public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;
        public JsonObject[] AsArray() => Token is JArray array ? array.Select(t => new JsonObject(t)).ToArray() : null;
        public override string ToString() => Token?.ToString();
    }
}
