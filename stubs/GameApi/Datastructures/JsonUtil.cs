// Stand-in for the host game's API, written from the parts' calls.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public static class JsonUtil
    {
        /// <summary>The token read as T, for assets of the given domain.</summary>
        public static T ToObject<T>(this JToken token, string domain) => token.ToObject<T>();
    }
}
