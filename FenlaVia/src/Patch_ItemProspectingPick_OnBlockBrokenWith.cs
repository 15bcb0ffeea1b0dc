/*
 * Replaces the prospecting pick's block-broken handling when density search is disabled. It runs
 * node or density probing through reflection and then applies tool wear itself. Non-player
 * breakers, and the setting turned off, fall through to the original method. The mode index picks
 * a SkillItem from the tool-mode array that the OnLoaded patch may have trimmed.
 */
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace FenlaVia
{
    [HarmonyPatch(typeof(ItemProspectingPick), "OnBlockBrokenWith")]
    internal class Patch_ItemProspectingPick_OnBlockBrokenWith
    {
        static bool Prefix(ItemProspectingPick __instance, ref bool __result,
            ref ICoreAPI ___api, ref SkillItem[] ___toolModes,
            IWorldAccessor world, Entity byEntity, ItemSlot itemslot,
            BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            if (!ModSystemFenlaVia.Config.DisablePropickDensitySearch)
                return true;

            EntityPlayer player = byEntity as EntityPlayer;
            if (player == null)
                return true;

            int toolMode = __instance.GetToolMode(itemslot, player.Player, blockSel);
            SkillItem modeObj = ___toolModes[toolMode];

            // A missing or non-numeric world setting parses to 0, and that turns node mode off
            // below.
            int searchRadius = StringUtil.ToInt(___api.World.Config.GetString("propickNodeSearchRadius"), 0);
            
            // Logic mirroring vanilla base class with tweaks
            int damageAmount = 1;

            // Node mode runs only with a positive radius and costs 2 durability. Any other mode
            // costs 1.
            if (modeObj.Code.BeginsWith("game", "node") && searchRadius > 0)
            {
                // We call the logic manually to bypass the next part of the vanilla method exactly as needed
                // but since we are in a Prefix, we need to execute what we want.
                MethodInfo probeNodeMethod = typeof(ItemProspectingPick).GetMethod("ProbeBlockNodeMode", BindingFlags.NonPublic | BindingFlags.Instance);
                // If the private method is not found, the null-conditional skips the probe, but
                // durability is still taken below.
                probeNodeMethod?.Invoke(__instance, new object[] { world, byEntity, itemslot, blockSel, searchRadius });
                damageAmount = 2;
            }
            else if (modeObj.Code.BeginsWith("game", "density"))
            {
                MethodInfo probeDensityMethod = typeof(ItemProspectingPick).GetMethod("ProbeBlockDensityMode", BindingFlags.NonPublic | BindingFlags.Instance);
                probeDensityMethod?.Invoke(__instance, new object[] { world, byEntity, itemslot, blockSel });
            }

            // Wear is applied only when the item lists block breaking as a damage source.
            if (__instance.DamagedBy != null && __instance.DamagedBy.Contains(EnumItemDamageSource.BlockBreaking))
            {
                __instance.DamageItem(world, byEntity, itemslot, damageAmount);
            }

            __result = true;
            // Reports the break as handled, so the original method does not run.
            return false; // Skip original
        }
    }
}
