using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace BeltaBex.Common;

/// <summary>
/// Mod system that tracks all bee accessible plant positions (flowers, crops, etc.) incrementaly in the world in order to avoid expensive real-time queries
/// when bees need to find food sources. Uses incremental scanning with spherical per-hive registrations.
/// </summary>
public class PlantPositionRegistryModSystem2 : ModSystem, IPlantPositionRegistry, IModEntity {
    /// <summary>
    /// At 20 blocks every 20 ms, up to about 1000 blocks are checked per second, split across
    /// hives.
    /// </summary>
    private const int default_blocks_per_tick = 20; // Default scanning speed
    private const int tick_interval_ms = 20;
    private long? tickListenerId;
    private readonly Stopwatch getCountsStopwatch = new();
    private readonly Stopwatch getPlantsStopwatch = new();
    /// <summary>
    /// Keyed by value-type hive position, so registering the same position twice is ignored.
    /// </summary>
    private readonly Dictionary<StructVec3i, BeehiveScanCursor> beehives = []; // Dictionary of beehive positions and their cursors
    /// <summary>
    /// A position belongs to at most one of the two sets. Every add to one set removes it from the
    /// other so the counts stay disjoint.
    /// </summary>
    private readonly HashSet<StructVec3i> flowerPositions = []; // Set of positions containing bee accessible plants
    private readonly HashSet<StructVec3i> cropPositions = []; // Set of positions containing crops
    private readonly Stopwatch stopwatch = new();
    private int lastScannedBeehiveIndex = 0; // For round-robin selection

    // Cache soil floor Y level per X,Z column - we know the lowest soil block, so we know there are no plants above
    private readonly Dictionary<(int x, int z), int> soilFloorCache = [];

    private int blocksPerTick = default_blocks_per_tick; // Blocks to process per tick per script
    public int BlocksPerTick {
        get => blocksPerTick;
        // A value of 0 is allowed and pauses scanning entirely.
        set => blocksPerTick = Math.Clamp(value, 0, 1000);
    }

    // Static cache of offset tables per radius - shared across all instances to avoid redundant calculations
    private static readonly BlockPos staticBlockPos = new BlockPos(0); // Reusable BlockPos object to avoid allocation in hot path

    /// <summary>
    /// Static and shared by all instances. Each table is built once per distinct radius and never
    /// removed.
    /// </summary>
    private static readonly Dictionary<int, ScanOffsetTable> offsetTables = [];

    public ICoreAPI Api { get; private set; }

    public event Action<BlockPos, int>? FlowerEvent;
    public event Action<BlockPos, int>? CropEvent;

    public override double ExecuteOrder() {
        // No dependencies needed - pure data structure
        return 0.1;
    }

    public override void Start(ICoreAPI api) {
        Api = api;

        // Only scan on server side
        if (api.Side.IsServer()) {
            // Register for game tick events
            tickListenerId = api.Event.RegisterGameTickListener(OnTick, tick_interval_ms);
        }
    }

    public override void Dispose() {
        if (Api != null && tickListenerId.HasValue) {
            Api.Event.UnregisterGameTickListener(tickListenerId.Value);
        }

        // Clear all registered beehives and plant positions
        beehives.Clear();
        flowerPositions.Clear();
        cropPositions.Clear();

        // Clear event subscriptions
        FlowerEvent = null;
        CropEvent = null;
    }

    /// <summary>
    /// Registers a beehive and starts scanning in a radius around it.
    /// </summary>
    public void RegisterBeehive(BlockPos pos, int radius) {
        var hivePos = StructVec3i.FromBlockPos(pos);

        // Check if already registered
        if (beehives.ContainsKey(hivePos)) {
            return;
        }

        // Ensure offset table is cached for this radius
        if (!offsetTables.ContainsKey(radius)) {
            // The table must exist before the cursor is created, because the cursor indexes this
            // dictionary by its radius everywhere.
            offsetTables[radius] = new ScanOffsetTable(radius);
        }

        // Create scan cursor for this beehive
        beehives[hivePos] = new BeehiveScanCursor(pos, radius);

    }

    /// <summary>
    /// Updates the radius for a registered beehive.
    /// </summary>
    public void UpdateBeehiveRadius(BlockPos pos, int radius) {
        // Ensure offset table is cached for new radius
        if (!offsetTables.ContainsKey(radius)) {
            offsetTables[radius] = new ScanOffsetTable(radius);
        }

        var hivePos = StructVec3i.FromBlockPos(pos);

        // Replace the cursor with a fresh one for the new radius
        beehives[hivePos] = new BeehiveScanCursor(pos, radius);
    }

