using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace Achievements
{
    // This is a modified version of the vintagestory api DynamicInset GuiElement
    // Since the DynamicInset code was private and not made accessible it could not be used.
	internal class GuiElementDynamicInset : GuiElement
	{
        private int depth;
        private float brightness;
        private LoadedTexture insetTexture;

        public GuiElementDynamicInset(ICoreClientAPI capi, ElementBounds bounds, int depth, float brightness) : base(capi, bounds)
        {
            this.depth = depth;
            this.brightness = brightness;
            this.insetTexture = new LoadedTexture(capi);
        }
        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            ImageSurface insetSurface = new ImageSurface(Format.Argb32, (int)Bounds.InnerWidth + depth * 4, (int)Bounds.InnerHeight + depth * 4);
            Context insetCtx = genContext(insetSurface);
            insetCtx.Save();
            insetCtx.Translate(-Bounds.drawX + depth * 2, -Bounds.drawY + depth * 2);
			if (brightness < 1f)
			{
				insetCtx.SetSourceRGBA(0.0, 0.0, 0.0, 1f - brightness);
				GuiElement.Rectangle(insetCtx, Bounds);
				insetCtx.Fill();
			}
			base.EmbossRoundRectangleElement(insetCtx, Bounds, true, depth);
			insetCtx.Restore();
			insetSurface.Finish();
			base.generateTexture(insetSurface, ref insetTexture);
			insetCtx.Dispose();
			insetSurface.Dispose();
		}

		public override void RenderInteractiveElements(float deltaTime)
		{
			api.Render.Render2DLoadedTexture(insetTexture, (int)Bounds.renderX - depth * 2, (int)Bounds.renderY - depth * 2);
		}

        // Disposes of it after the element's UI section is closed.
		public override void Dispose()
		{
			insetTexture?.Dispose();
		}
	}
}
