/*
 * Adds extra crop drops when the crop sits on farmland whose beehive behavior reports it
 * pollinated at its current stage. The postfix asks ShouldApplyYieldBonus for the bonus fraction.
 * It then rebuilds the drop array from cloned stacks, each enlarged by that fraction with random
 * rounding of the leftover part.
 */
using HarmonyLib;
using NorneRex.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace NorneRex.Patches;

/// <summary>
/// Patch de rendimento de frutos para colheita e drop simples.
/// Resultado: multiplica drops por YieldMultiplier, em quantidade.
/// </summary>
[HarmonyPatch(typeof(BlockCrop), nameof(BlockCrop.GetDrops), new[] { typeof(IWorldAccessor), typeof(BlockPos), typeof(IPlayer), typeof(float) })]
public static class BlockCrop_GetDrops_Patch
{
    [HarmonyPostfix]
    public static void Postfix(BlockCrop __instance, IWorldAccessor world, BlockPos pos, ref ItemStack[] __result)
    {
        if (!ShouldApplyYieldBonus(__instance, world, pos, __result, out var yieldBonus))
            return;

        var fractional = yieldBonus;
        var adjusted = new List<ItemStack>(__result.Length);

        foreach (var stack in __result)
        {
            // Null and empty stacks are left out of the rebuilt array rather than carried over.
            if (stack is null || stack.StackSize <= 0)
                continue;

            var clone = stack.Clone();
            // With a bonus of 0.2 and a stack of 7, the extra amount is 1.4. One item is added for
            // certain and a second with 40% chance, giving 8 or 9, or 8.4 on average.
            var baseAmount = clone.StackSize * fractional;
            var extra = (int)MathF.Floor(baseAmount);
            var remainder = baseAmount - extra;

            var newAmount = extra;
            if (remainder > 0 && world.Rand.NextDouble() < remainder)
                newAmount += 1;

            clone.StackSize += newAmount;
            if (clone.StackSize > 0)
                adjusted.Add(clone);
        }

        __result = adjusted.ToArray();
    }

    private static bool ShouldApplyYieldBonus(BlockCrop crop, IWorldAccessor world, BlockPos pos, ItemStack[] drops, out float yieldBonus)
    {
        // The out value is set before any early return so that it is always assigned. The caller
        // uses it only when true comes back.
        yieldBonus = 0f;
        if (drops is null || drops.Length == 0)
            return false;

        var config = Config.Instance;
        if (!config.YieldBoost)
            return false;

        yieldBonus = Math.Max(0f, config.YieldMultiplier - 1f);
        if (yieldBonus <= 0f)
            return false;

        // Only crops resting directly on farmland qualify, because the pollination state is read
        // from the farmland's block entity behavior.
        if (world.BlockAccessor.GetBlockEntity(pos.DownCopy()) is not BlockEntityFarmland farmland)
            return false;

        var behavior = farmland.Block.GetBEBehavior<BlockEntityBehaviorBeehiveYieldMultiplier>(farmland.Pos);
        if (behavior is null)
            return false;

        // Pollination is checked for the crop's current growth stage.
        return behavior.IsPollinated(crop.CurrentCropStage);
    }
}
