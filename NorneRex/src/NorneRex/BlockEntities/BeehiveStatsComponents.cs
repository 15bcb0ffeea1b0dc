namespace NorneRex.BlockEntities;

/// <summary>
/// Bee population component breakdown showing source contributions to net growth
/// </summary>
public readonly record struct BeehiveStatsComponents(
    int DailyDeaths,
    double DailyGrowthRate,
    int DailyPercentageGrowth,
    int FilledFramesCount,
    int EmptyFrames,
    int TotalFrames,
    int DailyFilledFrameBonus,
    int DailyGrowth,
    double TemperatureMultiplier,
    double EffectiveFlowers,
    bool IsGreenhouse,
    float Temperature
);
