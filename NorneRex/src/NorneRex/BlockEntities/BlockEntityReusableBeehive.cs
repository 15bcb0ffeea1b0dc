/*
 * Simulates a bee colony in a placed hive block, with a game tick every five seconds. On both
 * sides the tick refreshes the greenhouse flag and the cached hover text. On the server it then
 * pulls flower and crop counts from the plant position registry, advances population, honey and
 * feed in capped time steps, runs swarming, and watches for a change of the configured radius.
 * Population, honey progress, swarm cooldown, pre-swarm progress and the two swarm positions are
 * saved in tree attributes, and the frames in the inventory are told apart by their block code
 * path. Initialize registers the hive with the plant registry and the beehive registry before it
 * starts ticking, and removal or unload undoes both registrations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using NorneRex.Helpers;
using NorneRex.Utilities;
using BeltaBex.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace NorneRex.BlockEntities;

/// <summary>
/// Derives from the container block entity, so the base tree-attribute methods that this class
/// calls first handle saving and loading the frame inventory.
/// </summary>
public class BlockEntityReusableBeehive : BlockEntityContainer, IModEntity
{
    /// <summary>
    /// Attribute key on a feed frame's stack. A stack without the key counts as holding
    /// feed_full_amount.
    /// </summary>
    private const string feed_remaining_attribute = "feedRemaining";
    private const double feed_full_amount = 1.0;
    /// <summary>
    /// Remaining feed at or below this counts as used up, and the frame is swapped for an empty
    /// one. This keeps tiny floating-point leftovers from holding a frame in place forever.
    /// </summary>
    private const double feed_empty_threshold = 0.0001;
    /// <summary>
    /// Durations in game hours, handed to every swarm this hive spawns, together with the simulated
    /// spawn hour.
    /// </summary>
    private const double swarm_building_hours = 3.0;
    private const double swarm_hanging_hours = 5.0;

    /// <summary>
    /// A free block beside a solid face of a support block. It carries the side code that goes into
    /// the swarm block's code and a weight that is always positive, because it is a product of
    /// positive factors.
    /// </summary>
    private readonly record struct SwarmSpawnCandidate(BlockPos Pos, string AttachmentSide, double Weight);

    /// <summary>
    /// Shared by OnGameTick to time each phase in turn. TryFindSwarmSpawnPosition runs inside that
    /// timing, so it uses a stopwatch of its own.
    /// </summary>
    private readonly Stopwatch stopwatch = new();
    /// <summary>
    /// Rebuilt once per tick and appended in GetBlockInfo, so the hover text never recalculates
    /// stats.
    /// </summary>
    private readonly StringBuilder infoStringBuilder = new();
    private readonly InventoryGeneric inventory = new(8, null, null);
    /// <summary>
    /// Filled in Initialize with the six face neighbours of Pos. The hive counts as in a greenhouse
    /// if any one of them lies in a qualifying room.
    /// </summary>
    private readonly List<BlockPos> positionsToCheckGreenhouse = [];

    /// <summary>
    /// Game hour up to which population, honey and feed have been simulated. It is saved, so time
    /// spent unloaded is caught up on later ticks, at most ten steps per tick.
    /// </summary>
    private double lastUpdateTotalHours;
    /// <summary>
    /// Set once the registry reports a complete scan. After that, counts are copied only from
    /// readings where the scan is complete.
    /// </summary>
    private bool wasFullyScanned;
    /// <summary>
    /// Null until known. The server copies it from the registry each tick, and the client reads it
    /// from synced attributes.
    /// </summary>
    private float? scanningProgress = null;
    private float? rescanningProgress = null;
    private RoomRegistry roomRegistry;
    private bool isInGreenhouse;
    /// <summary>
    /// Swarm spawned by this hive. While a swarm block entity exists at this position, pre-swarm
    /// progress and new swarms are both blocked.
    /// </summary>
    private BlockPos activeSwarmPos = null;
    /// <summary>
    /// Swarm heading into this hive. While it is set, the hive is not open for other swarms, and it
    /// is dropped once no swarm entity stands there.
    /// </summary>
    private BlockPos incomingSwarmPos = null;
    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "beehive";
    /// <summary>
    /// Null means not counted yet, or reset by a radius change. Adding an event delta to a null
    /// int? leaves it null, so events only adjust counts that already exist.
    /// </summary>
    public int? FlowersAround { get; internal set; } = null;
    public int? CropsAround { get; internal set; } = null;
    public double BeePopulation { get; internal set; }
    public double HoneyProgress { get; internal set; }
    public double NextSwarmAllowedTotalDays { get; internal set; }
    public bool IsReceivingIncomingSwarm => incomingSwarmPos != null;
    public double PreSwarmProgress { get; internal set; }
    public bool SwarmsDisabled { get; internal set; }
    public float TimeSinceLastSpawn { get; private set; }
    public bool WasFullyScanned => wasFullyScanned;
    /// <summary>
    /// The hive takes in a swarm only while it is nearly empty (below the configured population)
    /// and no other swarm has reserved it.
    /// </summary>
    public bool OpenForIncomingSwarms => BeePopulation < Config.Instance.BeehiveConsideredEmptyBelowPopulation && !IsReceivingIncomingSwarm;
    public Mod Mod { get; private set; }

    public bool IsOpen { get; set; }

    /// <summary>
    /// Radius last sent to the plant registry. It stays null if Initialize returned before
    /// registering; since null never equals the config value, UpdateRadius will then try to
    /// register the current radius.
    /// </summary>
    private int? registeredRadius;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Stays null if the mod system isn't loaded yet. All logging through Mod uses
        // null-conditional calls.
        Mod = api.GetNorneRex()?.Mod;
        roomRegistry = Api.ModLoader.GetModSystem<RoomRegistry>();

        // Cleared first, so the list ends up holding exactly the six neighbours of the current
        // Pos.
        this.positionsToCheckGreenhouse.Clear();
        positionsToCheckGreenhouse.AddRange([
            Pos.UpCopy(),
            Pos.DownCopy(),
            Pos.NorthCopy(),
            Pos.EastCopy(),
            Pos.WestCopy(),
            Pos.SouthCopy(),
            ]);

        // Zero means no saved timestamp. Starting from now keeps a new hive from simulating the
        // world's whole age on its first tick.
        if (lastUpdateTotalHours == 0)
        {
            lastUpdateTotalHours = api.World.Calendar.TotalHours;
        }

        IPlantPositionRegistry plantPositionRegistry = Api.GetPlantPositionRegistry();

        if (plantPositionRegistry is null)
        {
            api.Logger.Warning("plantPositionRegistry still not loaded!");
            // Returning here skips the beehive registry and the tick listener, so the hive neither
            // simulates nor updates its text on this load.
            return;
        }

        plantPositionRegistry.RegisterBeehive(Pos, Config.Instance.BeehiveRadius);
        registeredRadius = Config.Instance.BeehiveRadius;

        NorneRexModSystem system = Api.GetNorneRex();

        if (system is null)
        {
            api.Logger.Warning("NorneRexModSystem still not loaded!");
            return;
        }

        system.BeehiveRegistry.Register(this);

        // 5000 ms between ticks, so a server tick normally covers a few seconds of game time.
        this.RegisterGameTickListener(OnGameTick, 5000);

        // Plant events are subscribed only on the server, and only when the saved state says the
        // area was already fully scanned, so counts can follow incremental deltas. The next tick
        // that reads a complete scan unsubscribes them again in UpdateFlowersAndCrops.
        if (wasFullyScanned && api.Side.IsServer())
        {
            plantPositionRegistry.CropEvent += OnCropEvent;
            plantPositionRegistry.FlowerEvent += OnFlowerEvent;
        }
    }

    private void OnCropEvent(BlockPos pos, int delta)
    {
        // Clamped to at least 1, so a configured radius of zero or less still counts the hive's
        // immediate surroundings.
        int radius = Math.Max(1, Config.Instance.BeehiveRadius);

        if (Overlaps.IsWithinSphericalRadius(Pos, StructVec3i.FromBlockPos(pos), radius))
        {
            CropsAround += delta;
            this.MarkDirty();
        }
    }

    private void OnFlowerEvent(BlockPos pos, int delta)
    {
        int radius = Math.Max(1, Config.Instance.BeehiveRadius);

        if (Overlaps.IsWithinSphericalRadius(Pos, StructVec3i.FromBlockPos(pos), radius))
        {
            FlowersAround += delta;
            this.MarkDirty();
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // Before the first tick, the cached text is empty and only the behaviors add lines.
        dsc.Append(infoStringBuilder);

        foreach (BlockEntityBehavior behavior in this.Behaviors)
        {
            behavior.GetBlockInfo(forPlayer, dsc);
        }
    }

    public float GetScanningProgress()
    {
        // An unknown progress (null) is reported as 0.
        return scanningProgress.GetValueOrDefault();
    }

    public float GetRescanningProgress()
    {
        return rescanningProgress.GetValueOrDefault();
    }

    /// <summary>
    /// The greenhouse flag is refreshed before the stats text because CalculateStats reads it. The
    /// client stops after the text, so all simulation and registry work is server-only.
    /// </summary>
    private void OnGameTick(float dt)
    {
        stopwatch.Restart();
        UpdateGreenhouseStatus();
        stopwatch.LogTime(this, 0.05, "after greenhouse", nameof(OnGameTick));

        UpdateStatsText();
        stopwatch.LogTime(this, 0.05, "after stats", nameof(OnGameTick));

        if (Api.Side == EnumAppSide.Client)
        {
            return;
        }

        // Counts are refreshed before the simulation, so this tick's steps use the latest flower
        // and crop numbers. UpdateRadius runs last, so a radius change resets the counts only
        // after this tick has used them.
        UpdateFlowersAndCrops();
        stopwatch.LogTime(this, 0.05, "after flowers and crops", nameof(OnGameTick));

        UpdateBeePopulationAndHoney();
        stopwatch.LogTime(this, 0.05, "after population and honey", nameof(OnGameTick));

        UpdateRadius();
        stopwatch.StopAndLogTime(this, 0.05, null, nameof(OnGameTick));
    }

    private void UpdateRadius()
    {
        // A null registeredRadius never equals the config value, so a hive that never registered
        // goes on to register here.
        if (registeredRadius == Config.Instance.BeehiveRadius) return;

        // Clearing the counts and scan state makes the hive wait for a fresh scan at the new
        // radius instead of keeping numbers from the old one.
        scanningProgress = 0;
        rescanningProgress = 0;
        FlowersAround = null;
        CropsAround = null;
        wasFullyScanned = false;
        IPlantPositionRegistry registry = Api.GetPlantPositionRegistry();

        try
        {
            registry?.UpdateBeehiveRadius(Pos, Config.Instance.BeehiveRadius);
        }
        catch (Exception e)
        {
            Mod?.Logger.Warning("Couldn't update radius");
            Mod?.Logger.Warning(e);
        }

        // Stored even when the update threw, so a failing update is tried once per radius change
        // and not on every tick.
        registeredRadius = Config.Instance.BeehiveRadius;
    }

    /// <summary>
    /// Drops the incoming reservation whenever the block entity at that position is no longer a
    /// swarm, so a vanished swarm cannot keep the hive closed for good.
    /// </summary>
    private void ClearStaleIncomingSwarmReservation()
    {
        if (incomingSwarmPos is null)
        {
            return;
        }

        if (Api.World.BlockAccessor.GetBlockEntity(incomingSwarmPos) is BlockEntityBeeSwarm)
        {
            return;
        }

        incomingSwarmPos = null;
        this.MarkDirty();
    }

    private void UpdateStatsText()
    {
        // Uses stats for the current time, since no date is passed.
        BeehiveStats stats = CalculateStats();
        infoStringBuilder.Clear();

        infoStringBuilder.BuildBeehiveInfo(stats, this);
    }

    private void UpdateFlowersAndCrops()
    {
        // Unlike the event handlers, the radius is not clamped to at least 1 here.
        int radius = Config.Instance.BeehiveRadius;

        IPlantPositionRegistry registry = Api.GetPlantPositionRegistry();
        if (registry is null)
        {
            return;
        }

        (var flowersAround, var cropsAround, float scanning, float rescanning)
            = registry.GetPlantCountsNearPosition(Pos, radius);

        // Only the server stores the registry's progress. Clients get it through synced tree
        // attributes.
        if (Api.Side.IsServer())
        {
            scanningProgress = scanning;
            rescanningProgress = rescanning;
        }

        // Once fully scanned, only update the counts while the scan is complete.
        if (!wasFullyScanned || !(scanning < 1f))
        {
            FlowersAround = flowersAround;
            CropsAround = cropsAround;
        }

        // Exact float equality: only a reading of exactly 1 marks the scan complete and drops the
        // plant event subscriptions.
        if (scanning == 1f)
        {
            wasFullyScanned = true;
            UnsubscribePlantEvents();
        }
    }

    private void UnsubscribePlantEvents()
    {
        if (Api.GetPlantPositionRegistry() is not { } registry) return;
        registry.CropEvent -= OnCropEvent;
        registry.FlowerEvent -= OnFlowerEvent;
    }

    /// <summary>
    /// Advances the colony from lastUpdateTotalHours toward the current hour in steps of at most
    /// 0.3 days. Each step computes stats for its end time and applies population, honey, feed and
    /// swarming in that order.
    /// </summary>
    private void UpdateBeePopulationAndHoney()
    {
        double currentTotalHours = Api.World.Calendar.TotalHours;
        double hoursElapsed = currentTotalHours - lastUpdateTotalHours;

        // Zero or negative elapsed time, for example a clock that is unchanged or set back,
        // simulates nothing.
        if (hoursElapsed <= 0)
        {
            return;
        }

        double hoursPerDay = Api.World.Calendar.HoursPerDay;
        const double max_step_days = 0.3;
        // With 24 hours per day a step is at most 7.2 hours, so one tick covers at most 72 hours
        // before pausing.
        double maxStepHours = max_step_days * hoursPerDay;
        // Only decides whether catch-up debug messages are sent. For example, with 24-hour days,
        // 10 elapsed hours exceed 7.2 and count as catch-up.
        bool isMaterialCatchUp = hoursElapsed > maxStepHours;
        double startPopulation = BeePopulation;

        if (isMaterialCatchUp)
        {
            Mod?.Logger.Notification("BlockEntityReusableBeehive.UpdateBeePopulationAndHoney catchup detected.");
            BroadcastUnloadDebug($"hive {Pos}: catch-up start elapsed={hoursElapsed:F2}h population={BeePopulation:F0} honeyProgress={HoneyProgress:F3}");
        }

        bool changed = false;

        // Limit the number of steps per update; the rest is caught up on later ticks.
        int maxIterations = 10;
        int iterations = 0;
        while (lastUpdateTotalHours < currentTotalHours)
        {
            iterations++;
            if (iterations > maxIterations)
            {
                Mod?.Logger.Notification($"{nameof(BlockEntityReusableBeehive)}.{nameof(UpdateBeePopulationAndHoney)} catchup paused. {nameof(lastUpdateTotalHours)}={lastUpdateTotalHours}, {nameof(currentTotalHours)}={currentTotalHours}");
                break; // Stop this frame; resume next tick.
            }

            double beforeStepPopulation = BeePopulation;
            double daysStep;
            // With 24-hour days and 10 hours to cover: the first step takes a full 7.2 hours (0.3
            // days), and the second takes the remaining 2.8 hours, about 0.117 days, and lands
            // exactly on currentTotalHours.
            if (lastUpdateTotalHours + maxStepHours < currentTotalHours)
            {
                lastUpdateTotalHours += maxStepHours;
                daysStep = max_step_days;
            }
            else
            {
                daysStep = (currentTotalHours - lastUpdateTotalHours) / hoursPerDay;
                lastUpdateTotalHours = currentTotalHours;
            }

            // Days at the end of the step, so the stats reflect the simulated moment and not the
            // real current time.
            double simulatedTotalDays = lastUpdateTotalHours / Api.World.Calendar.HoursPerDay;

            var stats = CalculateStats(simulatedTotalDays);
            // Stats are computed once, before the population changes, so honey and feed in this
            // step use the population from the start of the step.
            UpdateBeePopulation(daysStep, stats);
            // changed is set only when a frame was filled or swapped. It is passed to MarkDirty at
            // the end of the update.
            changed |= UpdateHoneyProduction(daysStep, stats);
            changed |= UpdateFeedConsumption(daysStep, stats);
            ClearStaleIncomingSwarmReservation();
            // Passes the end hour of the step, the step length in hours and the final catch-up
            // target, so a swarm spawned mid-catch-up can be fast-forwarded to the present.
            UpdateSwarming(lastUpdateTotalHours, daysStep * hoursPerDay, currentTotalHours);

            if (isMaterialCatchUp)
            {
                double delta = BeePopulation - beforeStepPopulation;
                if (Math.Abs(delta) > 0.01)
                {
                    BroadcastUnloadDebug($"hive {Pos}: step @hour={lastUpdateTotalHours:F2} deltaPopulation={delta:F2} population={BeePopulation:F2}");
                }
            }
        }

        if (isMaterialCatchUp)
        {
            double finalDelta = BeePopulation - startPopulation;
            BroadcastUnloadDebug($"hive {Pos}: catch-up end population={BeePopulation:F2} (delta={finalDelta:F2}) honeyProgress={HoneyProgress:F3}");
        }

        this.MarkDirty(changed);
    }

    private void UpdateSwarming(double simulationTotalHours, double hoursElapsed, double? catchUpTargetTotalHours)
    {
        if (!Config.Instance.EnableSwarms)
        {
            return;
        }

        // While the hive's own swarm still exists, swarming stops here and pre-swarm progress
        // neither rises nor falls.
        if (activeSwarmPos is not null)
        {
            if (Api.World.BlockAccessor.GetBlockEntity(activeSwarmPos) is BlockEntityBeeSwarm)
            {
                return;
            }

            if (catchUpTargetTotalHours is not null)
            {
                BroadcastUnloadDebug($"hive {Pos}: active swarm reference {activeSwarmPos} no longer exists during catch-up");
            }

            activeSwarmPos = null;
        }

        // Clamped to at least 1, so a zero-hour calendar cannot cause a division by zero.
        float hoursPerDay = Math.Max(1f, Api.World.Calendar.HoursPerDay);
        double simulationTotalDays = simulationTotalHours / hoursPerDay;
        if (!CanBeginPreSwarm(simulationTotalDays))
        {
            // Progress drops straight to zero whenever the basic conditions stop holding, for
            // example when population falls below the threshold or a cooldown starts.
            if (PreSwarmProgress > 0)
            {
                PreSwarmProgress = 0;
                this.MarkDirty();
            }
            return;
        }

        BeehiveStats stats = CalculateStats(simulationTotalDays);
        Config config = Config.Instance;
        // With PreSwarmDurationHours at 24, progress rises by 1/24 per hour, so a 7.2-hour step
        // adds 0.3. It falls at the same rate while the temperature is below optimal.
        double preSwarmRatePerHour = 1.0 / Math.Max(1, config.PreSwarmDurationHours);

        if (stats.Components.Temperature >= config.TemperatureOptimal)
        {
            PreSwarmProgress += preSwarmRatePerHour * hoursElapsed;
        }
        else
        {
            PreSwarmProgress -= preSwarmRatePerHour * hoursElapsed;
        }

        PreSwarmProgress = Math.Clamp(PreSwarmProgress, 0, 1);
        this.MarkDirty();

        // Even at full progress, a swarm leaves only between hours 8 and 12 of the simulated day,
        // so progress stays at 1 until a step lands in that window.
        if (!IsReadyToStartSwarm(simulationTotalHours))
        {
            return;
        }

        // A smaller share leaves when an empty hive or skep lies within range, and the other
        // config value applies when none does.
        int targetPercentage = HasEligibleSwarmTargets()
            ? config.SwarmPopulationPercentage
            : config.SwarmPopulationPercentageWhenNoBeehivesAvailable;

        // A zero percentage starts the cooldown without spawning anything. On the next step
        // CanBeginPreSwarm then fails, and pre-swarm progress is reset there.
        if (targetPercentage == 0)
        {
            NextSwarmAllowedTotalDays = simulationTotalHours / Math.Max(1, hoursPerDay) + config.SwarmCooldownDays;
            this.MarkDirty();
            return;
        }

        // For example, 20000 bees at 30 percent gives a planned swarm of 6000. BeePopulation is
        // not reduced here; TakeBeePopulationForSwarm is the public way to remove bees.
        double swarmPopulation = BeePopulation * (targetPercentage / 100.0);

        if (swarmPopulation <= 0)
        {
            return;
        }

        // If no spot is found, nothing changes and progress stays at 1, so the next step inside
        // the hour window tries again.
        if (!TryFindSwarmSpawnPosition(out BlockPos spawnPos, out string attachmentSide))
        {
            return;
        }

        // The side code picks the swarm block variant, for example "nornerex:beeswarm-down" for a
        // swarm sitting on top of its support.
        Block swarmBlock = Api.World.GetBlock(new AssetLocation("nornerex:beeswarm-" + attachmentSide));
        if (swarmBlock is null)
        {
            return;
        }

        Api.World.BlockAccessor.SetBlock(swarmBlock.BlockId, spawnPos);

        if (Api.World.BlockAccessor.GetBlockEntity(spawnPos) is not BlockEntityBeeSwarm swarmEntity)
        {
            return;
        }

        if (catchUpTargetTotalHours is not null && catchUpTargetTotalHours.Value > simulationTotalHours)
        {
            BroadcastUnloadDebug($"hive {Pos}: spawned swarm {spawnPos} at simulatedHour={simulationTotalHours:F2}, plannedPopulation={swarmPopulation:F2}, attachment={attachmentSide}");
        }

        swarmEntity.InitializeFromOrigin(
            Pos,
            swarmPopulation,
            simulationTotalHours,
            swarm_building_hours,
            swarm_hanging_hours);

        // Cooldown counts in days from the simulated spawn time, not from the real current time.
        NextSwarmAllowedTotalDays = simulationTotalHours / hoursPerDay + config.SwarmCooldownDays;

        activeSwarmPos = spawnPos;
        PreSwarmProgress = 0;

        // A swarm spawned during catch-up is run forward to the catch-up target, so its own
        // timeline ends at the same hour as the hive's.
        if (catchUpTargetTotalHours is not null && catchUpTargetTotalHours.Value > simulationTotalHours)
        {
            swarmEntity.FastForwardTo(catchUpTargetTotalHours.Value, debugAsCatchUp: true);

            if (Api.World.BlockAccessor.GetBlockEntity(spawnPos) is BlockEntityBeeSwarm)
            {
                BroadcastUnloadDebug($"hive {Pos}: swarm {spawnPos} catch-up ended still active");
            }
            else
            {
                BroadcastUnloadDebug($"hive {Pos}: swarm {spawnPos} catch-up ended and swarm finished");
            }
        }

        this.MarkDirty();
    }

    /// <summary>
    /// Public check against the current calendar time. The private overload takes a simulated hour.
    /// </summary>
    public bool IsReadyToStartSwarm(bool ignoreDayTime = false)
    {
        if (Api?.World == null)
        {
            return false;
        }

        return IsReadyToStartSwarm(Api.World.Calendar.TotalHours, ignoreDayTime);
    }

    /// <summary>
    /// Adds to CanBeginPreSwarm's checks the need for full pre-swarm progress and, unless
    /// ignoreDayTime is set, the 8-to-12 hour window.
    /// </summary>
    private bool IsReadyToStartSwarm(double simulationTotalHours, bool ignoreDayTime = false)
    {
        if (Api?.World == null)
        {
            return false;
        }

        if (activeSwarmPos is not null)
        {
            return false;
        }

        if (!Config.Instance.EnableSwarms || SwarmsDisabled)
        {
            return false;
        }

        float hoursPerDay = Math.Max(1f, Api.World.Calendar.HoursPerDay);
        if (simulationTotalHours / hoursPerDay < NextSwarmAllowedTotalDays)
        {
            return false;
        }

        Config config = Config.Instance;
        // For example, with MaxBeePopulation 30000 and a 70 percent requirement the threshold is
        // 21000, and the population must be strictly above it.
        double threshold = config.MaxBeePopulation * (config.PopulationPercentRequirementForSwarm / 100.0);

        if (BeePopulation <= threshold)
        {
            return false;
        }

        if (PreSwarmProgress < 1)
        {
            return false;
        }

        if (ignoreDayTime)
        {
            return true;
        }

        // Hour of the simulated day. The correction below keeps it in range when the total is
        // negative, since C# % keeps the sign of the dividend.
        double currentHourOfDay = simulationTotalHours % hoursPerDay;

        if (currentHourOfDay < 0)
        {
            currentHourOfDay += hoursPerDay;
        }

        // Inclusive on both ends. With 24-hour days, hour 12.0 passes and hour 12.5 fails.
        return currentHourOfDay is >= 8 and <= 12;
    }

    /// <summary>
    /// Same gate as IsReadyToStartSwarm without the progress and hour-of-day checks, and it takes
    /// days directly.
    /// </summary>
    private bool CanBeginPreSwarm(double simulationTotalDays)
    {
        if (activeSwarmPos is not null)
        {
            return false;
        }

        if (!Config.Instance.EnableSwarms || SwarmsDisabled)
        {
            return false;
        }

        if (simulationTotalDays < NextSwarmAllowedTotalDays)
        {
            return false;
        }

        Config config = Config.Instance;
        double threshold = config.MaxBeePopulation * (config.PopulationPercentRequirementForSwarm / 100.0);

        if (BeePopulation <= threshold)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only while the swarm this hive spawned still exists and reports the building state.
    /// </summary>
    public bool IsSwarmBuildingNearby()
    {
        if (Api?.World is null || activeSwarmPos is null)
        {
            return false;
        }

        if (Api.World.BlockAccessor.GetBlockEntity(activeSwarmPos) is not BlockEntityBeeSwarm swarmEntity)
        {
            return false;
        }

        return swarmEntity.SwarmState == SwarmState.BuildingSwarm;
    }

    /// <summary>
    /// Negative requests become zero, and the amount taken is capped by the current population. For
    /// example, with 500 bees and a request of 800, 500 are taken and the hive ends at 0.
    /// </summary>
    public double TakeBeePopulationForSwarm(double requestedAmount)
    {
        double amount = Math.Max(0, requestedAmount);

        if (amount <= 0 || BeePopulation <= 0)
        {
            return 0;
        }

        double taken = Math.Min(BeePopulation, amount);
        BeePopulation -= taken;
        this.MarkDirty();

        return taken;
    }

    /// <summary>
    /// Capped by the free room under MaxBeePopulation. For example, with a max of 30000, 29000 bees
    /// and a request of 5000, only 1000 are added and 1000 is returned.
    /// </summary>
    public double AddBeePopulationFromSwarm(double requestedAmount)
    {
        double amount = Math.Max(0, requestedAmount);

        if (amount <= 0)
        {
            return 0;
        }

        Config config = Config.Instance;
        double added = Math.Min(Math.Max(0, config.MaxBeePopulation - BeePopulation), amount);

        BeePopulation += added;
        this.MarkDirty();

        return added;
    }

    /// <summary>
    /// Cleared only when the positions match, so a call about some other swarm leaves this hive's
    /// reference alone.
    /// </summary>
    public void ClearActiveSwarm(BlockPos swarmPos)
    {
        if (activeSwarmPos is null)
        {
            return;
        }

        if (!activeSwarmPos.Equals(swarmPos))
        {
            return;
        }

        activeSwarmPos = null;
        this.MarkDirty();
    }

    public void SetIncomingSwarm(BlockPos swarmPos)
    {
        // A copy is stored, so later changes to the caller's BlockPos cannot move the reservation.
        incomingSwarmPos = swarmPos.Copy();
        this.MarkDirty();
    }

    public void ClearIncomingSwarm(BlockPos swarmPos)
    {
        if (incomingSwarmPos is null)
        {
            return;
        }

        if (!incomingSwarmPos.Equals(swarmPos))
        {
            return;
        }

        incomingSwarmPos = null;
        this.MarkDirty();
    }

    /// <summary>
    /// Returns true at the first target found. It checks other reusable hives within BeehiveRadius
    /// that are open for swarms, then registered vanilla skeps whose block code path contains
    /// "empty".
    /// </summary>
    private bool HasEligibleSwarmTargets()
    {
        Config config = Config.Instance;
        int radius = Math.Max(1, config.BeehiveRadius);
        NorneRexModSystem system = Api.GetNorneRex();
        if (system is null)
        {
            return false;
        }

        foreach (StructVec3i beehivePos in system.BeehiveRegistry.BeehivePositions)
        {
            BlockPos pos = new(beehivePos.X, beehivePos.Y, beehivePos.Z);

            // The registry includes this hive's own position, which is skipped so the hive never
            // counts as its own target.
            if (pos.Equals(Pos) || !Overlaps.IsWithinSphericalRadius(Pos, beehivePos, radius))
            {
                continue;
            }

            if (Api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityReusableBeehive reusableBeehive &&
                reusableBeehive.OpenForIncomingSwarms)
            {
                return true;
            }
        }

        foreach (KeyValuePair<StructVec3i, string> entry in system.VanillaSkepRegistry.Entries)
        {
            if (!Overlaps.IsWithinSphericalRadius(Pos, entry.Key, radius))
            {
                continue;
            }

            BlockPos vanillaPos = new(entry.Key.X, entry.Key.Y, entry.Key.Z);
            Block block = Api.World.BlockAccessor.GetBlock(vanillaPos);
            if (block?.Code?.Path?.Contains("empty") == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans a cylinder of radius 10 and height 11 around the hive. Every non-air block with a
    /// solid face gives a candidate in the free block beyond that face. The lists are tried in
    /// priority order, and a later list is used only when all earlier ones are empty.
    /// </summary>
    private bool TryFindSwarmSpawnPosition(out BlockPos swarmPos, out string attachmentSide)
    {
        // A stopwatch of its own, so the tick's timing around this call is kept.
        var stopwatch = Stopwatch.StartNew();
        // These defaults are the out values whenever the method returns false.
        swarmPos = Pos.Copy();
        attachmentSide = "down";

        List<SwarmSpawnCandidate> horizontalLogCandidates = [];
        List<SwarmSpawnCandidate> horizontalOtherCandidates = [];
        List<SwarmSpawnCandidate> aboveCandidates = [];
        List<SwarmSpawnCandidate> belowCandidates = [];

        const int radius = 10;
        const int verticalRadius = 5;
        const int radiusSq = radius * radius;

        IBlockAccessor blockAccessor = Api.World.BlockAccessor;

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dy = -verticalRadius; dy <= verticalRadius; dy++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // Keeps the footprint round. For example, dx 7 and dz 8 give 113, which is
                    // more than 100, so that column is skipped.
                    if (dx * dx + dz * dz > radiusSq)
                    {
                        continue;
                    }

                    BlockPos supportPos = Pos.AddCopy(dx, dy, dz);
                    Block supportBlock = blockAccessor.GetBlock(supportPos);

                    // Air (id 0) and unresolved blocks cannot support a swarm.
                    if (supportBlock?.Id is null or 0)
                    {
                        continue;
                    }

                    // Computed once per support block and shared by all its candidate faces. For
                    // log supports it costs a leaf scan.
                    double supportBias = GetSupportBias(supportBlock, supportPos);

                    foreach (BlockFacing facing in BlockFacing.HORIZONTALS)
                    {
                        if (!supportBlock.SideSolid[facing.Index])
                        {
                            continue;
                        }

                        BlockPos swarmCandidate = supportPos.AddCopy(facing);

                        if (!IsEmptyForSwarm(swarmCandidate))
                        {
                            continue;
                        }

                        string side = GetAttachmentSideCode(supportPos, swarmCandidate);
                        double weight = CalculateCandidateWeight(swarmCandidate, side, supportBias);

                        // Horizontal faces on wood-material supports go to the list that is tried
                        // first.
                        if (supportBlock.BlockMaterial == EnumBlockMaterial.Wood)
                        {
                            horizontalLogCandidates.Add(new SwarmSpawnCandidate(swarmCandidate, side, weight));
                        }
                        else
                        {
                            horizontalOtherCandidates.Add(new SwarmSpawnCandidate(swarmCandidate, side, weight));
                        }
                    }

                    if (supportBlock.SideSolid[BlockFacing.UP.Index])
                    {
                        // A swarm sitting on top of the support hangs from nothing, so its side
                        // code is "down", matching GetAttachmentSideCode for a support one block
                        // below.
                        BlockPos aboveSwarm = supportPos.UpCopy(1);

                        if (IsEmptyForSwarm(aboveSwarm))
                        {
                            aboveCandidates.Add(new SwarmSpawnCandidate(
                                aboveSwarm,
                                "down",
                                CalculateCandidateWeight(aboveSwarm, "down", supportBias)
                            ));
                        }
                    }

                    if (supportBlock.SideSolid[BlockFacing.DOWN.Index])
                    {
                        BlockPos belowSwarm = supportPos.DownCopy(1);

                        if (IsEmptyForSwarm(belowSwarm))
                        {
                            belowCandidates.Add(new SwarmSpawnCandidate(
                                belowSwarm,
                                "up",
                                CalculateCandidateWeight(belowSwarm, "up", supportBias)
                            ));
                        }
                    }
                }
            }
        }

        // Only the first non-empty list is sampled. A single free spot on wood beats any number of
        // spots on other materials.
        var selected =
            SelectBiasedCandidate(horizontalLogCandidates) ??
            SelectBiasedCandidate(horizontalOtherCandidates) ??
            SelectBiasedCandidate(aboveCandidates) ??
            SelectBiasedCandidate(belowCandidates);

        stopwatch.StopAndLogTime(this, 0.05, null, nameof(TryFindSwarmSpawnPosition));

        if (selected is null)
        {
            return false;
        }

        swarmPos = selected.Value.Pos;
        attachmentSide = selected.Value.AttachmentSide;
        return true;
    }

    /// <summary>
    /// Names the direction from the swarm to its support. For example, a support at x 5 beside a
    /// swarm at x 6 gives dx -1, so "west"; a support one block below gives "down".
    /// </summary>
    private static string GetAttachmentSideCode(BlockPos supportPos, BlockPos swarmPos)
    {
        int dx = supportPos.X - swarmPos.X;
        int dy = supportPos.Y - swarmPos.Y;
        int dz = supportPos.Z - swarmPos.Z;

        if (dx < 0)
        {
            return "west";
        }

        if (dx > 0)
        {
            return "east";
        }

        if (dy < 0)
        {
            return "down";
        }

        if (dy > 0)
        {
            return "up";
        }

        if (dz < 0)
        {
            return "north";
        }

        return "south";
    }

    /// <summary>
    /// Air, or a block whose Replaceable value is at least 6000, counts as free space for a swarm.
    /// </summary>
    private bool IsEmptyForSwarm(BlockPos pos)
    {
        Block block = Api.World.BlockAccessor.GetBlock(pos);
        return block != null && (block.Id == 0 || block.Replaceable >= 6000);
    }

    /// <summary>
    /// The factors multiply. A support whose path contains "beehive" is scaled by 0.15, and a log
    /// with leaves nearby by 8 plus the leaf count; for example, 12 leaves give 20.
    /// </summary>
    private double GetSupportBias(Block supportBlock, BlockPos supportPos)
    {
        double bias = 1.0;
        string path = supportBlock.Code?.Path ?? string.Empty;

        if (path.Contains("beehive", StringComparison.OrdinalIgnoreCase))
        {
            bias *= 0.15;
        }

        if (path.Contains("log", StringComparison.OrdinalIgnoreCase))
        {
            // A sphere of radius 4 means up to 729 block reads for each log support examined.
            int nearbyLeaves = CountNearbyLeaves(supportPos, 4);

            if (nearbyLeaves > 0)
            {
                bias *= 8.0 + nearbyLeaves;
            }
        }

        return bias;
    }

    private int CountNearbyLeaves(BlockPos center, int radius)
    {
        int count = 0;
        int radiusSq = radius * radius;
        IBlockAccessor blockAccessor = Api.World.BlockAccessor;

        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // Keeps only offsets inside the sphere. For example, (3, 3, 0) gives 18, which
                    // is more than 16, so it is skipped.
                    if (dx * dx + dy * dy + dz * dz > radiusSq)
                    {
                        continue;
                    }

                    Block block = blockAccessor.GetBlock(center.AddCopy(dx, dy, dz));

                    if (block?.Code?.Path?.Contains("leaves", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        count++;
                    }
                }
            }
        }

        return count;
    }

    private double CalculateCandidateWeight(BlockPos candidatePos, string attachmentSide, double supportBias)
    {
        // The distance term falls off as 1/(d+1). For example, a candidate 3 blocks away gets
        // 0.25.
        float distanceFromHive = candidatePos.DistanceTo(Pos);
        double distanceBias = 1.0 / (distanceFromHive + 1.0);
        double facingBias = attachmentSide switch
        {
            "down" => 0.8,
            "up" => 0.4,
            _ => 1.0
        };

        // For example, a log bias of 20, a distance of 3 and side "east" give 20 × 0.25 × 1.0 =
        // 5.0.
        return supportBias * distanceBias * facingBias;
    }

    /// <summary>
    /// Weighted random pick: each candidate's chance is proportional to its weight. For example,
    /// with weights 1 and 3 a roll of 2.5 out of 4 passes the first running total of 1 and lands on
    /// the second.
    /// </summary>
    private SwarmSpawnCandidate? SelectBiasedCandidate(List<SwarmSpawnCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        double totalWeight = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            totalWeight += Math.Max(0, candidates[i].Weight);
        }

        // If every weight is zero or negative there is nothing to weigh, so the first candidate
        // found wins.
        if (totalWeight <= 0)
        {
            return candidates[0];
        }

        double roll = Api.World.Rand.NextDouble() * totalWeight;
        double runningTotal = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            SwarmSpawnCandidate candidate = candidates[i];
            runningTotal += Math.Max(0, candidate.Weight);

            if (roll < runningTotal)
            {
                return candidate;
            }
        }

        // Reached only if floating-point rounding leaves the running total below the roll.
        return candidates[^1];
    }

    private void UpdateBeePopulation(double daysElapsed, BeehiveStats stats)
    {
        // A dead colony stays at zero: the daily net change is never applied to an empty hive, so
        // bees must come back through AddBeePopulationFromSwarm.
        if (BeePopulation <= 0)
        {
            BeePopulation = 0;
            return;
        }
        Config config = Config.Instance;


        // For example, a net change of -500 per day over a 0.3-day step removes 150 bees, with the
        // result clamped to between 0 and MaxBeePopulation.
        double netPopulationChange = stats.DailyNetPopulationChange * daysElapsed;
        double newPopulation = BeePopulation + netPopulationChange;
        BeePopulation = Math.Clamp(newPopulation, 0, config.MaxBeePopulation);
    }

    private BeehiveStats CalculateStats(double? totalDaysDate = null)
    {
        return BeehiveStats.Create(this, isInGreenhouse, totalDaysDate);
    }

    private void UpdateGreenhouseStatus()
    {
        // Runs on both sides, so client-side stats text also reflects the greenhouse state.
        if (roomRegistry is not null)
        {
            isInGreenhouse = GetGreenhouseStatus(positionsToCheckGreenhouse, roomRegistry);
        }
    }

    private static bool GetGreenhouseStatus(IEnumerable<BlockPos> positionsToCheckGreenhouse, RoomRegistry roomRegistry)
    {
        bool isInGreenhouse = false;

        foreach (BlockPos blockPos in positionsToCheckGreenhouse)
        {
            Room room = roomRegistry?.GetRoomForPosition(blockPos);
            // A room qualifies with more skylight than non-skylight blocks and no exits. The loop
            // stops at the first qualifying neighbour.
            isInGreenhouse = room is not null && (room.SkylightCount > room.NonSkylightCount && room.ExitCount == 0);
            if (isInGreenhouse)
            {
                break;
            }
        }

        return isInGreenhouse;
    }

    /// <summary>
    /// Progress builds up only while an empty frame exists, and each whole unit fills one frame.
    /// For example, 0.5 frames per day over a 0.3-day step adds 0.15, and any fraction is carried
    /// to the next step.
    /// </summary>
    private bool UpdateHoneyProduction(double daysElapsed, BeehiveStats stats)
    {
        int pendingFrameSlot = GetFirstEmptyFrameSlot();
        if (pendingFrameSlot < 0)
        {
            return false;
        }

        if (stats.FramesPerDay <= 0)
        {
            return false;
        }

        HoneyProgress += stats.FramesPerDay * daysElapsed;
        bool stateChanged = false;

        while (HoneyProgress >= 1.0 && pendingFrameSlot >= 0)
        {
            FillFrame(pendingFrameSlot);
            stateChanged = true;
            HoneyProgress -= 1.0;
            pendingFrameSlot = GetFirstEmptyFrameSlot();
        }

        // Once no empty frame is left, the leftover fraction is dropped instead of piling up for
        // frames added later.
        if (pendingFrameSlot < 0)
        {
            HoneyProgress = 0;
        }

        return stateChanged;
    }

    /// <summary>
    /// Takes feed from filled feed frames in slot order until the step's need is met. For example,
    /// a need of 0.4 with a first frame at 0.25 empties and swaps that frame, then takes 0.15 from
    /// the next one.
    /// </summary>
    private bool UpdateFeedConsumption(double daysElapsed, BeehiveStats stats)
    {
        if (stats.FeedConsumedPerDay <= 0 || BeePopulation <= 0)
        {
            return false;
        }

        double remainingFeedNeed = stats.FeedConsumedPerDay * daysElapsed;

        if (remainingFeedNeed <= 0)
        {
            return false;
        }

        bool stateChanged = false;

        for (int i = 0; i < inventory.Count && remainingFeedNeed > 0; i++)
        {
            if (inventory[i].Empty)
            {
                continue;
            }

            ItemStack stack = inventory[i].Itemstack;
            if (!IsFilledFeedFrame(stack))
            {
                continue;
            }

            double remaining = GetFeedRemaining(stack);

            // A frame already at the threshold is swapped without taking any feed, and the loop
            // moves on to the next slot.
            if (remaining <= feed_empty_threshold)
            {
                ReplaceWithEmptyFrame(i);
                stateChanged = true;
                continue;
            }

            double consumed = Math.Min(remaining, remainingFeedNeed);
            remaining -= consumed;
            remainingFeedNeed -= consumed;

            if (remaining <= feed_empty_threshold)
            {
                ReplaceWithEmptyFrame(i);
                stateChanged = true;
            }
            else
            {
                SetFeedRemaining(stack, remaining);
            }

            // The slot is marked dirty even when only the stack's attribute changed, so the new
            // amount reaches clients.
            inventory[i].MarkDirty();
        }

        return stateChanged;
    }

    private static bool IsFilledFeedFrame(ItemStack stack)
    {
        return stack?.Block?.Code?.Path == "beehiveframe-filled-feed";
    }

    /// <summary>
    /// A stack without attributes, or without the key, counts as full. Stored values are clamped to
    /// between 0 and 1.
    /// </summary>
    private static double GetFeedRemaining(ItemStack stack)
    {
        if (stack?.Attributes == null)
        {
            return feed_full_amount;
        }

        if (!stack.Attributes.HasAttribute(feed_remaining_attribute))
        {
            return feed_full_amount;
        }

        return Math.Clamp(
            stack.Attributes.GetDouble(feed_remaining_attribute, 0),
            0,
            feed_full_amount);
    }

    /// <summary>
    /// Reports the amount in the first filled feed frame in slot order, or false when there is
    /// none.
    /// </summary>
    public bool TryGetCurrentFeedStatus(out double remaining)
    {
        remaining = 0;

        for (int i = 0; i < inventory.Count; i++)
        {
            if (inventory[i].Empty)
            {
                continue;
            }

            ItemStack stack = inventory[i].Itemstack;

            if (!IsFilledFeedFrame(stack))
            {
                continue;
            }

            remaining = GetFeedRemaining(stack);
            return true;
        }

        return false;
    }

    private static void SetFeedRemaining(ItemStack stack, double remaining)
    {
        stack?.Attributes.SetDouble(
            feed_remaining_attribute,
            Math.Clamp(remaining, 0, feed_full_amount));
    }

    private void ReplaceWithEmptyFrame(int slotIndex)
    {
        // If the empty-frame block can't be resolved, the slot is left as it is.
        Block emptyFrame = Api.World.GetBlock(new AssetLocation("nornerex:beehiveframe-empty"));

        if (emptyFrame is null)
        {
            return;
        }

        inventory[slotIndex].Itemstack = new ItemStack(emptyFrame, 1);
        inventory[slotIndex].MarkDirty();
    }

    /// <summary>
    /// Returns the first slot holding an empty frame, or -1 when there is none.
    /// UpdateHoneyProduction fills frames in this order.
    /// </summary>
    public int GetFirstEmptyFrameSlot()
    {
        for (int i = 0; i < inventory.Count; i++)
        {
            if (!inventory[i].Empty && inventory[i].Itemstack?.Block?.Code?.Path == "beehiveframe-empty")
            {
                return i;
            }
        }
        return -1;
    }

    private void FillFrame(int slotIndex)
    {
        // Only an empty frame can be filled. Any other slot content is left untouched.
        if (slotIndex < 0 || slotIndex >= inventory.Count || inventory[slotIndex].Itemstack?.Block?.Code?.Path != "beehiveframe-empty")
        {
            return;
        }

        Block filledFrame = Api.World.GetBlock(new AssetLocation("nornerex:beehiveframe-filled"));

        if (filledFrame is null)
        {
            return;
        }

        ItemStack filledStack = new(filledFrame, 1);
        inventory[slotIndex].Itemstack = filledStack;
        inventory[slotIndex].MarkDirty();
    }

    /// <summary>
    /// The prefix match also counts "beehiveframe-filled-feed", so feed frames count as filled
    /// here.
    /// </summary>
    public int CountFilledFrames()
    {
        int count = 0;
        for (int i = 0; i < inventory.Count; i++)
        {
            if (!inventory[i].Empty && inventory[i].Itemstack?.Block?.Code?.Path?.StartsWith("beehiveframe-filled") == true)
            {
                count++;
            }
        }
        return count;
    }

    public int CountEmptyFrames()
    {
        int count = 0;
        for (int i = 0; i < inventory.Count; i++)
        {
            if (!inventory[i].Empty && inventory[i].Itemstack?.Block?.Code?.Path == "beehiveframe-empty")
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Counts every stack whose code path starts with "beehiveframe", whatever state it is in.
    /// </summary>
    public int CountTotalFrames()
    {
        int count = 0;
        for (int i = 0; i < inventory.Count; i++)
        {
            if (!inventory[i].Empty && inventory[i].Itemstack?.Block?.Code?.Path?.StartsWith("beehiveframe") == true)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Besides the state that FromTreeAttributes reads back, this writes a derived bee particle
    /// count and the current config radius, which are not read back in this class.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        tree.SetBool("isOpen", IsOpen);
        tree.SetDouble("beePopulation", BeePopulation);
        tree.SetInt("roamingbees_targetBeeParticleCount", GetTargetBeeParticleCount());
        tree.SetInt("roamingbees_radius", Config.Instance.BeehiveRadius);
        tree.SetDouble("honeyProgress", HoneyProgress);
        tree.SetDouble("lastUpdateTotalHours", lastUpdateTotalHours);
        tree.SetBool("wasFullyScanned", wasFullyScanned);

        // Null counts are left out. A reader without the key keeps its current value instead of
        // resetting it to null.
        if (FlowersAround is not null)
        {
            tree.SetInt("flowersAround", FlowersAround.Value);
        }

        if (CropsAround is not null)
        {
            tree.SetInt("cropsAround", CropsAround.Value);
        }

        if (scanningProgress is not null)
        {
            tree.SetFloat("scanningProgress", scanningProgress.Value);
        }

        if (rescanningProgress is not null)
        {
            tree.SetFloat("rescanningProgress", rescanningProgress.Value);
        }

        if (activeSwarmPos is not null)
        {
            tree.SetBlockPos("activeSwarmPos", activeSwarmPos);
        }

        if (incomingSwarmPos is not null)
        {
            tree.SetBlockPos("incomingSwarmPos", incomingSwarmPos);
        }

        tree.SetDouble("NextSwarmAllowedTotalDays", NextSwarmAllowedTotalDays);
        tree.SetDouble("PreSwarmProgress", PreSwarmProgress);
        tree.SetBool("SwarmsDisabled", SwarmsDisabled);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        IsOpen = tree.GetBool("isOpen", false);
        BeePopulation = tree.GetDouble("beePopulation", 0);
        HoneyProgress = tree.GetDouble("honeyProgress", 0);
        lastUpdateTotalHours = tree.GetDouble("lastUpdateTotalHours", 0);
        wasFullyScanned = tree.GetBool("wasFullyScanned", false);
        if (tree.HasAttribute("flowersAround"))
        {
            FlowersAround = tree.GetInt("flowersAround", 0);
        }
        if (tree.HasAttribute("cropsAround"))
        {
            CropsAround = tree.GetInt("cropsAround", 0);
        }
        // Only clients take scan progress from the tree. The server keeps the values it got from
        // the registry.
        if (Api != null && Api.Side.IsClient())
        {
            TimeSinceLastSpawn = tree.GetFloat("TimeSinceLastSpawn", 0);
            if (tree.HasAttribute("scanningProgress"))
            {
                scanningProgress = tree.GetFloat("scanningProgress", 0);
            }

            if (tree.HasAttribute("rescanningProgress"))
            {
                rescanningProgress = tree.GetFloat("rescanningProgress", 0);
            }
        }

        // Read without a presence check, so a missing key replaces any current position with the
        // null that GetBlockPos returns.
        activeSwarmPos = tree.GetBlockPos("activeSwarmPos");
        incomingSwarmPos = tree.GetBlockPos("incomingSwarmPos");
        NextSwarmAllowedTotalDays = tree.GetDouble("NextSwarmAllowedTotalDays", 0);
        PreSwarmProgress = tree.GetDouble("PreSwarmProgress", 0);
        SwarmsDisabled = tree.GetBool("SwarmsDisabled", false);
    }

    /// <summary>
    /// A fixed count in the config wins. Otherwise the count is population divided by
    /// BeesPerParticle, truncated; for example, 10000 bees at 250 per particle give 40.
    /// </summary>
    private int GetTargetBeeParticleCount()
    {
        Config config = Config.Instance;

        if (config.BeehiveAlwaysSpawnNumberOfBees > 0)
        {
            return config.BeehiveAlwaysSpawnNumberOfBees;
        }

        if (config.BeesPerParticle <= 0)
        {
            return 0;
        }

        return (int)Math.Max(0, BeePopulation / config.BeesPerParticle);
    }

    /// <summary>
    /// Removal and unload undo the same three registrations, so a hive never stays registered or
    /// subscribed once it is gone.
    /// </summary>
    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        UnsubscribePlantEvents();
        Api.GetPlantPositionRegistry()?.UnregisterBeehive(Pos);
        Api.GetNorneRex()?.BeehiveRegistry.Unregister(Pos);
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        UnsubscribePlantEvents();
        Api.GetPlantPositionRegistry()?.UnregisterBeehive(Pos);
        Api.GetNorneRex()?.BeehiveRegistry.Unregister(Pos);
    }

    /// <summary>
    /// Sends debug messages through the mod system. If the system isn't loaded, the message is
    /// silently dropped.
    /// </summary>
    private void BroadcastUnloadDebug(string message)
    {
        Api.GetNorneRex()?.BroadcastUnloadDebug(message);
    }
}
