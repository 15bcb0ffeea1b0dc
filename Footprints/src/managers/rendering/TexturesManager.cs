using Footprints.src.utils;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Footprints.src.managers.rendering
{
    public enum ESizeType
    {
        Small,
        Medium,
        Large
    }

    /// <summary>
    /// One atlas image per print texture and resolution, at
    /// footprints:textures/prints/{highres|lowres}/{texture}.png.
    /// </summary>
    public static class TexturesManager
    {
        private static readonly Dictionary<(bool LowRes, EPrintTexture Texture), int> textureIds = new();

        public static void LoadAtlas(ICoreClientAPI capi)
        {
            textureIds.Clear();
            UVCoordStorage.Load(capi);
            foreach (EPrintTexture texture in Enum.GetValues<EPrintTexture>())
            {
                foreach (bool lowRes in new[] { false, true })
                {
                    var location = new AssetLocation("footprints", $"textures/prints/{(lowRes ? "lowres" : "highres")}/{texture}.png");
                    if (capi.Assets.Exists(location)) textureIds[(lowRes, texture)] = capi.Render.GetOrLoadTexture(location);
                }
            }
        }

        /// <summary>
        /// The loaded texture's id, or -1 when its atlas is missing.
        /// </summary>
        public static int GetTexture(bool lowRes, EPrintTexture texture) => textureIds.TryGetValue((lowRes, texture), out int id) ? id : -1;

        /// <summary>
        /// A player whose entity code names a player texture (e.g. playerfox) leaves that print;
        /// anyone else leaves the plain player print.
        /// </summary>
        public static EPrintTexture GetPlayerTexture(EntityPlayer player)
        {
            string code = player.Code?.Path ?? "";
            return code.StartsWith("player") && Enum.TryParse(code, true, out EPrintTexture texture) ? texture : EPrintTexture.player;
        }
    }
}
