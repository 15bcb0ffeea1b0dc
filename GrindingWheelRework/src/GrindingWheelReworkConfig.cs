/*
 * Holds the settings read from the mod's JSON config: which item codes the wheel repairs, which
 * codes get a mining-speed, crit-chance or no sharpened buff, and the size and uses of the buff.
 * Each section's Normalize fills null lists with defaults, clamps negative numbers to zero and
 * resets an unknown default behavior. The root Normalize creates any missing section first, so
 * code that reads the config after normalization meets no null section or list.
 */
using System;
using System.Collections.Generic;

namespace GrindingWheelRework
{
    public sealed class GrindingWheelBuffConfig
    {
        /// <summary>
        /// After Normalize this is, ignoring case, one of CritChance, MiningSpeed or None.
        /// </summary>
        public string DefaultBuffBehaviorForRepairableItems = "CritChance";
        public List<string> MiningSpeedBuffItemCodePatterns;
        public List<string> CritChanceBuffItemCodePatterns;
        public List<string> NoBuffItemCodePatterns;
        public float MaxSharpenedBonusPercent = 10f;
        public float BuffUsesFractionOfCurrentMaxDurability = 0.25f;

        internal void Normalize()
        {
            // The check ignores case, so "miningspeed" is kept with its original casing rather
            // than rewritten.
            if (!IsValidBuffBehavior(DefaultBuffBehaviorForRepairableItems))
            {
                DefaultBuffBehaviorForRepairableItems = "CritChance";
            }

            // Negative values clamp to zero, so -5 becomes 0 while 0.25 stays; there is no upper
            // bound.
            MaxSharpenedBonusPercent = Math.Max(0f, MaxSharpenedBonusPercent);
            BuffUsesFractionOfCurrentMaxDurability = Math.Max(0f, BuffUsesFractionOfCurrentMaxDurability);

            MiningSpeedBuffItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(MiningSpeedBuffItemCodePatterns, DefaultMiningSpeedBuffItemCodePatterns());
            // Crit-chance patterns have no defaults, so a missing list becomes an empty one.
            CritChanceBuffItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(CritChanceBuffItemCodePatterns, new List<string>());
            NoBuffItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(NoBuffItemCodePatterns, DefaultNoBuffItemCodePatterns());
        }

