/*
 * Runs a receiver block that becomes active once a temporal gear is taken from the player's
 * hotbar, and that can be bound to one player. Its gear flag and owner are saved in tree
 * attributes. On the server, TemporalReceiverRegistry mirrors them: the receiver is registered on
 * initialize, updated on every state change and unregistered on removal. The placed block is
 * swapped between active and inactive codes that keep the same orientation. A teleport can land
 * only when the gear is present and the block above is free, and while that holds a half-second
 * server tick spawns particles at random intervals.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace TemporalVesselsCodex
{
    public sealed class BlockEntityTemporalReceiver : BlockEntity
    {
        /// <summary>
        /// Zero means no tick listener is registered, which EnsureActiveParticles and
        /// StopActiveParticles both depend on.
        /// </summary>
        private long activeParticlesListenerId;
        /// <summary>
        /// Environment.TickCount64 time of the next particle burst; zero means none is scheduled,
        /// so the next active tick only schedules one.
        /// </summary>
        private long nextActiveParticleMs;
        private bool hasGear;
        private string ownerUid;
        private string ownerName;

        public bool HasGear => hasGear;
        /// <summary>
        /// Needs both the gear and a free block above, so it can flip when something is placed
        /// above without any saved state changing.
        /// </summary>
        public bool IsActive => hasGear && CanReceiveTeleport();
        public string OwnerUid => ownerUid;
        public string OwnerName => ownerName;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Only the server registers; clients keep no registry entry.
            if (api is ICoreServerAPI) TemporalReceiverRegistry.Register(this);
            // A block saved with the wrong code is swapped to match hasGear before particles
            // start.
            EnsureBlockCodeMatchesState();
            EnsureActiveParticles();
        }

        public override void OnBlockRemoved()
        {
            StopActiveParticles();
            // Unloading only stops particles and keeps the registry entry, but removal also drops
            // it.
            if (Api is ICoreServerAPI) TemporalReceiverRegistry.Unregister(Pos);
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            StopActiveParticles();
            base.OnBlockUnloaded();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Saves without this key fall back to whether the current block code carries the
            // active prefix.
            hasGear = tree.GetBool("hasGear", HasGearBlockCode(Block));
            ownerUid = NormalizeOptionalValue(tree.GetString("ownerUid"));
            ownerName = NormalizeOptionalValue(tree.GetString("ownerName"));
            // On the first load Api is still null, so the block swap waits for Initialize; later
            // syncs apply it at once.
            if (Api?.World != null) EnsureBlockCodeMatchesState();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("hasGear", hasGear);
            // Null is stored as an empty string and turned back into null on load by
            // NormalizeOptionalValue.
            tree.SetString("ownerUid", ownerUid ?? string.Empty);
            tree.SetString("ownerName", ownerName ?? string.Empty);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get(GetStateLangCode()));
            dsc.AppendLine(GetOwnerInfoLine());
        }

        public bool TryActivate(IPlayer byPlayer)
        {
            // Only the server consumes gears and changes state, so client calls return false.
            if (Api == null || Api.Side != EnumAppSide.Server) return false;
            if (hasGear)
            {
                TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangReceiverAlreadyActive);
                return false;
            }

            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot == null || slot.Empty || !TemporalVesselsUtil.IsTemporalGear(slot.Itemstack)) return false;
            // If TakeOut gives null, no gear was removed and activation stops without any state
            // change.
            if (slot.TakeOut(1) == null) return false;
            slot.MarkDirty();

            SetHasGear(true);
            // The sound is centered on the block with a range of 16.
            Api.World.PlaySoundAt(TemporalVesselsUtil.LatchSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, false, 16f, 1f);
            TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangReceiverActivated);
            return true;
        }

        public bool TryToggleBinding(IPlayer byPlayer)
        {
            if (Api == null || Api.Side != EnumAppSide.Server) return false;
            string playerUid = byPlayer.PlayerUID;
            string playerName = byPlayer.PlayerName;

            // An unbound receiver binds to whoever uses it, and the owner using it again unbinds
            // it. Anyone else is told the owner's name and gets false.
            if (string.IsNullOrEmpty(ownerUid))
            {
                SetOwner(playerUid, playerName);
                TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangReceiverBound);
                return true;
            }

            if (ownerUid == playerUid)
            {
                SetOwner(null, null);
                TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangReceiverUnbound);
                return true;
            }

            TemporalVesselsUtil.Notify(byPlayer, TemporalVesselsUtil.LangReceiverOwnedByOther, GetOwnerDisplayName());
            return false;
        }

        public void SetHasGear(bool value)
        {
            hasGear = value;
            // Resetting makes the particle tick schedule a fresh delay instead of firing on an old
            // time.
            nextActiveParticleMs = 0;
            EnsureBlockCodeMatchesState();
            if (Api is ICoreServerAPI) TemporalReceiverRegistry.Update(Pos, hasGear, ownerUid, ownerName);
            MarkDirty(true);
        }

        public void SetOwner(string newOwnerUid, string newOwnerName)
        {
            ownerUid = NormalizeOptionalValue(newOwnerUid);
            ownerName = NormalizeOptionalValue(newOwnerName);
            if (Api is ICoreServerAPI) TemporalReceiverRegistry.Update(Pos, hasGear, ownerUid, ownerName);
            MarkDirty(true);
        }

        public bool CanReceiveTeleport()
        {
            return hasGear && IsTargetSpaceFree();
        }

        public bool IsTargetSpaceFree()
        {
            return Api?.World != null && TemporalVesselsUtil.IsTeleportTargetFree(Api.World, Pos.X, Pos.Y + 1, Pos.Z);
        }

        private string GetStateLangCode()
        {
            if (!hasGear) return "temporalvessels:receiver-state-inactive";
            // "Charged" means the gear is present but the space above is blocked.
            return IsTargetSpaceFree() ? "temporalvessels:receiver-state-active" : "temporalvessels:receiver-state-charged";
        }

        private string GetOwnerInfoLine()
        {
            if (!string.IsNullOrEmpty(ownerUid)) return Lang.Get(TemporalVesselsUtil.LangReceiverOwnerBound, GetOwnerDisplayName());
            return Lang.Get(TemporalVesselsUtil.LangReceiverOwnerUnbound);
        }

        private string GetOwnerDisplayName()
        {
            // Uses the uid when no name is stored, and "?" when neither is stored.
            return string.IsNullOrWhiteSpace(ownerName) ? ownerUid ?? "?" : ownerName;
        }

        // Keep the empty and charged block IDs synchronized when the entity is loaded or the state changes.
        private void EnsureBlockCodeMatchesState()
        {
            if (Api?.World == null) return;

            Block currentBlock = Api.World.BlockAccessor.GetBlock(Pos);
            string desiredBase = hasGear ? TemporalVesselsUtil.ActiveReceiverCodePath : TemporalVesselsUtil.InactiveReceiverCodePath;
            // Only the base path changes; the orientation part of the current block's code is
            // kept.
            AssetLocation desiredCode = TemporalVesselsUtil.CodeWithSameOrientation(currentBlock, desiredBase);
            Block desiredBlock = Api.World.GetBlock(desiredCode);
            // If the desired code resolves to no block, the block is left as is. Matching ids skip
            // the exchange.
            if (desiredBlock != null && desiredBlock.Id != Block.Id)
            {
                Api.World.BlockAccessor.ExchangeBlock(desiredBlock.Id, Pos);
            }
        }

        private static bool HasGearBlockCode(Block block)
        {
            return TemporalVesselsUtil.HasCodePrefix(block, TemporalVesselsUtil.ActiveReceiverCodePath);
        }

        private static string NormalizeOptionalValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private void EnsureActiveParticles()
        {
            if (Api == null || Api.Side != EnumAppSide.Server || activeParticlesListenerId != 0) return;
            activeParticlesListenerId = RegisterGameTickListener(_ =>
            {
                // If another entity or none now sits at Pos, the listener unregisters itself.
                if (Api?.World == null || Api.World.BlockAccessor.GetBlockEntity(Pos) != this) { StopActiveParticles(); return; }
                if (!IsActive) { nextActiveParticleMs = 0; return; }
                long now = Environment.TickCount64;
                // The first active tick only schedules. For example, with now = 10000,
                // Rand.Next(1000, 3001) puts the burst between 11000 and 13000, which is checked
                // every 500 ms.
                if (nextActiveParticleMs == 0) { nextActiveParticleMs = now + Api.World.Rand.Next(1000, 3001); return; }
                if (now >= nextActiveParticleMs)
                {
                    TemporalVesselsUtil.SpawnReceiverActiveParticles(Api.World, Pos, null);
                    nextActiveParticleMs = now + Api.World.Rand.Next(1000, 3001);
                }
            }, 500, 500);
        }

        private void StopActiveParticles()
        {
            if (activeParticlesListenerId == 0) return;
            UnregisterGameTickListener(activeParticlesListenerId);
            activeParticlesListenerId = 0;
            // Clearing the schedule means a restarted listener begins with a new random delay.
            nextActiveParticleMs = 0;
        }
    }
}
