// Stand-in for the host game's API, written from the parts' calls.
using System.Text.RegularExpressions;

namespace Vintagestory.API.Common
{
    /// <summary>A "domain:path" code; the domain defaults to "game".</summary>
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public AssetLocation Clone() => new(Domain, Path);
        public string ToShortString() => Domain == DefaultDomain ? Path : ToString();
        public string FirstCodePart() => Path.Split('-')[0];
        public const string DefaultDomain = "game";
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? DefaultDomain : domainAndPath.Substring(0, colon).ToLowerInvariant();
            // The path keeps its case here, while the game lowercases the path as well as the
            // domain.
            Path = colon < 0 ? domainAndPath : domainAndPath.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path)
        {
            Domain = domain ?? DefaultDomain;
            Path = path;
        }

        public bool BeginsWith(string domain, string partialPath) => Domain == domain && Path.StartsWith(partialPath);

        public bool IsWildCard => Path.Contains('*') || Path.StartsWith('@');

        /// <summary>True when this code matches a pattern whose path may hold '*' wildcards (or is a regex after '@').</summary>
        public bool WildCardMatch(AssetLocation pattern)
        {
            if (pattern.Domain != Domain) return false;
            if (!pattern.IsWildCard) return pattern.Path == Path;
            string regex = pattern.Path.StartsWith('@') ? pattern.Path.Substring(1) : Regex.Escape(pattern.Path).Replace("\\*", ".*");
            return Regex.IsMatch(Path, "^" + regex + "$", RegexOptions.IgnoreCase);
        }

        public bool Equals(AssetLocation other) => other is not null && other.Domain == Domain && other.Path == Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
        public override string ToString() => Domain + ":" + Path;
    }
}
