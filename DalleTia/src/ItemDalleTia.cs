/*
 * Defines the journal item. It renders an open-book model when the journal is open, gives each
 * stack its own journal ID, and opens the sketchbook dialog on right-click. The ID is a Guid
 * string stored in the stack attribute "journalId". Crafting always assigns a fresh ID, and a
 * stack found without one gets one on first use, with the client sending its value through the mod
 * system's network handler. The open model is tesselated once, on first need, and shared by all
 * stacks of this item until unload. A "title" attribute replaces the displayed item name.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace DalleTia
{
    public class ItemDalleTia : Item
    {
        private ICoreClientAPI capi;
        /// <summary>
        /// Read from the item's JSON attributes in OnLoaded, falling back to 10 when "maxPages" is
        /// absent, and passed to each sketchbook dialog.
        /// </summary>
        private int maxPages;

        /// <summary>
        /// One mesh serves the whole item type rather than each stack; it stays null until the
        /// first open-book render and is freed in OnUnloaded.
        /// </summary>
        private MultiTextureMeshRef openMeshRef;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // On a server-side instance this cast gives null, so capi is used only inside the
            // client branch of OnHeldInteractStart.
            this.capi = api as ICoreClientAPI;
            maxPages = Attributes["maxPages"].AsInt(10);
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            base.OnUnloaded(api);
            openMeshRef?.Dispose();
        }

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);

            bool isOpen = itemstack.Attributes.GetBool("isOpen", false);

            // For the third-person hand view the stored flag is ignored, and the book shows open
            // whenever any GuiDialogSketchbook is open on this client.
            if (target == EnumItemRenderTarget.HandTp)
            {
                isOpen = false;
                foreach (var gui in capi.Gui.OpenedGuis)
                {
                    if (gui is GuiDialogSketchbook)
                    {
                        isOpen = true;
                        break;
                    }
                }
            }

            if (isOpen)
            {
                // Tesselation and upload happen once. If the shape asset is missing, openMeshRef
                // stays null, so the closed model is drawn and the warning is logged again on each
                // open-book render.
                if (openMeshRef == null)
                {
                    var openShapeLoc = new AssetLocation("dalletia", "shapes/block/small-normal-open.json");
                    var openShape = capi.Assets.TryGet(openShapeLoc)?.ToObject<Shape>();

                    if (openShape != null)
                    {
                        var texSource = capi.Tesselator.GetTextureSource(this);
                        capi.Tesselator.TesselateShape("journalopen", openShape, out MeshData meshData, texSource);
                        openMeshRef = capi.Render.UploadMultiTextureMesh(meshData);
                    }
                    else
                    {
                        capi.Logger.Warning("[DalleTia] Could not load open shape at: " + openShapeLoc);
                    }
                }

                if (openMeshRef != null) renderinfo.ModelRef = openMeshRef;
            }
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Shift-clicks, non-player entities and empty slots all fall back to the base item
            // behaviour without opening the journal.
            if (byEntity.Controls.ShiftKey)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            var player = (byEntity as EntityPlayer)?.Player;
            if (player == null)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            ItemStack itemstack = slot.Itemstack;
            if (itemstack == null)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // Makes sure the attribute tree exists before journalId is read or written.
            if (itemstack.Attributes == null)
            {
                itemstack.Attributes = new TreeAttribute();
            }

            string journalId = itemstack.Attributes.GetString("journalId");
            // A stack that has no ID yet gets one here on first use.
            if (string.IsNullOrEmpty(journalId))
            {
                // Each side that runs this creates its own Guid. The client then sends its value
                // along with the inventory ID and slot index that locate the stack.
                journalId = Guid.NewGuid().ToString();
                itemstack.Attributes.SetString("journalId", journalId);
                slot.MarkDirty();

                if (api.Side == EnumAppSide.Server)
                {
                    api.Logger.Notification("Server: Assigned new journal ID: " + journalId);
                }
                else if (api.Side == EnumAppSide.Client)
                {
                    var modSystem = api.ModLoader.GetModSystem<DalleTiaModSystem>();
                    var networkHandler = modSystem.GetNetworkHandler();
                    int slotId = slot.Inventory.GetSlotId(slot);

                    networkHandler.SendJournalIdSync(slot.Inventory.InventoryID, slotId, journalId);
                    api.Logger.Notification("Client: Assigned new journal ID and synced: " + journalId);
                }
            }

            if (api.Side == EnumAppSide.Client)
            {
                GuiDialogSketchbook sketchbookDialog = new GuiDialogSketchbook(slot, capi, maxPages);
                sketchbookDialog.TryOpen();
            }

            // PreventDefault stops the default held interaction once the journal has been handled.
            handling = EnumHandHandling.PreventDefault;
        }

        public override void OnCreatedByCrafting(ItemSlot[] allInputSlots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputSlots, outputSlot, byRecipe);

            var itemstack = outputSlot.Itemstack;
            if (itemstack == null) return;

            if (itemstack.Attributes == null)
            {
                itemstack.Attributes = new TreeAttribute();
            }

            // Crafting overwrites any existing ID with a new Guid, so a crafted journal never
            // keeps an ID from its inputs.
            string journalId = Guid.NewGuid().ToString();
            itemstack.Attributes.SetString("journalId", journalId);
            outputSlot.MarkDirty();

            if (api.Side == EnumAppSide.Server)
            {
                api.Logger.Notification("Server: Created new journal with ID: " + journalId);
            }
        }

        public override string GetHeldItemName(ItemStack itemStack)
        {
            string localTitle = itemStack.Attributes?.GetString("title");
            if (!string.IsNullOrEmpty(localTitle))
            {
                return localTitle;
            }

            return base.GetHeldItemName(itemStack);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

            var itemstack = inSlot.Itemstack;
            if (withDebugInfo && itemstack?.Attributes != null)
            {
                string journalId = itemstack.Attributes.GetString("journalId");
                if (!string.IsNullOrEmpty(journalId))
                {
                    // Only the first eight characters are shown, and Math.Min keeps Substring in
                    // range for shorter IDs.
                    dsc.AppendLine($"Journal ID: {journalId.Substring(0, Math.Min(8, journalId.Length))}...");
                }
            }
        }
    }
}