        private static bool IsValidBuffBehavior(string value)
        {
            return string.Equals(value, "CritChance", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "MiningSpeed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// By default the axe, pickaxe, prospecting pick and shovel patterns get the mining-speed
        /// buff; each call builds a new list, so normalized configs never share one.
        /// </summary>
        private static List<string> DefaultMiningSpeedBuffItemCodePatterns()
        {
            return new List<string>
            {
                "game:axe-*",
                "game:pickaxe-*",
                "game:prospectingpick-*",
                "game:shovel-*"
            };
        }

        /// <summary>
        /// The default no-buff codes (saw, scythe, shears, hoe and chisel) also appear among the
        /// default repairable patterns.
        /// </summary>
        private static List<string> DefaultNoBuffItemCodePatterns()
        {
            return new List<string>
            {
                "game:scythe-*",
                "game:hoe-*",
                "game:shears-*",
                "game:saw-*",
                "game:chisel-*"
            };
        }
    }

    public sealed class GrindingWheelItemConfig
    {
        public List<string> RepairableItemCodePatterns;
        public List<string> DisabledRepairableItemCodePatterns;
        public List<string> StandingRightClickStartItemCodePatterns;

        /// <summary>
        /// Follows the same null-to-default rule as the buff lists, so none of the three lists is
        /// left null.
        /// </summary>
        internal void Normalize()
        {
            RepairableItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(RepairableItemCodePatterns, DefaultRepairableItemCodePatterns());
            DisabledRepairableItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(DisabledRepairableItemCodePatterns, DefaultDisabledRepairableItemCodePatterns());
            StandingRightClickStartItemCodePatterns = GrindingWheelReworkConfig.NormalizeList(StandingRightClickStartItemCodePatterns, DefaultStandingRightClickStartItemCodePatterns());
        }

        /// <summary>
        /// These are the default item code patterns the wheel accepts for repair.
        /// </summary>
        private static List<string> DefaultRepairableItemCodePatterns()
        {
            return new List<string>
            {
                "game:blade-*",
                "game:axe-*",
                "game:pickaxe-*",
                "game:prospectingpick-*",
                "game:saw-*",
                "game:scythe-*",
                "game:shears-*",
                "game:chisel-*",
                "game:hoe-*",
                "game:shovel-*",
                "game:spear-generic-*",
                "game:spear-scrap-*",
                "game:knife-*",
                "game:cleaver-*"
            };
        }

        /// <summary>
        /// The default exceptions are the listed spear variants, plus axe, hoe, shovel, knife and
        /// generic-spear codes ending in the listed stone materials.
        /// </summary>
        private static List<string> DefaultDisabledRepairableItemCodePatterns()
        {
            return new List<string>
            {
                "game:spear-*-hacking",
                "game:spear-*-ruined",
                "game:spear-*-erel",
                "game:axe-*chert",
                "game:axe-*granite",
                "game:axe-*andesite",
                "game:axe-*basalt",
                "game:axe-*obsidian",
                "game:axe-*peridotite",
                "game:axe-*flint",
                "game:hoe-*chert",
                "game:hoe-*granite",
                "game:hoe-*andesite",
                "game:hoe-*basalt",
                "game:hoe-*obsidian",
                "game:hoe-*peridotite",
                "game:hoe-*flint",
                "game:shovel-*chert",
                "game:shovel-*granite",
                "game:shovel-*andesite",
                "game:shovel-*basalt",
                "game:shovel-*obsidian",
                "game:shovel-*peridotite",
                "game:shovel-*flint",
                "game:knife-*chert",
                "game:knife-*granite",
                "game:knife-*andesite",
                "game:knife-*basalt",
                "game:knife-*obsidian",
                "game:knife-*peridotite",
                "game:knife-*flint",
                "game:spear-generic-chert",
                "game:spear-generic-granite",
                "game:spear-generic-andesite",
                "game:spear-generic-basalt",
                "game:spear-generic-obsidian",
                "game:spear-generic-peridotite",
                "game:spear-generic-flint"
            };
        }

        /// <summary>
        /// The default codes for StandingRightClickStartItemCodePatterns are the falx pattern and
        /// two named iron blades.
        /// </summary>
        private static List<string> DefaultStandingRightClickStartItemCodePatterns()
        {
            return new List<string>
            {
                "game:blade-falx-*",
                "game:blade-blackguard-iron",
                "game:blade-forlorn-iron"
            };
        }
    }
}

namespace GrindingWheelRework
{
    /// <summary>
    /// The settings file's root: the buff rules and the item rules.
    /// </summary>
    public sealed class GrindingWheelReworkConfig
    {
        /// <summary>
        /// Null after deserialization when the file lacks this section; Normalize creates it.
        /// </summary>
        public GrindingWheelBuffConfig Buffs;
        public GrindingWheelItemConfig Items;

        /// <summary>
        /// A normalized default, with every list filled from the default patterns.
        /// </summary>
        public static GrindingWheelReworkConfig CreateDefault()
        {
            var config = new GrindingWheelReworkConfig();
            config.Normalize();
            return config;
        }

        public void Normalize()
        {
            // Missing sections are created before normalizing, so a file with only Items still
            // gets the full buff defaults.
            Buffs ??= new GrindingWheelBuffConfig();
            Items ??= new GrindingWheelItemConfig();
            Buffs.Normalize();
            Items.Normalize();
        }

        /// <summary>
        /// A missing list becomes the defaults; blank entries are dropped and the rest trimmed.
        /// </summary>
        internal static List<string> NormalizeList(List<string> value, List<string> defaults)
        {
            if (value == null)
            {
                // The defaults list is returned as is, not copied; every caller passes a freshly
                // built list.
                return defaults;
            }

            // For example, [" game:axe-* ", "", null] becomes ["game:axe-*"]; an empty list stays
            // empty instead of reverting to the defaults, so [] in the file turns a default list
            // off.
            return value.Where(pattern => !string.IsNullOrWhiteSpace(pattern)).Select(pattern => pattern.Trim()).ToList();
        }
    }
}
