/*
 * Applies only where the game's own start succeeded and GrindingWheelLogic requires a direct start
 * for this player; the result is then replaced by the block entity's OnInteractStart.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(BlockGrindingWheel), nameof(BlockGrindingWheel.OnBlockInteractStart))]
    internal static class BlockGrindingWheelOnBlockInteractStartPatch
    {
        private static void Postfix(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BlockGrindingWheel __instance, ref bool __result)
        {
            if (!__result || blockSel == null || !GrindingWheelLogic.RequiresDirectBlockStart(byPlayer))
            {
                return;
            }

            BlockEntityGrindingWheel blockEntity = __instance.GetBlockEntity<BlockEntityGrindingWheel>(blockSel);
            // A missing block entity turns the result to false.
            __result = blockEntity != null && blockEntity.OnInteractStart(byPlayer, blockSel);
        }
    }
}
