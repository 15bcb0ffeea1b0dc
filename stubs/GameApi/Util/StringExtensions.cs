// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Util
{
    public static class StringExtensions
    {
        public static bool EndsWithOrdinal(this string s, string value) => s.EndsWith(value, StringComparison.Ordinal);
        public static bool StartsWithOrdinal(this string s, string value) => s.StartsWith(value, StringComparison.Ordinal);
    }
}
