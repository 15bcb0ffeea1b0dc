/*
 * Replaces the text of a sharpened buff: when TryDescribeSharpenedBuff yields a description, the
 * prefix returns it and skips the game's ToString; otherwise the original runs.
 */
using HarmonyLib;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(AppliedCollectibleBuff), "ToString")]
    internal static class AppliedCollectibleBuffToStringPatch
    {
        private static bool Prefix(AppliedCollectibleBuff __instance, ref string __result)
        {
            if (!GrindingWheelLogic.TryDescribeSharpenedBuff(__instance, out string text))
            {
                return true;
            }

            __result = text;
            return false;
        }
    }
}
