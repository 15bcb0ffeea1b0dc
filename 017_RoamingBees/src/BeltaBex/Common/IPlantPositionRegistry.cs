using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

/// <summary>
/// Shared index of flower and crop positions, queried by hive position and radius.
/// </summary>
public interface IPlantPositionRegistry
{
    ICoreAPI Api { get; }

    event Action<BlockPos, int> CropEvent;
    event Action<BlockPos, int> FlowerEvent;

    void AddPlantPosition(BlockPos pos, Block block);

    int CountBeehivesInRadius(BlockPos pos, int radius);

    (int flowerCount, int cropCount, float initialPercent, float rescanPercent) GetPlantCountsNearPosition(
        BlockPos hivePos,
        int radius);

    (float initialPercent, float rescanPercent) GetPlantsNearPosition(BlockPos hivePos, int radius,
        List<StructVec3i> flowerPositionsBuffer, List<StructVec3i> cropPositionsBuffer);

    void RegisterBeehive(BlockPos pos, int radius);

    /// <summary>
    /// Changes the scan radius of a hive already registered at this position.
    /// </summary>
    void UpdateBeehiveRadius(BlockPos pos, int radius);

    void RemovePlantPosition(BlockPos pos, Block block);

    void UnregisterBeehive(BlockPos pos);
}
