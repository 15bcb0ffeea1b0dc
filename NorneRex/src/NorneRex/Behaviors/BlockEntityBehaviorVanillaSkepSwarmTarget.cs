/*
 * On the server, the behavior reads the block's code path when it initializes and registers the
 * position with the mod's vanilla skep registry, together with the code of its populated variant.
 * Blocks that do not match are unregistered instead. Removal and unloading both unregister the
 * position, and the client side does nothing.
 */
using NorneRex.Utilities;

using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace NorneRex.Behaviors;

/// <summary>Registers empty vanilla skeps (reed/papyrus) as swarm targets, together with the code of their populated variant.</summary>
public class BlockEntityBehaviorVanillaSkepSwarmTarget : BlockEntityBehavior {
	public BlockEntityBehaviorVanillaSkepSwarmTarget(BlockEntity blockEntity) : base(blockEntity) {
	}

	public override void Initialize(ICoreAPI api, JsonObject properties) {
		base.Initialize(api, properties);
		if (!api.Side.IsServer()) {
			return;
		}

		TryRegister(api.World, Blockentity.Pos);
	}

	public override void OnBlockRemoved() {
		base.OnBlockRemoved();
		if (!Api.Side.IsServer()) {
			return;
		}

		Api.GetNorneRex()?.VanillaSkepRegistry.UnregisterVanillaSkep(Blockentity.Pos);
	}

	public override void OnBlockUnloaded() {
		base.OnBlockUnloaded();

		if (!Api.Side.IsServer()) {
			return;
		}

		Api.GetNorneRex()?.VanillaSkepRegistry.UnregisterVanillaSkep(Blockentity.Pos);
	}

	private static void TryRegister(IWorldAccessor world, BlockPos pos) {
		string? path = world.BlockAccessor.GetBlock(pos)?.Code?.Path;
		if (path == null) {
			return;
		}

		string? populatedCode = GetPopulatedSkepCode(path);
		if (populatedCode == null) {
			// When the block is not an empty reed or papyrus skep, any registry entry for this
			// position is dropped.
			world.Api.GetNorneRex()?.VanillaSkepRegistry.UnregisterVanillaSkep(pos);
			return;
		}

		world.Api.GetNorneRex()?.VanillaSkepRegistry.RegisterVanillaSkep(pos, populatedCode);
	}

	private static string? GetPopulatedSkepCode(string path) {
		// Example: the path "skep-reed-empty-east" maps to "game:skep-reed-populated-east".
		// Replace changes every occurrence of "-empty-" in the path.
		if (path.StartsWith("skep-reed-empty-")) {
			return "game:" + path.Replace("-empty-", "-populated-");
		}

		if (path.StartsWith("skep-papyrus-empty-")) {
			return "game:" + path.Replace("-empty-", "-populated-");
		}

		return null;
	}
}
