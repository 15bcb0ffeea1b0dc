/*
 * Rewrites the IL of the grinding wheel's checkIsGrinding so that three steps go through
 * GrindingWheelLogic: the HasBehavior<CollectibleBehaviorSharpenable> check, the DamageItem call
 * and the loaded constant 1.099. The MethodInfo fields are resolved once, when the class loads.
 * The transpiler streams the instructions and swaps opcode and operand in place where one matches.
 * It yields every instruction, so the instruction count and the labels stay as they were.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GrindingWheelRework
{
    [HarmonyPatch(typeof(BlockEntityGrindingWheel), "checkIsGrinding")]
    internal static class BlockEntityGrindingWheelCheckIsGrindingPatch
    {
        private static readonly MethodInfo DamageItemMethod = AccessTools.Method(
            typeof(CollectibleObject),
            nameof(CollectibleObject.DamageItem),
            new[] { typeof(IWorldAccessor), typeof(Vintagestory.API.Common.Entities.Entity), typeof(ItemSlot), typeof(int), typeof(bool) });

        /// <summary>
        /// HasBehavior is generic, so the closed HasBehavior&lt;CollectibleBehaviorSharpenable&gt;
        /// is built here; Calls compares against this exact instantiation.
        /// </summary>
        private static readonly MethodInfo HasSharpenableBehaviorMethod = AccessTools.Method(
            typeof(CollectibleObject),
            nameof(CollectibleObject.HasBehavior),
            new[] { typeof(bool) })
            .MakeGenericMethod(typeof(CollectibleBehaviorSharpenable));

        private static readonly MethodInfo ReplacementDamageMethod = AccessTools.Method(
            typeof(GrindingWheelLogic),
            nameof(GrindingWheelLogic.ApplyGrindingDamage));

        private static readonly MethodInfo ReplacementHasBehaviorMethod = AccessTools.Method(
            typeof(GrindingWheelLogic),
            nameof(GrindingWheelLogic.ShouldTreatAsSharpenable));

        private static readonly MethodInfo ReplacementMaxSharpenedMultiplierMethod = AccessTools.Method(
            typeof(GrindingWheelLogic),
            nameof(GrindingWheelLogic.GetMaxSharpenedMultiplier));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(HasSharpenableBehaviorMethod))
                {
                    // The instance call becomes a static call on an unchanged stack, so
                    // ShouldTreatAsSharpenable must take the collectible first, then the bool
                    // argument, and return a bool as HasBehavior did.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = ReplacementHasBehaviorMethod;
                }
                else if (instruction.Calls(DamageItemMethod))
                {
                    // Likewise ApplyGrindingDamage receives the collectible followed by the world,
                    // entity, slot, amount and bool that DamageItem would have taken.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = ReplacementDamageMethod;
                }
                else if (instruction.opcode == OpCodes.Ldc_R8
                    && instruction.operand is double value
                    && System.Math.Abs(value - 1.099) < 0.000001)
                {
                    // A constant load takes nothing and pushes one double, so
                    // GetMaxSharpenedMultiplier must be parameterless and return a double; the
                    // tolerance check avoids exact float equality.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = ReplacementMaxSharpenedMultiplierMethod;
                }

                yield return instruction;
            }
        }
    }
}