    /// <summary>
    /// Unregisters a beehive and stops scanning in a radius around it.
    /// </summary>
    public void UnregisterBeehive(BlockPos pos) {
        var hivePos = StructVec3i.FromBlockPos(pos);

        // Plant positions found for this hive are kept, and removing an unknown position does
        // nothing.
        beehives.Remove(hivePos);
    }

    /// <summary>
    /// Adds positions of flowers and crops within the spherical radius around the beehive to the provided buffers.
    /// Buffers are cleared before populating. Caller can reuse buffers across calls to avoid allocations.
    /// </summary>
    public (float Incremental, float RescanProgress) GetPlantsNearPosition(
        BlockPos hivePos,
        int radius,
        List<StructVec3i> flowerPositionsBuffer,
        List<StructVec3i> cropPositionsBuffer) {

        getPlantsStopwatch.Restart();

        flowerPositionsBuffer.Clear();
        cropPositionsBuffer.Clear();

        var hivePosStruct = StructVec3i.FromBlockPos(hivePos);

        // Filter flowers by spherical radius
        foreach (var flowerPos in flowerPositions) {
            // Filtering is a linear pass over every known position across all hives, so the cost
            // grows with total plants, not with this radius.
            if (Overlaps.IsWithinSphericalRadius(hivePos, flowerPos, radius)) {
                flowerPositionsBuffer.Add(flowerPos);
            }
        }

        // Filter crops by spherical radius
        foreach (var cropPos in cropPositions) {
            if (Overlaps.IsWithinSphericalRadius(hivePos, cropPos, radius)) {
                cropPositionsBuffer.Add(cropPos);
            }
        }

        // Calculate incremental progress from beehive scan
        float incrementalProgress = 1f; // Default to 1 (100% / fully scanned)
        float rescanProgress = 0f;

        // An unregistered hive reports itself as fully scanned. The count method reports 0 in the
        // same case.
        if (!beehives.TryGetValue(hivePosStruct, out var hiveCursor)) {
            return (incrementalProgress, rescanProgress);
        }

        // The queried radius can differ from the hive's registered radius. Progress always follows
        // the registered one.
        var hiveOffsetTable = offsetTables[hiveCursor.Radius];
        if (hiveOffsetTable.Count > 0) {
            incrementalProgress = Math.Min(1f, (float)hiveCursor.BlocksCheckedCount / hiveOffsetTable.Count);
            rescanProgress = hiveCursor.GetRescanProgress(offsetTables);
        }

        getPlantsStopwatch.StopAndLogTime(this, 0.1, $"radius: {radius}, in: {incrementalProgress}, re: {rescanProgress}, totals: {flowerPositions.Count}+{cropPositions.Count}");

        return (incrementalProgress, rescanProgress);
    }

    /// <summary>
    /// Gets count of known flowers and crops within the spherical radius around the beehive.
    /// More efficient than GetPlantsNearPosition when you only need counts (e.g., orange tint display).
    /// </summary>
    public (int FlowerCount, int CropCount, float Incremental, float RescanProgress) GetPlantCountsNearPosition(
        BlockPos hivePos,
        int radius) {

        getCountsStopwatch.Restart();

        // Count flowers within radius
        int flowerCount = 0;
        foreach (var flowerPos in flowerPositions) {
            if (Overlaps.IsWithinSphericalRadius(hivePos, flowerPos, radius)) {
                flowerCount++;
            }
        }

        // Count crops within radius
        int cropCount = 0;
        foreach (var cropPos in cropPositions) {
            if (Overlaps.IsWithinSphericalRadius(hivePos, cropPos, radius)) {
                cropCount++;
            }
        }

        // Calculate incremental progress from beehive scan
        float incrementalProgress = 0f;
        float rescanProgress = 0f;

        var hivePosStruct = StructVec3i.FromBlockPos(hivePos);
        if (!beehives.TryGetValue(hivePosStruct, out var hiveCursor)) {
            return (flowerCount, cropCount, incrementalProgress, rescanProgress);
        }

        var hiveOffsetTable = offsetTables[hiveCursor.Radius];
        if (hiveOffsetTable.Count > 0) {
            incrementalProgress = Math.Min(1f, (float)hiveCursor.BlocksCheckedCount / hiveOffsetTable.Count);
            rescanProgress = hiveCursor.GetRescanProgress(offsetTables);
        }

        getCountsStopwatch.StopAndLogTime(this, 0.1, $"radius: {radius}, fl: {flowerCount}, cr: {cropCount}, in: {incrementalProgress}, re: {rescanProgress}, totals: {flowerPositions.Count}+{cropPositions.Count}");

        return (flowerCount, cropCount, incrementalProgress, rescanProgress);
    }

