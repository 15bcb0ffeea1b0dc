// Stand-in for the host game's engine: the server's world, with the registry of entity tags.
using GameApi.Host;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Server
{
    public class ServerMain : World, Vintagestory.API.Server.IServerWorldAccessor
    {
        public ServerMain(CoreApi api) : base(api) { }
    }

    /// <summary>Entity tag names, each given one bit of a tag set when first registered (64 at most).</summary>
    public class EntityTagRegistry
    {
        private readonly List<string> names = new();

        public TagSetFast Register(IEnumerable<string> tags)
        {
            ulong bits = 0;
            foreach (string tag in tags)
            {
                int index = names.IndexOf(tag);
                if (index < 0) { names.Add(tag); index = names.Count - 1; }
                bits |= 1UL << index;
            }
            return new TagSetFast(bits);
        }

        /// <summary>The set of the known tags among these; an unknown tag is left out and reported.</summary>
        /// <summary>As TryCreateTagSet, and an unknown tag is logged as a warning.</summary>
        public TagRegistryError TryCreateTagSetAndLogIssues(out TagSetFast tagSet, params string[] tags)
        {
            TagRegistryError error = TryCreateTagSet(out tagSet, tags);
            if (error != TagRegistryError.None) Logger?.Warning("Entity tags not registered: " + string.Join(", ", tags.Where(t => !names.Contains(t))));
            return error;
        }

        public Vintagestory.API.Common.ILogger Logger;

        public TagRegistryError TryCreateTagSet(out TagSetFast tagSet, params string[] tags)
        {
            ulong bits = 0;
            TagRegistryError error = TagRegistryError.None;
            foreach (string tag in tags)
            {
                int index = names.IndexOf(tag);
                if (index < 0) error = TagRegistryError.UnknownTag;
                else bits |= 1UL << index;
            }
            tagSet = new TagSetFast(bits);
            return error;
        }

        public IEnumerable<string> SlowEnumerateTagNames(TagSetFast tagSet) =>
            names.Where((_, index) => (tagSet.Bits & (1UL << index)) != 0);
    }
}
