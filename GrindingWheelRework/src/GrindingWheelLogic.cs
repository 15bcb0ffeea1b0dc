/*
 * Decides, from pattern lists in the config set through SetConfig, which tools the grinding wheel
 * takes and what grinding does to them. Grinding damage accumulates as a loss stored in the
 * stack's attributes, and ApplyMaxDurabilityModifier subtracts it from the max.
 * MarkPendingBuffRefreshDirty flags a stack when a sharpened buff is applied. The next
 * SanitizeBuffsForTool consumes the flag, sets the buff's stat from GetBuffBehavior and resets its
 * strength and uses from the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    /// <summary>
    /// The rules the patches apply, all driven by the loaded config. Grinding wears a tool's max
    /// durability rather than its current durability, so a tool ground often lasts less.
    /// </summary>
    public static class GrindingWheelLogic
    {
        public enum GrindingBuffBehavior
        {
            CritChance,
            MiningSpeed,
            None
        }

        private const string SharpenedBuffCode = "sharpened";
        private const string MaxDurabilityLossKey = "grindingwheelrework:maxDurabilityLoss";
        private const string PendingBuffRefreshKey = "grindingwheelrework:pendingBuffRefresh";

        private static GrindingWheelReworkConfig config = GrindingWheelReworkConfig.CreateDefault();

        public static void SetConfig(GrindingWheelReworkConfig value)
        {
            // A null config is replaced by defaults, so the pattern lists read below are the
            // defaults' lists rather than missing.
            config = value ?? GrindingWheelReworkConfig.CreateDefault();
        }

        private static bool Matches(CollectibleObject collectible, List<string> patterns)
        {
            // A null collectible or code never matches. Each pattern is a wildcard asset location
            // tested against the item code.
            return collectible?.Code != null && patterns.Any(pattern => collectible.Code.WildCardMatch(new AssetLocation(pattern)));
        }

        private static bool IsEnabledTool(CollectibleObject collectible)
        {
            // A tool is enabled when it matches a repairable pattern and no disabled pattern, so
            // the disabled list overrides the repairable one.
            return Matches(collectible, config.Items.RepairableItemCodePatterns)
                && !Matches(collectible, config.Items.DisabledRepairableItemCodePatterns);
        }

        public static bool IsSupportedVanillaTool(ItemStack stack)
        {
            // Unlike IsEnabledTool, this ignores the disabled list.
            return Matches(stack?.Collectible, config.Items.RepairableItemCodePatterns);
        }

        public static bool CanUseGrindingWheel(ItemSlot slot)
        {
            return IsEnabledTool(slot?.Itemstack?.Collectible);
        }

        /// <summary>
        /// Stands in for HasBehavior&lt;CollectibleBehaviorSharpenable&gt;: enabled tools count as
        /// sharpenable too.
        /// </summary>
        public static bool ShouldTreatAsSharpenable(CollectibleObject self, bool withInheritance)
        {
            return self.HasBehavior<CollectibleBehaviorSharpenable>(withInheritance) || IsEnabledTool(self);
        }

        /// <summary>
        /// Stands in for DamageItem while grinding: an enabled tool loses max durability instead,
        /// and current durability only where it now exceeds the lowered max.
        /// </summary>
        public static void ApplyGrindingDamage(CollectibleObject self, IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount, bool withDurabilityChangePacket)
        {
            ItemStack stack = itemslot?.Itemstack;
            // Stacks that are missing or not enabled take ordinary durability damage.
            if (stack == null || !IsEnabledTool(self))
            {
                self.DamageItem(world, byEntity, itemslot, amount, withDurabilityChangePacket);
                return;
            }

            stack.Attributes.SetInt(MaxDurabilityLossKey, stack.Attributes.GetInt(MaxDurabilityLossKey) + amount);
            // For example, remaining 980 against a max of 950 gives an excess of 30, which
            // DamageItem removes so the remaining durability ends at the max.
            int excess = self.GetRemainingDurability(stack) - self.GetMaxDurability(stack);
            if (excess > 0)
            {
                self.DamageItem(world, byEntity, itemslot, excess, withDurabilityChangePacket);
            }
        }

        public static void ApplyMaxDurabilityModifier(ItemStack itemstack, ref int maxDurability)
        {
            int loss = itemstack?.Attributes.GetInt(MaxDurabilityLossKey) ?? 0;
            if (maxDurability > 0 && loss > 0)
            {
                // The max never falls below 1: a max of 1000 with a loss of 1200 gives 1. Items
                // whose max is 0 or less are left alone.
                maxDurability = Math.Max(1, maxDurability - loss);
            }
        }

        public static double GetMaxSharpenedMultiplier()
        {
            // A bonus of 25 percent gives 1.25.
            return 1 + config.Buffs.MaxSharpenedBonusPercent / 100.0;
        }

        public static GrindingBuffBehavior GetBuffBehavior(ItemStack stack)
        {
            CollectibleObject collectible = stack?.Collectible;
            // The first list that matches decides, in the order None, MiningSpeed, CritChance.
            // Otherwise the default name is parsed case-insensitively, and an unparseable name
            // gives CritChance.
            if (Matches(collectible, config.Buffs.NoBuffItemCodePatterns)) return GrindingBuffBehavior.None;
            if (Matches(collectible, config.Buffs.MiningSpeedBuffItemCodePatterns)) return GrindingBuffBehavior.MiningSpeed;
            if (Matches(collectible, config.Buffs.CritChanceBuffItemCodePatterns)) return GrindingBuffBehavior.CritChance;
            return Enum.TryParse(config.Buffs.DefaultBuffBehaviorForRepairableItems, true, out GrindingBuffBehavior behavior) ? behavior : GrindingBuffBehavior.CritChance;
        }

        /// <summary>
        /// Caps the strength at MaxSharpenedBonusPercent and gives the buff a share of the tool's
        /// current max durability as uses.
        /// </summary>
        public static void AdjustSharpenedBuffForGrinding(ItemStack stack, AppliedCollectibleBuff buff)
        {
            // For a 25 percent bonus the buff value is capped at 0.25.
            buff.Value = Math.Min(buff.Value, (float)(GetMaxSharpenedMultiplier() - 1));
            // The uses are truncated: a fraction of 0.1 on a max of 955 gives 95 uses.
            buff.RemainingUses = (int)(config.Buffs.BuffUsesFractionOfCurrentMaxDurability * stack.Collectible.GetMaxDurability(stack));
        }

        public static void MarkPendingBuffRefreshDirty(ItemStack stack, AppliedCollectibleBuff buff)
        {
            // Only the sharpened buff sets the flag; other buffs leave the stack unmarked.
            if (stack != null && buff?.Code == SharpenedBuffCode)
            {
                stack.Attributes.SetBool(PendingBuffRefreshKey, true);
            }
        }

        /// <summary>
        /// Drops sharpened buffs from tools that get none and puts the right stat on the others;
        /// after an AddBuff, their strength and uses are set again from the tool.
        /// </summary>
        public static void SanitizeBuffsForTool(ItemStack stack, List<AppliedCollectibleBuff> buffs)
        {
            if (stack?.Collectible == null || buffs == null)
            {
                return;
            }

            GrindingBuffBehavior behavior = GetBuffBehavior(stack);
            bool refresh = stack.Attributes.GetBool(PendingBuffRefreshKey);
            // The flag is removed before the None branch, so one flag causes at most one refresh,
            // even on a tool whose buffs are then dropped.
            stack.Attributes.RemoveAttribute(PendingBuffRefreshKey);
            if (behavior == GrindingBuffBehavior.None)
            {
                buffs.RemoveAll(buff => buff.Code == SharpenedBuffCode);
                return;
            }

            foreach (AppliedCollectibleBuff buff in buffs.Where(buff => buff.Code == SharpenedBuffCode))
            {
                // Every behavior other than MiningSpeed maps to critchance, since None has already
                // returned.
                buff.StatCode = behavior == GrindingBuffBehavior.MiningSpeed ? "miningspeed" : "critchance";
                if (refresh)
                {
                    AdjustSharpenedBuffForGrinding(stack, buff);
                }
            }
        }

        public static bool TryDescribeSharpenedBuff(AppliedCollectibleBuff buff, out string text)
        {
            text = null;
            if (buff?.Code != SharpenedBuffCode)
            {
                return false;
            }

            string stat = buff.StatCode == "miningspeed" ? "mining speed" : "critical hit chance";
            // A value of 0.125 shows as "+12.5%", because the format drops trailing zeros.
            text = $"Sharpened: +{buff.Value * 100:0.#}% {stat}, {buff.RemainingUses} uses left";
            return true;
        }

        /// <summary>
        /// True while the entity's player grinds this tool at the wheel they are looking at.
        /// </summary>
        public static bool ShouldUseGrindingAnimation(ItemSlot slot, Entity entity)
        {
            if (!(entity is EntityPlayer { Player: IPlayer player }) || player.CurrentBlockSelection == null || !CanUseGrindingWheel(slot))
            {
                return false;
            }

            var wheel = entity.World.BlockAccessor.GetBlockEntity<BlockEntityGrindingWheel>(player.CurrentBlockSelection.Position);
            // The wheel must exist and its grinding player must be this same player object.
            return wheel?.GrindingPlayer == player;
        }

        public static bool RequiresDirectBlockStart(IPlayer player)
        {
            // True when the held item matches a standing-right-click-start pattern; a player or
            // slot that is null or empty gives false.
            return Matches(player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible, config.Items.StandingRightClickStartItemCodePatterns);
        }
    }
}
