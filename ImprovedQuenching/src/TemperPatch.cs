/*
 * Replaces the game's tempered-stat step entirely, because the prefix always returns false and the
 * original never runs. A stack that is not yet quenched or tempered gets a flat 0.4 added to its
 * duration bonus and has its temper counter set.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ImprovedQuenching;

[HarmonyPatch(typeof(CollectibleBehaviorQuenchable))]
[HarmonyPatch("applyTemperedStats")]
public static class TemperPatch
{
    public static bool Prefix(CollectibleBehaviorQuenchable __instance, IWorldAccessor world, ItemStack itemstack)
    {
        int temperIter = itemstack.Attributes.GetInt("temperIteration", 0);
        int quenchIter = itemstack.Attributes.GetInt("quenchIteration", 0);

        // A stack marked by QuenchPatch's clay path, or already tempered, gets nothing more.
        if (temperIter >= 1 || quenchIter >= 1)
        {
            return false;
        }

        // Flat +0.4 duration bonus for tempered items
        float temperBonus = 0.4f;
        float duration = __instance.GetDurationBonus(world, itemstack);
        __instance.SetDurationBonus(world, itemstack, duration + temperBonus);

        // The counter is 0 here, so it becomes 1, which blocks both this prefix and QuenchPatch's
        // prefix on later calls.
        itemstack.Attributes.SetInt("temperIteration", temperIter + 1);
        return false;
    }
}
