/*
 * Holds the mod's user-facing settings, with DisplayName, Category, Description, Range and
 * DefaultValue attributes describing each one, and turns them into the runtime configs the rest of
 * the mod uses. LoadConfig fills the static Instance from attrition.json and falls back to
 * defaults on failure. ToHeatMapConfig converts second-based timings into tick counts at the
 * current TickIntervalMs. It then searches for the per-tick decay rate that empties a full-heat
 * region in the requested time, replaying the decay step in SimulateDecayTicks.
 * ToSpawnFilterConfig copies the spawn settings into case-insensitive sets and resolves the
 * required tags against the server's entity tag registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable
namespace Attrition
{
    /// <summary>
    /// Within this class only the decay floor and decay exponent are clamped on conversion; every
    /// other value passes through as set.
    /// </summary>
    public class ModConfig
    {
        // Config instance

        public static ModConfig Instance { get; set; } = new ModConfig();

        // Heat Build Curve

        [DisplayName("Kills To Suppress")]
        [Category("Build Curve")]
        [Description("The number of kills required to drive a chunk to maximum heat.")]
        [Range(1, 500)]
        [DefaultValue(20)]
        public int KillsToSuppress { get; set; } = 20;

        /// <summary>
        /// HeatMapService clamps this to at least 0.01. With 20 kills to suppress and exponent 3,
        /// ten weighted kills give (10/20)^3 = 0.125 heat, and the last ten raise it to 1.
        /// </summary>
        [DisplayName("Build Exponent")]
        [Category("Build Curve")]
        [Description("Shape of the build-up curve. 1.0 = linear (each kill contributes equally). Higher values mean early kills add a little heat and late kills add large amounts of heat. The curve does not change how many kills it takes to reach max heat, only the shape of the approach.")]
        [Range(0.10f, 8.0f)]
        [DefaultValue(3.0f)]
        public float BuildExponent { get; set; } = 3.0f;

        /// <summary>
        /// Added as a weighted kill to each of the 26 chunks around the killed one, so at 0.8 a
        /// neighbour gains 0.8 of a kill for every kill.
        /// </summary>
        [DisplayName("First Hop Weight")]
        [Category("Build Curve")]
        [Description("Fraction of the per kill heat that a chunks first hop neighbors receive on each kill (the 3x3x3 immediate ring).")]
        [Range(0f, 1f)]
        [DefaultValue(0.8f)]
        public float KernelInnerWeight { get; set; } = 0.8f;

        /// <summary>
        /// Applies to the 98 chunks two steps away in the 5×5×5 block.
        /// </summary>
        [DisplayName("Second Hop Weight")]
        [Category("Build Curve")]
        [Description("Fraction of the per kill heat that a chunks second hop nieigbors receive on each kill (the 5x5x5 outer ring).")]
        [Range(0f, 1f)]
        [DefaultValue(0.6f)]
        public float KernelOuterWeight { get; set; } = 0.6f;

        // Heat Decay

        [DisplayName("Decay Delay (s)")]
        [Category("Decay")]
        [Description("How long a chunk must go without any new kill nearby before its heat begins to decay.")]
        [Range(1, 3600)]
        [DefaultValue(600)]
        public int DecayDelaySeconds { get; set; } = 600;

        /// <summary>
        /// Becomes the target tick count that CalibrateDecayBaseRate aims for; at the default 5000
        /// ms interval, 3600 s is 720 ticks.
        /// </summary>
        [DisplayName("Time To Normal (s)")]
        [Category("Decay")]
        [Description("How long it will take a maximum heat chunk to lose all of its heat.")]
        [Range(10, 36000)]
        [DefaultValue(3600)]
        public int TimeToNormalSeconds { get; set; } = 3600;

        /// <summary>
        /// At 0, every decay step removes the full base rate, because MathF.Pow returns 1 for a
        /// zero exponent even where the base is 0.
        /// </summary>
        [DisplayName("Decay Exponent")]
        [Category("Decay")]
        [Description("Similar to the build up curve exponent, this controls the shape of the decay. A higher value means the region will lose heat very slowly at first then more quickly near the end. This does not change the Time to Normal, only the shape of the curve.")]
        [Range(0f, 4f)]
        [DefaultValue(3.0f)]
        public float DecayExponent { get; set; } = 3.0f;

        /// <summary>
        /// Clamped to 0.01–0.5 in ToHeatMapConfig. Each decay step removes at least rate × floor,
        /// so a full-heat region empties in at most 1 / (rate × floor) ticks.
        /// </summary>
        [DisplayName("Decay Floor Fraction")]
        [Category("Decay")]
        [Description("Minimum decay value. This is required to prevent a steep curve from never decaying due to floting point precision issue. While this does somewhat affect the shape of the curve, you probably shouldn't change it unless you know what you're doing. A bad value could cause stability problems.")]
        [Range(0.01f, 0.5f)]
        [DefaultValue(0.025f)]
        public float DecayFloorFraction { get; set; } = 0.025f;

        // Heat Map Tick Rate

        [DisplayName("Tick Interval (ms)")]
        [Category("Internals")]
        [Description("Milliseconds between background heat map processing ticks. Lower values are more responsive but use slightly more CPU. Changes to this value require a restart to take full effect. All other timing values in this config are independent of the tick rate. Heat tracking happens in its own thread, so there's rarely ever any reason to change this.")]
        [Range(1000, 60000)]
        [DefaultValue(5000)]
        public int TickIntervalMs { get; set; } = 5000;

        // Density Cap Config

        [DisplayName("Density Probe Radius (blocks)")]
        [Category("Density Cap")]
        [Description("Spherical radius around a spawn candidate position within which tracked hostile entities are counted for density.")]
        [Range(8, 128)]
        [DefaultValue(40)]
        public int DensityProbeRadius { get; set; } = 40;

        [DisplayName("Density Cap")]
        [Category("Density Cap")]
        [Description("Maximum tracked entities allowed within the probe radius. This is a global limit with a default based on what is typically seen in a fresh vanilla world. A chunks heat is a multiplier of this value. Setting this to zero will effectively disable this mod, allowing all spawns.")]
        [Range(0, 50)]
        [DefaultValue(8)]
        public int DensityCap { get; set; } = 8;

        // Mob Requirements

        [DisplayName("Required Entity Tags")]
        [Category("Tracked Entities")]
        [Description("Entity types are tracked only if they have at least one of these tags.")]
        [DefaultValue(new[] { "rust-creature", "mechanical" })]
        public string[] RequiredTags { get; set; } = new[] { "rust-creature", "mechanical" };

        [DisplayName("Required Spawn Groups")]
        [Category("Tracked Entities")]
        [Description("Tracked entities must belong to one of these spawn groups.")]
        [DefaultValue(new[] { "hostile" })]
        public string[] RequiredSpawnGroups { get; set; } = new[] { "hostile" };

        [DisplayName("Required Spawn Origins")]
        [Category("Tracked Entities")]
        [Description("Tracked entities must originate from one of these sources. \"entityspawner\" refers to random world spawns. Others include \"blockspawner (e.g. locust nests)\", \"timedistortion (temporal storm spawns)\", \"devastation\", etc.")]
        [DefaultValue(new[] { "entityspawner" })]
        public string[] RequiredSpawnOrigins { get; set; } = new[] { "entityspawner" };

        [DisplayName("Allow Spawns During Temporal Storms")]
        [Category("Environmental Interactions")]
        [Description("If true, spawns during temporal storms are not affected by heat. Note this only affects regular world spawning. To make heat apply to special spawns during storms add \"timedistortion\" to the origins list.")]
        [DefaultValue(true)]
        public bool AllowDuringTemporalStorm { get; set; } = true;

        [DisplayName("Allow Spawns Near Rifts")]
        [Category("Environmental Interactions")]
        [Description("If true, spawns near rifts are not affected by heat.")]
        [DefaultValue(true)]
        public bool AllowNearRifts { get; set; } = true;

        [DisplayName("Allow Spawns When Player is Unstable")]
        [Category("Environmental Interactions")]
        [Description("If true, spawns near unstable players are not affected by heat.")]
        [DefaultValue(true)]
        public bool AllowNearUnstablePlayers { get; set; } = true;

        // Debugging

        [DisplayName("Debug Logging")]
        [Category("Internals")]
        [Description("Log every spawn attempt for tracked entities along with the heat state at the spawn location. Verbose; enable only when investigating issues.")]
        [DefaultValue(false)]
        public bool DebugLogging { get; set; } = false;

        // Config Buttons

        [DisplayName("Apply Changes")]
        [Description("Re-applies current configuration values to the live heat map and spawn filter without restarting the server.")]
        [Browsable(true)]
        public static void ApplyChanges()
        {
            AttritionModSystem.ApplyConfig();
        }

        // Service Config Conversions

        public HeatMapConfig ToHeatMapConfig()
        {
            // Keeps the floor above zero so decay cannot stall at full heat, where the shaped part
            // of the step is zero.
            float decayFloor = Math.Clamp(DecayFloorFraction, 0.01f, 0.5f);
            // The calibration and HeatMapConfig below both get the clamped exponent.
            float exp = Math.Max(0f, DecayExponent);
            // Timings are stored as tick counts, so they are fixed at the TickIntervalMs in force
            // now. With rounding and the minimum of 1, 600 s at 5000 ms gives 120 ticks and 2 s at
            // 5000 ms gives 1.
            int delayTicks = Math.Max(1, (int)Math.Round(DecayDelaySeconds * 1000.0 / TickIntervalMs));
            int targetTicks = Math.Max(1, (int)Math.Round(TimeToNormalSeconds * 1000.0 / TickIntervalMs));

            float baseRate = CalibrateDecayBaseRate(targetTicks, exp, decayFloor);

            return new HeatMapConfig
            {
                KillsToSuppress = KillsToSuppress,
                BuildExponent = BuildExponent,
                KernelInnerWeight = KernelInnerWeight,
                KernelOuterWeight = KernelOuterWeight,
                DecayDelayTicks = delayTicks,
                DecayBaseRatePerTick = baseRate,
                DecayExponent = exp,
                DecayFloorFraction = decayFloor,
                DissipationMinOverflow = 0.01f,
                TickIntervalMs = TickIntervalMs,
            };
        }

        /// <summary>
        /// Bisects the base rate between 1e-6 and 1 for 60 rounds. If a full-heat region would take
        /// longer than targetTicks to empty, the rate is too slow and lo moves up; otherwise hi
        /// moves down. With exponent 0 every step removes exactly the rate, so a 720-tick target
        /// settles near 1/720 ≈ 0.00139.
        /// </summary>
        static float CalibrateDecayBaseRate(int targetTicks, float exp, float floorFrac)
        {
            // ToHeatMapConfig always passes at least 1, so this branch only guards direct calls
            // with zero or negative targets.
            if (targetTicks <= 0)
            {
                return 1f;
            }

            float lo = 1e-6f;
            float hi = 1f;
            for (int iter = 0; iter < 60; iter++)
            {
                float mid = 0.5f * (lo + hi);
                // Capping the simulation at four times the target keeps slow rates from running
                // long; any rate not done by then returns the cap plus 1, which still counts as
                // too slow.
                if (SimulateDecayTicks(mid, exp, floorFrac, targetTicks * 4) > targetTicks)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // When even a rate of 1 is too slow for targetTicks, lo climbs toward 1 and the result
            // ends just under 1.
            return 0.5f * (lo + hi);
        }

        /// <summary>
        /// Replays Tick's decay step from heat 1 with no delay. It returns the tick on which heat
        /// first reaches zero or below, or maxTicks + 1 if that never happens.
        /// </summary>
        static int SimulateDecayTicks(float baseRate, float exp, float floorFrac, int maxTicks)
        {
            float heat = 1f;
            for (int k = 1; k <= maxTicks; k++)
            {
                float lost = Math.Max(0f, 1f - heat);
                float decayFactor = floorFrac + (1f - floorFrac) * MathF.Pow(lost, exp);
                heat -= baseRate * decayFactor;
                if (heat <= 0f)
                {
                    return k;
                }
            }
            return maxTicks + 1;
        }

        public void ToSpawnFilterConfig(Vintagestory.API.Server.ICoreServerAPI sapi, ref SpawnFilterConfig cfg)
        {
            // New sets are built on every call, so later edits to the arrays reach the filter only
            // when this runs again; group and origin names match regardless of case.
            cfg.RequiredSpawnGroups = new HashSet<string>(RequiredSpawnGroups, StringComparer.OrdinalIgnoreCase);
            cfg.RequiredSpawnOrigins = new HashSet<string>(RequiredSpawnOrigins, StringComparer.OrdinalIgnoreCase);
            cfg.DensityProbeRadius = DensityProbeRadius;
            cfg.DensityCap = DensityCap;
            cfg.AllowDuringTemporalStorm = AllowDuringTemporalStorm;
            cfg.AllowNearRifts = AllowNearRifts;
            cfg.AllowNearUnstablePlayers = AllowNearUnstablePlayers;
            cfg.DebugLogging = DebugLogging;

            // Throws InvalidOperationException if the world is not a ServerMain or its registry is
            // null.
            var reg = (sapi.World as Vintagestory.Server.ServerMain)?.EntityTagRegistry
                ?? throw new InvalidOperationException("[Attrition] EntityTagRegistry is unavailable (some very wrong has happened).");
            // Any result other than None logs a warning listing the configured tags, and the tag
            // set the call produced is still stored below.
            if (reg.TryCreateTagSet(out var tagSet, RequiredTags) != Vintagestory.API.Datastructures.TagRegistryError.None)
            {
                sapi.Logger.Warning("[Attrition] One or more Required Entity Tags are not registered in the game's entity tag registry and will be ignored. Check your attrition.json. Configured tags: " + string.Join(", ", RequiredTags));
            }
            cfg.RequiredTagSet = tagSet;
        }

        // Load from disk

        public static void LoadConfig(Vintagestory.API.Common.ICoreAPI api)
        {
            try
            {
                // A null result from LoadModConfig also falls back to defaults.
                Instance = api.LoadModConfig<ModConfig>("attrition.json") ?? new ModConfig();
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[Attrition] Failed to load config, using defaults: " + ex.Message);
                Instance = new ModConfig();
                // The user's file is left as it is, so a syntax error does not cost their settings.
                return;
            }
            // The file is written back. This creates it on first run and adds any new settings
            // with their defaults.
            api.StoreModConfig(Instance, "attrition.json");
        }
    }
}
