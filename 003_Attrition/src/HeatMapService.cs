using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

#nullable enable
namespace Attrition
{
    // ----- Public read surface -------------------------------------------

    public readonly struct RegionHeatState
    {
        /// <summary>
        /// This is a normalised heat value, where 1.0 means a chunk is at maximum heat, as used in
        /// the decay calibration.
        /// </summary>
        public readonly float Heat;
        /// <summary>
        /// This counts ticks since the last kill nearby. It is compared against DecayDelayTicks
        /// before decay starts.
        /// </summary>
        public readonly int QuietTicks;

        /// <summary>
        /// Regions with no recorded heat report this value.
        /// </summary>
        public static readonly RegionHeatState Empty = new(0f, 0);

        internal RegionHeatState(float heat, int quietTicks)
        {
            Heat = heat;
            QuietTicks = quietTicks;
        }
    }

    public readonly struct HeatMapStatistics
    {
        public readonly int RegionCount;
        public readonly int SaturatedCount;
        public readonly float MaxHeat;
        public readonly float MeanHeat;
        public readonly long TotalKillsProcessed;
        public readonly int PendingKillQueueDepth;
        public readonly double AvgTickMs1Min;
        public readonly double AvgTickMs5Min;
        public readonly double AvgTickMs15Min;
        public readonly double MaxTickMs15Min;
        /// <summary>
        /// This is an estimate only, not a measured size.
        /// </summary>
        public readonly long EstimatedBytes;

        internal HeatMapStatistics(
            int regionCount,
            int saturatedCount,
            float maxHeat,
            float meanHeat,
            long totalKillsProcessed,
            int pendingKillQueueDepth,
            double avg1,
            double avg5,
            double avg15,
            double max15,
            long estimatedBytes)
        {
            RegionCount = regionCount;
            SaturatedCount = saturatedCount;
            MaxHeat = maxHeat;
            MeanHeat = meanHeat;
            TotalKillsProcessed = totalKillsProcessed;
            PendingKillQueueDepth = pendingKillQueueDepth;
            AvgTickMs1Min = avg1;
            AvgTickMs5Min = avg5;
            AvgTickMs15Min = avg15;
            MaxTickMs15Min = max15;
            EstimatedBytes = estimatedBytes;
        }
    }

    // Private state ---------------------------------------------
    internal sealed class RegionData
    {
        /// <summary>
        /// Written by the heat-tracking thread. Readers see it through RegionHeatState snapshots.
        /// </summary>
        public float Heat;          
        public int QuietTicks; 
    }
}
