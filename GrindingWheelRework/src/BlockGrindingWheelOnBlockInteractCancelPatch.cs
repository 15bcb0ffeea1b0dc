/*
 * Runs after the grinding wheel block's interaction is cancelled and forwards the end to the block
 * entity's OnInteractStop, passing the same seconds used, player and selection.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(BlockGrindingWheel), nameof(BlockGrindingWheel.OnBlockInteractCancel))]
    internal static class BlockGrindingWheelOnBlockInteractCancelPatch
    {
        private static void Postfix(
            float secondsUsed,
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            EnumItemUseCancelReason cancelReason,
            BlockGrindingWheel __instance)
        {
            // Without a selection there is no position to look up the block entity, so nothing is
            // forwarded.
            if (blockSel == null)
            {
                return;
            }

            BlockEntityGrindingWheel blockEntity = __instance.GetBlockEntity<BlockEntityGrindingWheel>(blockSel);
            if (blockEntity != null)
            {
                blockEntity.OnInteractStop(secondsUsed, byPlayer, blockSel);
            }
        }
    }
}
