/*
 * Moves journal page pixels between client and server over one network channel and keeps them in
 * the world save. To save, the client gzips the raw pixels and sends them; the server checks that
 * the journal ID is not empty and that the player holds an item with that ID, then stores the
 * bytes unchanged under a per-page key. To load, the client asks for one page or a range of pages;
 * the server returns the stored bytes without recompressing them, and the client passes them to
 * the open sketchbook dialog. A separate ID-sync packet writes a journal ID and optional title
 * onto an item the sender owns. RegisterChannel must run before any send or request method,
 * because those look the channel up by its id.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace DalleTia
{
    /// <summary>
    /// Network layer: sends compressed journal pixel data between client and server.
    /// </summary>
    public class JournalNetworkHandler
    {
        /// <summary>
        /// Both sides must register under this same id, or packets sent by one side never reach the
        /// other side's handlers.
        /// </summary>
        private const string NetworkChannelId = "dalletia";
        /// <summary>
        /// The Side of this API decides which handlers RegisterChannel installs, and each handler
        /// casts it to the server or client API for its side.
        /// </summary>
        private ICoreAPI api;

        public JournalNetworkHandler(ICoreAPI api)
        {
            this.api = api;
        }

        /// <summary>
        /// Both branches register the same six message types in the same order, so either side can
        /// serialize every packet; only the handlers differ. The server handles saves, single and
        /// bulk load requests and ID syncs, while the client handles the two response types.
        /// </summary>
        public void RegisterChannel()
        {
            if (api.Side == EnumAppSide.Server)
            {
                ICoreServerAPI sapi = api as ICoreServerAPI;
                sapi.Network.RegisterChannel(NetworkChannelId)
                    .RegisterMessageType<JournalSavePacket>()
                    .RegisterMessageType<JournalLoadRequestPacket>()
                    .RegisterMessageType<JournalLoadResponsePacket>()
                    .RegisterMessageType<JournalIdSyncPacket>()
                    .RegisterMessageType<JournalBulkLoadRequestPacket>()
                    .RegisterMessageType<JournalBulkLoadResponsePacket>()
                    .SetMessageHandler<JournalSavePacket>(OnServerReceiveJournalData)
                    .SetMessageHandler<JournalLoadRequestPacket>(OnServerReceiveLoadRequest)
                    .SetMessageHandler<JournalIdSyncPacket>(OnServerReceiveIdSync)
                    .SetMessageHandler<JournalBulkLoadRequestPacket>(OnServerReceiveBulkLoadRequest);
            }
            else
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                capi.Network.RegisterChannel(NetworkChannelId)
                    .RegisterMessageType<JournalSavePacket>()
                    .RegisterMessageType<JournalLoadRequestPacket>()
                    .RegisterMessageType<JournalLoadResponsePacket>()
                    .RegisterMessageType<JournalIdSyncPacket>()
                    .RegisterMessageType<JournalBulkLoadRequestPacket>()
                    .RegisterMessageType<JournalBulkLoadResponsePacket>()
                    .SetMessageHandler<JournalLoadResponsePacket>(OnClientReceiveLoadResponse)
                    .SetMessageHandler<JournalBulkLoadResponsePacket>(OnClientReceiveBulkLoadResponse);
            }
        }

        /// <summary>
        /// Gzips a whole buffer in memory. The inner using closes the gzip stream before
        /// output.ToArray() runs, which flushes the gzip footer; reading the buffer earlier would
        /// return truncated data. The caller must pass a non-null array.
        /// </summary>
        private static byte[] Compress(byte[] data)
        {
            using (System.IO.MemoryStream output = new System.IO.MemoryStream())
            {
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(output, CompressionLevel.Optimal))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reverses Compress. Input that is not gzip makes the gzip stream throw
        /// InvalidDataException or IOException, and the client load handler relies on this to
        /// recognize raw pixel data.
        /// </summary>
        private static byte[] Decompress(byte[] data)
        {
            using (System.IO.MemoryStream input = new System.IO.MemoryStream(data))
            {
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
                {
                    using (System.IO.MemoryStream output = new System.IO.MemoryStream())
                    {
                        gzip.CopyTo(output);
                        return output.ToArray();
                    }
                }
            }
        }

        // ======== SERVER HANDLERS ========

        private void OnServerReceiveJournalData(
            IServerPlayer fromPlayer,
            JournalSavePacket packet)
        {
            // SECURITY CHECK: Reject saves from players without valid journal IDs
            if (string.IsNullOrEmpty(packet.JournalId))
            {
                api.Logger.Error(
                    "Server: Received save packet from {0} with empty journal ID, aborting to prevent key collision.",
                    fromPlayer.PlayerName);
                return;
            }

            // Only a journal the player holds may be written to.
            if (!fromPlayer.InventoryManager.OpenedInventories.Any(inv => inv.Any(slot => slot.Itemstack?.Attributes?.GetString("journalId") == packet.JournalId)))
            {
                // The check above scans every slot of every opened inventory of the sender for an
                // itemstack whose journalId attribute equals the packet's ID, so a save goes
                // through only while such an item is in one of those inventories.
                api.Logger.Error(
                    "Server: Received save packet from {0} for a journal they do not hold, aborting.",
                    fromPlayer.PlayerName);
                return;
            }

            // The key takes the form journal_{id}_page_{n}: ID "abcd1234ef" and page 3 give
            // "journal_abcd1234ef_page_3". Both load handlers build the same string, so changing
            // the format leaves previously saved pages unreachable. A later save to the same page
            // replaces the stored bytes.
            ICoreServerAPI sapi = api as ICoreServerAPI;
            // Pixels arrive already gzipped by the client - store directly.
            string key = "journal_" + packet.JournalId + "_page_" + packet.PageNumber.ToString();
            sapi.WorldManager.SaveGame.StoreData(key, packet.PixelData);

            // Only the first eight characters of the journal ID go into the log line.
            api.Logger.Notification(
                string.Format("Journal saved: {0} - Journal {1}... page {2} ({3} bytes compressed)",
                fromPlayer.PlayerName, packet.JournalId.Substring(0, 8), packet.PageNumber, packet.PixelData.Length));
        }

        /// <summary>
        /// This handler checks only for an empty ID. It answers every other request, including one
        /// for a page that was never saved.
        /// </summary>
        private void OnServerReceiveLoadRequest(
            IServerPlayer fromPlayer,
            JournalLoadRequestPacket packet)
        {
            // SECURITY CHECK: Reject loads from players without valid journal IDs
            if (string.IsNullOrEmpty(packet.JournalId))
            {
                api.Logger.Error(
                    "Server: Received load request from {0} with empty journal ID, aborting.",
                    fromPlayer.PlayerName);
                return;
            }

            ICoreServerAPI sapi = api as ICoreServerAPI;
            string key = "journal_" + packet.JournalId + "_page_" + packet.PageNumber.ToString();

            // Server stores them already gzipped (as sent from client).
            // Just retrieve and send them back as-is — no recompression.
            byte[] compressedPixelData = sapi.WorldManager.SaveGame.GetData(key);

            // A page with nothing stored goes back as a zero-length array. The client skips
            // decompression for it and hands the dialog an empty page.
            JournalLoadResponsePacket response = new JournalLoadResponsePacket
            {
                JournalId = packet.JournalId,
                PageNumber = packet.PageNumber,
                PixelData = compressedPixelData ?? new byte[0]
            };

            // The response goes only to the player who sent the request.
            sapi.Network.GetChannel(NetworkChannelId).SendPacket(response, fromPlayer);

            if (compressedPixelData != null)
            {
                api.Logger.Debug(
                    string.Format("Journal loaded: {0} - Journal {1}... page {2} ({3} bytes sent)",
                    fromPlayer.PlayerName, packet.JournalId.Substring(0, 8), packet.PageNumber, compressedPixelData.Length));
            }
            else
            {
                api.Logger.Debug(
                    string.Format("Journal page empty: {0} - Journal {1}... page {2}",
                    fromPlayer.PlayerName, packet.JournalId.Substring(0, 8), packet.PageNumber));
            }
        }

        /// <summary>
        /// Gathers the pages 0 to PageCount-1 of one journal into one response. A PageCount of zero
        /// or less runs the loop zero times and sends back empty lists.
        /// </summary>
        private void OnServerReceiveBulkLoadRequest(IServerPlayer fromPlayer, JournalBulkLoadRequestPacket packet)
        {
            // SECURITY CHECK: Reject bulk loads from players without valid journal IDs
            if (string.IsNullOrEmpty(packet.JournalId))
            {
                api.Logger.Error(
                    "Server: Received bulk load request from {0} with empty journal ID, aborting.",
                    fromPlayer.PlayerName);
                return;
            }

            ICoreServerAPI sapi = api as ICoreServerAPI;
            // PageCount repeats the requested count, so the client can tell how many pages there
            // were, apart from how many came back.
            JournalBulkLoadResponsePacket response = new JournalBulkLoadResponsePacket
            {
                JournalId = packet.JournalId,
                PageCount = packet.PageCount
            };

            // Server stores them already gzipped (as sent from client).
            // Just retrieve and send them back as-is — no recompression.
            for (int i = 0; i < packet.PageCount; i++)
            {
                // Same key format as the single-page path. Example: PageCount 3 with only pages 0
                // and 2 stored gives PageKeys [0, 2] and two PageData entries.
                string key = "journal_" + packet.JournalId + "_page_" + i.ToString();
                byte[] compressedData = sapi.WorldManager.SaveGame.GetData(key);

                // Pages that are missing or zero-length are left out completely rather than sent
                // as empty entries.
                if (compressedData != null && compressedData.Length > 0)
                {
                    try
                    {
                        // Keys and data are added together, so PageKeys[i] always names the page
                        // whose bytes are PageData[i].
                        response.PageKeys.Add(i);
                        response.PageData.Add(compressedData); // Already gzipped — no recompression needed
                    }
                    catch
                    {
                    }
                }
            }

            sapi.Network.GetChannel(NetworkChannelId).SendPacket(response, fromPlayer);

            // The logged count is the number of pages actually found, which can be lower than the
            // requested PageCount.
            api.Logger.Notification(
                string.Format("Bulk export: {0} - Journal {1}... {2} pages sent",
                fromPlayer.PlayerName, packet.JournalId.Substring(0, 8), response.PageKeys.Count));
        }

        /// <summary>
        /// Writes the journal ID, and optionally the title, onto an itemstack in one of the
        /// sender's own inventories, found by inventory id and slot index. If the inventory or the
        /// stack is missing, only a warning is logged and nothing changes.
        /// </summary>
        private void OnServerReceiveIdSync(
            IServerPlayer fromPlayer,
            JournalIdSyncPacket packet)
        {
            // The lookup goes through the sender's own inventory manager, so the slot address can
            // only point into that player's inventories.
            IInventory playerInventory = fromPlayer.InventoryManager.GetOwnInventory(packet.InventoryId);

            if (playerInventory != null)
            {
                ItemSlot itemSlot = playerInventory[packet.SlotId];
                if (itemSlot?.Itemstack != null)
                {
                    // Ensure Attributes exists
                    if (itemSlot.Itemstack.Attributes == null)
                    {
                        // A new empty TreeAttribute is created when the stack has no attributes,
                        // so the SetString calls below have somewhere to write.
                        itemSlot.Itemstack.Attributes = new Vintagestory.API.Datastructures.TreeAttribute();
                    }

                    // Set the real journal ID on the server item, and the title it was renamed to
                    itemSlot.Itemstack.Attributes.SetString("journalId", packet.JournalId);
                    // A null title leaves any existing title attribute unchanged; only the
                    // journalId attribute is always overwritten.
                    if (packet.Title != null) itemSlot.Itemstack.Attributes.SetString("title", packet.Title);
                    // The slot and the inventory are both marked dirty, so the changed attributes
                    // are sent back to the client.
                    itemSlot.MarkDirty();

                    // Mark slot dirty to ensure sync back to client
                    playerInventory.MarkSlotDirty(packet.SlotId);

                    api.Logger.Notification(
                        $"Server: Synced journal ID for {fromPlayer.PlayerName}: {packet.JournalId.Substring(0, 8)}...");
                }
                else
                {
                    api.Logger.Warning(
                        $"Server: Failed to sync journal ID - slot {packet.SlotId} in {packet.InventoryId} is null or empty");
                }
            }
            else
            {
                api.Logger.Warning(
                    $"Server: Failed to sync journal ID - inventory {packet.InventoryId} not found");
            }
        }

        // ======== CLIENT HANDLERS ========

        private void OnClientReceiveLoadResponse(JournalLoadResponsePacket packet)
        {
            // The response is given to the first open GuiDialogSketchbook. If no sketchbook is
            // open, the response is dropped silently.
            ICoreClientAPI capi = api as ICoreClientAPI;
            GuiDialogSketchbook? sketchbookDlg = capi.Gui.OpenedGuis.Find(
                dlg => dlg is GuiDialogSketchbook) as GuiDialogSketchbook;

            if (sketchbookDlg != null)
            {
                byte[] pixelData = packet.PixelData;

                // Detect compression automatically:
                // Try to decompress. If it succeeds, the data was compressed (new format).
                // If it fails, the data was sent uncompressed (old format) — use it as-is.
                if (pixelData != null && pixelData.Length > 0)
                {
                    // When decompression succeeds, the stored bytes were gzip. When it throws,
                    // pixelData keeps the raw bytes and only a warning is logged, so data saved
                    // without gzip still loads.
                    try
                    {
                        pixelData = Decompress(pixelData);
                    }
                    catch (System.IO.InvalidDataException ex)
                    {
                        // Not gzip data — already in raw format
                        api.Logger.Warning(
                            $"Load response for page {packet.PageNumber} appears uncompressed (legacy). Reason: {ex.Message}");
                    }
                    catch (System.IO.IOException ex)
                    {
                        // Not gzip data — already in raw format
                        api.Logger.Warning(
                            $"Load response for page {packet.PageNumber} appears uncompressed (legacy). Reason: {ex.Message}");
                    }
                }

                // The dialog always gets a non-null array, empty when the server had nothing
                // stored.
                sketchbookDlg.OnLoadResponseReceived(
                    packet.JournalId,
                    packet.PageNumber,
                    pixelData ?? new byte[0]);
            }
        }

        /// <summary>
        /// Unlike the single-page path, the packet is passed on as it arrived, so each PageData
        /// entry is still gzip-compressed when the dialog receives it.
        /// </summary>
        private void OnClientReceiveBulkLoadResponse(JournalBulkLoadResponsePacket packet)
        {
            ICoreClientAPI capi = api as ICoreClientAPI;
            GuiDialogSketchbook? sketchbookDlg = capi.Gui.OpenedGuis.Find(
                dlg => dlg is GuiDialogSketchbook) as GuiDialogSketchbook;

            if (sketchbookDlg != null)
            {
                sketchbookDlg.OnBulkLoadResponseReceived(packet);
            }
        }

        /// <summary>
        /// Client: Compresses pixel data and sends it to the server.
        /// </summary>
        public void SendJournalData(
            string journalId,
            int pageNumber,
            byte[] pixelData)
        {
            // Every client send method returns at once on the server side, because they cast api
            // to ICoreClientAPI.
            if (api.Side != EnumAppSide.Client)
                return;

            // SECURITY CHECK: Never send journal data with empty ID
            if (string.IsNullOrEmpty(journalId))
            {
                api.Logger.Error("Client: Attempted to send journal data with empty ID, aborting.");
                return;
            }

            // Compress from scratch - do NOT rely on a previously compressed buffer.
            // The caller passes raw decoded pixels here; compressing here ensures
            // correct round-trip regardless of call order.
            byte[] compressed = Compress(pixelData);

            // Compress runs on every call, so the server receives and stores a fresh gzip buffer
            // made from the raw pixels given here.
            JournalSavePacket packet = new JournalSavePacket
            {
                JournalId = journalId,
                PageNumber = pageNumber,
                PixelData = compressed
            };

            ICoreClientAPI capi = api as ICoreClientAPI;
            capi.Network.GetChannel(NetworkChannelId)
                .SendPacket(packet);
        }

        /// <summary>
        /// Client: Sends already-compressed pixel data to the server.
        /// </summary>
        public void SendCompressedJournalData(
            string journalId,
            int pageNumber,
            byte[] compressedPixelData)
        {
            // Sends the bytes exactly as given. If they are not gzip, the server still stores
            // them, and a later single-page load falls back to treating them as raw pixels.
            if (api.Side != EnumAppSide.Client)
                return;

            if (string.IsNullOrEmpty(journalId))
            {
                api.Logger.Error("Client: Attempted to send compressed journal data with empty ID, aborting.");
                return;
            }

            JournalSavePacket packet = new JournalSavePacket
            {
                JournalId = journalId,
                PageNumber = pageNumber,
                PixelData = compressedPixelData
            };

            ICoreClientAPI capi = api as ICoreClientAPI;
            capi.Network.GetChannel(NetworkChannelId)
                .SendPacket(packet);
        }

        /// <summary>
        /// Client: Requests pixel data from the server for a specific journal and page.
        /// </summary>
        public void RequestJournalData(string journalId, int pageNumber)
        {
            if (api.Side != EnumAppSide.Client)
                return;

            // SECURITY CHECK: Never request journal data with empty ID
            if (string.IsNullOrEmpty(journalId))
            {
                api.Logger.Error("Client: Attempted to request journal data with empty ID, aborting.");
                return;
            }

            // Only the request is sent here. The page arrives later through
            // OnClientReceiveLoadResponse.
            JournalLoadRequestPacket packet = new JournalLoadRequestPacket
            {
                JournalId = journalId,
                PageNumber = pageNumber
            };

            ICoreClientAPI capi = api as ICoreClientAPI;
            capi.Network.GetChannel(NetworkChannelId)
                .SendPacket(packet);
        }

        /// <summary>
        /// Client: Requests all pages for a specific journal in one packet.
        /// </summary>
        public void RequestBulkJournalData(string journalId, int pageCount)
        {
            if (api.Side != EnumAppSide.Client)
                return;

            if (string.IsNullOrEmpty(journalId))
            {
                api.Logger.Error("Client: Attempted to request bulk journal data with empty ID, aborting.");
                return;
            }

            // pageCount sets how many page indexes, counted from 0, the server looks up. Pages at
            // or above that count are never returned.
            JournalBulkLoadRequestPacket packet = new JournalBulkLoadRequestPacket
            {
                JournalId = journalId,
                PageCount = pageCount
            };

            ICoreClientAPI capi = api as ICoreClientAPI;
            capi.Network.GetChannel(NetworkChannelId)
                .SendPacket(packet);
        }

        /// <summary>
        /// Client: Sends an ID sync packet to the server, with the journal's new title after a rename.
        /// </summary>
        public void SendJournalIdSync(string inventoryId, int slotId, string journalId, string title = null)
        {
            if (api.Side != EnumAppSide.Client)
                return;

            // Title is left null when not given, and the server then keeps the item's current
            // title.
            JournalIdSyncPacket packet = new JournalIdSyncPacket
            {
                InventoryId = inventoryId,
                SlotId = slotId,
                JournalId = journalId,
                Title = title
            };

            ICoreClientAPI capi = api as ICoreClientAPI;
            capi.Network.GetChannel(NetworkChannelId)
                .SendPacket(packet);
        }
    }

    // ---- ProtoBuf contract classes ----

    [ProtoContract]
    public class JournalSavePacket
    {
        /// <summary>
        /// The ProtoMember numbers define the wire layout. Both sides use these classes, and
        /// renumbering a member breaks decoding between mismatched builds.
        /// </summary>
        [ProtoMember(1)]
        public string JournalId { get; set; } = "";

        [ProtoMember(2)]
        public int PageNumber { get; set; }

        /// <summary>
        /// The empty-array default means a new packet never carries null pixel data unless a caller
        /// sets it to null.
        /// </summary>
        [ProtoMember(3)]
        public byte[] PixelData { get; set; } = new byte[0];
    }

    [ProtoContract]
    public class JournalLoadRequestPacket
    {
        [ProtoMember(1)]
        public string JournalId { get; set; } = "";

        [ProtoMember(2)]
        public int PageNumber { get; set; }
    }

    [ProtoContract]
    public class JournalLoadResponsePacket
    {
        [ProtoMember(1)]
        public string JournalId { get; set; } = "";

        [ProtoMember(2)]
        public int PageNumber { get; set; }

        [ProtoMember(3)]
        public byte[] PixelData { get; set; } = new byte[0];
    }

    [ProtoContract]
    public class JournalIdSyncPacket
    {
        [ProtoMember(1)]
        public string InventoryId { get; set; } = "";

        [ProtoMember(2)]
        public int SlotId { get; set; }

        [ProtoMember(3)]
        public string JournalId { get; set; } = "";

        /// <summary>
        /// Title has no default value, so it stays null when not set, and the server reads null as
        /// "keep the existing title".
        /// </summary>
        [ProtoMember(4)]
        public string Title { get; set; }
    }

    [ProtoContract]
    public class JournalBulkLoadRequestPacket
    {
        [ProtoMember(1)]
        public string JournalId { get; set; } = "";

        [ProtoMember(2)]
        public int PageCount { get; set; }
    }

    [ProtoContract]
    public class JournalBulkLoadResponsePacket
    {
        [ProtoMember(1)]
        public string JournalId { get; set; } = "";

        [ProtoMember(2)]
        public int PageCount { get; set; }

        /// <summary>
        /// This list runs parallel to PageData: entry i of this list is the page number for entry i
        /// of PageData.
        /// </summary>
        [ProtoMember(3)]
        public List<int> PageKeys { get; set; } = new List<int>();

        [ProtoMember(4)]
        public List<byte[]> PageData { get; set; } = new List<byte[]>();
    }
}
