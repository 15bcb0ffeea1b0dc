/*
 * When DisableSleeping is on, this Harmony prefix makes the all-players-sleeping check return
 * false and skips the original method.
 */
using HarmonyLib;
using Vintagestory.GameContent;

namespace FenlaVia
{
    [HarmonyPatch(typeof(ModSleeping), "AreAllPlayersSleeping")]
    internal class Patch_DisableSleeping
    {
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            if (!ModSystemFenlaVia.Config.DisableSleeping)
                return true;
            
            __result = false; 
            return false;
        }
    }
}
