/*
 * Runs a container block entity that, on the server, takes one temporal gear from the player's
 * active hotbar slot and charges for 4.8 seconds. It then moves itself, with its inventory, onto
 * the block above the first usable receiver in the player's priority list. Control passes
 * TryStartTeleport → BeginTeleportCharge (at once, or 100 ms later if an open inventory had to be
 * closed) → OnTeleportDelayElapsed → ContinueTeleportResolution, which tries loaded receivers
 * directly and waits on chunk loads for unloaded ones. activeTeleportToken and the pending* fields
 * are shared by every callback, and a token mismatch or cleared state makes a callback exit. The
 * teleportCharging tree attribute carries the charging state to clients, where it drives a
 * rising-pitch charge sound and the "active" block animation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TemporalVesselsCodex;

public sealed class BlockEntityTemporalVessel : BlockEntityGenericTypedContainer
{
    // This is intentionally a BlockEntity, not a raw delayed block ID swap. Surrounding
    // chunks can unload or reload during the wind-up; the token lets stale callbacks
    // exit without deleting the vessel now occupying this position.
    private const int TeleportDelayMs = 4800;
    /// <summary>
    /// Gives the server time to close open inventory dialogs before the charge visuals begin; used
    /// only when CloseOpenInventories closed at least one.
    /// </summary>
    private const int ChargeStartDelayAfterInventoryCloseMs = 100;
    /// <summary>
    /// Shared as the client tick interval for the animation and sound-pitch listeners, and as the
    /// initial delay of the server particle listener.
    /// </summary>
    private const int ChargeAnimationEnsureIntervalMs = 50;
    /// <summary>
    /// Must match TeleportDelayMs (4800 ms = 4.8 s) so the client pitch ramp reaches its top just
    /// as the server resolves the teleport.
    /// </summary>
    private const float TeleportChargeDurationSeconds = 4.8f;
    private const string ChargeAnimationCode = "active";
    private const string TeleportAnimationCode = "temporalvessel-teleport";

    /// <summary>
    /// Non-zero only while the 100 ms start delay is queued.
    /// </summary>
    private long pendingChargeStartCallbackId;
    /// <summary>
    /// Non-zero while the 4.8 s charge delay is queued; cleared before resolution starts.
    /// </summary>
    private long pendingTeleportCallbackId;
    private long chargingParticlesListenerId;
    private long chargePitchListenerId;
    private long chargeAnimationEnsureListenerId;
    /// <summary>
    /// Bumped on each start; every callback captures its own value and exits when it no longer
    /// matches.
    /// </summary>
    private long activeTeleportToken;
    private string? pendingPlayerUid;
    /// <summary>
    /// Non-null from the moment a teleport starts until it completes or is cancelled;
    /// pendingReceiverIndex points at the next candidate to try.
    /// </summary>
    private List<BlockPos>? pendingReceiverCandidates;
    private int pendingReceiverIndex;
    /// <summary>
    /// The one gear taken from the player; on cancel it is dropped or refunded, and on success it
    /// is consumed.
    /// </summary>
    private ItemStack? pendingGearStack;
    /// <summary>
    /// Set only while a successful teleport removes this source block entity, so removal does not
    /// drop the spent gear.
    /// </summary>
    private bool suppressPendingCleanup;
    /// <summary>
    /// Server copy of the charging flag and, on clients, the value read from the synced tree.
    /// </summary>
    private bool syncedCharging;
    private bool clientChargeEffectsActive;
    private bool clientChargeAnimationActive;
    private long clientChargeSoundStartedMs;
    private ILoadedSound? loadedChargeSound;

    /// <summary>
    /// True during any phase: queued start, charging, receiver resolution, or (on clients) the
    /// synced charging flag.
    /// </summary>
    public bool TeleportInProgress => pendingChargeStartCallbackId != 0 || pendingTeleportCallbackId != 0 || pendingReceiverCandidates is not null || syncedCharging;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        RebindInventoryPosition(relinkInventoryId: true);
        if (api is ICoreClientAPI capi)
        {
            UpdateClientChargeEffects(capi);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Falls back to the current MeshAngle when the attribute is absent.
        MeshAngle = tree.GetFloat("tvMeshAngle", MeshAngle);
        syncedCharging = tree.GetBool("teleportCharging");
        // Api can still be null on the first load before Initialize; Initialize then does the
        // relink itself.
        RebindInventoryPosition(relinkInventoryId: Api is not null);
        if (Api is ICoreClientAPI capi)
        {
            UpdateClientChargeEffects(capi);
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetFloat("tvMeshAngle", MeshAngle);
        // Also true during the 100 ms queued start, because the receiver candidates are set before
        // that delay.
        tree.SetBool("teleportCharging", pendingTeleportCallbackId != 0 || pendingReceiverCandidates is not null);
    }

    public override void OnBlockRemoved()
    {
        StopClientChargeAnimation();
        StopClientChargeSound();
        // Removal drops any pending gear as an item at the vessel, except during this vessel's own
        // successful teleport.
        CancelPendingTeleport(refundGearToInventory: false, dropGear: !suppressPendingCleanup && pendingGearStack is not null);
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        StopClientChargeAnimation();
        StopClientChargeSound();
        // Unloading returns pending gear to the player if online, otherwise spawns it at the
        // vessel.
        CancelPendingTeleport(refundGearToInventory: !suppressPendingCleanup && pendingGearStack is not null, dropGear: false);
        base.OnBlockUnloaded();
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        if (TeleportInProgress)
        {
            dsc.AppendLine(Lang.Get("temporalvessels:teleport-info-charging"));
        }
    }

    /// <summary>
    /// Server-only entry point; returns true only when a gear was taken and a charge was started or
    /// queued.
    /// </summary>
    public bool TryStartTeleport(IPlayer byPlayer)
    {
        if (Api?.Side != EnumAppSide.Server)
        {
            return false;
        }

        if (TeleportInProgress)
        {
            TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangTeleportInProgress);
            return false;
        }

        ItemSlot? hotbarSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (hotbarSlot is null || hotbarSlot.Empty || !TemporalVesselsUtil.IsTemporalGear(hotbarSlot.Itemstack))
        {
            return false;
        }

        // The candidates are captured once here; each one is checked again against live state at
        // completion in TryGetReceiverTarget.
        List<BlockPos> receivers = TemporalReceiverRegistry.GetReceiversForPlayerByPriority(Pos, byPlayer.PlayerUID);
        if (receivers.Count == 0)
        {
            TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangNoAvailableReceiver);
            return false;
        }

        // The gear leaves the slot now, so from here on every exit path must drop it, refund it or
        // consume it.
        pendingGearStack = hotbarSlot.TakeOut(1);
        if (pendingGearStack is null)
        {
            return false;
        }

        hotbarSlot.MarkDirty();
        // Incrementing makes callbacks left over from any earlier attempt stale.
        long teleportToken = ++activeTeleportToken;
        pendingPlayerUid = byPlayer.PlayerUID;
        pendingReceiverCandidates = receivers;
        pendingReceiverIndex = 0;
        if (CloseOpenInventories())
        {
            // Give the inventory close a moment before the visible sequence starts.
            pendingChargeStartCallbackId = RegisterDelayedCallback(_ => BeginTeleportCharge(teleportToken), ChargeStartDelayAfterInventoryCloseMs);
        }
        else
        {
            BeginTeleportCharge(teleportToken);
        }
        return true;
    }

    private void BeginTeleportCharge(long teleportToken)
    {
        // Exits if the attempt was cancelled or replaced during the 100 ms start delay.
        if (teleportToken != activeTeleportToken || Api?.World is null || pendingGearStack is null || pendingReceiverCandidates is null)
        {
            return;
        }

        pendingChargeStartCallbackId = 0;
        // 4800 ms matches the 4.8 s client pitch ramp.
        pendingTeleportCallbackId = RegisterDelayedCallback(_ => OnTeleportDelayElapsed(teleportToken), TeleportDelayMs);
        EnsureChargingParticles();
        // Swaps this block to its active variant, which clients use to choose whether to start the
        // animation.
        SetChargingVisual(true);
        Api.World.PlaySoundAt(TemporalVesselsUtil.LatchSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, false, 24f);
        TemporalVesselsUtil.SpawnChargingParticles(Api.World, Pos);
        syncedCharging = true;
        // Syncs teleportCharging to clients, whose FromTreeAttributes then starts the sound and
        // animation.
        MarkDirty(true);
    }

    private void OnTeleportDelayElapsed(long teleportToken)
    {
        if (teleportToken != activeTeleportToken)
        {
            return;
        }

        // The callback has fired, so its id is cleared before any cancel path tries to unregister
        // it.
        pendingTeleportCallbackId = 0;
        if (Api?.World is null || pendingReceiverCandidates is null || pendingReceiverCandidates.Count == 0)
        {
            CancelPendingTeleport(refundGearToInventory: false, dropGear: pendingGearStack is not null);
            return;
        }

        // The player may be offline, in which case this is null; the vessel still moves, and only
        // notifications and refunds need the player.
        ContinueTeleportResolution(teleportToken, FindPendingPlayer());
    }

    /// <summary>
    /// Walks the candidates from pendingReceiverIndex and stops at the first success or at the
    /// first unloaded chunk, which resumes the walk asynchronously. The index advances before each
    /// try, so a resumed walk skips receivers already tried. Example: with candidates [A loaded but
    /// blocked, B unloaded, C], A fails and the index becomes 1; B raises it to 2 and requests a
    /// load; if B then fails, the walk resumes at C. When the list runs out, the gear is dropped
    /// and the player notified.
    /// </summary>
    private void ContinueTeleportResolution(long teleportToken, IPlayer? player)
    {
        if (teleportToken != activeTeleportToken || Api?.World is null || pendingReceiverCandidates is null)
        {
            return;
        }

        if (Api is not ICoreServerAPI sapi)
        {
            CancelPendingTeleport(refundGearToInventory: false, dropGear: pendingGearStack is not null);
            return;
        }

        while (pendingReceiverIndex < pendingReceiverCandidates.Count)
        {
            BlockPos receiverPos = pendingReceiverCandidates[pendingReceiverIndex++];
            if (Api.World.BlockAccessor.GetChunkAtBlockPos(receiverPos) is not null)
            {
                if (TryTeleportToReceiver(player, receiverPos))
                {
                    return;
                }
            }
            else
            {
                RequestReceiverChunkLoad(sapi, teleportToken, receiverPos);
                return;
            }
        }

        AbortTeleport(player, TemporalVesselsUtil.LangNoAvailableReceiver);
    }

    private void RequestReceiverChunkLoad(
        ICoreServerAPI sapi,
        long teleportToken,
        BlockPos receiverPos)
    {
        // Works out the chunk column holding the receiver, so that column can be loaded and
        // pinned.
        int chunkX = ToChunkCoordinate(receiverPos.X);
        int chunkZ = ToChunkCoordinate(receiverPos.Z);
        // Destination remains unavailable until Vintagestory reports the requested column
        // has loaded.
        sapi.WorldManager.LoadChunkColumnPriority(
            chunkX,
            chunkZ,
            new ChunkLoadOptions
            {
                KeepLoaded = true,
                OnLoaded = () => sapi.Event.EnqueueMainThreadTask(() =>
                {
                    // A cancelled or replaced attempt releases the column it had pinned.
                    if (teleportToken != activeTeleportToken || pendingReceiverCandidates is null)
                    {
                        sapi.WorldManager.UnloadChunkColumn(chunkX, chunkZ);
                        return;
                    }

                    IPlayer? player = FindPendingPlayer();
                    if (!TryTeleportToReceiver(player, receiverPos))
                    {
                        // A failed availability check releases the pin.
                        sapi.WorldManager.UnloadChunkColumn(chunkX, chunkZ);
                        ContinueTeleportResolution(teleportToken, player);
                    }
                },
                "temporalvessels:resolve-teleport")
            });
    }

    /// <summary>
    /// Returning true means resolution is over (teleported, or cancelled for lost state); false
    /// means the caller should try the next candidate.
    /// </summary>
    private bool TryTeleportToReceiver(IPlayer? player, BlockPos receiverPos)
    {
        if (Api?.World is null || pendingGearStack is null || pendingReceiverCandidates is null)
        {
            CancelPendingTeleport(refundGearToInventory: false, dropGear: pendingGearStack is not null);
            return true;
        }

        if (!TryGetReceiverTarget(receiverPos, pendingPlayerUid, out BlockPos targetPos))
        {
            return false;
        }

        Block vesselBlock = Api.World.BlockAccessor.GetBlock(Pos);
        // The destination is always placed as the idle variant in the same orientation; if that
        // block is not found, it falls back to the current block.
        Block targetBlock = Api.World.GetBlock(TemporalVesselsUtil.CodeWithSameOrientation(vesselBlock, TemporalVesselsUtil.InactiveVesselCodePath)) ?? vesselBlock;
        TemporalVesselsUtil.SpawnTeleportParticles(Api.World, Pos);
        Api.World.PlaySoundAt(TemporalVesselsUtil.TeleportSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, false, 24f);
        // Place first: if placement fails, keep the source and try the next receiver.
        Api.World.BlockAccessor.SetBlock(targetBlock.Id, targetPos);
        if (Api.World.BlockAccessor.GetBlockEntity(targetPos) is not BlockEntityTemporalVessel movedVessel)
        {
            // Reverts the destination to air; the source stays untouched.
            Api.World.BlockAccessor.ExchangeBlock(0, targetPos);
            return false;
        }

        movedVessel.MeshAngle = MeshAngle;
        // The new block entity gets the same MeshAngle and an inventory bound to its own position
        // before items move into it.
        movedVessel.RebindInventoryPosition(true);
        TransferInventoryTo(movedVessel);
        movedVessel.MarkDirty(true);
        Api.World.BlockAccessor.MarkBlockEntityDirty(targetPos);
        Api.World.BlockAccessor.MarkBlockDirty(targetPos);

        // The destination owns these items now. The old BE must not drop matching copies.
        suppressPendingCleanup = true;
        Api.World.BlockAccessor.RemoveBlockEntity(Pos);
        // The source is emptied only after the destination holds the items.
        Api.World.BlockAccessor.ExchangeBlock(0, Pos);
        Api.World.BlockAccessor.MarkBlockDirty(Pos);
        Api.World.PlaySoundAt(TemporalVesselsUtil.TeleportSound, targetPos.X + 0.5, targetPos.Y + 0.5, targetPos.Z + 0.5, null, false, 24f);
        TemporalVesselsUtil.SpawnTeleportParticles(Api.World, targetPos);

        // This instance has been removed, so its state is cleared directly, without
        // CancelPendingTeleport; the gear is consumed and not refunded.
        pendingPlayerUid = null;
        pendingReceiverCandidates = null;
        pendingReceiverIndex = 0;
        pendingGearStack = null;
        suppressPendingCleanup = false;
        StopChargingParticles();
        syncedCharging = false;
        return true;
    }

    private bool TryGetReceiverTarget(BlockPos receiverPos, string? playerUid, out BlockPos targetPos)
    {
        // The vessel always lands one block above the receiver.
        targetPos = receiverPos.UpCopy();
        // Check live receiver state at completion. A receiver may lose access or its gear
        // during the wind-up, despite appearing eligible when selected.
        if (Api?.World is null)
        {
            return false;
        }

        // Refreshes the registry entry from the world first, so the access check uses current
        // data.
        TemporalReceiverRegistry.RefreshFromWorld(Api.World, receiverPos);
        if (!TemporalReceiverRegistry.IsAllowedForPlayer(receiverPos, playerUid))
        {
            return false;
        }

        Block receiverBlock = Api.World.BlockAccessor.GetBlock(receiverPos);
        if (!TemporalVesselsUtil.IsReceiverBlock(receiverBlock))
        {
            return false;
        }

        bool hasGear = TemporalVesselsUtil.HasCodePrefix(receiverBlock, TemporalVesselsUtil.ActiveReceiverCodePath);
        if (Api.World.BlockAccessor.GetBlockEntity(receiverPos) is BlockEntityTemporalReceiver receiver)
        {
            // Trust resolved BE state over the block code.
            hasGear = receiver.HasGear;
        }

        if (!hasGear)
        {
            return false;
        }

        // Only after access, block type and gear all pass is the space above checked to be free.
        return CanTeleportInto(targetPos);
    }

    private void TransferInventoryTo(BlockEntityTemporalVessel movedVessel)
    {
        // Copy by index so slot positions remain intact.
        int count = Math.Min(Inventory.Count, movedVessel.Inventory.Count);
        for (int slotIndex = 0; slotIndex < count; slotIndex++)
        {
            ItemSlot source = Inventory[slotIndex];
            ItemSlot destination = movedVessel.Inventory[slotIndex];
            // The source slot is emptied right after the copy, so the later removal of the source
            // finds nothing to drop.
            destination.Itemstack = source.Itemstack?.Clone();
            source.Itemstack = null;
            destination.MarkDirty();
            source.MarkDirty();
        }
    }

    private bool CanTeleportInto(BlockPos targetPos)
    {
        return Api?.World is not null && TemporalVesselsUtil.IsTeleportTargetFree(Api.World, targetPos);
    }

    /// <summary>
    /// Ends the attempt with the gear dropped at the vessel, then tells the player, if found, why.
    /// </summary>
    private void AbortTeleport(IPlayer? player, string langCode)
    {
        CancelPendingTeleport(refundGearToInventory: false, dropGear: pendingGearStack is not null);
        TemporalVesselsUtil.Notify(player, langCode);
    }

    /// <summary>
    /// The token is not bumped here; stale callbacks are stopped instead by the null candidate or
    /// gear checks they make. A drop takes priority over a refund when both are requested.
    /// </summary>
    private void CancelPendingTeleport(bool refundGearToInventory = false, bool dropGear = false)
    {
        // Remove only the state owned by this BE.
        if (pendingChargeStartCallbackId != 0)
        {
            UnregisterDelayedCallback(pendingChargeStartCallbackId);
            pendingChargeStartCallbackId = 0;
        }

        if (pendingTeleportCallbackId != 0)
        {
            UnregisterDelayedCallback(pendingTeleportCallbackId);
            pendingTeleportCallbackId = 0;
        }

        if (dropGear && pendingGearStack is not null)
        {
            DropPendingGear();
        }
        else if (refundGearToInventory && pendingGearStack is not null)
        {
            RefundPendingGear();
        }

        StopChargingParticles();
        StopClientChargeAnimation();
        StopClientChargeSound();
        SetChargingVisual(false);

        pendingPlayerUid = null;
        pendingReceiverCandidates = null;
        pendingReceiverIndex = 0;
        pendingGearStack = null;
        suppressPendingCleanup = false;
        syncedCharging = false;
        // Syncs teleportCharging false to clients, which stops their sound and animation.
        MarkDirty(true);
    }

    private void SetChargingVisual(bool charging)
    {
        // Swap between the idle and charged block variants. The identity check keeps a
        // stale BE from mutating a block it no longer owns.
        if (Api?.World is null)
        {
            return;
        }

        if (Api.World.BlockAccessor.GetBlockEntity(Pos) != this)
        {
            return;
        }

        Block currentBlock = Api.World.BlockAccessor.GetBlock(Pos);
        if (currentBlock.Id == 0)
        {
            return;
        }

        string baseCode = charging ? TemporalVesselsUtil.ActiveVesselCodePath : TemporalVesselsUtil.InactiveVesselCodePath;
        Block? replacementBlock = Api.World.GetBlock(TemporalVesselsUtil.CodeWithSameOrientation(currentBlock, baseCode));
        // Comparing with this block entity's cached Block skips the exchange when the variant is
        // already right.
        if (replacementBlock is null || replacementBlock.Id == Block.Id)
        {
            return;
        }

        // Saved before the exchange so the block entity found afterwards keeps the same facing.
        float meshAngle = MeshAngle;
        Api.World.BlockAccessor.ExchangeBlock(replacementBlock.Id, Pos);
        if (Api.World.BlockAccessor.GetBlockEntity(Pos) is BlockEntityTemporalVessel replacementVessel)
        {
            replacementVessel.MeshAngle = meshAngle;
            // The block entity found after the exchange may be a different instance, so the flag
            // is set on that one.
            replacementVessel.syncedCharging = charging;
            replacementVessel.MarkDirty(true);
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        }

        Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    private BlockEntityTemporalVessel GetCurrentVesselEntity()
    {
        // Falls back to this instance when the position holds no vessel entity, for example after
        // removal.
        return Api?.World?.BlockAccessor.GetBlockEntity(Pos) as BlockEntityTemporalVessel ?? this;
    }

    private void RefundPendingGear()
    {
        if (Api?.World is null)
        {
            return;
        }

        // A clone is given out, so pendingGearStack itself is never handed to the player.
        ItemStack? gearStack = pendingGearStack?.Clone();
        if (gearStack is null)
        {
            return;
        }

        IPlayer? pendingPlayer = FindPendingPlayer();
        if (pendingPlayer is not null && pendingPlayer.InventoryManager.TryGiveItemstack(gearStack, true))
        {
            return;
        }

        // Used when the player is offline or has no room for the gear.
        Api.World.SpawnItemEntity(gearStack, new Vec3d(Pos.X + 0.5, Pos.Y + 0.75, Pos.Z + 0.5), new Vec3d(0, 0.05, 0));
    }

    private void DropPendingGear()
    {
        if (Api?.World is null)
        {
            return;
        }

        ItemStack? gearStack = pendingGearStack?.Clone();
        if (gearStack is null)
        {
            return;
        }

        Api.World.SpawnItemEntity(gearStack, new Vec3d(Pos.X + 0.5, Pos.Y + 0.75, Pos.Z + 0.5), new Vec3d(0, 0.05, 0));
    }

    /// <summary>
    /// Does a linear scan of online players by UID; returns null once the player has logged out.
    /// </summary>
    private IPlayer? FindPendingPlayer()
    {
        if (Api?.World is null || pendingPlayerUid is null)
        {
            return null;
        }

        foreach (IPlayer worldPlayer in Api.World.AllOnlinePlayers)
        {
            if (worldPlayer.PlayerUID == pendingPlayerUid)
            {
                return worldPlayer;
            }
        }

        return null;
    }

    private void RebindInventoryPosition(bool relinkInventoryId)
    {
        // Keep the inventory's position in sync with this BE and relink its id once the
        // API is available.
        Inventory.Pos = Pos.Copy();
        if (relinkInventoryId && Api is not null)
        {
            LateInitInventory();
        }
    }

    private static int ToChunkCoordinate(int blockCoordinate)
    {
        // Floor division, so negative coordinates fall into the right column. For a chunk size of
        // 32, -1 gives 0/32-1 = -1, -32 gives -31/32-1 = -1, and -33 gives -32/32-1 = -2.
        return blockCoordinate >= 0
            ? blockCoordinate / GlobalConstants.ChunkSize
            : (blockCoordinate + 1) / GlobalConstants.ChunkSize - 1;
    }

    private void EnsureChargingParticles()
    {
        if (chargingParticlesListenerId != 0)
        {
            return;
        }

        // Spawns particles every 125 ms after a 50 ms initial delay; it unregisters itself once no
        // teleport is in progress.
        chargingParticlesListenerId = RegisterGameTickListener(_ =>
        {
            if (!TeleportInProgress || Api?.World is null)
            {
                StopChargingParticles();
                return;
            }

            TemporalVesselsUtil.SpawnChargingParticles(Api.World, Pos);
        }, 125, ChargeAnimationEnsureIntervalMs);
    }

    private void StopChargingParticles()
    {
        if (chargingParticlesListenerId == 0)
        {
            return;
        }

        UnregisterGameTickListener(chargingParticlesListenerId);
        chargingParticlesListenerId = 0;
    }

    private void UpdateClientChargeEffects(ICoreClientAPI capi)
    {
        // The active block variant alone is enough to start the sound, so a client that loads
        // mid-charge still hears it.
        bool wantsEffects = syncedCharging || TemporalVesselsUtil.HasCodePrefix(Block, TemporalVesselsUtil.ActiveVesselCodePath);
        if (wantsEffects)
        {
            if (!clientChargeEffectsActive)
            {
                // The sound starts only on the inactive-to-active transition, so repeated tree
                // updates do not restart it.
                clientChargeEffectsActive = true;
                StartClientChargeSound(capi);
            }

            // The animation needs both the synced flag and the active variant, because the
            // animator belongs to that variant's shape.
            if (syncedCharging && TemporalVesselsUtil.HasCodePrefix(Block, TemporalVesselsUtil.ActiveVesselCodePath))
            {
                EnsureClientChargeAnimation();
            }

            return;
        }

        if (clientChargeEffectsActive)
        {
            clientChargeEffectsActive = false;
            StopClientChargeAnimation();
            StopClientChargeSound();
        }
    }

    private void EnsureClientChargeAnimation()
    {
        if (chargeAnimationEnsureListenerId != 0)
        {
            return;
        }

        // Retries every 50 ms until the current active-variant block entity has an animator and
        // "active" is running; it records the result so StopClientChargeAnimation knows whether to
        // stop anything.
        chargeAnimationEnsureListenerId = RegisterGameTickListener(_ =>
        {
            if (!clientChargeEffectsActive || !syncedCharging)
            {
                StopClientChargeAnimation();
                return;
            }

            BlockEntityTemporalVessel currentVessel = GetCurrentVesselEntity();
            if (!TemporalVesselsUtil.HasCodePrefix(currentVessel.Block, TemporalVesselsUtil.ActiveVesselCodePath))
            {
                return;
            }

            if (!TemporalVesselsUtil.HasBlockAnimator(currentVessel))
            {
                return;
            }

            if (!TemporalVesselsUtil.IsBlockAnimationActive(currentVessel, ChargeAnimationCode))
            {
                TemporalVesselsUtil.TryStartBlockAnimation(
                    currentVessel,
                    ChargeAnimationCode,
                    ChargeAnimationCode,
                    1f);
            }

            clientChargeAnimationActive = TemporalVesselsUtil.IsBlockAnimationActive(
                currentVessel,
                ChargeAnimationCode);
        }, ChargeAnimationEnsureIntervalMs, 0);
    }

    private void StopClientChargeAnimation()
    {
        if (chargeAnimationEnsureListenerId != 0)
        {
            UnregisterGameTickListener(chargeAnimationEnsureListenerId);
            chargeAnimationEnsureListenerId = 0;
        }

        // Stop on both our cached BE and the current BE in case these differ during
        // a replacement update.
        if (!clientChargeAnimationActive)
        {
            return;
        }

        TemporalVesselsUtil.TryStopBlockAnimation(this, ChargeAnimationCode);
        BlockEntityTemporalVessel currentVessel = GetCurrentVesselEntity();
        if (!ReferenceEquals(currentVessel, this))
        {
            TemporalVesselsUtil.TryStopBlockAnimation(currentVessel, ChargeAnimationCode);
        }

        clientChargeAnimationActive = false;
    }

    private void StartClientChargeSound(ICoreClientAPI capi)
    {
        // Any earlier sound and its pitch listener are released first, so only one charge sound
        // exists per vessel.
        StopClientChargeSound();
        loadedChargeSound = TemporalVesselsUtil.LoadChargeSound(capi, Pos, 0.78f);
        if (loadedChargeSound is null)
        {
            return;
        }

        clientChargeSoundStartedMs = Environment.TickCount64;
        loadedChargeSound.Start();
        loadedChargeSound.SetPitch(0.78f);
        // Raise the pitch over the charge duration while the sound plays.
        chargePitchListenerId = RegisterGameTickListener(_ =>
        {
            if (!syncedCharging || loadedChargeSound is null || loadedChargeSound.IsDisposed || Api is not ICoreClientAPI)
            {
                StopClientChargeSound();
                return;
            }

            // Wall-clock progress from 0 to 1 over 4.8 s. At 2.4 s, t = 0.5 and the pitch is 0.78
            // + 0.5 × 0.70 = 1.13; after 4.8 s it holds at 1.48.
            float elapsedSeconds = GameMath.Clamp((Environment.TickCount64 - clientChargeSoundStartedMs) / (TeleportChargeDurationSeconds * 1000.0f), 0f, 1f);
            loadedChargeSound.SetPitch(GameMath.Lerp(0.78f, 1.48f, elapsedSeconds));
            // The position is reapplied every tick so the sound follows Pos.
            loadedChargeSound.SetPosition(new Vec3f(Pos.X + 0.5f, Pos.Y + 0.6f, Pos.Z + 0.5f));
        }, ChargeAnimationEnsureIntervalMs, 0);
    }

    private void StopClientChargeSound()
    {
        if (chargePitchListenerId != 0)
        {
            UnregisterGameTickListener(chargePitchListenerId);
            chargePitchListenerId = 0;
        }

        TemporalVesselsUtil.DisposeSound(loadedChargeSound);
        loadedChargeSound = null;
    }

    /// <summary>
    /// Called after placement; it rounds MeshAngle to a multiple of π/2 in 0..3π/2 and syncs the
    /// result.
    /// </summary>
    public void SnapToCardinalPlacement()
    {
        // Wrap negative angles back into the 0..2π range.
        float normalized = MeshAngle % (MathF.PI * 2);
        if (normalized < 0)
        {
            normalized += MathF.PI * 2;
        }

        // Quantize to the nearest cardinal heading.
        float cardinal = (float)Math.Round(normalized / (MathF.PI / 2)) * (MathF.PI / 2);
        // Folds a result of 2π, as from -0.5 above, back to 0.
        if (cardinal >= MathF.PI * 2 - 0.0001f)
        {
            cardinal = 0;
        }

        MeshAngle = cardinal;
        MarkDirty(true);
        Api?.World?.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>
    /// Returns whether any inventory was closed, which TryStartTeleport uses to decide whether to
    /// delay the charge start.
    /// </summary>
    private bool CloseOpenInventories()
    {
        // Close the vessel's inventory for every player that has it open.
        if (Api?.World is null)
        {
            return false;
        }

        bool closedAny = false;
        foreach (IPlayer player in Api.World.AllOnlinePlayers)
        {
            if (Inventory.HasOpened(player))
            {
                player.InventoryManager.CloseInventoryAndSync(Inventory);
                closedAny = true;
            }
        }

        return closedAny;
    }
}
