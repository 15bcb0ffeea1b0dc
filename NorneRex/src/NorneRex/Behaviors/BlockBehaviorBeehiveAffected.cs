/*
 * Block behavior for plants and farmland that reports beehive influence in the placed-block info
 * and keeps the plant position registry in step with placement and removal. GetPlacedBlockInfo
 * classifies the block, counts hives within the configured radius, and then either keeps the base
 * text or adds localized bonus and pollination lines read from the farmland's
 * BlockEntityBehaviorBeehiveYieldMultiplier. The static GetBeehiveBoostEffectiveness combines
 * per-hive boosts, each scaled by distance falloff and by GetPopulationBoostScale, into a value
 * capped at 1. The yield-multiplier behavior also calls it on its server tick. Changes to the
 * block above farmland are forwarded to that behavior so it can reset its stage tracking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorneRex.BlockEntities;
using NorneRex.Utilities;
using BeltaBex.Common;

using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace NorneRex.Behaviors;

public class BlockBehaviorBeehiveAffected : BlockBehavior {
	/// <summary>
	/// Steepness of the logarithmic population curve log(1 + k·x) / log(1 + k), with x the
	/// normalized population in 0..1.
	/// </summary>
	private const float population_curve_k = 10f;

	public BlockBehaviorBeehiveAffected(Block block) : base(block) { }

	public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) {
		bool isCrop = PlantRecognitionUtilities.IsCrop(block);
		bool isFlower = PlantRecognitionUtilities.IsFlower(block, world.BlockAccessor, pos);
		bool isFarmland = block is BlockFarmland;

		if (!isFarmland && !isCrop && !isFlower) {
			return base.GetPlacedBlockInfo(world, pos, forPlayer);
		}

		var cfg = Config.Instance;
		var modSystem = world.Api.GetNorneRex();
		var beehiveRegistry = modSystem?.BeehiveRegistry;
		// When the mod system or its hive registry is unavailable, the block shows no info at all,
		// not even the base text.
		if (beehiveRegistry == null) {
			return "";
		}

		// Check if there are nearby beehives
		int nearbyBeehives = CountNearbyBeehives(world, pos);
		// Without hives in range, plants keep the base text, and farmland adds a "pollinated" line
		// only when enough stages were already covered.
		if (nearbyBeehives <= 0) {
			// No beehives nearby, use base behavior
			if (!isFarmland) {
				return base.GetPlacedBlockInfo(world, pos, forPlayer);
			}
			string baseInfo = base.GetPlacedBlockInfo(world, pos, forPlayer);
			string pollinatedText = GetPollinatedOnlyText(world, pos);
			return (!string.IsNullOrEmpty(pollinatedText)) ? baseInfo + pollinatedText : baseInfo;
		}

		// Has nearby beehives - show bonus info
		float totalEffectiveness = GetBeehiveBoostEffectiveness(world.Api, beehiveRegistry.BeehivePositions, pos);
		// Farmland shows percentage bonuses plus pollination status, while plants only state
		// whether they count as a flower, a crop or both.
		string bonusText = (isFarmland) ? 
			GetLocalizedFarmlandBonusText(world, pos, cfg, totalEffectiveness) : 
			$" {Lang.Get("nornerex:blockinfo-as-a-plant", GetLocalizedPlantTypeText(isFlower, isCrop))}";
		string beehiveText = Lang.Get("nornerex:blockinfo-in-range-beehive", nearbyBeehives);
		// Localized: "Is in range of {0} beehive" + bonus info
		return "\n" + beehiveText + bonusText;
	}

	private static string GetLocalizedPlantTypeText(bool isFlower, bool isCrop) {
		// Both flags can be set, giving two words joined by a space.
		List<string> parts = new List<string>(2);
		if (isFlower) {
			parts.Add(Lang.Get("nornerex:blockinfo-flower"));
		}
		if (isCrop) {
			parts.Add(Lang.Get("nornerex:blockinfo-crop"));
		}
		return string.Join(" ", parts);
	}

	private static string GetLocalizedFarmlandBonusText(IWorldAccessor world, BlockPos farmlandPos, Config cfg,
		float totalEffectiveness) {
		var bonuses = new List<string>();

		if (cfg.SpeedBoost) {
			// Example: GrowthSpeedBonus 0.2 at effectiveness 0.5 gives 0.2·0.5·100 = 10, formatted
			// with "N0" as "10" under invariant culture.
			string bonusPercent = (cfg.GrowthSpeedBonus * totalEffectiveness * 100f).ToString("N0", CultureInfo.InvariantCulture);
			bonuses.Add(Lang.Get("nornerex:blockinfo-growth-speed-bonus", bonusPercent));
		}

		if (cfg.YieldBoost) {
			// Only the part of the multiplier above 1 counts, so a YieldMultiplier of 1.5 shows as
			// 50% at full effectiveness, and multipliers below 1 show 0.
			float yieldMultiplierBonus = Math.Max(0f, cfg.YieldMultiplier - 1f);
			string bonusPercent = (yieldMultiplierBonus * totalEffectiveness * 100f).ToString("N0", CultureInfo.InvariantCulture);
			bonuses.Add(Lang.Get("nornerex:blockinfo-yield-bonus", bonusPercent));
		}

		// Produces text such as " (+speed, +yield)". The first "+" is prefixed here and the rest
		// come from the separator.
		string bonusText = bonuses.Count > 0 ? " (+" + string.Join(", +", bonuses) + ")" : string.Empty;
		string pollinationText = GetPollinationText(world, farmlandPos);
		return bonusText + pollinationText;
	}

	private static string GetPollinationText(IWorldAccessor world, BlockPos farmlandPos) {
		// The crop sits one block above the farmland, while the pollination tracking lives on the
		// farmland's block entity.
		var cropPos = farmlandPos.UpCopy();
		if (world.BlockAccessor.GetBlock(cropPos) is not BlockCrop cropBlock) {
			return string.Empty;
		}

		var pollinationAspect = world.BlockAccessor.GetBlock(farmlandPos)
			.GetBEBehavior<BlockEntityBehaviorBeehiveYieldMultiplier>(farmlandPos);
		if (pollinationAspect == null) {
			return string.Empty;
		}

		int currentStage = cropBlock.CurrentCropStage;
		int remaining = pollinationAspect.GetRemainingPollinationStages(currentStage);
		
		// Remaining is REQUIRED_POLLINATION_STAGES minus the covered stages, so zero means the
		// crop is already pollinated.
		if (remaining <= 0) {
			// Localized: "Pollinated for next harvest"
			return "\n" + Lang.Get("nornerex:blockinfo-pollinated");
		}
		// Localized: "Will be pollinated for {0} more harvest(s)"
		return "\n" + Lang.Get("nornerex:blockinfo-will-be-pollinated", remaining);
	}

	private static string GetPollinatedOnlyText(IWorldAccessor world, BlockPos farmlandPos) {
		var cropPos = farmlandPos.UpCopy();
		if (world.BlockAccessor.GetBlock(cropPos) is not BlockCrop cropBlock) {
			return string.Empty;
		}

		var pollinationAspect = world.BlockAccessor.GetBlock(farmlandPos)
			.GetBEBehavior<BlockEntityBehaviorBeehiveYieldMultiplier>(farmlandPos);
		if (pollinationAspect == null) {
			return string.Empty;
		}

		bool isPollinated = pollinationAspect.IsPollinated(cropBlock.CurrentCropStage);
		if (!isPollinated) {
			return string.Empty;
		}

		return "\n" + Lang.Get("nornerex:blockinfo-pollinated");
	}

	public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) {
		// Registration happens only on the server. Removal below is not side-gated.
		if (world.Side.IsServer() && PlantRecognitionUtilities.IsPlant(block, world.BlockAccessor, pos)) {
			// Track plant location in registry
			world.Api.GetPlantPositionRegistry()?.AddPlantPosition(pos, block);
		}
		base.OnBlockPlaced(world, pos, ref handling);
	}

	public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) {
		if (PlantRecognitionUtilities.IsPlant(block, world.BlockAccessor, pos)) {
			// Remove plant location from registry
			world.Api.GetPlantPositionRegistry()?.RemovePlantPosition(pos, block);
		}
		base.OnBlockRemoved(world, pos, ref handling);
	}

	public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handling) {
		// Only a change in the block directly above farmland, where the crop grows, is forwarded.
		if (world.Side.IsServer() && 
			block is BlockFarmland && 
			neibpos.X == pos.X && neibpos.Y == pos.Y + 1 && neibpos.Z == pos.Z) {
			block.GetBEBehavior<BlockEntityBehaviorBeehiveYieldMultiplier>(pos)?.OnUpperNeighborChanged(world);
		}
		base.OnNeighbourBlockChange(world, pos, neibpos, ref handling);
	}

	public static int CountNearbyBeehives(IWorldAccessor world, BlockPos pos) {
		var registry = world.Api.GetPlantPositionRegistry();
		if (registry == null) {
			return 0;
		}
		return registry.CountBeehivesInRadius(pos, Config.Instance.BeehiveRadius);
	}

	public static float GetBeehiveBoostEffectiveness(ICoreAPI api, IEnumerable<StructVec3i> beehivePositions,
		BlockPos plantPos) {
		// Without an API, the result is full effectiveness, 1.
		if (api == null) {
			return 1f;
		}

		var cfg = Config.Instance;
		int totalBoostRange = cfg.BeehiveRadius;
		// The full-boost distance is clamped to 1..BeehiveRadius. The falloff width is kept at
		// least 1 so the division below never divides by zero when both ranges are equal.
		int fullBoostRange =
			Math.Clamp(cfg.PlantsFullBoostDistanceToHive, 1, cfg.BeehiveRadius);
		int falloffRange = Math.Max(1, totalBoostRange - fullBoostRange);
		var multipleBeehivesBoostCombinationType = cfg.GetMultipleBeehivesBoostCombinationType();

		float sum = 0f;
		float max = 0f;
		foreach (var beehivePos in beehivePositions) {
			// The cheap spherical distance check runs before any block-entity lookup.
			if (!Overlaps.IsWithinSphericalRadius(plantPos, beehivePos, totalBoostRange)) {
				continue;
			}

			// Registry entries are plain coordinates, so the plant's dimension is reused to build
			// the hive position.
			var bhPos = new BlockPos(beehivePos.X, beehivePos.Y, beehivePos.Z, plantPos.dimension);
			if (api.World.BlockAccessor.GetBlockEntity(bhPos) is not BlockEntityReusableBeehive beehive) {
				continue;
			}

			// Hives below the minimum population contribute nothing.
			if (beehive.BeePopulation < cfg.MinBeesForPlantBoost) {
				continue;
			}
			var populationBoostScale = GetPopulationBoostScale(beehive.BeePopulation, cfg);
			if (populationBoostScale <= 0f) {
				continue;
			}

			var distance              = bhPos.DistanceTo(plantPos);
			// Partial boost is calculated based on distance within the specified full boost range
			var partialBoost =
				(distance <= fullBoostRange) ? 1f : Math.Clamp(1 - (distance - fullBoostRange) / falloffRange, 0f, 1f);
			var boost = partialBoost * populationBoostScale;

			// Max keeps the strongest single hive, and any other setting sums all hives. Both stop
			// early once the result reaches 1.
			if (multipleBeehivesBoostCombinationType == MultipleBeehivesBoostCombinationType.Max) {
				max = Math.Max(max, boost);
				if (max >= 1f) { // No point in calculating the rest if we reached the max boost
					return 1f;
				}
			} else {
				sum += boost;
				if (sum >= 1f) { // No point in calculating the rest if we reached the max boost
					return 1f;
				}
			}
		}

		return (multipleBeehivesBoostCombinationType == MultipleBeehivesBoostCombinationType.Max) ? Math.Min(max, 1f) : Math.Min(sum, 1f);
	}

	/// <summary>
	/// Maps bee population to a 0..1 scale. Below MinBeesForPlantBoost it returns 0, and in Full
	/// mode it returns 1. Otherwise the population is normalized between the minimum and a
	/// reference of MaxBeePopulation·PopulationPercentForMaxBoost/100.
	/// </summary>
	public static float GetPopulationBoostScale(double beePopulation, Config cfg) {
		if (beePopulation < cfg.MinBeesForPlantBoost) {
			return 0f;
		}
		if (cfg.GetBoostCalculationType() == BoostCalculationType.Full) {
			return 1f;
		}

		float minPopulation                  = cfg.MinBeesForPlantBoost;
		float referencePopulation = cfg.MaxBeePopulation *
		                            (cfg.PopulationPercentForMaxBoost / 100f);
		// A reference at or below the minimum means any qualifying hive gives full scale, and this
		// also prevents a zero or negative denominator.
		if (referencePopulation <= minPopulation) {
			return 1f;
		}

		// Example: minimum 100, MaxBeePopulation 1000 and 50% give a reference of 500, so a
		// population of 300 gives (300−100)/400 = 0.5.
		float normalizedPopulationPosition = (float)Math.Clamp((beePopulation - minPopulation) / (referencePopulation - minPopulation), 0d, 1d);
		// Any type other than Full and LinearPopulation falls through to the log curve.
		if (cfg.GetBoostCalculationType() == BoostCalculationType.LinearPopulation) {
			return normalizedPopulationPosition;
		}

		// Continuing the example, x = 0.5 gives ln(6)/ln(11) ≈ 0.75, so the curve favors small
		// populations over the linear 0.5.
		float curvedPopulation          = MathF.Log(1f + (population_curve_k *                  normalizedPopulationPosition));
		float logarithmOfMaxCurvedValue = MathF.Log(1 + population_curve_k);
		if (logarithmOfMaxCurvedValue <= 0f) {
			return normalizedPopulationPosition;
		}
		return Math.Clamp(curvedPopulation / logarithmOfMaxCurvedValue, 0f, 1f);
	}
}
