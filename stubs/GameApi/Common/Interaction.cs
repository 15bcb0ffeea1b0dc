// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumBlockEntityPacketId { Open = 1000, Close = 1001 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumItemDamageSource { BlockBreaking, Attacking, Fall, Fire }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Other }

    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public string[] HotKeyCodes;
        public string HotKeyCode;
        public EnumMouseButton MouseButton;
        public ItemStack[] Itemstacks;
    }

    /// <summary>An entry of a tool-mode or skill list, with an optional icon.</summary>
    public class SkillItem : IDisposable
    {
        public AssetLocation Code;
        public string Name;
        public LoadedTexture Texture;
        public bool TexturePremultipliedAlpha = true;

        public SkillItem WithIcon(ICoreClientAPI capi, LoadedTexture texture)
        {
            Texture = texture;
            return this;
        }

        public void Dispose() => Texture?.Dispose();
    }

    /// <summary>A block that players may use inside another's land claim.</summary>
    public interface IClaimTraverseable
    {
        bool IsTraversableBy(IPlayer player);
    }

    public class EntitySelection
    {
        public Entities.Entity Entity;
    }
}
