/*
 * Farmland block entity behavior that records which growth stages of the crop above were reached
 * while beehive boost was positive, and derives pollination from that record. A server tick every
 * 10 seconds adds the current stage when effectiveness is above 0. The set is cleared when the
 * block above is not a crop or when the stage falls below the highest recorded one. The set is
 * saved as a comma-separated list of stages. BlockBehaviorBeehiveAffected reads
 * GetRemainingPollinationStages and IsPollinated for its info text and forwards upper-neighbor
 * changes to OnUpperNeighborChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorneRex.Utilities;

using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace NorneRex.Behaviors;

public class BlockEntityBehaviorBeehiveYieldMultiplier : BlockEntityBehavior {
	private const string stages_attribute = "nornerex_stagesWithBeehivePresent";
	/// <summary>
	/// Number of distinct covered stages needed before the crop counts as pollinated.
	/// </summary>
	public const int REQUIRED_POLLINATION_STAGES = 2;
	private readonly HashSet<int> stagesWithBeehivePresent = new();
	/// <summary>
	/// Scratch position reused by each tick. It is set to the crop position, so boost effectiveness
	/// is evaluated at the crop, not at the farmland.
	/// </summary>
	private readonly BlockPos _onServerTickBlockPos = new (0);

	public BlockEntityBehaviorBeehiveYieldMultiplier(BlockEntity blockEntity) : base(blockEntity) {
	}

	public IReadOnlyCollection<int> StagesWithBeehivePresent => stagesWithBeehivePresent;

	public override void Initialize(ICoreAPI api, JsonObject properties) {
		base.Initialize(api, properties);
		int serverCheckIntervalMs = 10000;
		if (api.Side == EnumAppSide.Server) {
			Blockentity.RegisterGameTickListener(OnServerTick, serverCheckIntervalMs);
		}
	}

	public override void ToTreeAttributes(ITreeAttribute tree) {
		base.ToTreeAttributes(tree);
		// An empty set writes no attribute, which FromTreeAttributes reads back as an empty set.
		if (stagesWithBeehivePresent.Count == 0) {
			return;
		}
		// Sorted output, so for example {3, 1, 2} is stored as "1,2,3".
		string serialized = string.Join(",", stagesWithBeehivePresent.OrderBy(x => x));
		tree.SetString(stages_attribute, serialized);
	}

	public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
		base.FromTreeAttributes(tree, worldAccessForResolve);
		stagesWithBeehivePresent.Clear();
		string raw = tree.GetString(stages_attribute, null);
		if (string.IsNullOrWhiteSpace(raw)) {
			return;
		}
		foreach (string part in raw.Split(',')) {
			// Parts that do not parse as integers are skipped silently.
			if (int.TryParse(part, out int stage)) {
				stagesWithBeehivePresent.Add(stage);
			}
		}
	}

	private void OnServerTick(float dt) {
		if (Blockentity.Block is not BlockFarmland) {
			return;
		}

		var cropPos = _onServerTickBlockPos.Set(Blockentity.Pos.X, Blockentity.Pos.Y + 1, Blockentity.Pos.Z);
		if (Api.World.BlockAccessor.GetBlock(cropPos) is not BlockCrop cropBlock) {
			ClearTracking();
			return;
		}

		var currentCropStage = cropBlock.CurrentCropStage;
		// A negative stage leaves tracking untouched.
		if (currentCropStage < 0) {
			return;
		}

		// New growth stage/season resets pollination tracking.
		if (stagesWithBeehivePresent.Count > 0 && currentCropStage < stagesWithBeehivePresent.Max()) {
			stagesWithBeehivePresent.Clear();
		}

		var modSystem = Api.GetNorneRex();
		if (modSystem?.BeehiveRegistry == null) {
			return;
		}

		float beehiveBoostEffectiveness =
			BlockBehaviorBeehiveAffected.GetBeehiveBoostEffectiveness(Api, modSystem.BeehiveRegistry.BeehivePositions,_onServerTickBlockPos);
		if (beehiveBoostEffectiveness <= 0f) {
			return;
		}

		// The set ignores duplicates, so repeated ticks in one stage count once.
		stagesWithBeehivePresent.Add(currentCropStage);
	}

	public void OnUpperNeighborChanged(IWorldAccessor world) {
		if (Blockentity.Block is not BlockFarmland) {
			return;
		}

		var cropPos = Blockentity.Pos.UpCopy();
		if (world.BlockAccessor.GetBlock(cropPos) is not BlockCrop cropBlock) {
			ClearTracking();
			return;
		}

		int currentStage = cropBlock.CurrentCropStage;
		// Applies the tick's reset rule immediately when the block above changes, instead of
		// waiting up to 10 seconds.
		if (currentStage >= 0 && stagesWithBeehivePresent.Count > 0 && currentStage < stagesWithBeehivePresent.Max()) {
			ClearTracking();
		}
	}

	private void ClearTracking() {
		if (stagesWithBeehivePresent.Count == 0) {
			return;
		}

		stagesWithBeehivePresent.Clear();
	}

	public int GetCoveredStagesCount(int currentStage) {
		if (currentStage < 0) {
			return 0;
		}

		int covered = 0;
		// Only non-negative stages up to the current one count. For example, {1, 2, 5} at stage 3
		// gives 2.
		foreach (int stage in stagesWithBeehivePresent) {
			if (stage >= 0 && stage <= currentStage) {
				covered++;
			}
		}
		return covered;
	}

	public int GetRemainingPollinationStages(int currentStage) {
		int covered = GetCoveredStagesCount(currentStage);
		// Example: one covered stage leaves 1. Three covered stages give 0, never a negative
		// number.
		return Math.Max(0, REQUIRED_POLLINATION_STAGES - covered);
	}

	public bool IsPollinated(int currentStage) {
		return GetRemainingPollinationStages(currentStage) == 0;
	}
}
