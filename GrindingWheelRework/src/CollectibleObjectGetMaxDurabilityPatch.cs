/*
 * Lets GrindingWheelLogic adjust the max durability that an item stack reports, as the final step
 * of GetMaxDurability.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetMaxDurability), typeof(ItemStack))]
    internal static class CollectibleObjectGetMaxDurabilityPatch
    {
        /// <summary>
        /// As a finalizer at last priority, ordered after the listed Harmony IDs, this sees the
        /// value their patches produced.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("xskills", "xskillsfork", "XSkills", "XSkillsPatch", "qualitygears", "qualitygears.patches")]
        private static void Finalizer(ItemStack itemstack, ref int __result)
        {
            GrindingWheelLogic.ApplyMaxDurabilityModifier(itemstack, ref __result);
        }
    }
}