    /// <summary>
    /// Manually adds a plant position to tracking. Can be called when plants are placed in the world.
    /// </summary>
    /// <param name="pos">Block position of the plant</param>
    /// <param name="block">Block type at that position</param>
    public void AddPlantPosition(BlockPos pos, Block block) {
        if (Api == null) {
            return;
        }

        var structPos = new StructVec3i(pos.X, pos.Y, pos.Z);

        if (PlantRecognitionUtilities.IsCrop(block)) {
            cropPositions.Add(structPos);
            // Keeps the two sets disjoint when a flower position is replaced by a crop.
            _ = flowerPositions.Remove(structPos); // Ensure pos is not flower so counters won't break
            CropEvent?.Invoke(pos, +1);
        }
        else if (PlantRecognitionUtilities.IsFlower(block, Api.World.BlockAccessor, pos)) {
            flowerPositions.Add(structPos);
            _ = cropPositions.Remove(structPos); // Ensure pos is not crop so counters won't break
            FlowerEvent?.Invoke(pos, +1);
        }
    }

    /// <summary>
    /// Manually removes a plant position from tracking. Can be called when plants are removed from the world.
    /// </summary>
    public void RemovePlantPosition(BlockPos pos, Block block) {
        if (Api == null) {
            return;
        }

        // Both sets are cleared regardless of block type. The events fire only when the removed
        // block still classifies as a crop or flower.
        var structPos = new StructVec3i(pos.X, pos.Y, pos.Z);
        _ = flowerPositions.Remove(structPos);
        _ = cropPositions.Remove(structPos);

        if (PlantRecognitionUtilities.IsCrop(block)) {
            CropEvent?.Invoke(pos, -1);
        }
        else if (PlantRecognitionUtilities.IsFlower(block, Api.World.BlockAccessor, pos)) {
            FlowerEvent?.Invoke(pos, -1);
        }
    }

    /// <summary>
    /// Counts registered beehives within spherical radius from position
    /// </summary>
    public int CountBeehivesInRadius(BlockPos pos, int radius) {
        var center = StructVec3i.FromBlockPos(pos);
        var count = 0;
        foreach (var (hivePos, _) in beehives) {
            // Tests hive against center with the radius, which is symmetric, so argument order
            // does not matter.
            if (Overlaps.IsWithinSphericalRadius(hivePos, center, radius)) {
                count++;
            }
        }
        return count;
    }

    #region Scanning

    private void OnTick(float dt) {
        if (Api == null) {
            return;
        }

        stopwatch.Restart();

        // Early exit if no beehives registered
        if (beehives.Count == 0) {
            return;
        }

        var blockAccessor = Api.World.BlockAccessor;

        // Process blocks_per_tick blocks across all beehives
        for (var i = 0; i < BlocksPerTick; i++) {
            var blockInfo = GetNextBlockToCheck();
            if (blockInfo == null) {
                break; // No beehives or no blocks to check
            }

            var (beehive, blockPos) = blockInfo.Value;

            // O(1) Y-level skip using soil floor column cache
            var xzKey = (blockPos.X, blockPos.Z);
            // Positions below the lowest known soil floor in this column are skipped without
            // reading the block, but still count as checked.
            if (soilFloorCache.TryGetValue(xzKey, out var cachedFloorY) && blockPos.Y < cachedFloorY) {
                beehive.Advance();
                continue;
            }

            // Advance cursor before processing (in case block removal invalidates cursor)
            beehive.Advance();

            // Must set blockPos before getting block and use the same instance as accessor for cache
            staticBlockPos.Set(blockPos.X, blockPos.Y, blockPos.Z);

            var block = blockAccessor.GetBlock(staticBlockPos);

            // Skip air blocks early to avoid unnecessary processing
            if (block == null || block.BlockId == 0) {
                // Air clears any stale entry, so a plant that was removed without a removal call
                // drops out on the next pass.
                _ = flowerPositions.Remove(blockPos);
                _ = cropPositions.Remove(blockPos);
                continue;
            }

            // Check for soil floor - only cache if soil has soil below it
            if (block is BlockSoil) {
                // A floor is recorded only where soil sits on soil.
                var blockBelow = blockAccessor.GetBlockRaw(blockPos.X, blockPos.Y - 1, blockPos.Z, BlockLayersAccess.Default);
                if (blockBelow is BlockSoil) {
                    var updateCache = false;

                    // Update soil floor cache - only if this is lower than existing entry for this X,Z column
                    if (!soilFloorCache.TryGetValue(xzKey, out var existingFloorY) || blockPos.Y < existingFloorY) {
                        soilFloorCache[xzKey] = blockPos.Y;
                        updateCache = true;
                    }

                    if (updateCache) {
                        // Count remaining blocks below this floor in this beehive's offset table as checked
                        beehive.CountAndSkipBlocksBelowY(blockPos.Y, xzKey, offsetTables);
                    }
                }
            }

            // Classify using cheap RecognitionUtils checks
            if (PlantRecognitionUtilities.IsCrop(block)) {
                _ = cropPositions.Add(blockPos);
                _ = flowerPositions.Remove(blockPos);
            }
            else if (PlantRecognitionUtilities.IsFlower(block, blockAccessor, blockPos)) {
                _ = flowerPositions.Add(blockPos);
                _ = cropPositions.Remove(blockPos);
            }
            else {
                _ = flowerPositions.Remove(blockPos);
                _ = cropPositions.Remove(blockPos);
            }
        }

        stopwatch.StopAndLogTime(this, 0.05);
    }

