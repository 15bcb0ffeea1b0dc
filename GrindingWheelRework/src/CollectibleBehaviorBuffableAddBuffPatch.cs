/*
 * Decides where a sharpened buff applies before the buffable behavior adds it. GrindingWheelLogic
 * picks a behavior for the stack, and the prefix then sets the buff's stat and adjusts it, or
 * drops the buff.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(CollectibleBehaviorBuffable), "AddBuff")]
    internal static class CollectibleBehaviorBuffableAddBuffPatch
    {
        private static bool Prefix(ItemStack stack, AppliedCollectibleBuff buff)
        {
            // Other buffs and null input pass through untouched.
            if (stack?.Collectible == null || buff == null || buff.Code != "sharpened")
            {
                return true;
            }

            switch (GrindingWheelLogic.GetBuffBehavior(stack))
            {
                case GrindingWheelLogic.GrindingBuffBehavior.MiningSpeed:
                    buff.StatCode = "miningspeed";
                    GrindingWheelLogic.AdjustSharpenedBuffForGrinding(stack, buff);
                    return true;
                case GrindingWheelLogic.GrindingBuffBehavior.None:
                    // Returning false skips the original AddBuff, so the buff is never added.
                    return false;
                // Any other behavior, CritChance included, targets crit chance.
                default:
                    buff.StatCode = "critchance";
                    GrindingWheelLogic.AdjustSharpenedBuffForGrinding(stack, buff);
                    return true;
            }

        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, so every AddBuff
        /// call marks a refresh.
        /// </summary>
        private static void Postfix(ItemStack stack, AppliedCollectibleBuff buff)
        {
            GrindingWheelLogic.MarkPendingBuffRefreshDirty(stack, buff);
        }
    }
}
