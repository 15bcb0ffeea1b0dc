/*
 * Asks the user for one line of text in a modal dialog and hands the result back through
 * callbacks. The text box gets keyboard focus as soon as the layout is built, and each edit is
 * forwarded to onTextChanged. OK passes the box's current contents to onConfirm, while Cancel and
 * the title bar close call onCancel. Every button path then closes the dialog.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace DalleTia
{
    public class GuiDialogGeneric : GuiDialog
    {
        private string title;
        private Action<string> onConfirm;
        private Action onCancel;
        private Action<string> onTextChanged;

        public override string ToggleKeyCombinationCode => null;
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogGeneric(string title, Action<string> onConfirm, Action onCancel, Action<string> onTextChanged, ICoreClientAPI capi) : base(capi)
        {
            this.title = title;
            this.onConfirm = onConfirm;
            this.onCancel = onCancel;
            this.onTextChanged = onTextChanged;
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            SetupDialog();
        }

        private void SetupDialog()
        {
            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            ElementBounds textInputBounds = ElementBounds.Fixed(0, 30, 400, 30);
            ElementBounds okBtnBounds = ElementBounds.Fixed(0, 70, 190, 30);
            ElementBounds cancelBtnBounds = ElementBounds.Fixed(210, 70, 190, 30);

            SingleComposer = capi.Gui
                .CreateCompo("textinputdialog", dialogBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(title, OnTitleBarClose)
                .BeginChildElements(bgBounds)
                .AddTextInput(textInputBounds, OnTextInputChanged, CairoFont.TextInput(), "textinput")
                .AddSmallButton(Lang.Get("OK"), OnOkButton, okBtnBounds, EnumButtonStyle.Normal)
                .AddSmallButton(Lang.Get("Cancel"), OnCancelButton, cancelBtnBounds, EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose();

            // Focusing after Compose lets the user type right away without clicking the box first.
            SingleComposer.FocusElement(SingleComposer.GetTextInput("textinput").TabIndex);
        }

        private void OnTextInputChanged(string text)
        {
            onTextChanged?.Invoke(text);
        }

        private bool OnOkButton()
        {
            // The text is read from the element at click time, not taken from the last
            // onTextChanged value, so OK still works when onTextChanged is null.
            string text = SingleComposer.GetTextInput("textinput").GetText();
            onConfirm?.Invoke(text);
            TryClose();
            return true;
        }

        private bool OnCancelButton()
        {
            onCancel?.Invoke();
            TryClose();
            return true;
        }

        private void OnTitleBarClose()
        {
            // A title-bar close counts as a cancel, so onConfirm runs only through the OK button.
            onCancel?.Invoke();
            TryClose();
        }
    }
}
