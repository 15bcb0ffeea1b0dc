/*
 * Loads, normalizes and rewrites the config, then hands it to GrindingWheelLogic; each Start
 * replaces the config there. The Harmony patches are applied once and kept while any instance of
 * this mod system is active. A static reference count, guarded by a lock, tracks started
 * instances: the first Start calls PatchAll, later ones only add to the count, and the last
 * Dispose removes the patches.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;

namespace GrindingWheelRework
{
    public sealed class GrindingWheelReworkModSystem : ModSystem
    {
        private const string ConfigFileName = "grindingwheelrework.json";
        private static readonly object HarmonyLock = new object();

        private static Harmony sharedHarmony;
        private static int activeSystemCount;

        /// <summary>
        /// Records whether this instance was counted, so a Dispose without a Start, or a second
        /// Dispose, leaves the count alone.
        /// </summary>
        private bool countedActiveSystem;

        public override void Start(ICoreAPI api)
        {
            GrindingWheelLogic.SetConfig(LoadConfig(api));

            lock (HarmonyLock)
            {
                activeSystemCount++;
                countedActiveSystem = true;

                if (sharedHarmony != null)
                {
                    return;
                }

                sharedHarmony = new Harmony("grindingwheelrework");
                sharedHarmony.PatchAll();
            }
        }

        public override void Dispose()
        {
            lock (HarmonyLock)
            {
                if (!countedActiveSystem)
                {
                    return;
                }

                countedActiveSystem = false;
                // Math.Max keeps the count from going below zero.
                activeSystemCount = Math.Max(0, activeSystemCount - 1);

                if (activeSystemCount > 0)
                {
                    return;
                }

                // Only patches made under this Harmony ID are removed, and nulling the field lets
                // a later Start patch again.
                sharedHarmony?.UnpatchAll("grindingwheelrework");
                sharedHarmony = null;
            }
        }

        private static GrindingWheelReworkConfig LoadConfig(ICoreAPI api)
        {
            GrindingWheelReworkConfig config;
            try
            {
                // A null result also falls back to the defaults.
                config = api.LoadModConfig<GrindingWheelReworkConfig>(ConfigFileName) ?? GrindingWheelReworkConfig.CreateDefault();
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[GrindingWheelRework] Could not load config {0}. Using defaults. Error: {1}", ConfigFileName, ex.Message);
                config = GrindingWheelReworkConfig.CreateDefault();
            }

            config.Normalize();

            try
            {
                // Writing the normalized config back fills missing sections and lists into the
                // file; a failed write is only logged, and the loaded config is still used.
                api.StoreModConfig(config, ConfigFileName);
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[GrindingWheelRework] Could not store config {0}. Error: {1}", ConfigFileName, ex.Message);
            }

            return config;
        }
    }
}
