using System;
using Vintagestory.API.Common;

namespace NorneRex.BlockEntities;

/// <summary>
/// Represents calculated statistics for a beehive
/// </summary>
public readonly record struct BeehiveStats {
    /// <summary>
    /// Daily net population change (Growth - Deaths)
    /// </summary>
    public required int DailyNetPopulationChange {
        get;
        init;
    }

    /// <summary>
    /// Rate of honey frames being created per day
    /// </summary>
    public required double FramesPerDay {
        get;
        init;
    }

    /// <summary>
    /// Feed consumption rate per day (fractional)
    /// </summary>
    public required double FeedConsumedPerDay {
        get;
        init;
    }

    /// <summary>
    /// Flower production multiplier for outputs
    /// </summary>
    public required double FlowerProductionMultiplier {
        get;
        init;
    }

    /// <summary>
    /// Bee production multiplier for outputs
    /// </summary>
    public required double BeeProductionMultiplier {
        get;
        init;
    }

    /// <summary>
    /// Detailed breakdown of stats components
    /// </summary>
    public required BeehiveStatsComponents Components {
        get;
        init;
    }

    /// <summary>
    /// Factory method to create BeehiveStats from a beehive block entity
    /// </summary>
    /// <param name="beehive">The beehive block entity to calculate stats for</param>
    /// <param name="isGreenhouse">Whether the beehive is in a greenhouse</param>
    /// <param name="totalDaysDate">Optional date to take the temperature for; current values are used if not provided</param>
    /// <returns>Calculated beehive statistics</returns>
    public static BeehiveStats Create(BlockEntityReusableBeehive beehive, bool isGreenhouse, double? totalDaysDate = null) {
        // For a supplied date only temperature is requested; other climate fields are not used
        // here.
        var climate = totalDaysDate != null 
            ? beehive.Api.World.BlockAccessor.GetClimateAt(beehive.Pos, EnumGetClimateMode.ForSuppliedDate_TemperatureOnly, totalDaysDate.Value) 
            : beehive.Api.World.BlockAccessor.GetClimateAt(beehive.Pos, EnumGetClimateMode.NowValues);

        var config = Config.Instance;
        
        // Calculate temperature and multiplier (client-side accurate)
        var currentTemperature = GetTemperature(climate, isGreenhouse && config.GreenhouseAffectsBeehive);
        
        // 1. Calculate base values (independent factors)
        var dailyDeaths = CalculateDailyDeaths(beehive, currentTemperature);
        
        var growthRatePerDay = CalculateDailyGrowthRate(beehive);

        // 2. Frame logic (includes both empty frame penalty and filled frame bonus)
        int filledFramesCount = beehive.CountFilledFrames();
        int emptyFramesCount = beehive.CountEmptyFrames();
        double emptyFrameMultiplier = GetEmptyFrameMultiplier(emptyFramesCount);
        // Any empty frame halves the filled-frame bonus, and the cast truncates toward zero. For
        // example, 3 filled frames × 2 bonus × 0.5 = 3, and a product of 0.9 gives 0.
        int dailyFilledFrameBonus = (int)(filledFramesCount * config.BonusGrowthPerFilledFrame * emptyFrameMultiplier);

        // 3. Base growth from natural reproduction
        int percentageDailyGrowth = (int)(beehive.BeePopulation * growthRatePerDay);
        double temperatureMultiplier = GetTemperatureMultiplier(currentTemperature);

        // 4. Total growth (apply temperature to everything)
        var dailyGrowth = (int)((percentageDailyGrowth + dailyFilledFrameBonus) * temperatureMultiplier);

        // 5. Calculate other display stats
        var framesPerDay = CalculateFramesPerDay(beehive, temperatureMultiplier);
        var feedConsumedPerDay = CalculateFeedConsumptionPerDay(beehive, currentTemperature, temperatureMultiplier);

        var emptyFrames = beehive.CountEmptyFrames();
        var totalFrames = beehive.CountTotalFrames();
        var beeMultiplier = beehive.BeePopulation / config.ReferenceBees;
        var effectiveFlowers = GetEffectiveFlowers(beehive);
        var flowerMultiplier = effectiveFlowers / config.ReferenceFlowers;

        // This can be negative. Growth and deaths are truncated to ints separately before
        // subtracting.
        var dailyNetPopulationChange = dailyGrowth - dailyDeaths;
        
        return new BeehiveStats {
            DailyNetPopulationChange = dailyNetPopulationChange,
            BeeProductionMultiplier = beeMultiplier,
            FlowerProductionMultiplier = flowerMultiplier,
            FramesPerDay = framesPerDay,
            FeedConsumedPerDay = feedConsumedPerDay,
            Components = new(
                DailyDeaths: dailyDeaths,
                DailyGrowthRate: growthRatePerDay,
                DailyPercentageGrowth: percentageDailyGrowth,
                FilledFramesCount: filledFramesCount,
                EmptyFrames: emptyFrames,
                TotalFrames: totalFrames,
                DailyFilledFrameBonus: dailyFilledFrameBonus,
                DailyGrowth: dailyGrowth,
                TemperatureMultiplier: temperatureMultiplier,
                EffectiveFlowers: effectiveFlowers,
                IsGreenhouse: isGreenhouse,
                Temperature: currentTemperature
            )
        };
    }


    private static int CalculateDailyDeaths(BlockEntityReusableBeehive beehive, float currentTemperature) {
        var config = Config.Instance;
        
        // Flower-based death calculation
        double flowerDeficiency = Math.Max(0, config.FlowerThreshold - GetEffectiveFlowers(beehive));

        // Winter factor: inverse of temperature ramp (0 = warm, 1 = cold)
        // This creates exact complementary ramps from TemperatureMinimum to TemperatureOptimal
        double winterFactor = GetWinterReverseRamp(currentTemperature);

        // Scale base and flower deaths by inverse of winter factor (winter reduces colony loss)
        double normalFactor = 1.0 - winterFactor;
        // Cold scales ordinary deaths down. The int cast truncates, so 3 base deaths at
        // normalFactor 0.3 gives 0, not 0.9.
        int scaledBaseDeaths = (int)(config.BaseDeathsPerDay * normalFactor);
        int scaledFlowerDeaths = (int)(flowerDeficiency * config.DeathPerMissingFlower * normalFactor);

        // Winter adds additional deaths when hard mode enabled and no food stored
        int totalDeaths = scaledBaseDeaths + scaledFlowerDeaths;

        bool hasFilledFrames = beehive.CountFilledFrames() > 0;
        // Extra winter deaths apply only in hard mode, with no filled frame stored, and below
        // TemperatureOptimal.
        if (config.WinterHardMode && !hasFilledFrames && winterFactor > 0) {
            totalDeaths += (int)(config.WinterDailyBeeDeathsWithoutFood * winterFactor);
        }

        return totalDeaths;
    }

    private static double CalculateDailyGrowthRate(BlockEntityReusableBeehive beehive) {
        var config = Config.Instance;

        // Convert doubling time (in days) to equivalent daily growth rate
        double growthRatePerDay = Math.Pow(2.0, (1.0 / config.DoublingTimeDays)) - 1.0;

        // Apply empty frames penalty only (filled frames are handled separately)
        double emptyFrameMultiplier = GetEmptyFrameMultiplier(beehive.CountEmptyFrames());
        // Daily growth rate limited by empty frames
        return growthRatePerDay * emptyFrameMultiplier;
    }

    private static double GetEmptyFrameMultiplier(int emptyFrames) {
        // Any number of empty frames gives the same 0.5. One empty frame costs as much as ten.
        if (emptyFrames > 0) {
            return 0.5; // Empty frames cut growth to half
        }
        return 1.0;
    }

    private static float GetTemperature(ClimateCondition? climate, bool isGreenhouse) {
        // Without climate data, 20°C is used.
        float temp = climate?.Temperature ?? 20.0f;

        // Reproduce greenhouse bonus (+5°C) for display accuracy
        if (!isGreenhouse) return temp;
        temp += 5.0f;

        // Apply SteadyGreenhouses algorithm if loaded
        if (NorneRexModSystem.IsSteadyGreenhousesLoaded) {
            // Approximate SteadyGreenhouses algorithm: can reach above optimal
            // SteadyGreenhouses can push greenhouse temps above optimal for profit
            // Use simple approximation: enhanced temp can exceed optimal
            return Math.Max(temp, Config.Instance.TemperatureOptimal); // Ensure at least optimal
        }

        return temp;
    }

    private static double GetTemperatureMultiplier(float currentTemperature) {
        var config = Config.Instance;

        if (currentTemperature >= config.TemperatureOptimal) {
            return 1.0; // 100% production at optimal or above
        }

        if (currentTemperature <= config.TemperatureMinimum) {
            return 0.0; // 0% production at or below minimum - dangerous for bees
        }

        // Linear interpolation between minimum and optimal
        float range = config.TemperatureOptimal - config.TemperatureMinimum;
        // With a minimum of 5°C and an optimum of 15°C, 10°C gives (10 − 5) / 10 = 0.5. The
        // earlier returns keep the result within 0 to 1.
        var multiplier = (currentTemperature - config.TemperatureMinimum) / range;

        return multiplier;
    }


    private static double CalculateFramesPerDay(BlockEntityReusableBeehive beehive, double temperatureMultiplier) {
        // With zero or negative population there is no output. This also avoids negative frame
        // rates.
        if (beehive.BeePopulation <= 0) {
            return 0.0;
        }

        double effectiveFlowers = GetEffectiveFlowers(beehive);
        // A zero flower count stops honey even with bees present. Missing flower data never
        // reaches here, because it defaults to the reference amount.
        if (effectiveFlowers <= 0) {
            return 0.0; // No flowers, no honey
        }

        var config = Config.Instance;
        
        var flowerMultiplier = effectiveFlowers / config.ReferenceFlowers;
        var beeMultiplier = beehive.BeePopulation / config.ReferenceBees;

        double framesPerDay = flowerMultiplier * beeMultiplier * temperatureMultiplier;

        return framesPerDay;
    }


    private static double CalculateFeedConsumptionPerDay(BlockEntityReusableBeehive beehive, float currentTemperature, double temperatureMultiplier) {
        if (beehive.BeePopulation <= 0) {
            return 0.0;
        }

        var config = Config.Instance;

        var beeRatio = beehive.BeePopulation / config.ReferenceBees;
        // Base consumption comes from flower settings rather than actual flowers. It is the capped
        // flower maximum relative to the reference, times 1.5.
        double baseConsumption = (config.MaxFlowersForHoneyProduction / config.ReferenceFlowers) * 1.5;

        double effectiveTemperatureMultiplier = temperatureMultiplier;

        if (config.WinterHardMode) {
            // Winter adds base rate (forces intake to cross threshold). Ramps up as temp decreases
            // (may exceed 1.0 in harsh winter, reflecting cold bees eating more and meaning they cross the threshold no matter what)
            // When temperatureMultiplier > winter factor, bees are using food faster than they can eat more (but feasts, consuming way more, can still cross the threshold instead)
            double rawReverseRamp = GetWinterReverseRamp(currentTemperature);
            double winterRate = rawReverseRamp * config.WinterFoodConsumptionMultiplier;

            // Use winter rate only if it results in higher consumption than normal
            // e.g. bees use honey faster during winter (3rd condition for food use)
            effectiveTemperatureMultiplier = Math.Max(temperatureMultiplier, winterRate);
        }

        double temperatureAdjustedConsumption = beeRatio * baseConsumption * effectiveTemperatureMultiplier;

        return temperatureAdjustedConsumption;
    }

    /// <summary>
    /// Winter ramp: increases as temperature decreases
    /// Returns value from 0.0 (warm) to 1.0 (cold)
    /// </summary>
    private static double GetWinterReverseRamp(float currentTemperature) {
        var config = Config.Instance;

        if (currentTemperature >= config.TemperatureOptimal) {
            return 0.0; // No winter food consumption at optimal temperature
        }

        if (currentTemperature <= config.TemperatureMinimum) {
            return 1.0; // Full winter food consumption at or below minimum
        }

        // Linear interpolation: 0.0 at optimal up to 1.0 at minimum
        float range = config.TemperatureOptimal - config.TemperatureMinimum;
        if (range <= 0) return 1.0; // Fallback

         // This mirrors GetTemperatureMultiplier, and the two always sum to 1. For example,
         // halfway between minimum and optimum gives 0.5.
         return 1.0 - (currentTemperature - config.TemperatureMinimum) / range;
     }

    private static double GetEffectiveFlowers(BlockEntityReusableBeehive beehive) {
        var config = Config.Instance;
        
        // Use mod call wrapper if available, otherwise assume "amply supplied" like original game
        if (!beehive.FlowersAround.HasValue || !beehive.CropsAround.HasValue) {
            // If either count is missing, the reference amount is returned, so the flower
            // multiplier becomes exactly 1.
            return config.ReferenceFlowers; // Assume reference flower amount if no mod data
        }

        // Each crop counts as a quarter flower, and the total is capped at
        // MaxFlowersForHoneyProduction. For example, 10 flowers and 8 crops give 12.
        return Math.Min(beehive.FlowersAround.Value + beehive.CropsAround.Value * 0.25, config.MaxFlowersForHoneyProduction); // Allow crops to add minor bonus
    }

}
