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
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string category, string domain = null);
    }

    /// <summary>A folder of assets that every mod may hold, e.g. "achievements".</summary>
    public class AssetCategory
    {
        public string Code;
        public AssetCategory(string code, bool affectsGameplay, EnumAppSide sideType) { Code = code; }
    }

    /// <summary>A model: its elements are what the tessellator turns into a mesh.</summary>
    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures;
        public ShapeElement[] Elements = Array.Empty<ShapeElement>();

        /// <summary>The shape asset, or null when there is none.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath)?.ToObject<Shape>();

        public Shape Clone() => new() { Textures = Textures, Elements = Elements.Select(e => e.Clone()).ToArray() };
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From, To;
        public double[] RotationOrigin;
        public double RotationX, RotationY, RotationZ;
        public ShapeElement[] Children;

        public ShapeElement Clone()
        {
            var copy = (ShapeElement)MemberwiseClone();
            copy.RotationOrigin = (double[])RotationOrigin?.Clone();
            copy.Children = Children?.Select(c => c.Clone()).ToArray();
            return copy;
        }
    }

    public interface IRecipeBase
    {
    }
}
