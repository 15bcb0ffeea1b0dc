/*
 * Switches the held item's third-person use animation to "bladegrinding" whenever
 * ShouldUseGrindingAnimation holds for the slot and entity; otherwise the game's animation is left
 * unchanged.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldTpUseAnimation))]
    internal static class CollectibleObjectGetHeldTpUseAnimationPatch
    {
        private static void Postfix(ItemSlot activeHotbarSlot, Entity forEntity, ref string __result)
        {
            if (GrindingWheelLogic.ShouldUseGrindingAnimation(activeHotbarSlot, forEntity))
            {
                __result = "bladegrinding";
            }
        }
    }
}
