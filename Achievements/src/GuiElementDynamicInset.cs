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
            ImageSurface surface2 = new ImageSurface(Format.Argb32, (int)Bounds.InnerWidth + depth * 4, (int)Bounds.InnerHeight + depth * 4);
            Context ctx2 = genContext(surface2);
            ctx2.Save();
            ctx2.Translate(-Bounds.drawX + depth * 2, -Bounds.drawY + depth * 2);
			if (brightness < 1f)
			{
				ctx2.SetSourceRGBA(0.0, 0.0, 0.0, 1f - brightness);
				GuiElement.Rectangle(ctx2, Bounds);
				ctx2.Fill();
			}
			base.EmbossRoundRectangleElement(ctx2, Bounds, true, depth);
			ctx2.Restore();
			surface2.Finish();
			base.generateTexture(surface2, ref insetTexture);
			ctx2.Dispose();
			surface2.Dispose();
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
