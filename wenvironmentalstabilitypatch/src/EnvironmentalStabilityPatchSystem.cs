using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace wenvironmentalstabilitypatch
{
    /// <summary>
    /// Removes the built-in ruin / depth temporal stability penalties.
    /// </summary>
    public class EnvironmentalStabilityPatchSystem : ModSystem
    {
        private const string HarmonyID = "wenvironmentalstabilitypatch";
        private Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            harmony = new Harmony(HarmonyID);
            harmony.PatchAll();
            api.Logger.Notification("[WEnvStabilityPatch] Environmental stability patch active – no more ruins/depth penalties");
        }

        public override void Dispose()
        {
            // Removes only the patches registered under this ID, so patches from other mods stay
            // in place.
            harmony?.UnpatchAll(HarmonyID);
            // The next world reads its own height.
            PatchTemporalStability.worldHeight = -1;
        }
    }

    /// <summary>
    /// Overrides the game's GetTemporalStability to remove ruin and depth shifts.
    /// </summary>
    [HarmonyPatch(typeof(SystemTemporalStability), "GetTemporalStability")]
    [HarmonyPatch(new System.Type[] { typeof(double), typeof(double), typeof(double) })]
    public static class PatchTemporalStability
    {
        // Access private fields from the base class
        private static readonly AccessTools.FieldRef<SystemTemporalStability, bool> enabledRef =
            AccessTools.FieldRefAccess<SystemTemporalStability, bool>("temporalStabilityEnabled");
        private static readonly AccessTools.FieldRef<SystemTemporalStability, ICoreAPI> apiRef =
            AccessTools.FieldRefAccess<SystemTemporalStability, ICoreAPI>("api");
        private static readonly AccessTools.FieldRef<SystemTemporalStability, MulticastDelegate> eventRef =
            AccessTools.FieldRefAccess<SystemTemporalStability, MulticastDelegate>("OnGetTemporalStability");
        private static readonly AccessTools.FieldRef<SystemTemporalStability, float> glitchRef =
            AccessTools.FieldRefAccess<SystemTemporalStability, float>("modGlitchStrength");

        // Stays -1 until a block accessor is available. It is static, so it is shared by every
        // SystemTemporalStability instance and is read once per world.
        internal static int worldHeight = -1;   // Cache the world height

        /// <summary>
        /// Prefix that replaces the original method entirely.
        /// Returning false skips the original code.
        /// </summary>
        public static bool Prefix(double x, double y, double z,
            ref float __result, SystemTemporalStability __instance)
        {
            // If the game considers temporal stability disabled, return neutral
            if (!enabledRef(__instance))
            {
                // This skips the listeners as well, so other mods cannot shift the value while
                // stability is disabled.
                __result = 2f;
                return false;
            }

            // Initialise world height once
            if (worldHeight == -1)
            {
                ICoreAPI api = apiRef(__instance);
                if (api?.World?.BlockAccessor != null)
                {
                    worldHeight = api.World.BlockAccessor.MapSizeY;
                }
                else
                {
                    // Returned before the world is available, and nothing is cached, so the lookup
                    // is retried on the next call.
                    __result = 1f;   // Fallback neutral stability
                    return false;
                }
            }

            // ---- Core removals: ruin and depth contributions are eliminated ----
            float absolutY = GameMath.Clamp((float)y / (float)worldHeight, 0f, 1f);
            // Runs from 1.2 at y = 0 up to 1.7 at the top of the map. For example, y = 128 with
            // MapSizeY = 256 gives 1.2 + 0.5 * 0.5 = 1.45.
            float yStabilityShift = 1.2f + 0.5f * absolutY;          // pure height effect

            float glitch = glitchRef(__instance);                    // keep the glitch penalty
            // A glitch strength of 1 subtracts 1.5, which pulls even the highest spot down to 0.2.
            float glitchStabilityShift = 1.5f * glitch;

            // The upper bound of 1.5 caps the height gain. With no glitch, any spot above 60% of
            // the map height clamps to 1.5.
            float temporalStability = GameMath.Clamp(
                yStabilityShift - glitchStabilityShift, 0f, 1.5f);

            // ---- Call any additional registered listeners ----
            MulticastDelegate evt = eventRef(__instance);
            if (evt != null)
            {
                foreach (Delegate d in evt.GetInvocationList())
                {
                    // Each listener takes the value left by the one before it, in registration
                    // order, so later listeners see earlier changes. DynamicInvoke is late-bound:
                    // a listener whose signature does not match throws here.
                    temporalStability = (float)d.DynamicInvoke(temporalStability, x, y, z);
                }
            }

            __result = temporalStability;
            return false;   // Skip original method
        }
    }
}
