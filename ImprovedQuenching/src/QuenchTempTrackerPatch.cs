/*
 * Before the game's cooling check runs, records on the stack the highest temperature ever passed
 * to it. The record is kept under the key that QuenchPatch later reads to choose its multiplier.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ImprovedQuenching;

[HarmonyPatch(typeof(CollectibleBehaviorQuenchable))]
[HarmonyPatch("IsGettingCooled")]
public static class QuenchTempTrackerPatch
{
    public static void Prefix(CollectibleBehaviorQuenchable __instance,
                               IWorldAccessor world,
                               ItemSlot slot,
                               Vintagestory.API.MathTools.Vec3d pos,
                               float dt,
                               float temperature)
    {
        // A slot without a stack has nowhere to store the value.
        if (slot?.Itemstack == null) return;

        float peak = slot.Itemstack.Attributes.GetFloat("improvedquenching:peakQuenchTemp", 0f);
        // Only rising values are stored, so readings of 1000 then 900 leave 1000.
        if (temperature > peak)
        {
            slot.Itemstack.Attributes.SetFloat("improvedquenching:peakQuenchTemp", temperature);
        }
    }
}
