/*
 * Contract for a registry that tracks plant and beehive positions. Plants are added or removed
 * with their block, and beehives are registered, resized or unregistered with a radius. Queries
 * count hives or flowers and crops around a position, or fill caller-supplied position buffers,
 * and also return incremental and rescan-progress values. Crop and flower events report a position
 * with an integer.
 */
using System;
using System.Collections.Generic;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

public interface IPlantPositionRegistry {
	ICoreAPI Api { get; }
	void AddPlantPosition(BlockPos pos, Block block);
	int CountBeehivesInRadius(BlockPos pos, int radius);
	(int FlowerCount, int CropCount, float Incremental, float RescanProgress)
		GetPlantCountsNearPosition(BlockPos hivePos, int radius);

	(float Incremental, float RescanProgress) GetPlantsNearPosition(BlockPos hivePos, int radius,
		List<StructVec3i> flowerPositionsBuffer, List<StructVec3i> cropPositionsBuffer);

	void RegisterBeehive(BlockPos pos, int radius);
	void UpdateBeehiveRadius(BlockPos pos, int radius);
	void RemovePlantPosition(BlockPos pos, Block block);
	void UnregisterBeehive(BlockPos pos);

	event Action<BlockPos, int> CropEvent;
	event Action<BlockPos, int> FlowerEvent;
}
