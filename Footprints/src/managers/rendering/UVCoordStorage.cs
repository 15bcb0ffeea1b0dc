using components.Footprints;
using Footprints.src.utils;
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Footprints.src.managers.rendering
{
    /// <summary>
    /// Where each print's variants lie in its atlas, read from footprints:config/uvcoords.json:
    /// per texture the high-resolution atlas size, the print size type and one pixel rectangle
    /// (x0, y0, x1, y1) per variant. The low-resolution atlas is half as large.
    /// </summary>
    public static class UVCoordStorage
    {
        public class TextureLayout
        {
            public int Width;
            public int Height;
            public ESizeType Size = ESizeType.Medium;
            public List<int[]> Variants = new();
        }

        private static Dictionary<EPrintTexture, TextureLayout> layouts = new();
        private static readonly Random Rand = new();

        public static void Load(ICoreClientAPI capi)
        {
            var asset = capi.Assets.TryGet(new AssetLocation("footprints", "config/uvcoords.json"));
            layouts = asset?.ToObject<Dictionary<EPrintTexture, TextureLayout>>() ?? new Dictionary<EPrintTexture, TextureLayout>();
        }

        private static int Scale(bool lowRes) => lowRes ? 2 : 1;

        /// <summary>
        /// A variant picked at random for a new print.
        /// </summary>
        public static int GetInitTextureIndex(EPrintTexture texture, bool lowRes) =>
            layouts.TryGetValue(texture, out var layout) && layout.Variants.Count > 0 ? Rand.Next(layout.Variants.Count) : 0;

        /// <summary>
        /// The print's variant rectangle in atlas pixels, or null when there is no such variant.
        /// </summary>
        public static Vector4? GetCoords(Footprint footprint, bool lowRes)
        {
            if (!layouts.TryGetValue(footprint.Texture, out var layout) || footprint.TextureIndex < 0 || footprint.TextureIndex >= layout.Variants.Count) return null;
            int[] rect = layout.Variants[footprint.TextureIndex];
            int scale = Scale(lowRes);
            return new Vector4(rect[0] / scale, rect[1] / scale, rect[2] / scale, rect[3] / scale);
        }

        public static Vector2? GetImageDimension(bool lowRes, EPrintTexture texture) =>
            layouts.TryGetValue(texture, out var layout) ? new Vector2(layout.Width / Scale(lowRes), layout.Height / Scale(lowRes)) : null;

        public static Vector4 NormalizeUV(Vector4 coords, float width, float height) =>
            new(coords.X / width, coords.Y / height, coords.Z / width, coords.W / height);

        public static int GetSizeTypeFromTexture(EPrintTexture texture) =>
            (int)(layouts.TryGetValue(texture, out var layout) ? layout.Size : ESizeType.Medium);
    }
}
