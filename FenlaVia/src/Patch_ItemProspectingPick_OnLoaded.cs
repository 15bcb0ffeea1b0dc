/*
 * When density search is disabled, this postfix on the pick's load removes the first mode whose
 * code begins with density from the private tool-mode array. The remaining modes stay in their
 * order.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace FenlaVia
{
    [HarmonyPatch(typeof(ItemProspectingPick), "OnLoaded")]
    internal class Patch_ItemProspectingPick_OnLoaded
    {
        static void Postfix(ref SkillItem[] ___toolModes)
        {
            if (!ModSystemFenlaVia.Config.DisablePropickDensitySearch)
                return;

            // Remove the density mode
            int densityIndex = -1;
            for (int i = 0; i < ___toolModes.Length; i++)
            {
                if (___toolModes[i].Code.BeginsWith("game", "density"))
                {
                    densityIndex = i;
                    break;
                }
            }

            // If no mode matches, the array is left as it was.
            if (densityIndex != -1)
            {
                ___toolModes = ___toolModes.RemoveAt(densityIndex);
            }
        }
    }
}
