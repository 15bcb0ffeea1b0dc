/*
 * After the buffable behavior builds an item's buff list, SanitizeBuffsForTool edits that same
 * list in place, so callers receive the adjusted list.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(CollectibleBehaviorBuffable), nameof(CollectibleBehaviorBuffable.GetItemBuffs))]
    internal static class CollectibleBehaviorBuffableGetItemBuffsPatch
    {
        private static void Postfix(ItemStack stack, List<AppliedCollectibleBuff> __result)
        {
            GrindingWheelLogic.SanitizeBuffsForTool(stack, __result);
        }
    }
}
