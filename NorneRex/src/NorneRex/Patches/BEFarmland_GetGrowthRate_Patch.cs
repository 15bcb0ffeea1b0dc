/*
 * Raises the growth rate that farmland reports when a beehive boost reaches the block above it. A
 * Harmony postfix on GetGrowthRate hands the computed rate to ApplySpeedBoost, which scales it in
 * place.
 */
using HarmonyLib;
using NorneRex.Utilities;
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace NorneRex.Patches;

[HarmonyPatch(typeof(BlockEntityFarmland), nameof(BlockEntityFarmland.GetGrowthRate), new Type[] { typeof(EnumSoilNutrient) })]
[HarmonyPatchCategory("1.21")]
public static class BEFarmland_GetGrowthRate_Patch
{
    [HarmonyPostfix]
    public static void Postfix(BlockEntityFarmland __instance, ref float __result)
    {
        GetGrowthRateCommon.ApplySpeedBoost(__instance, ref __result);
    }
}

public static class GetGrowthRateCommon
{
    public static void ApplySpeedBoost(BlockEntity __instance, ref float __result)
    {
        // The crop stands on the block above the farmland, so the hive boost is measured at that
        // position.
        var checkPos = __instance?.Pos?.UpCopy();

        var config = Config.Instance;
        if (!config.SpeedBoost)
            return;

        var beehiveRegistry = __instance?.Api?.GetNorneRex()?.BeehiveRegistry;
        if (beehiveRegistry is null || checkPos is null || __instance is null)
            return;

        var beehiveBoostEffectiveness = Behaviors.BlockBehaviorBeehiveAffected.GetBeehiveBoostEffectiveness(__instance.Api, beehiveRegistry.BeehivePositions, checkPos);
        if (beehiveBoostEffectiveness > 0)
        {
            // An effectiveness of 0.5 with the default bonus of 0.2 multiplies the rate by 1.1. An
            // effectiveness of zero or less leaves the rate unchanged.
            var multiplier = 1 + beehiveBoostEffectiveness * config.GrowthSpeedBonus;
            __result *= multiplier;
        }
    }
}
