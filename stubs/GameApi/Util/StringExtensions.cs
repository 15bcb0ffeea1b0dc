// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Util
{
    public static class StringExtensions
    {
        public static bool EndsWithOrdinal(this string s, string value) => s.EndsWith(value, StringComparison.Ordinal);
        public static bool StartsWithOrdinal(this string s, string value) => s.StartsWith(value, StringComparison.Ordinal);
        public static bool StartsWithFast(this string s, string value) => s.StartsWith(value, StringComparison.Ordinal);
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static int ToInt(this string text, int defaultValue = 0) => int.TryParse(text, out int value) ? value : defaultValue;
    }

    public static class ArrayExtensions
    {
        public static T[] RemoveAt<T>(this T[] array, int index) => array.Where((_, i) => i != index).ToArray();
        public static T[] Append<T>(this T[] array, T value) => array.Concat(new[] { value }).ToArray();
    }
}

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        public static bool Match(Common.AssetLocation pattern, Common.AssetLocation code) => code != null && code.WildCardMatch(pattern);
    }
}
