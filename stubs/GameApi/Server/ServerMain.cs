// Stand-in for the host game's engine: the server's world, with the registry of entity tags.
using GameApi.Host;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Server
{
    public class ServerMain : World
    {
        public EntityTagRegistry EntityTagRegistry { get; } = new();

        public ServerMain(CoreApi api) : base(api) { }
    }

    /// <summary>Entity tag names, each given one bit of a tag set when first registered (64 at most).</summary>
    public class EntityTagRegistry
    {
        private readonly List<string> names = new();

        public EntityTagSet Register(IEnumerable<string> tags)
        {
            ulong bits = 0;
            foreach (string tag in tags)
            {
                int index = names.IndexOf(tag);
                if (index < 0) { names.Add(tag); index = names.Count - 1; }
                bits |= 1UL << index;
            }
            return new EntityTagSet(bits);
        }

        /// <summary>The set of the known tags among these; an unknown tag is left out and reported.</summary>
        public TagRegistryError TryCreateTagSet(out EntityTagSet tagSet, params string[] tags)
        {
            ulong bits = 0;
            TagRegistryError error = TagRegistryError.None;
            foreach (string tag in tags)
            {
                int index = names.IndexOf(tag);
                if (index < 0) error = TagRegistryError.UnknownTag;
                else bits |= 1UL << index;
            }
            tagSet = new EntityTagSet(bits);
            return error;
        }

        public IEnumerable<string> SlowEnumerateTagNames(EntityTagSet tagSet) =>
            names.Where((_, index) => (tagSet.Bits & (1UL << index)) != 0);
    }
}
