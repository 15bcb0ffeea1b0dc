/*
 * Draws one achievement icon centred in its bounds. It prefers a texture asset when one is given
 * and loads, and falls back to rendering the item stack in the slot.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Achievements;

// Used to draw the icons in the sub achievement GUI
internal class GuiElementAchievementIcon : GuiElement
{
    private readonly ItemSlot slot;
    private readonly AssetLocation? textureAsset;
    private readonly float scaleMultiplier;

    public GuiElementAchievementIcon(ICoreClientAPI capi, ElementBounds bounds, ItemSlot slot, AssetLocation? textureAsset = null, float scaleMultiplier = 1f) : base(capi, bounds)
    {
        this.slot = slot;
        this.textureAsset = textureAsset;
        this.scaleMultiplier = scaleMultiplier;
    }

    // This function is used to draw the icon in the GUI element.
    public override void RenderInteractiveElements(float deltaTime)
    {
        // Skips drawing when the element lies wholly outside its clip area, for example when
        // scrolled out of view.
        if (InsideClipBounds != null && !Bounds.PartiallyInside(InsideClipBounds))
        {
            return;
        }
        // The item is scaled to 62% of the smaller inner side; a 50x40 box with multiplier 1 gives
        // 24.8.
        float baseScale = (float)System.Math.Min(Bounds.InnerWidth, Bounds.InnerHeight) * 0.62f * scaleMultiplier;
        double centerX = Bounds.renderX + Bounds.InnerWidth / 2 - scaled(2);
        double centerY = Bounds.renderY + Bounds.InnerHeight / 2;
        if (textureAsset != null)
        {
            int textureId = api.Render.GetOrLoadTexture(textureAsset);
            // A texture id of 0 means no texture was obtained, so control falls through to the
            // item stack.
            if (textureId != 0)
            {
                // Textures use 70% of the smaller side, a little larger than the item scale.
                float textureSize = (float)System.Math.Min(Bounds.InnerWidth, Bounds.InnerHeight) * 0.70f * scaleMultiplier;
                api.Render.Render2DTexture(textureId, (float)(centerX - textureSize / 2), (float)(centerY - textureSize / 2), textureSize, textureSize, 58f, new Vec4f(1f, 1f, 1f, 1f));
                return;
            }
        }
        if (slot.Empty)
        {
            return;
        }
        api.Render.RenderItemstackToGui(slot, centerX, centerY, 58, baseScale, -1, deltaTime, true, false, false);
    }
}
