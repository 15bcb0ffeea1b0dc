/*
 * Lets the user pick one file name from a list, showing at most the first ten entries as buttons
 * and a note counting the rest. Picking a row passes that name to onSelected and closes the
 * dialog; Cancel and the title bar close it without calling onSelected. The list is held by
 * reference and read again when a row is clicked. Each y position is derived from the visible row
 * count, so the Cancel button lands below the rows or below the note.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace DalleTia
{
    public class GuiDialogFileList : GuiDialog
    {
        private string title;
        private List<string> files;
        private Action<string> onSelected;

        public override string ToggleKeyCombinationCode => null;
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogFileList(string title, List<string> files, Action<string> onSelected, ICoreClientAPI capi) : base(capi)
        {
            this.title = title;
            this.files = files;
            this.onSelected = onSelected;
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

            int buttonWidth = 500;
            int rowHeight = 35;
            // Caps the rows at ten: with 15 files maxVisible is 10 and the note reports 5 more,
            // and with an empty list no rows are drawn.
            int maxVisible = Math.Min(files.Count, 10);

            SingleComposer = capi.Gui
                .CreateCompo("filelistdialog", dialogBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(bgBounds);

            for (int i = 0; i < maxVisible; i++)
            {
                // The lambda needs its own copy because a for loop's i is one shared variable.
                // Capturing i directly would make every button read its final value, maxVisible,
                // at click time, and that index is past the end of the list whenever the list has
                // ten or fewer files.
                int capturedIndex = i;
                string file = files[i];
                // Names longer than 55 characters are cut to 52 plus three dots, so a shown name
                // never exceeds 55 characters; a 60-character name shows its first 52.
                string displayName = file.Length > 55
                    ? file.Substring(0, 52) + "..."
                    : file;

                // Rows are 35 apart starting at y 10 and are drawn 31 high, leaving a 4-unit gap
                // between them; row 2 sits at 10 + 2 * 35 = 80.
                ElementBounds rowBounds = ElementBounds.Fixed(0, 10 + i * rowHeight, buttonWidth, rowHeight - 4);

                SingleComposer.AddSmallButton(
                    displayName,
                    () =>
                    {
                        onSelected?.Invoke(files[capturedIndex]);
                        TryClose();
                        return true;
                    },
                    rowBounds,
                    EnumButtonStyle.Normal
                );
            }

            // Show message if there are more files than visible
            if (files.Count > 10)
            {
                ElementBounds moreBounds = ElementBounds.Fixed(0, 10 + maxVisible * rowHeight, buttonWidth, 25);
                SingleComposer.AddStaticText(
                    $"...and {files.Count - 10} more. Delete old exports to see newer ones.",
                    CairoFont.WhiteSmallText(),
                    moreBounds
                );
            }

            // Cancel goes 30 below the last row when the 25-high overflow note is shown, otherwise
            // 5 below. For example, 3 files give 10 + 105 + 5 = 120, and 15 files give 10 + 350 +
            // 30 = 390.
            int cancelY = 10 + maxVisible * rowHeight + (files.Count > 10 ? 30 : 5);
            // An x of 400 with a width of 100 lines the button's right edge up with the 500-wide
            // rows.
            ElementBounds cancelBtnBounds = ElementBounds.Fixed(buttonWidth - 100, cancelY, 100, 30);

            SingleComposer.AddSmallButton(
                Lang.Get("Cancel"),
                () =>
                {
                    TryClose();
                    return true;
                },
                cancelBtnBounds,
                EnumButtonStyle.Normal
            );

            SingleComposer.EndChildElements().Compose();
        }
    }
}
