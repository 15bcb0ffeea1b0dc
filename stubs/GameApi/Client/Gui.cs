// Stand-in for the host game's API, written from the parts' calls. Nothing is drawn: a composer keeps its elements.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate bool ActionConsumable();

    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public class ElementBounds
    {
        public EnumDialogArea Alignment;
        public double fixedX, fixedY, fixedWidth, fixedHeight;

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

        public GuiComposer AddElement(string key, GuiElement element)
        {
            Elements[key ?? "element-" + Elements.Count] = element;
            return this;
        }

        public GuiElement GetElement(string key) => Elements.GetValueOrDefault(key);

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
        public static GuiComposer AddStaticText(this GuiComposer composer, string text, object font, ElementBounds bounds, string key = null) =>
            composer.AddElement(key, new GuiElement { Text = text, Bounds = bounds });
    }

    /// <summary>A dialog: it is open or closed, and the client's list of open dialogs holds it while open.</summary>
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        public GuiComposer SingleComposer;
        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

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