    /// <summary>
    /// Gets the next block position to check across all registered beehives.
    /// If all beehives are up-to-date, selects one using round-robin for load distribution.
    /// </summary>
    private (BeehiveScanCursor Beehive, StructVec3i Position)? GetNextBlockToCheck() {
        // Every call scans all hives, so each tick costs BlocksPerTick times the number of hives
        // just to choose a cursor.
        if (beehives.Count == 0) {
            return null;
        }

        // First, find beehives that need to finish their scanning
        // If all are done, use round-robin to spread incremental updates across beehives
        var allAreUpToDate = true;
        foreach (var hiveCursor in beehives.Values) {
            var hiveOffsetTable = offsetTables[hiveCursor.Radius];
            if (hiveCursor.BlocksCheckedCount < hiveOffsetTable.Count) {
                allAreUpToDate = false;
                break;
            }
        }

        BeehiveScanCursor? selectedCursor = null;

        if (!allAreUpToDate) {
            // Find beehive with lowest progress
            var lowestProgress = float.MaxValue;
            foreach (var hiveCursor in beehives.Values) {
                var hiveOffsetTable = offsetTables[hiveCursor.Radius];
                if (hiveCursor.BlocksCheckedCount < hiveOffsetTable.Count) {
                    var progress = (float)hiveCursor.BlocksCheckedCount / hiveOffsetTable.Count;
                    if (progress < lowestProgress) {
                        lowestProgress = progress;
                        selectedCursor = hiveCursor;
                    }
                }
            }
        }
        else {
            // All up-to-date, round-robin selection
            var beehiveValues = beehives.Values;
            // Advances before selecting, so after a removal the index stays valid through the
            // modulo. ElementAt walks the values each time, so the cost grows with the number of
            // hives.
            lastScannedBeehiveIndex = (lastScannedBeehiveIndex + 1) % beehiveValues.Count;
            selectedCursor = beehiveValues.ElementAt(lastScannedBeehiveIndex);
        }

        if (selectedCursor == null) {
            return null;
        }

        // Clear soil cache when starting new cycle
        if (selectedCursor.IsStartingNewCycle()) {
            soilFloorCache.Clear();
        }

        var blockPos = selectedCursor.GetCurrentBlockPos(offsetTables);
        return (selectedCursor, blockPos);
    }

    #endregion

    /// <summary>
    /// Pre-calculates and caches spherical scan offsets for a given radius,
    /// ordered by vertical distance from the center, then by horizontal distance.
    /// </summary>
    private class ScanOffsetTable(int radius) {
        /// <summary>
        /// Loops over the (2r+1)^3 cube and keeps the sphere. Radius 1 gives 7 offsets: the center
        /// layer first, then y = ±1.
        /// </summary>
        private readonly (int dx, int dy, int dz)[] offsets = [.. Enumerable.Range(-radius, radius * 2 + 1)
            .SelectMany(dy => Enumerable.Range(-radius, radius * 2 + 1).Select(dx => (dx, dy)))
            .SelectMany(item => Enumerable.Range(-radius, radius * 2 + 1).Select(dz => (item.dx, item.dy, dz)))
            .Where(o => o.dx * o.dx + o.dy * o.dy + o.dz * o.dz <= radius * radius) // Only positions within sphere
            .Select(o => (o.dx, o.dy, o.dz, distToY: Math.Abs(o.dy), distFromCenterSq: o.dx * o.dx + o.dz * o.dz)) // Most likely to least likely to have plant
            .OrderBy(o => o.distToY) // Primary sort by distToY
            .ThenBy(o => o.distFromCenterSq) // Secondary sort by distFromCenterSq
            .Select(o => (o.dx, o.dy, o.dz))]; // Remove sorting item

