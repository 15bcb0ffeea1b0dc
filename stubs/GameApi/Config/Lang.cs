// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Config
{
    /// <summary>Translations from the mods' lang/en.json files, keyed "domain:key".</summary>
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new();

        public static string CurrentLocale = "en";
        private static readonly TranslationService Service = new();

        public static bool HasTranslation(string key) => Find(key) != null;
        public static bool HasTranslation(string key, bool findWildcarded, bool logErrors = true) => Service.HasTranslation(key, findWildcarded, logErrors);
        /// <summary>Only English is loaded: every language code gets the English text.</summary>
        public static string GetWithFallback(string key, string fallbackKey, params object[] args) => HasTranslation(key) ? Get(key, args) : Get(fallbackKey, args);
        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);

        private static string Find(string key)
        {
            if (Entries.TryGetValue(key, out string text)) return text;
            if (!key.Contains(':') && Entries.TryGetValue("game:" + key, out text)) return text;
            return null;
        }

        /// <summary>The text for the key with its {0} placeholders filled, or the key itself when there is none.</summary>
        public static string Get(string key, params object[] args)
        {
            string text = Find(key) ?? key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>The lookup behind Lang: whether a key has a text.</summary>
    public class TranslationService
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool HasTranslation(string key, bool findWildcarded) => Lang.HasTranslation(key);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool HasTranslation(string key, bool findWildcarded, bool logErrors) => HasTranslation(key, findWildcarded);
    }
}
