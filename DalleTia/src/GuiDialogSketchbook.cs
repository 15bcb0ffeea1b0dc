/*
 * Lets the player draw on one journal page at a time and keeps that page in step with the server.
 * Opening marks the stack as open, builds the layout and calls LoadPage, which blanks the canvas
 * and asks the server for the page; the reply comes back through OnLoadResponseReceived. Mouse
 * strokes write BrushColor into Pixels and set changed, and SavePage sends the page only while
 * changed is set, on close, on a page turn, on Save and before an export. Export asks for every
 * page in bulk and writes the reply to a file; import sends the pages from a file and reloads the
 * current one.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace DalleTia
{
    /// <summary>
    /// The journal's drawing dialog. A page is a square of RGBA pixels, row by row; pages are
    /// loaded from and saved to the server one at a time, and the whole journal can be exported to
    /// a file and imported back.
    /// </summary>
    public class GuiDialogSketchbook : GuiDialog
    {
        public const int PageSize = 128;
        public const int BytesPerPixel = 4;
        /// <summary>
        /// 128 × 128 × 4 = 65,536 bytes per page; OnLoadResponseReceived accepts only data of
        /// exactly this length.
        /// </summary>
        public const int PageBytes = PageSize * PageSize * BytesPerPixel;
        /// <summary>
        /// Each page pixel is drawn as a square this many screen pixels wide.
        /// </summary>
        public const int Scale = 4;

        private readonly ItemSlot slot;
        private readonly int maxPages;
        private readonly string journalId;
        private readonly JournalNetworkHandler network;
        /// <summary>
        /// The canvas sits 40 pixels below the top of the content and is 512 × 512 screen pixels
        /// (128 × 4); the same bounds are used for drawing and for hit-testing strokes.
        /// </summary>
        private readonly ElementBounds canvasBounds = ElementBounds.Fixed(0, 40, PageSize * Scale, PageSize * Scale);
        /// <summary>
        /// Set only by a mouse-down inside the canvas and cleared by the next mouse-up; mouse moves
        /// paint only while it is set.
        /// </summary>
        private bool drawing;
        /// <summary>
        /// Set by Paint and cleared by a load, a save or a load response, so SavePage sends nothing
        /// for a page that was not drawn on.
        /// </summary>
        private bool changed;

        public int CurrentPage { get; private set; }
        /// <summary>
        /// The pixel at column x, row y starts at byte (y × 128 + x) × 4, in R, G, B, A order; a
        /// new array has alpha 0 everywhere, which DrawCanvas skips.
        /// </summary>
        public byte[] Pixels { get; private set; } = new byte[PageBytes];
        /// <summary>
        /// The colour the mouse draws with, as R, G, B, A.
        /// </summary>
        public byte[] BrushColor { get; set; } = { 0, 0, 0, 255 };

        public override string ToggleKeyCombinationCode => null;
        public override bool PrefersUngrabbedMouse => true;

        public GuiDialogSketchbook(ItemSlot slot, ICoreClientAPI capi, int maxPages) : base(capi)
        {
            this.slot = slot;
            this.maxPages = maxPages;
            // Requests and responses carry this id, and responses for any other journal are
            // ignored.
            journalId = slot.Itemstack.Attributes.GetString("journalId");
            network = capi.ModLoader.GetModSystem<DalleTiaModSystem>().GetNetworkHandler();
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            slot.Itemstack?.Attributes.SetBool("isOpen", true);
            SetupDialog();
            // CurrentPage is kept on the dialog object, so reopening the same dialog returns to
            // the page last shown.
            LoadPage(CurrentPage);
        }

        public override void OnGuiClosed()
        {
            // Saving comes first, so strokes not yet sent still reach the server when the dialog
            // closes.
            SavePage();
            slot.Itemstack?.Attributes.SetBool("isOpen", false);
            slot.MarkDirty();
            base.OnGuiClosed();
        }

        private void SetupDialog()
        {
            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;
            // The canvas spans y 40 to 552, so the buttons start 10 pixels below it.
            int buttonsY = 50 + PageSize * Scale;

            SingleComposer = capi.Gui
                .CreateCompo("sketchbook", dialogBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(slot.Itemstack.GetName(), () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticText(PageLabel(), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 10, 200, 25), "pagelabel")
                .AddDynamicCustomDraw(canvasBounds, DrawCanvas, "canvas")
                .AddSmallButton("<", () => TurnPage(-1), ElementBounds.Fixed(0, buttonsY, 40, 30), EnumButtonStyle.Normal, "prev")
                .AddSmallButton(">", () => TurnPage(1), ElementBounds.Fixed(50, buttonsY, 40, 30), EnumButtonStyle.Normal, "next")
                .AddSmallButton("Save", () => { SavePage(); return true; }, ElementBounds.Fixed(100, buttonsY, 80, 30), EnumButtonStyle.Normal, "save")
                .AddSmallButton("Export", OnExport, ElementBounds.Fixed(190, buttonsY, 80, 30), EnumButtonStyle.Normal, "export")
                .AddSmallButton("Import", OnImport, ElementBounds.Fixed(280, buttonsY, 80, 30), EnumButtonStyle.Normal, "import")
                .AddSmallButton("Rename", OnRename, ElementBounds.Fixed(370, buttonsY, 80, 30), EnumButtonStyle.Normal, "rename")
                .EndChildElements()
                .Compose();
        }

        /// <summary>
        /// CurrentPage counts from zero and the label from one: page 0 of 10 shows "Page 1/10".
        /// </summary>
        private string PageLabel() => $"Page {CurrentPage + 1}/{maxPages}";

        /// <summary>
        /// Paints each pixel of the page that is not fully transparent as a square of Scale screen pixels.
        /// </summary>
        private void DrawCanvas(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            for (int i = 0; i < PageSize * PageSize; i++)
            {
                int offset = i * BytesPerPixel;
                // Pixels with alpha 0 are left unpainted, so the dialog background shows through
                // them.
                if (Pixels[offset + 3] == 0) continue;
                ctx.SetSourceRGBA(Pixels[offset] / 255.0, Pixels[offset + 1] / 255.0, Pixels[offset + 2] / 255.0, Pixels[offset + 3] / 255.0);
                // Example: i = 130 is column 2, row 1, so its square is drawn at (8, 4) and is 4 ×
                // 4.
                ctx.Rectangle(i % PageSize * Scale, i / PageSize * Scale, Scale, Scale);
                ctx.Fill();
            }
        }

        private void RedrawCanvas() => SingleComposer?.GetCustomDraw("canvas")?.Redraw();

        // Drawing

        public override void OnMouseDown(MouseEvent args)
        {
            // Anything but a stroke on the canvas goes to the dialog's elements, such as its buttons.
            if (!canvasBounds.PointInside(args.X, args.Y))
            {
                base.OnMouseDown(args);
                return;
            }
            // A drag that starts outside the canvas, such as on a button, never sets drawing and
            // so never paints.
            drawing = true;
            Paint(args.X, args.Y);
            args.Handled = true;
        }

        public override void OnMouseMove(MouseEvent args)
        {
            // Leaving the canvas mid-stroke does not end it: moves outside go to the elements, and
            // painting resumes on re-entry.
            if (drawing && canvasBounds.PointInside(args.X, args.Y)) Paint(args.X, args.Y);
            else base.OnMouseMove(args);
        }

        public override void OnMouseUp(MouseEvent args)
        {
            // The mouse-up that ends a stroke is kept from the elements; any other is passed on.
            if (!drawing) base.OnMouseUp(args);
            drawing = false;
        }

        private void Paint(int mouseX, int mouseY)
        {
            // Example: a mouse at absX + 9, absY + 21 gives x = 2, y = 5 and byte offset (5 × 128
            // + 2) × 4 = 2568.
            int x = (int)((mouseX - canvasBounds.absX) / Scale);
            int y = (int)((mouseY - canvasBounds.absY) / Scale);
            // All four bytes are copied, so the brush replaces the pixel's colour and alpha rather
            // than blending with them.
            Array.Copy(BrushColor, 0, Pixels, (y * PageSize + x) * BytesPerPixel, BytesPerPixel);
            changed = true;
            RedrawCanvas();
        }

        // Pages

        private void LoadPage(int page)
        {
            CurrentPage = page;
            // The old page is cleared at once and changed reset, so the previous page is not
            // shown, and nothing is saved, while the server's reply is pending.
            Pixels = new byte[PageBytes];
            changed = false;
            // The page label is built once in SetupDialog, so its text is updated here on every
            // load.
            if (SingleComposer?.GetElement("pagelabel") is GuiElement label) label.Text = PageLabel();
            RedrawCanvas();
            network.RequestJournalData(journalId, page);
        }

        /// <summary>
        /// Sends the current page to the server if it was drawn on since it was loaded or saved.
        /// </summary>
        private void SavePage()
        {
            if (!changed) return;
            network.SendJournalData(journalId, CurrentPage, Pixels);
            changed = false;
        }

        private bool TurnPage(int direction)
        {
            // The page stays within 0 to maxPages − 1: on the last of 10 pages (index 9), ">"
            // gives 9 again and nothing is saved or reloaded.
            int page = Math.Clamp(CurrentPage + direction, 0, maxPages - 1);
            if (page == CurrentPage) return true;
            // Saving must precede LoadPage, which replaces Pixels and clears changed.
            SavePage();
            LoadPage(page);
            return true;
        }

        /// <summary>
        /// An empty page comes back as no data; anything but a whole page is left blank.
        /// </summary>
        public void OnLoadResponseReceived(string journalId, int pageNumber, byte[] pixelData)
        {
            // Replies for another journal, or for a page the player has already turned away from,
            // are dropped.
            if (journalId != this.journalId || pageNumber != CurrentPage) return;
            // The data is cloned, so later strokes do not write into the packet's array; any other
            // length, empty included, gives a blank page.
            Pixels = pixelData.Length == PageBytes ? (byte[])pixelData.Clone() : new byte[PageBytes];
            changed = false;
            RedrawCanvas();
        }

        // Export and import

        private bool OnExport()
        {
            // Unsaved strokes are sent before the bulk request, so the export can include them.
            SavePage();
            network.RequestBulkJournalData(journalId, maxPages);
            return true;
        }

        /// <summary>
        /// The pages arrive still compressed, and are written to the export file that way.
        /// </summary>
        public void OnBulkLoadResponseReceived(JournalBulkLoadResponsePacket packet)
        {
            if (packet.JournalId != journalId) return;
            var pages = new Dictionary<int, byte[]>();
            // PageKeys and PageData are parallel lists; a repeated key keeps the later data.
            for (int i = 0; i < packet.PageKeys.Count; i++) pages[packet.PageKeys[i]] = packet.PageData[i];
            try
            {
                // Any exception from writing the file is shown in chat rather than passed on.
                string file = JournalExportImport.Export(journalId, pages, maxPages);
                capi.ShowChatMessage("Journal exported to " + file);
            }
            catch (Exception e)
            {
                capi.ShowChatMessage(e.Message);
            }
        }

        private bool OnImport()
        {
            List<string> files = JournalExportImport.GetExportFiles();
            if (files.Count == 0)
            {
                capi.ShowChatMessage("No exported journals found.");
                return true;
            }
            // Picking a file only opens a confirmation; the import runs only if that is accepted.
            new GuiDialogFileList("Import journal", files, OnImportFileSelected, capi).TryOpen();
            return true;
        }

        private void OnImportFileSelected(string file)
        {
            new GuiDialogConfirm("Import journal", $"Replace the pages of this journal with {file}?", () => Import(file), null, capi).TryOpen();
        }

        private void Import(string file)
        {
            var (data, error) = JournalExportImport.Import(file);
            if (!string.IsNullOrEmpty(error))
            {
                capi.ShowChatMessage(error);
                return;
            }
            foreach (var page in data.Pages)
            {
                // Pages outside 0 to maxPages − 1 are skipped, and the others are decoded from
                // base64 and sent still compressed; the chat count below includes the skipped
                // ones.
                if (page.Key >= 0 && page.Key < maxPages) network.SendCompressedJournalData(journalId, page.Key, Convert.FromBase64String(page.Value));
            }
            capi.ShowChatMessage($"Imported {data.Pages.Count} pages from {file}");
            // Reloading shows the imported version of the current page; strokes on it that were
            // not saved are dropped.
            LoadPage(CurrentPage);
        }

        // Renaming

        private bool OnRename()
        {
            new GuiDialogGeneric("Rename journal", text =>
            {
                slot.Itemstack?.Attributes.SetString("title", text);
                slot.MarkDirty();
                // The server's stack takes the title too, or its next sync of the slot would wipe it.
                network.SendJournalIdSync(slot.Inventory.InventoryID, slot.Inventory.GetSlotId(slot), journalId, text);
                // The title bar is refreshed from the stack's name, which now includes the new
                // title.
                SingleComposer.Title = slot.Itemstack?.GetName();
            }, null, null, capi).TryOpen();
            return true;
        }
    }
}
