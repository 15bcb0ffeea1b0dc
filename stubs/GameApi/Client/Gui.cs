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

    public class CairoFont
    {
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
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedPadding(double padding) { fixedPadding = padding; return this; }

        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new() { Alignment = alignment, fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) => Fixed(EnumDialogArea.None, fixedX, fixedY, fixedWidth, fixedHeight);
    }

    /// <summary>A GUI element: its text, its bounds and what a click does.</summary>
    public class GuiElement
    {
        public string Text;
        public ElementBounds Bounds;
        public ActionConsumable OnClick;
        public int TabIndex;
    }

    public class GuiElementDynamicText : GuiElement
    {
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

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
        {
            Title = text;
            OnTitleBarClose = onClose;
            return this;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public GuiComposer Compose(bool focusFirstElement = true)
        {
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
        public virtual void OnMouseDown(MouseEvent args) { }
        public virtual void OnMouseMove(MouseEvent args) { }
        public virtual void OnMouseUp(MouseEvent args) { }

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
}
