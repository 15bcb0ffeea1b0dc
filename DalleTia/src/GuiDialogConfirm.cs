/*
 * Shows a modal yes/no prompt with a title, a line of message text and two buttons, and reports
 * the choice through the two callbacks given at construction. The layout is rebuilt each time the
 * dialog opens. Yes runs onConfirm, while No and the title bar close button both run onCancel, and
 * every path then closes the dialog.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace DalleTia
{
    public class GuiDialogConfirm : GuiDialog
    {
        private string title;
        private string message;
        private Action onConfirm;
        private Action onCancel;

        /// <summary>
        /// A null code binds no hotkey to this dialog, and PrefersUngrabbedMouse frees the mouse
        /// cursor while the dialog is shown.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogConfirm(string title, string message, Action onConfirm, Action onCancel, ICoreClientAPI capi) : base(capi)
        {
            this.title = title;
            this.message = message;
            this.onConfirm = onConfirm;
            this.onCancel = onCancel;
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

            // The two 190-wide buttons sit at x 0 and x 210, leaving a 20-unit gap and together
            // spanning the same 400 width as the message text.
            ElementBounds textBounds = ElementBounds.Fixed(0, 30, 400, 40);
            ElementBounds confirmBtnBounds = ElementBounds.Fixed(0, 80, 190, 30);
            ElementBounds cancelBtnBounds = ElementBounds.Fixed(210, 80, 190, 30);

            SingleComposer = capi.Gui
                .CreateCompo("confirmdialog", dialogBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(title, OnTitleBarClose)
                .BeginChildElements(bgBounds)
                .AddStaticText(message, CairoFont.WhiteSmallText(), textBounds)
                .AddSmallButton(Lang.Get("Yes"), OnConfirmButton, confirmBtnBounds, EnumButtonStyle.Normal)
                .AddSmallButton(Lang.Get("No"), OnCancelButton, cancelBtnBounds, EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose();
        }

        private bool OnConfirmButton()
        {
            // The callback runs before TryClose, so it still sees the dialog open; a null callback
            // is skipped and the dialog just closes.
            onConfirm?.Invoke();
            TryClose();
            return true;
        }

        private bool OnCancelButton()
        {
            onCancel?.Invoke();
            TryClose();
            return true;
        }

        /// <summary>
        /// Closing from the title bar counts as a cancel, so every way out other than Yes reaches
        /// onCancel.
        /// </summary>
        private void OnTitleBarClose()
        {
            onCancel?.Invoke();
            TryClose();
        }
    }
}
