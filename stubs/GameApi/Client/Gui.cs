// Stand-in for the host game's API, written from the parts' calls. Nothing is drawn: a composer keeps its elements.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate bool ActionConsumable();

    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }
    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public static class GuiStyle
    {
        public const double ElementToDialogPadding = 20;
    }

    /// <summary>A font; text is measured at about half its size per character.</summary>
    public class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double[] Color = { 1, 1, 1, 1 };
        public static CairoFont WhiteDetailText() => new();
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont WithColor(double[] color) { Color = color; return this; }
        public Cairo.TextExtents GetTextExtents(string text) => new() { Width = text.Length * UnscaledFontsize / 2, Height = UnscaledFontsize, YBearing = -UnscaledFontsize };
        public void SetupContext(Cairo.Context ctx) { }
        public static CairoFont WhiteSmallText() => new();
        public static CairoFont WhiteSmallishText() => new();
        public static CairoFont TextInput() => new();
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new() { BothSizing = ElementSizing.FitToChildren };
        public static ElementBounds TitleBar() => ElementBounds.Fixed(0, 0, 400, 30);
        public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int columns, int rows) => ElementBounds.Fixed(alignment, x, y, columns * 60, rows * 60);
    }

    public class MouseEvent
    {
        public int X, Y;
        public EnumMouseButton Button;
        public bool Handled;

        public MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.Left)
        {
            X = x;
            Y = y;
            Button = button;
        }
    }

    /// <summary>Where an element sits; with no layout done here, its fixed position counts as absolute.</summary>
    public class ElementBounds
    {
        public EnumDialogArea Alignment;
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPadding;
        public ElementSizing BothSizing;

        public double absX => fixedX;
        public double absY => fixedY;
        public double InnerWidth => fixedWidth;
        public double InnerHeight => fixedHeight;
        public bool PointInside(double x, double y) => x >= absX && y >= absY && x < absX + InnerWidth && y < absY + InnerHeight;

        public static ElementBounds Fill => new() { BothSizing = ElementSizing.Percentual };
        public ElementBounds ParentBounds;
        public double renderX => absX;
        public double renderY => absY;
        public double drawX => absX;
        public double drawY => absY;
        public ElementBounds WithParent(ElementBounds bounds) { ParentBounds = bounds; return this; }
        public ElementBounds ForkBoundingParent(double leftSpacing, double topSpacing, double rightSpacing, double bottomSpacing) =>
            new() { Alignment = Alignment, fixedWidth = fixedWidth + leftSpacing + rightSpacing, fixedHeight = fixedHeight + topSpacing + bottomSpacing };
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds WithFixedOffset(double x, double y) { fixedX += x; fixedY += y; return this; }
        public ElementBounds WithFixedSize(double width, double height) { fixedWidth = width; fixedHeight = height; return this; }
        public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0) => FlatCopy().WithFixedOffset(fixedDeltaX, fixedHeight + fixedDeltaY);
        /// <summary>
        /// Does nothing in this stub, unlike Vintage Story, which computes the absolute position
        /// and size from the parent, alignment and padding.
        /// </summary>
        public void CalcWorldBounds() { }
        public bool PartiallyInside(ElementBounds bounds) => absX < bounds.absX + bounds.InnerWidth && bounds.absX < absX + InnerWidth && absY < bounds.absY + bounds.InnerHeight && bounds.absY < absY + InnerHeight;
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedPadding(double padding) { fixedPadding = padding; return this; }

        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new() { Alignment = alignment, fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) => Fixed(EnumDialogArea.None, fixedX, fixedY, fixedWidth, fixedHeight);
    }

    /// <summary>A GUI element: its text, its bounds and what a click does.</summary>
    public class GuiElement : IDisposable
    {
        public string Text;
        public ElementBounds Bounds;
        public ActionConsumable OnClick;
        public int TabIndex;
        protected ICoreClientAPI api;
        public ElementBounds InsideClipBounds;
        public string MouseOverCursor;

        public GuiElement() { }
        public GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }

        /// <summary>
        /// Returns the value unchanged in this stub, unlike Vintage Story, where scaled multiplies
        /// by the GUI scale setting; sizes here act as if that scale were 1.
        /// </summary>
        public static double scaled(double value) => value;
        public static void Rectangle(Cairo.Context ctx, ElementBounds bounds) => ctx.Rectangle(bounds.drawX, bounds.drawY, bounds.InnerWidth, bounds.InnerHeight);
        public Cairo.Context genContext(Cairo.ImageSurface surface) => new(surface);
        /// <summary>
        /// Makes an empty texture of the surface's size in this stub, unlike Vintage Story, which
        /// uploads the surface's pixels into the texture.
        /// </summary>
        public void generateTexture(Cairo.ImageSurface surface, ref LoadedTexture intoTexture, bool linearMag = true) =>
            intoTexture = new LoadedTexture(api, surface.Width, surface.Height);
        /// <summary>
        /// Draws nothing in this stub, unlike Vintage Story, which draws the embossed rectangle.
        /// </summary>
        public void EmbossRoundRectangleElement(Cairo.Context ctx, ElementBounds bounds, bool inverse = false, int depth = 2) { }

        public virtual void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void Dispose() { }
    }

    public class GuiElementHoverText : GuiElement
    {
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, bounds) { Text = text; }
    }

    public class GuiElementScrollbar : GuiElement
    {
        public float VisibleHeight, TotalHeight, CurrentPosition;
        public Action<float> OnNewScrollbarValue;
        public void SetHeights(float visibleHeight, float totalHeight) { VisibleHeight = visibleHeight; TotalHeight = totalHeight; }
        public void SetScrollbarPosition(int pos) { CurrentPosition = pos; OnNewScrollbarValue?.Invoke(pos); }
    }

    public class GuiTab
    {
        public int DataInt;
        public bool Active;
        public string Name;
    }

    public delegate void DrawDelegateWithBounds(Cairo.Context ctx, Cairo.ImageSurface surface, ElementBounds currentBounds);

    /// <summary>An element its owner draws; each redraw draws onto a fresh surface of its size, which stays to be read.</summary>
    public class GuiElementCustomDraw : GuiElement
    {
        public DrawDelegateWithBounds OnDraw;
        public Cairo.ImageSurface Surface;

        public void Redraw()
        {
            Surface = new Cairo.ImageSurface(Cairo.Format.Argb32, (int)Bounds.InnerWidth, (int)Bounds.InnerHeight);
            using var ctx = new Cairo.Context(Surface);
            OnDraw(ctx, Surface, Bounds);
        }
    }

    public class GuiElementDynamicText : GuiElement
    {
        /// <summary>
        /// Only stores the text in this stub, unlike Vintage Story, which redraws the element with
        /// the new text.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false) => Text = text;
    }

    /// <summary>A grid of an inventory's slots; a slot click goes out through sendPacket.</summary>
    public class GuiElementItemSlotGrid : GuiElement
    {
        public IInventory Inventory;
        public Action<object> SendPacket;
    }

    public class GuiElementTextInput : GuiElement
    {
        public Action<string> OnTextChanged;

        public string GetText() => Text ?? "";

        /// <summary>What typing does: the text changes and the listener hears of it.</summary>
        public void SetValue(string text)
        {
            Text = text;
            OnTextChanged?.Invoke(text);
        }
    }

    public class GuiComposer
    {
        public string DialogName;
        public ElementBounds Bounds;
        public bool Composed;
        public Dictionary<string, GuiElement> Elements { get; } = new();

        public GuiComposer(string dialogName, ElementBounds bounds)
        {
            DialogName = dialogName;
            Bounds = bounds;
        }

        public string Title;
        public Action OnTitleBarClose;
        public ICoreClientAPI Api;
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => AddElement(key, element);
        /// <summary>
        /// Adds no element in this stub, unlike Vintage Story, which adds an inset background
        /// element.
        /// </summary>
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) => this;
        /// <summary>
        /// Clipping is ignored in this stub, unlike Vintage Story, where elements between BeginClip
        /// and EndClip are clipped to the given bounds.
        /// </summary>
        public GuiComposer BeginClip(ElementBounds clipBounds) => this;
        public GuiComposer EndClip() => this;
        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null) =>
            AddElement(key, new GuiElementScrollbar { Bounds = bounds, OnNewScrollbarValue = onNewScrollbarValue });
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiComposer AddRichtext(string vtmlCode, CairoFont baseFont, ElementBounds bounds, string key = null) => AddElement(key, new GuiElement { Text = vtmlCode, Bounds = bounds });
        public int FocusedTabIndex = -1;

        public GuiComposer AddElement(string key, GuiElement element)
        {
            element.TabIndex = Elements.Count;
            Elements[key ?? "element-" + Elements.Count] = element;
            return this;
        }

        public GuiElement GetElement(string key) => Elements.GetValueOrDefault(key);
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;
        /// <summary>The element showing this text, e.g. a button by its label.</summary>
        public GuiElement FindByText(string text) => Elements.Values.FirstOrDefault(e => e.Text == text);
        public void FocusElement(int tabIndex) => FocusedTabIndex = tabIndex;

        /// <summary>
        /// Adds no background element in this stub, unlike Vintage Story.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;

        /// <summary>
        /// Only keeps the title and the close callback in this stub. Vintage Story adds a title bar
        /// element with a close button, so here there is no element to click for closing.
        /// </summary>
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
        {
            Title = text;
            OnTitleBarClose = onClose;
            return this;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public GuiComposer Compose(bool focusFirstElement = true)
        {
            // Only sets a flag in this stub, unlike Vintage Story, which composes every element
            // onto its textures; no element's ComposeElements runs here.
            Composed = true;
            return this;
        }
    }

    public static class GuiComposerHelpers
    {
        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            composer.AddElement(key, new GuiElement { Text = text, Bounds = bounds, OnClick = onClick });
        public static GuiComposer AddButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            composer.AddElement(key, new GuiElement { Text = text, Bounds = bounds, OnClick = onClick });
        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) =>
            composer.AddElement(key, new GuiElement { Text = text, Bounds = bounds });
        public static GuiComposer AddDynamicCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) =>
            composer.AddElement(key, new GuiElementCustomDraw { Bounds = bounds, OnDraw = onDraw });
        public static GuiElementCustomDraw GetCustomDraw(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementCustomDraw;
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) =>
            composer.AddElement(key, new GuiElementDynamicText { Text = text, Bounds = bounds });
        public static GuiComposer AddItemSlotGrid(this GuiComposer composer, IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds, string key = null) =>
            composer.AddElement(key, new GuiElementItemSlotGrid { Inventory = inventory, SendPacket = sendPacket, Bounds = bounds });
        public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            composer.AddElement(key, new GuiElementTextInput { Bounds = bounds, OnTextChanged = onTextChanged });
    }

    /// <summary>A dialog: it is open or closed, and the client's list of open dialogs holds it while open.</summary>
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        public GuiComposer SingleComposer;
        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual void OnRenderGUI(float deltaTime) { }

        /// <summary>The element under the mouse is pressed; a button is clicked when the press is released on it.</summary>
        public virtual void OnMouseDown(MouseEvent args)
        {
            pressed = ElementAt(args);
            args.Handled |= pressed != null;
        }

        public virtual void OnMouseMove(MouseEvent args) { }

        public virtual void OnMouseUp(MouseEvent args)
        {
            GuiElement released = ElementAt(args);
            if (released != null && released == pressed && released.OnClick != null) args.Handled = released.OnClick();
            pressed = null;
        }

        private GuiElement pressed;
        private GuiElement ElementAt(MouseEvent args) => SingleComposer?.Elements.Values.LastOrDefault(e => e.Bounds?.PointInside(args.X, args.Y) == true);

        public virtual bool TryOpen()
        {
            if (!IsOpened()) capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
    }

    /// <summary>A titled dialog made of named composers.</summary>
    public class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        public Dictionary<string, GuiComposer> Composers { get; } = new();
        public event Action OnClosed;

        public GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }

        public void ClearComposers() => Composers.Clear();

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            OnClosed?.Invoke();
        }
    }
}