        /// <summary>
        /// Total number of int positions in this offset table.
        /// </summary>
        public int Count => offsets.Length;
        public (int dx, int dy, int dz) GetOffset(int index) => offsets[index];
    }

    /// <summary>
    /// Tracks scanning progress for plants associated with a specific beehive.
    /// </summary>
    private class BeehiveScanCursor(BlockPos hivePos, int radius) {
        private int currentIndex = 0;
        /// <summary>
        /// Positions below a soil floor that were counted before the cursor reached them.
        /// </summary>
        private readonly HashSet<int> countedAhead = [];
        public int BlocksCheckedCount { get; private set; } = 0;

        public BlockPos HivePos { get; } = hivePos;

        public int Radius { get; } = radius;

        /// <summary>
        /// Gets the next block position to scan using cached offset table.
        /// </summary>
        public StructVec3i GetCurrentBlockPos(Dictionary<int, ScanOffsetTable> tables) {
            var (dx, dy, dz) = tables[Radius].GetOffset(currentIndex);
            return new StructVec3i(HivePos.X + dx, HivePos.Y + dy, HivePos.Z + dz);
        }

        /// <summary>
        /// Advances the scan cursor to the next position using cached offset table.
        /// </summary>
        public void Advance() {
            var offsetTable = PlantPositionRegistryModSystem2.offsetTables[Radius];
            // A position counted ahead when a soil floor was found above it is not counted again.
            var countedBefore = countedAhead.Remove(currentIndex);
            currentIndex++;
            if (currentIndex >= offsetTable.Count) {
                // Wrapping keeps the cursor rescanning forever, so changes in the world are picked
                // up on each later pass.
                currentIndex = 0; // Loop back to start
            }

            if (!countedBefore && BlocksCheckedCount < offsetTable.Count) {
                BlocksCheckedCount++;
            }
        }

        /// <summary>
        /// Checks if this beehive is starting a new cycle.
        /// </summary>
        public bool IsStartingNewCycle() => currentIndex == 0 && !(BlocksCheckedCount < PlantPositionRegistryModSystem2.offsetTables[Radius].Count); // BlocksCheckedCount would be 0 if just moved to start

        public int GetCurrentIndex() => currentIndex;

        /// <summary>
        /// Counts remaining positions in this X,Z column below the newly discovered soil floor
        /// and adds them to the checked block count.
        /// </summary>
        public void CountAndSkipBlocksBelowY(int floorY, (int X, int Z) xz, Dictionary<int, ScanOffsetTable> tables) {
            var currentTable = tables[Radius];

            // Only positions after the cursor are counted. Earlier ones were already counted when
            // Advance passed them.
            for (var i = currentIndex + 1; i < currentTable.Count; i++) {
                var (dx, dy, dz) = currentTable.GetOffset(i);
                var worldX = HivePos.X + dx;
                var worldZ = HivePos.Z + dz;
                var worldY = HivePos.Y + dy;

                if (worldX == xz.X && worldZ == xz.Z && worldY < floorY && countedAhead.Add(i)) {
                    // The count is capped at the table size, so it can reach 1 early but never go
                    // above it.
                    if (BlocksCheckedCount < currentTable.Count) {
                        BlocksCheckedCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns rescan progress (0-1) based on cursor position. If in incremental phase, returns 0.
        /// </summary>
        public float GetRescanProgress(Dictionary<int, ScanOffsetTable> tables) {
            var hiveOffsetTable = tables[Radius];
            if (hiveOffsetTable.Count == 0) {
                return 0f;
            }

            // If in incremental phase, rescan has not started
            if (BlocksCheckedCount < hiveOffsetTable.Count) {
                return 0f;
            }

            // In rescan phase: cursor position / count for 1-to-1 visual representation
            return (float)currentIndex / hiveOffsetTable.Count;
        }
    }

}
