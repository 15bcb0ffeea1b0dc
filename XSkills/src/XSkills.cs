/*
 * Defines shared skill data: per-tree cutting chances and a flag set of night vision modes.
 */
using System;
using Vintagestory.GameContent;

namespace XSkills
{
    public struct FruitTreeGrowingState
    {
        public float CuttingGraftChance;
        public float CuttingRootingChance;

        public FruitTreeTypeProperties props;
    }

    [Flags]
    public enum EnumNightVisionMode
    {
        FilterNone = 0,
        FilterSepia = 1,
        FilterGray = 2,
        FilterGreen = 4,
        FilterBlue = 8,
        FilterRed = 16,
        Deactivated = 32,
        /// <summary>
        /// Masking a mode with Filter keeps only the filter and deactivation bits. Default is
        /// Compress plus Sepia, which is 65.
        /// </summary>
        Filter = FilterSepia | FilterGray | FilterGreen | FilterBlue | FilterRed | Deactivated,
        Compress = 64,
        Default = Compress | FilterSepia,
    }
}
