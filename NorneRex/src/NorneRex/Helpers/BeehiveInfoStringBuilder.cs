/*
 * Builds the hive's tooltip as lines appended to a StringBuilder, one helper per topic, with the
 * configured information verbosity deciding how much is shown. BuildBeehiveInfo runs the helpers
 * in a fixed order: swarm status first, then, unless the hive counts as empty, population,
 * flowers, frames, honey, feed, population change, crop boost, temperature and production. Level 1
 * turns numbers into coarse words and level 2 adds a few figures. Level 3 and above switch to full
 * figures and drop most hint lines, and level 4 adds scouting progress. Text comes from language
 * keys, some colored with font tags and some filled by a local placeholder replacer.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Config;

namespace NorneRex.Helpers;

public static class BeehiveInfoStringBuilder
{
    public static void BuildBeehiveInfo(
        this System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive)
    {
        int verbosity = Config.Instance.GetEffectiveInformationVerbosity();
        // Verbosity 0 hides all hive information.
        if (verbosity == 0)
            return;
        // The cooldown note appears while the world's total days are below the hive's next allowed
        // swarm day. The null check skips it when the hive has no API or world yet.
        if (beehive.Api?.World != null && beehive.Api.World.Calendar.TotalDays < beehive.NextSwarmAllowedTotalDays)
            builder.AppendLine(Lang.Get("nornerex:beehive-info-recently-swarmed", Config.Instance.SwarmCooldownDays));

        // Only one swarm hint is shown. A swarm forming nearby takes precedence; otherwise the
        // hive is flagged when it would be ready if daytime were ignored but is not ready now, so
        // it is waiting only on the time of day.
        if (beehive.IsSwarmBuildingNearby())
            builder.AppendLine($"<font color=\"#00bb00\">{Lang.Get("nornerex:beehive-info-source-swarm-forming")}</font>");
        else if (!beehive.IsReadyToStartSwarm() && beehive.IsReadyToStartSwarm(ignoreDayTime: true))
            builder.AppendLine($"<font color=\"#00bb00\">{Lang.Get("nornerex:beehive-info-ready-waiting-morning")}</font>");

        // Build-up progress shows only while it is under way: swarms enabled for this hive, no
        // swarm forming nearby, some progress made, and not yet ready even ignoring daytime. This
        // keeps it from repeating either hint above.
        if (!beehive.SwarmsDisabled && !beehive.IsSwarmBuildingNearby() && beehive.PreSwarmProgress > 0 && !beehive.IsReadyToStartSwarm(ignoreDayTime: true))
            AppendPreSwarmProgress(builder, beehive, stats, verbosity);
        
        if (verbosity >= 4)
            AppendScoutingProgress(builder, beehive);
        
        if (beehive.IsReceivingIncomingSwarm)
            builder.AppendLine($"<font color=\"#00bb00\">{Lang.Get("nornerex:beehive-info-incoming-swarm")}</font>");
        
        // An incoming swarm keeps the full report. Otherwise a hive below the empty threshold gets
        // only the yellow prompt, and the early return skips every figure below.
        if (!beehive.IsReceivingIncomingSwarm && beehive.BeePopulation < Config.Instance.BeehiveConsideredEmptyBelowPopulation)
        {
            builder.AppendLine($"<font color=\"#ffff00\">{Lang.GetWithFallback("nornerex:beehive-info-no-bees-use-skep-or-wait-for-swarm", "nornerex:beehive-info-no-bees")}</font>");
            return;
        }

        // This check respects daytime, so this line and the waiting hint above never appear
        // together.
        if (beehive.IsReadyToStartSwarm())
            builder.AppendLine($"<font color=\"#ffaa00\">{Lang.Get("nornerex:beehive-info-ready-to-swarm")}</font>");

        AppendPopulationInfo(builder, stats, beehive, verbosity);
        
        if (verbosity >= 1)
            AppendFlowerInfo(builder, stats, beehive, verbosity);
        
        // Frame details appear only at level 3 and above, where AppendFrameStatusMessages stays
        // silent.
        if (verbosity >= 3)
            AppendFrameInfo(builder, stats);
        
        AppendHoneyProgress(builder, stats, beehive, verbosity);
        
        if (verbosity >= 3)
            AppendFeedInfo(builder, beehive, stats);

        AppendFrameStatusMessages(builder, stats, beehive, verbosity);
        AppendPopulationChange(builder, stats, verbosity);
        AppendCropBoostEffectiveness(builder, beehive, verbosity);
        AppendTemperatureInfo(builder, stats, verbosity);
        
        if (verbosity >= 3)
            AppendHoneyProduction(builder, stats);
        
        // Mentioned only when swarming is enabled globally but switched off for this hive.
        if (Config.Instance.EnableSwarms && beehive.SwarmsDisabled)
            builder.AppendLine(Lang.Get("nornerex:beehive-info-swarms-disabled"));
    }
    
    private static void AppendScoutingProgress(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive)
    {
        string label = Lang.Get("nornerex:beehiveScoutingProgress");
        float progress = beehive.GetScanningProgress();
        float rescanProgress = beehive.GetRescanningProgress();
        // Both values are fractions shown as percentages with one decimal; for example, 0.5 and
        // 0.125 give "50.0% (+ 12.5%)".
        builder.AppendLine($"{label}: {(progress * 100f):F1}% (+ {(rescanProgress * 100f):F1}%)");
    }

    private static void AppendPreSwarmProgress(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        NorneRex.BlockEntities.BeehiveStats stats,
        int verbosity)
    {
        // Level 1 only says a swarm is building; higher levels estimate the time left.
        if (verbosity == 1)
        {
            builder.AppendLine(
                $"<font color=\"#aaffaa\">{Lang.Get("nornerex:beehive-info-pre-swarm-building")}</font>");
        }
        else
        {
            Config cfg = Config.Instance;
            string remainingText;
            // Progress counts as running only at or above the optimal temperature; below it the
            // line says paused instead of giving a time.
            if (stats.Components.Temperature >= cfg.TemperatureOptimal)
            {
                // Time left is the unfinished fraction of the configured duration, shown in hours
                // under one day and as rounded days above. For example, progress 0.4 of 48 hours
                // leaves 28.8 hours, and 28.8 / 24 = 1.2 rounds to 1, so the one-day text is used.
                double remainingHours = (1.0 - beehive.PreSwarmProgress) * cfg.PreSwarmDurationHours;
                // Falls back to 24 hours per day when no calendar is reachable.
                double hoursPerDay = beehive.Api?.World?.Calendar?.HoursPerDay ?? 24;
                if (remainingHours < 1)
                    remainingText = Lang.Get("nornerex:beehive-info-pre-swarm-time-lessthanhourleft");
                else if (remainingHours < hoursPerDay)
                    remainingText = Lang.Get("nornerex:beehive-info-pre-swarm-time-hours", $"{remainingHours:F0}");
                else
                {
                    int days = (int)Math.Round(remainingHours / hoursPerDay);
                    remainingText = days == 1
                        ? Lang.Get("nornerex:beehive-info-pre-swarm-time-1day")
                        : Lang.Get("nornerex:beehive-info-pre-swarm-time-days", days);
                }
            }
            else
            {
                remainingText = Lang.Get("nornerex:beehive-info-pre-swarm-paused");
            }

            builder.AppendLine(
                $"<font color=\"#aaffaa\">{Lang.Get("nornerex:beehive-info-pre-swarm-progress", remainingText)}</font>");
        }
    }

    private static void AppendPopulationInfo(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        int verbosity)
    {
        Config cfg = Config.Instance;
        // Level 1 maps populationShare into five buckets: none at zero or less, low up to 0.25,
        // medium up to 0.6, high up to 0.8, and very high above that.
        if (verbosity == 1)
        {
            double populationShare = beehive.BeePopulation / cfg.MaxBeePopulation;
            
            string key;
            if (populationShare <= 0)
                key = "nornerex:beehive-info-population-none";
            else if (populationShare <= 0.25)
                key = "nornerex:beehive-info-population-low";
            else if (populationShare <= 0.6)
                key = "nornerex:beehive-info-population-medium";
            else if (populationShare <= 0.8)
                key = "nornerex:beehive-info-population-high";
            else
                key = "nornerex:beehive-info-population-veryhigh";
            builder.AppendLine(Lang.Get(key));
        }
        else if (verbosity == 2)
        {
            // Levels 2 and 3+ fill the same three placeholders and differ only in language key. N0
            // adds group separators, and the multiplier gets one decimal.
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-population-v2",
                    new Dictionary<string, string>
                    {
                        ["beePopulation"] = $"{beehive.BeePopulation:N0}",
                        ["maxBeePopulation"] = $"{cfg.MaxBeePopulation:N0}",
                        ["beeProductionMultiplier"] = $"{stats.BeeProductionMultiplier:F1}"
                    }));
        }
        else
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-population",
                    new Dictionary<string, string>
                    {
                        ["beePopulation"] = $"{beehive.BeePopulation:N0}",
                        ["maxBeePopulation"] = $"{cfg.MaxBeePopulation:N0}",
                        ["beeProductionMultiplier"] = $"{stats.BeeProductionMultiplier:F1}"
                    }));
        }
    }

    private static void AppendFlowerInfo(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        int verbosity)
    {
        double effectiveFlowers = stats.Components.EffectiveFlowers;
        // Below level 3 only the raw flower and crop counts are shown, with a scanning suffix
        // while the area scan is incomplete; for example, scan progress 0.42 appends the suffix
        // with 42%. Level 3+ adds the effective flower count and the flower multiplier, each with
        // one decimal.
        if (verbosity < 3)
        {
            float scanProgress = beehive.GetScanningProgress();
            string scanningSuffix = !beehive.WasFullyScanned && scanProgress < 1f
                ? " (" + Lang.Get("nornerex:beehive-info-flowers-scanning-suffix") + $" - {(scanProgress * 100f):F0}%)"
                : string.Empty;
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-flowers-simple",
                    new Dictionary<string, string>
                    {
                        ["flowersAround"] = $"{beehive.FlowersAround}",
                        ["cropsAround"] = $"{beehive.CropsAround}"
                    }) + scanningSuffix);
        }
        else
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-flowers",
                    new Dictionary<string, string>
                    {
                        ["flowersAround"] = $"{beehive.FlowersAround}",
                        ["cropsAround"] = $"{beehive.CropsAround}",
                        ["effectiveFlowers"] = $"{effectiveFlowers:F1}",
                        ["flowerProductionMultiplier"] = $"{stats.FlowerProductionMultiplier:F1}"
                    }));
        }

        // Warnings wait for a full scan and a known count, so a partial scan never reports a
        // shortage. Below the threshold the red line names the shortfall; for example, a threshold
        // of 20 with 12 flowers asks for 8. Otherwise a low effective count gets only the milder
        // note.
        if (beehive.WasFullyScanned && beehive.FlowersAround.HasValue)
        {
            Config cfg = Config.Instance;
            int flowersAround = beehive.FlowersAround.Value;
            if (flowersAround < cfg.FlowerThreshold)
            {
                int flowersNeeded = cfg.FlowerThreshold - flowersAround;
                builder.AppendLine($"<font color=\"#ff0000\">{FormatLang("nornerex:beehive-info-flowers-warning-causing-deaths", new Dictionary<string, string> { ["flowersNeeded"] = $"{flowersNeeded}" })}</font>");
            }
            else if (effectiveFlowers < cfg.MaxFlowersForHoneyProduction)
            {
                builder.AppendLine(Lang.Get("nornerex:beehive-info-flowers-warning-suboptimal"));
            }
        }
    }

    private static void AppendFrameInfo(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats)
    {
        Config cfg = Config.Instance;
        int filledFrames = stats.Components.FilledFramesCount;
        int emptyFrames = stats.Components.EmptyFrames;
        int totalFrames = stats.Components.TotalFrames;

        // Exactly one of four lines is chosen: mixed when both filled and empty frames exist,
        // filled only, empty only, or the total when neither count is positive. The bonus is
        // filled frames times the per-frame growth bonus; for example, 3 frames at 50 show 150.
        if (filledFrames > 0 && emptyFrames > 0)
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-frames-mixed",
                    new Dictionary<string, string>
                    {
                        ["filledFrames"] = $"{filledFrames}",
                        ["filledFrameBonus"] = $"{filledFrames * cfg.BonusGrowthPerFilledFrame:N0}",
                        ["emptyFrames"] = $"{emptyFrames}"
                    }));
        }
        else if (filledFrames > 0)
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-frames-filled",
                    new Dictionary<string, string>
                    {
                        ["filledFrames"] = $"{filledFrames}",
                        ["filledFrameBonus"] = $"{filledFrames * cfg.BonusGrowthPerFilledFrame:N0}"
                    }));
        }
        else if (emptyFrames > 0)
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-frames-empty",
                    new Dictionary<string, string>
                    {
                        ["emptyFrames"] = $"{emptyFrames}"
                    }));
        }
        else
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-frames-total",
                    new Dictionary<string, string>
                    {
                        ["totalFrames"] = $"{totalFrames}"
                    }));
        }
    }

    private static void AppendHoneyProgress(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        int verbosity)
    {
        // A non-negative slot from GetFirstEmptyFrameSlot leads to a fill estimate; a negative one
        // leads to the all-filled or no-frames lines.
        int emptySlot = beehive.GetFirstEmptyFrameSlot();
        int totalFrames = stats.Components.TotalFrames;

        if (verbosity == 1)
        {
            // Level 1 gives whole days, rounded up. For example, progress 0.4 at 0.25 frames per
            // day leaves 0.6 / 0.25 = 2.4, shown as 3. Zero production and under one day get their
            // own texts, and each case returns early.
            if (emptySlot >= 0)
            {
                if (stats.FramesPerDay <= 0)
                {
                    builder.AppendLine(Lang.Get("nornerex:beehive-info-progress-v1-noproduction"));
                    return;
                }

                double daysRemain = (1 - beehive.HoneyProgress) / stats.FramesPerDay;
                if (daysRemain < 1)
                {
                    builder.AppendLine(Lang.Get("nornerex:beehive-info-progress-v1-lessthanday"));
                    return;
                }

                builder.AppendLine(
                    FormatLang(
                        "nornerex:beehive-info-progress-v1-days",
                        new Dictionary<string, string> { ["days"] = $"{Math.Ceiling(daysRemain):F0}" }));
                return;
            }

            // With a negative slot, level 1 only speaks when the hive has no frames at all.
            if (totalFrames == 0)
                builder.AppendLine(Lang.Get("nornerex:beehive-info-no-frames"));
        }
        else
        {
            if (emptySlot >= 0)
            {
                // Dividing only when production is positive keeps a zero rate from giving an
                // infinite estimate.
                if (stats.FramesPerDay > 0)
                {
                    double daysToFill = (1 - beehive.HoneyProgress) / stats.FramesPerDay;
                    builder.AppendLine(
                        FormatLang(
                            "nornerex:beehive-info-progress-filling",
                            new Dictionary<string, string>
                            {
                                ["honeyProgress"] = $"{beehive.HoneyProgress * 100:F1}",
                                ["daysToFill"] = $"{daysToFill:F1}"
                            }));
                }
                else
                {
                    builder.AppendLine(
                        FormatLang(
                            "nornerex:beehive-info-progress-noproduction",
                            new Dictionary<string, string>
                            {
                                ["honeyProgress"] = $"{beehive.HoneyProgress * 100:F1}"
                            }));
                }
            }
            else if (totalFrames > 0 && verbosity < 3)
                builder.AppendLine($"<font color=\"#00bb00\">{Lang.Get("nornerex:beehive-info-all-filled")}</font>");
            else if (totalFrames == 0 && verbosity < 3)
                builder.AppendLine(Lang.Get("nornerex:beehive-info-no-frames"));
        }
    }

    private static void AppendTemperatureInfo(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        int verbosity)
    {
        float temperature = stats.Components.Temperature;
        double temperatureMultiplier = stats.Components.TemperatureMultiplier;
        Config cfg = Config.Instance;

        // Levels 1 and 2 only mention cold, at or below the minimum or below the optimum, and a
        // warm hive gets no line. Every other level, including 3 and above, prints the temperature
        // and its multiplier.
        if (verbosity > 0 && verbosity < 3)
        {
            if (temperature <= cfg.TemperatureMinimum)
                builder.AppendLine(Lang.Get("nornerex:beehive-info-temperature-overwintering"));
            else if (temperature < cfg.TemperatureOptimal)
                builder.AppendLine(Lang.Get("nornerex:beehive-info-temperature-cold"));
        }
        else
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-temperature",
                    new Dictionary<string, string>
                    {
                        ["temperature"] = $"{temperature:F1}",
                        ["multiplier"] = $"{temperatureMultiplier:F2}"
                    }));
        }

        // The greenhouse note needs both the stats flag and the config option.
        if (stats.Components.IsGreenhouse && Config.Instance.GreenhouseAffectsBeehive)
            builder.AppendLine(Lang.Get("game:greenhousetempbonus"));
        
        // The hard-winter warning needs hard mode, no filled frames and a temperature at or below
        // the minimum.
        if (cfg.WinterHardMode && stats.Components.FilledFramesCount <= 0 && temperature <= cfg.TemperatureMinimum)
            builder.AppendLine($"<font color=\"#ff0000\">{Lang.Get("nornerex:beehive-info-winter-starving")}</font>");
    }

    private static void AppendFrameStatusMessages(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        int verbosity)
    {
        // These hints replace the frame details for levels below 3.
        if (verbosity >= 3)
            return;
        Config cfg = Config.Instance;
        double populationShare = beehive.BeePopulation / cfg.MaxBeePopulation;
        int filledFrames = stats.Components.FilledFramesCount;
        int emptyFrames = stats.Components.EmptyFrames;
        // The hints reuse the bucket edges of AppendPopulationInfo. Filled frames are reported up
        // to 0.8 (through high) and empty frames up to 0.6 (through medium); neither is reported
        // for a share of zero or less.
        if (filledFrames > 0 && populationShare > 0 && populationShare <= 0.8)
            builder.AppendLine(Lang.Get("nornerex:beehive-info-frames-boosting"));

        if (emptyFrames > 0 && populationShare > 0 && populationShare <= 0.6)
            builder.AppendLine(Lang.Get("nornerex:beehive-info-frames-sacrificing"));
    }

    private static void AppendPopulationChange(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats,
        int verbosity)
    {
        // Level 1 words: a negative change reads decreasing, 0 to 100 stagnant, 101 to 300 slow
        // growth, and above 300 growing; for example, 250 reads slow growth.
        if (verbosity == 1)
        {
            int netChange = stats.DailyNetPopulationChange;
            string key = netChange < 0 ? "nornerex:beehive-info-population-status-decreasing"
            : netChange <= 100 ? "nornerex:beehive-info-population-status-stagnant"
            : netChange <= 300 ? "nornerex:beehive-info-population-status-slowgrowth"
            : "nornerex:beehive-info-population-status-growing";
            builder.AppendLine(Lang.Get(key));
        }
        else
        {
            // Only a plus sign is added, because N0 already prints the minus for a negative
            // change; 120 shows as +120 and -120 as -120.
            string changeSign = stats.DailyNetPopulationChange >= 0 ? "+" : "";
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-population-change",
                    new Dictionary<string, string>
                    {
                        ["changeSign"] = changeSign,
                        ["netChange"] = $"{stats.DailyNetPopulationChange:N0}",
                        ["dailyGrowth"] = $"{stats.Components.DailyGrowth:N0}",
                        ["dailyDeaths"] = $"{stats.Components.DailyDeaths:N0}"
                    }));
        }
    }

    private static void AppendCropBoostEffectiveness(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        int verbosity)
    {
        Config cfg = Config.Instance;
        // Nothing is shown when both crop boosts are off in the config.
        if (!cfg.YieldBoost && !cfg.SpeedBoost)
            return;

        float scale = NorneRex.Behaviors.BlockBehaviorBeehiveAffected.GetPopulationBoostScale(
            beehive.BeePopulation,
            cfg);

        // A scale of zero or less from BlockBehaviorBeehiveAffected means no boost at this
        // population, shown as a yellow warning instead of figures.
        if (scale <= 0f)
        {
            builder.AppendLine($"<font color=\"#ffff00\">{Lang.Get("nornerex:blockinfo-crop-boost-population-too-low")}</font>");
            return;
        }

        // Level 1 buckets the scale: below 0.34 is low, below 0.67 is medium, otherwise high.
        if (verbosity == 1)
        {
            string effectivenessLevel = scale < 0.34f
                ? Lang.Get("nornerex:blockinfo-crop-boost-level-low")
                : scale < 0.67f
                    ? Lang.Get("nornerex:blockinfo-crop-boost-level-medium")
                    : Lang.Get("nornerex:blockinfo-crop-boost-level-high");
            builder.AppendLine(
                Lang.Get("nornerex:blockinfo-crop-boost-effectiveness", effectivenessLevel));
        }
        else
        {
            var results = new List<string>();

            // Each percent is the configured boost times the scale. A yield multiplier of 1.5 at
            // scale 0.5 gives (0.5 × 0.5) × 100 = 25, and a multiplier below 1 is floored to 0. A
            // speed bonus of 0.2 at scale 0.5 gives 10.
            if (cfg.YieldBoost)
            {
                string yieldPercent = ((Math.Max(0, cfg.YieldMultiplier - 1f) * scale) * 100).ToString("N0");
                results.Add(Lang.Get("nornerex:blockinfo-crop-boost-result-yield", yieldPercent));
            }

            if (cfg.SpeedBoost)
            {
                string speedPercent = ((cfg.GrowthSpeedBonus * scale) * 100).ToString("N0");
                results.Add(Lang.Get("nornerex:blockinfo-crop-boost-result-speed", speedPercent));
            }

            // The scale itself is shown as a whole percent, followed by the enabled boost results
            // in parentheses.
            var scaleValue = (scale * 100).ToString("N0");
            string effectiveness = Lang.Get("nornerex:blockinfo-crop-boost-effectiveness", scaleValue + "%");
            if (results.Count > 0)
                effectiveness += " (" + string.Join(", ", results) + ")";
            builder.AppendLine(effectiveness);
        }
    }

    private static void AppendHoneyProduction(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BeehiveStats stats)
    {
        // Days per frame is the reciprocal and is computed only for a positive rate; for example,
        // 0.25 frames per day shows 0.25 and 4.0.
        if (stats.FramesPerDay > 0)
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-honey-production",
                    new Dictionary<string, string>
                    {
                        ["framesPerDay"] = $"{stats.FramesPerDay:F2}",
                        ["daysPerFrame"] = $"{1 / stats.FramesPerDay:F1}"
                    }));
        }
        else
        {
            builder.AppendLine(
                FormatLang(
                    "nornerex:beehive-info-honey-production-simple",
                    new Dictionary<string, string>
                    {
                        ["framesPerDay"] = $"{stats.FramesPerDay:F2}"
                    }));
        }
    }

    private static void AppendFeedInfo(
        System.Text.StringBuilder builder,
        NorneRex.BlockEntities.BlockEntityReusableBeehive beehive,
        NorneRex.BlockEntities.BeehiveStats stats)
    {
        // Skipped when the hive reports no current feed status.
        if (!beehive.TryGetCurrentFeedStatus(out double feedRemaining))
            return;

        // Days per frame is the inverse of daily feed use; for example, 0.25 per day gives 4.0,
        // and zero use prints 0.0 instead of dividing by zero.
        double daysPerFrame = stats.FeedConsumedPerDay > 0 ? 1.0 / stats.FeedConsumedPerDay : 0.0;

        builder.AppendLine(
            FormatLang(
                "nornerex:beehive-info-feed-current",
                new Dictionary<string, string>
                {
                    ["feedRemainingPercent"] = $"{feedRemaining * 100:F0}",
                    ["daysPerFrame"] = $"{daysPerFrame:F1}"
                }));
    }

    /// <summary>
    /// Same placeholder replacer as on the frame block: each &gt;&gt;&gt;name&lt;&lt;&lt; token in
    /// the translated text is swapped for its value, and tokens with no entry stay as written.
    /// </summary>
    private static string FormatLang(string langKey, Dictionary<string, string> values)
    {
        string text = Lang.Get(langKey);
        foreach (KeyValuePair<string, string> item in values)
            text = text.Replace(">>>" + item.Key + "<<<", item.Value);
        return text;
    }
}
