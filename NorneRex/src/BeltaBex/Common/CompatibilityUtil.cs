using System;
using System.Linq.Expressions;
using System.Reflection;
using Vintagestory.API.Common;

namespace BeltaBex.Common;

/// <summary>
/// Finds a fruiting bush behavior by type name through reflection, so no compile-time reference to
/// that behavior type is needed.
/// </summary>
public static class CompatibilityUtil {
    private const string fruiting_bush_behavior_name = "BEBehaviorFruitingBush";
    private const string b_state_field_name = "BState";
    private const string growthstate_property_name = "Growthstate";
    private const int flowering_growth_state_value = 2;

    /// <summary>
    /// Built once against the fruiting bush behavior type itself and then reused for every later
    /// behavior, its subclasses included.
    /// </summary>
    private static Func<BlockEntityBehavior, bool>? is_fruiting_bush_flowering_check;

    /// <summary>
    /// Checks if a behavior is FruitingBush and if it is flowering
    /// </summary>
    /// <param name="behavior">Behavior to check</param>
    /// <returns>Whether the behavior is FruitingBush behavior and if it is flowering</returns>
    public static bool IsFruitingBushFlowering(this BlockEntityBehavior behavior) {
        var behaviorType = behavior.GetType();

        // The name check runs before the compiled check, because the cast inside the lambda would
        // throw for any other behavior type.
        if (!IsFruitingBushBehaviorType(behaviorType)) {
            return false;
        }

        // The first call compiles the expression and later calls reuse the cached delegate.
        return (is_fruiting_bush_flowering_check ??= BuildIsFruitingBushFloweringCheck(behaviorType)).Invoke(behavior);
    }

    private static bool IsFruitingBushBehaviorType(Type behaviorType) {
        for (var currentType = behaviorType; currentType != null; currentType = currentType.BaseType) {
            if (currentType.Name == fruiting_bush_behavior_name) { // Because AssemblyQualifiedName includes version and namespaces
                return true;
            }
        }

        return false;
    }

    private static Func<BlockEntityBehavior, bool> BuildIsFruitingBushFloweringCheck(Type behaviorType) {
        while (behaviorType.Name != fruiting_bush_behavior_name) behaviorType = behaviorType.BaseType!;
        var behaviorInstance = Expression.Parameter(typeof(BlockEntityBehavior), "behavior"); // BlockEntityBehavior behavior;
        // Both lookups use the null-forgiving operator, so if the field or property is missing, a
        // null reference exception is thrown when the expression is built.
        var bState = behaviorType.GetField(b_state_field_name, BindingFlags.Public | BindingFlags.Instance)!;
        var growthState = bState.FieldType.GetProperty(growthstate_property_name, BindingFlags.Public | BindingFlags.Instance)!;

        var expressionBody =
            Expression.Equal( // .BState.GrowthState == flowering_growth_state_value;
                Expression.Convert(Expression.Property( // .BState.GrowthState
                Expression.Field(Expression.Convert(behaviorInstance, behaviorType), bState), // ((BEBehaviorFruitingBush)behavior).BState
                growthState), typeof(int)),
                Expression.Constant(flowering_growth_state_value)); // flowering_growth_state_value

        return Expression.Lambda<Func<BlockEntityBehavior, bool>>(expressionBody, behaviorInstance).Compile();
    }

}
