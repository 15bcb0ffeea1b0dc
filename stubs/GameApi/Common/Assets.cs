// Stand-in for the host game's API, written from the parts' calls.
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        string ToText();
        T ToObject<T>(JsonSerializerSettings settings = null);
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        IAsset Get(AssetLocation location);
        bool Exists(AssetLocation location);
    }

    /// <summary>A model: its elements are what the tessellator turns into a mesh.</summary>
    public class Shape
    {
        public Dictionary<string, object> Textures;
        public object[] Elements;
    }

    public interface IRecipeBase
    {
    }
}
