/*
 * Takes over the grinding wheel's buff check for tools GrindingWheelLogic supports and answers
 * with CanUseGrindingWheel; empty slots and other items fall through to the game's own canBuff.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(BlockEntityGrindingWheel), "canBuff")]
    internal static class BlockEntityGrindingWheelCanBuffPatch
    {
        private static bool Prefix(ItemSlot slot, ref bool __result)
        {
            if (slot?.Itemstack == null || !GrindingWheelLogic.IsSupportedVanillaTool(slot.Itemstack))
            {
                return true;
            }

            __result = GrindingWheelLogic.CanUseGrindingWheel(slot);
            return false;
        }
    }
}
