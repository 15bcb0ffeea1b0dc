/*
 * Drives the journal item and its sketchbook dialog on the shared in-process host, through the
 * same calls the game makes on use, click, crafting and render. OpenJournal closes every open
 * dialog, puts a fresh journal in the active hotbar slot and uses it, so the single sketchbook
 * found afterwards is the new one. Draw and Pixel convert between page cells, screen positions and
 * the book's flat RGBA buffer. The tests follow a page from the canvas to gzip data in the
 * server's save game and back, export and import through files in the mod's export folder, and
 * send a rename to the server's copy of the stack.
 */
using System.IO.Compression;
using System.Text;
using DalleTia;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class DalleTiaTests
    {
        /// <summary>
        /// Resolved from the client world on each access, so every use goes through the client-side
        /// item whose handler opens the dialog.
        /// </summary>
        private static Item ClientJournal => Program.Host.Client.World.GetItem(new AssetLocation("dalletia:journal"));
        private static List<GuiDialog> Opened => Program.Host.Client.Gui.OpenedGuis;
        /// <summary>
        /// Tests write and read export files here directly, beside the ones the mod writes.
        /// </summary>
        private static string ExportFolder => Path.Combine(Program.DataPath, "config", "VintagestoryData", "ModData", "dalletia", "exports");

        /// <summary>The player, holding a fresh journal, uses it on the client: the sketchbook opens.</summary>
        private static (ItemSlot Slot, GuiDialogSketchbook Book) OpenJournal()
        {
            // Closing everything first keeps a dialog left by an earlier test out of the Single()
            // lookup at the end.
            foreach (var dialog in Opened.ToArray()) dialog.TryClose();
            var slot = Program.Host.Player.InventoryManager.ActiveHotbarSlot;
            // A new stack has no attributes, so the first use must assign the journal id.
            slot.Itemstack = new ItemStack(ClientJournal);
            var handling = EnumHandHandling.NotHandled;
            ClientJournal.OnHeldInteractStart(slot, Program.Host.Player.Entity, null, null, true, ref handling);
            // PreventDefault shows the item took the interaction; a stack it does not handle fails
            // here.
            Assert.Equal(EnumHandHandling.PreventDefault, handling);
            return (slot, Opened.OfType<GuiDialogSketchbook>().Single());
        }

        /// <summary>
        /// The assertion makes a button whose handler reports the click as unhandled fail the test.
        /// </summary>
        private static void Click(GuiDialog dialog, string text) => Assert.True(dialog.SingleComposer.FindByText(text).OnClick());

        private static void Draw(GuiDialogSketchbook book, int x, int y)
        {
            // Each page cell is 4 screen pixels wide, and the canvas starts 40 pixels down; the +1
            // lands inside the cell, not on its edge. Cell (5,7) is pressed at screen (21, 69).
            book.OnMouseDown(new MouseEvent(x * 4 + 1, 40 + y * 4 + 1));
            book.OnMouseUp(new MouseEvent(x * 4 + 1, 40 + y * 4 + 1));
        }

        /// <summary>
        /// Pixels is 128 pixels wide with 4 bytes per pixel, so cell (5,7) starts at byte
        /// (7*128+5)*4 = 3604.
        /// </summary>
        private static byte[] Pixel(GuiDialogSketchbook book, int x, int y) => book.Pixels.Skip((y * 128 + x) * 4).Take(4).ToArray();

        [Fact]
        public void UsingTheJournalGivesItAnIdOnceAndOpensTheSketchbook()
        {
            var (slot, book) = OpenJournal();
            string id = slot.Itemstack.Attributes.GetString("journalId");
            Assert.True(Guid.TryParse(id, out _));
            Assert.True(slot.Itemstack.Attributes.GetBool("isOpen"));
            // The label counts pages from 1, while CurrentPage counts from 0.
            Assert.Equal("Page 1/5", book.SingleComposer.GetElement("pagelabel").Text);
            // The log line with this id shows the client passed the new id on.
            Assert.Contains(Logger.Entries, e => e.Contains("Client: Assigned new journal ID and synced: " + id));

            var handling = EnumHandHandling.NotHandled;
            // A second use of a journal that already has an id must keep it.
            ClientJournal.OnHeldInteractStart(slot, Program.Host.Player.Entity, null, null, true, ref handling);
            Assert.Equal(id, slot.Itemstack.Attributes.GetString("journalId"));

            foreach (var dialog in Opened.ToArray()) dialog.TryClose();
            // Closing the dialog clears isOpen on the stack again.
            Assert.False(slot.Itemstack.Attributes.GetBool("isOpen"));
            // With the sneak key held, the handler leaves handling as NotHandled and opens no
            // book; finally releases the key so the shared player does not stay sneaking for later
            // tests.
            Program.Host.Player.Entity.Controls.ShiftKey = true;
            try
            {
                handling = EnumHandHandling.NotHandled;
                ClientJournal.OnHeldInteractStart(slot, Program.Host.Player.Entity, null, null, true, ref handling);
                Assert.Equal(EnumHandHandling.NotHandled, handling);
                Assert.Empty(Opened.OfType<GuiDialogSketchbook>());
            }
            finally { Program.Host.Player.Entity.Controls.ShiftKey = false; }
        }

        [Fact]
        public void CraftingNamingDebugInfoAndTheOpenBookModel()
        {
            var journal = ClientJournal;
            var output = new DummySlot(new ItemStack(journal));
            journal.OnCreatedByCrafting(Array.Empty<ItemSlot>(), output, new GridRecipe());
            string first = output.Itemstack.Attributes.GetString("journalId");
            // Crafting again assigns a new id even though the stack already has one.
            journal.OnCreatedByCrafting(Array.Empty<ItemSlot>(), output, new GridRecipe());
            Assert.NotEqual(first, output.Itemstack.Attributes.GetString("journalId"));

            Assert.Equal("Journal", output.Itemstack.GetName());
            output.Itemstack.Attributes.SetString("title", "Birds of the marsh");
            Assert.Equal("Birds of the marsh", output.Itemstack.GetName());
            var info = new StringBuilder();
            journal.GetHeldItemInfo(output, info, Program.Host.Client.World, true);
            // The held info shows the first 8 characters of the id followed by "...".
            Assert.Equal($"Journal ID: {output.Itemstack.Attributes.GetString("journalId")[..8]}...", info.ToString().Trim());

            var render = new ItemRenderInfo();
            journal.OnBeforeRender(Program.Host.Client, output.Itemstack, EnumItemRenderTarget.HandTp, ref render);
            // A closed journal gets no model ref; setting isOpen makes OnBeforeRender supply one.
            Assert.Null(render.ModelRef);
            output.Itemstack.Attributes.SetBool("isOpen", true);
            journal.OnBeforeRender(Program.Host.Client, output.Itemstack, EnumItemRenderTarget.Gui, ref render);
            Assert.NotNull(render.ModelRef);
        }

        [Fact]
        public void DrawnPagesAreSavedOnTheServerAndLoadedBack()
        {
            var (slot, book) = OpenJournal();
            string id = slot.Itemstack.Attributes.GetString("journalId");
            // RGBA bytes: red 200, green 10, blue 20, fully opaque.
            book.BrushColor = new byte[] { 200, 10, 20, 255 };
            Draw(book, 5, 7);
            Assert.Equal(new byte[] { 200, 10, 20, 255 }, Pixel(book, 5, 7));

            // Turning the page stores page 0 and shows page 1, which is blank.
            Click(book, ">");
            Assert.Equal(1, book.CurrentPage);
            Assert.All(book.Pixels, b => Assert.Equal(0, b));
            var saveGame = Program.Host.Server.WorldManager.SaveGame;
            // Each page is stored under journal_{id}_page_{n}, gzip-compressed; decompressed, it
            // holds as many bytes as the page buffer.
            using (var gzip = new GZipStream(new MemoryStream(saveGame.GetData($"journal_{id}_page_0")), CompressionMode.Decompress))
            {
                var stored = new MemoryStream();
                gzip.CopyTo(stored);
                Assert.Equal(book.Pixels.Length, stored.Length);
            }

            // Turning back loads page 0 from the stored data.
            Click(book, "<");
            Assert.Equal(new byte[] { 200, 10, 20, 255 }, Pixel(book, 5, 7));

            // A page stored before pages were compressed loads as it is.
            var legacy = new byte[GuiDialogSketchbook.PageBytes];
            // A marker byte that shows after loading that the raw bytes were read as they are.
            legacy[0] = 9;
            saveGame.StoreData($"journal_{id}_page_2", legacy);
            // From page 0, two turns reach page 2.
            Click(book, ">");
            Click(book, ">");
            Assert.Equal(9, book.Pixels[0]);

            var network = Program.Host.Client.ModLoader.GetModSystem<DalleTiaModSystem>().GetNetworkHandler();
            // An empty journal id stores nothing.
            network.SendJournalData("", 0, new byte[] { 1 });
            Assert.Null(saveGame.GetData("journal__page_0"));
            // Pages of a journal the player does not hold are not written.
            string foreign = Guid.NewGuid().ToString();
            network.SendJournalData(foreign, 0, new byte[] { 1 });
            Assert.Null(saveGame.GetData($"journal_{foreign}_page_0"));
            book.TryClose();
        }

        [Fact]
        public void TheCanvasShowsTheStrokesAndTheLoadedPage()
        {
            var (_, book) = OpenJournal();
            var canvas = book.SingleComposer.GetCustomDraw("canvas");
            book.BrushColor = new byte[] { 200, 10, 20, 255 };
            Draw(book, 5, 7);
            // Filled lists each rectangle drawn as (x, y, width, height, r, g, b, a); cell (5,7)
            // at 4 pixels per cell gives (20, 28, 4, 4), and the colour bytes are scaled to 0..1.
            Assert.Equal((20.0, 28.0, 4.0, 4.0, 200 / 255.0, 10 / 255.0, 20 / 255.0, 1.0), canvas.Surface.Filled.Single());
            Click(book, ">");
            Assert.Empty(canvas.Surface.Filled);
            Click(book, "<");
            // The reloaded page draws the same cell again.
            Assert.Equal((20.0, 28.0), (canvas.Surface.Filled.Single().X, canvas.Surface.Filled.Single().Y));
            book.TryClose();
        }

        [Fact]
        public void AClickOnAButtonsPositionRunsIt()
        {
            var (_, book) = OpenJournal();
            var next = book.SingleComposer.GetElement("next").Bounds;
            // A point 5 pixels inside the next button's absolute bounds; press and release there
            // turn the page instead of drawing.
            var click = new MouseEvent((int)next.absX + 5, (int)next.absY + 5);
            book.OnMouseDown(click);
            book.OnMouseUp(click);
            Assert.Equal(1, book.CurrentPage);
            book.TryClose();
        }

        [Fact]
        public void TheGridRecipeCraftsAJournalWithAnId()
        {
            var host = Program.Host;
            var recipe = host.Server.World.GridRecipes.Single(r => r.Output.Code.ToString() == "dalletia:journal");
            // Fills one slot per ingredient with its required quantity.
            var grid = recipe.Ingredients.Values.Select(i => new ItemSlot { Itemstack = new ItemStack(Program.Item(i.Code.Path), i.Quantity) }).ToArray();
            Assert.True(recipe.ConsumeInput(host.Player, grid, 1));
            var output = new DummySlot(recipe.Output.ResolvedItemStack.Clone());
            // The output's OnCreatedByCrafting is called as the grid would call it, and it gives
            // the stack a valid id.
            output.Itemstack.Collectible.OnCreatedByCrafting(grid, output, recipe);
            Assert.True(Guid.TryParse(output.Itemstack.Attributes.GetString("journalId"), out _));
        }

        [Fact]
        public void AJournalIsExportedToAFileAndImportedBack()
        {
            var (_, book) = OpenJournal();
            Draw(book, 1, 1);
            // An earlier export of another journal, whose id sorts last.
            string older = Path.Combine(Directory.CreateDirectory(ExportFolder).FullName, "journal_ffffffff_2020-01-01_00-00-00.json");
            File.WriteAllText(older, "{\"Version\":1,\"Pages\":{}}");
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            Click(book, "Export");
            string message = Program.Host.Client.ChatMessages.Last();
            Assert.StartsWith("Journal exported to journal_", message);
            // The file name is the rest of the chat message after its fixed prefix.
            string file = message["Journal exported to ".Length..];
            Assert.Equal(file, JournalExportImport.GetExportFiles()[0]);
            Assert.Contains("\"Version\": 1", File.ReadAllText(Path.Combine(ExportFolder, file)));

            // A second OpenJournal closes the first book and puts a fresh journal, with a new id,
            // in the same slot.
            var (_, other) = OpenJournal();
            // Import opens the file picker, picking a file asks for confirmation, and Yes imports
            // it into this journal.
            Click(other, "Import");
            var picker = Opened.OfType<GuiDialogFileList>().Single();
            Click(picker, file);
            Click(Opened.OfType<GuiDialogConfirm>().Single(), "Yes");
            // The first book drew cell (1,1) with the default brush, which shows here as opaque
            // black.
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(other, 1, 1));

            // A version the importer does not know is refused with a chat message.
            File.WriteAllText(Path.Combine(ExportFolder, "zzz-later.json"), "{\"Version\":2,\"Pages\":{}}");
            Click(other, "Import");
            Click(Opened.OfType<GuiDialogFileList>().Single(), "zzz-later.json");
            Click(Opened.OfType<GuiDialogConfirm>().Single(), "Yes");
            Assert.Equal("Unsupported export version: 2", Program.Host.Client.ChatMessages.Last());
            Assert.Equal("zzz-later.json", JournalExportImport.GetExportFiles()[0]);
            other.TryClose();
        }

        [Fact]
        public void ThePickerShowsTenFilesAndThePromptsAnswerOnceEach()
        {
            var capi = Program.Host.Client;
            string chosen = null;
            var files = Enumerable.Range(0, 12).Select(i => $"file{i:00}.json").ToList();
            var picker = new GuiDialogFileList("Pick", files, f => chosen = f, capi);
            picker.TryOpen();
            // Ten file entries, the overflow note at index 10 and the Cancel button make 12
            // elements.
            Assert.Equal(12, picker.SingleComposer.Elements.Count);
            // 12 files minus the 10 shown leaves 2.
            Assert.Equal("...and 2 more. Delete old exports to see newer ones.", picker.SingleComposer.Elements.Values.ElementAt(10).Text);
            Click(picker, "Cancel");
            Assert.Null(chosen);
            Assert.False(picker.IsOpened());

            var answers = new List<string>();
            // The callbacks answer OK with the text, cancel, and each change of the text.
            var prompt = new DalleTia.GuiDialogGeneric("Name", t => answers.Add("ok:" + t), () => answers.Add("cancel"), t => answers.Add("typed:" + t), capi);
            prompt.TryOpen();
            // Setting the value fires the change callback, so "typed:Moss" is recorded before
            // "ok:Moss".
            prompt.SingleComposer.GetTextInput("textinput").SetValue("Moss");
            Click(prompt, "OK");
            prompt.TryOpen();
            // Closing through the title bar counts as cancel.
            prompt.SingleComposer.OnTitleBarClose();
            var confirm = new GuiDialogConfirm("Sure?", "Really?", () => answers.Add("yes"), () => answers.Add("no"), capi);
            confirm.TryOpen();
            Click(confirm, "No");
            // Each callback fired exactly once, in the order the dialogs were answered.
            Assert.Equal(new[] { "typed:Moss", "ok:Moss", "cancel", "no" }, answers);
        }

        [Fact]
        public void RenamingSetsTheTitle()
        {
            var (slot, book) = OpenJournal();
            Click(book, "Rename");
            var prompt = Opened.OfType<DalleTia.GuiDialogGeneric>().Single();
            prompt.SingleComposer.GetTextInput("textinput").SetValue("Herbarium");
            // Counted before the click, so the check below needs exactly one more sync.
            int synced = Logger.Entries.Count(e => e.Contains("Server: Synced journal ID for tester"));
            Click(prompt, "OK");
            Assert.Equal("Herbarium", slot.Itemstack.GetName());
            // The title reaches the server's handler, which sets it on the server's stack.
            Assert.Equal(synced + 1, Logger.Entries.Count(e => e.Contains("Server: Synced journal ID for tester")));
            // The server's stack sits in the same inventory and slot id as the client's.
            var serverStack = Program.Host.Player.InventoryManager.GetOwnInventory(slot.Inventory.InventoryID)[slot.Inventory.GetSlotId(slot)].Itemstack;
            Assert.Equal("Herbarium", serverStack.GetName());

            // An id sync without a title, as at first use, leaves the title; one with an empty title, from an empty rename, clears it.
            var channel = Program.Host.Client.Network.GetChannel("dalletia");
            // Title is left unset here, as in an id sync at first use.
            var sync = new JournalIdSyncPacket { InventoryId = slot.Inventory.InventoryID, SlotId = slot.Inventory.GetSlotId(slot), JournalId = serverStack.Attributes.GetString("journalId") };
            channel.SendPacket(sync);
            Assert.Equal("Herbarium", serverStack.GetName());
            sync.Title = "";
            channel.SendPacket(sync);
            Assert.NotEqual("Herbarium", serverStack.GetName());
            book.TryClose();
        }
    }
}
