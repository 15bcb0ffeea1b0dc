/*
 * Wraps the game's quenched-stat step so that the hottest temperature recorded during cooling
 * picks a multiplier: 5x with added shatter chance at 975 or above, 2.5x at 925 or above, and 1x
 * otherwise. The prefix stores the multiplier on the stack. It then either lets the original
 * method run or, for clay-covered stacks, adds its own fixed bonus and marks the stack quenched.
 * The postfix, which Harmony runs whether or not the original ran, scales power and duration by
 * the stored multiplier and then deletes it.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ImprovedQuenching;

[HarmonyPatch(typeof(CollectibleBehaviorQuenchable))]
[HarmonyPatch("applyQuenchedStats")]
public static class QuenchPatch
{
    public static bool Prefix(CollectibleBehaviorQuenchable __instance, IWorldAccessor world, ItemStack itemstack)
    {
        // Check if already quenched or tempered
        int quenchIter = itemstack.Attributes.GetInt("quenchIteration", 0);
        int temperIter = itemstack.Attributes.GetInt("temperIteration", 0);
        
        // A stack with either counter at 1 or more gets no new bonus here, and returning false
        // also skips the original method.
        if (quenchIter >= 1 || temperIter >= 1)
        {
            return false; // Skip vanilla logic
        }

        // QuenchTempTrackerPatch writes this while the stack cools; a stack it never tracked reads
        // 0 and falls to the 1x branch.
        float peakTemp = itemstack.Attributes.GetFloat("improvedquenching:peakQuenchTemp", 0f);
        float multiplier;

        if (peakTemp >= 975f)
        {
            multiplier = 5f;
            // With no stored value, 0.05 is assumed, so a first quench at 975 or above sets 0.2.
            float currentShatter = itemstack.Attributes.GetFloat("shatterchance", 0.05f);
            itemstack.Attributes.SetFloat("shatterchance", currentShatter + 0.15f);
        }
        else if (peakTemp >= 925f)
        {
            multiplier = 2.5f;
            itemstack.Attributes.SetFloat("shatterchance", 0f);
        }
        else
        {
            // Low quench: no bonus
            multiplier = 1f;
            itemstack.Attributes.SetFloat("shatterchance", 0f);
        }

        // Store multiplier for Postfix to apply after vanilla logic
        itemstack.Attributes.SetFloat("improvedquenching:bonusMultiplier", multiplier);

        // Clay bonus
        if (itemstack.Attributes.GetBool("clayCovered"))
        {
            float clayBonus = 0.05f;
            float clayDuration = 0.04f;

            // Clay adds 0.05 power and 0.04 duration before the postfix multiplies, e.g. power 0.1
            // at peak 950 ends as (0.1+0.05)*2.5 = 0.375.
            float power = __instance.GetPowerValue(world, itemstack);
            __instance.SetPowerValue(world, itemstack, power + clayBonus);

            float duration = __instance.GetDurationBonus(world, itemstack);
            __instance.SetDurationBonus(world, itemstack, duration + clayDuration);

            itemstack.Attributes.SetInt("quenchIteration", 1);
            
            // Skip vanilla logic because we already handled the clay bonus
            return false;
        }

        // Vanilla logic proceeds for non-clay items
        return true;
    }

    public static void Postfix(CollectibleBehaviorQuenchable __instance, IWorldAccessor world, ItemStack itemstack)
    {
        // The default of 1 means no scaling when the prefix returned early without storing a
        // multiplier.
        float multiplier = itemstack.Attributes.GetFloat("improvedquenching:bonusMultiplier", 1f);

        if (multiplier != 1f)
        {
            float power = __instance.GetPowerValue(world, itemstack);
            __instance.SetPowerValue(world, itemstack, power * multiplier);

            float duration = __instance.GetDurationBonus(world, itemstack);
            __instance.SetDurationBonus(world, itemstack, duration * multiplier);
        }

        // Removing the key keeps the temporary multiplier from staying on the stack.
        itemstack.Attributes.RemoveAttribute("improvedquenching:bonusMultiplier");
    }
}
