/*
 * Draws a clickable journal tab as a cached texture: ComposeElements paints the background and
 * text once onto an offscreen surface, and RenderInteractiveElements only blits that texture each
 * frame. The active flag changes the colours, and a click reports the tab's index through the
 * callback.
 */
using System;
using Cairo;
using Vintagestory.API.Client;

namespace Achievements;

internal class GuiElementJournalTab : GuiElement
{
    private readonly string text;
    private readonly bool active;
    private readonly int index;
    private readonly Action<int> onClick;
    private LoadedTexture texture;

    public GuiElementJournalTab(ICoreClientAPI capi, ElementBounds bounds, string text, bool active, int index, Action<int> onClick) : base(capi, bounds)
    {
        this.text = text;
        this.active = active;
        this.index = index;
        this.onClick = onClick;
        this.texture = new LoadedTexture(capi);
        this.MouseOverCursor = "hand";
    }

    // This function is used to compose the journal tab element.
    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        // Clamped to at least 1 so zero-sized bounds still give a valid surface.
        int textureWidth = Math.Max(1, (int)Bounds.InnerWidth);
        int textureHeight = Math.Max(1, (int)Bounds.InnerHeight);
        ImageSurface tabSurface = new ImageSurface(Format.Argb32, textureWidth, textureHeight);
        Context tabCtx = genContext(tabSurface);
        tabCtx.Save();
        DrawBackground(tabCtx, textureWidth, textureHeight);
        DrawText(tabCtx, textureHeight);
        tabCtx.Restore();
        tabSurface.Finish();
        generateTexture(tabSurface, ref texture, true);
        tabCtx.Dispose();
        tabSurface.Dispose();
    }

    // Used to draw the tab.
    public override void RenderInteractiveElements(float deltaTime)
    {
        api.Render.Render2DLoadedTexture(texture, (float)Bounds.renderX, (float)Bounds.renderY);
    }

    // Used to detect when the tab is clicked.
    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        // Passes this tab's index so a single handler can serve every tab.
        onClick(index);
    }

    public override void Dispose()
    {
        texture.Dispose();
    }

    // Draws the texture inside the tab.
    private void DrawBackground(Context ctx, int width, int height)
    {
        // The active tab gets a darker fill (alpha 0.45) than inactive tabs (0.18).
        double alpha = active ? 0.45D : 0.18D;
        ctx.SetSourceRGBA(0.06, 0.045, 0.03, alpha);
        // The half-pixel offset puts the 1-pixel border on pixel centres so it draws sharp.
        ctx.Rectangle(0.5, 0.5, width - 1, height - 1);
        // FillPreserve keeps the rectangle path, so the Stroke below draws the border on the same
        // path.
        ctx.FillPreserve();
        if (active)
        {
            ctx.SetSourceRGBA(0.34, 0.72, 0.22, 0.78);
        }
        else
        {
            ctx.SetSourceRGBA(0.82, 0.74, 0.58, 0.32);
        }
        ctx.LineWidth = 1;
        ctx.Stroke();
    }

    // Draws the text for the tab.
    private void DrawText(Context ctx, int height)
    {
        CairoFont font = CairoFont.WhiteDetailText().WithFontSize(18f).WithColor(active ? new double[] { 0.58D, 1D, 0.36D, 1D } : new double[] { 1D, 0.94D, 0.82D, 1D });
        font.SetupContext(ctx);
        TextExtents textExtents = font.GetTextExtents(text);
        // Centres the text vertically; with height 30, text height 14 and YBearing -11, the
        // baseline is 8 + 11 = 19.
        double baseline = Math.Round((height - textExtents.Height) / 2.0 - textExtents.YBearing);
        // A translucent black copy one pixel right and down acts as a drop shadow.
        ctx.SetSourceRGBA(0, 0, 0, 0.55);
        ctx.MoveTo(8, baseline + 1);
        ctx.ShowText(text);
        // Setting up the font again restores the text colour after the shadow colour.
        font.SetupContext(ctx);
        ctx.MoveTo(7, baseline);
        ctx.ShowText(text);
        // Drawing the text a second time, 0.55 pixel to the right, thickens its strokes.
        ctx.MoveTo(7 + 0.55, baseline);
        ctx.ShowText(text);
    }
}
