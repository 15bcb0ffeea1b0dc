/*
 * Simulates a bee swarm block on the server. It drains bees from its origin hive while forming,
 * waits while it scouts nearby open hives and empty skeps, then moves its population into the
 * best-scoring target and removes itself. Time comes from the world calendar: a 5-second tick
 * calls FastForwardTo, which replays phase updates for up to 12 steps so that a swarm that was
 * unloaded can catch up. Targets come from the mod's beehive and skep registries and are ranked by
 * distance and nearby flowers. Origin and target hives are notified when the swarm ends, and
 * progress fields are saved and restored through tree attributes.
 */
using System.Text;
using BeltaBex.Common;
using NorneRex.Utilities;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace NorneRex.BlockEntities;
public class BlockEntityBeeSwarm : BlockEntity
{
    /// <summary>
    /// Defaults to 5 hours. FromTreeAttributes only overwrites it when the saved tree contains the
    /// key.
    /// </summary>
    public double MigrationPhaseDurationHours { get; protected set; } = 5;

    /// <summary>
    /// Score is sorted highest first. PopulatedSkepCode is only set for skeps and names the block
    /// to exchange the empty skep into.
    /// </summary>
    private readonly record struct SwarmTargetCandidate(StructVec3i Pos, bool IsVanillaSkep, double Score, string? PopulatedSkepCode);

    public BlockPos OriginHivePos { get; private set; } = new(0);
    public double Population { get; private set; }
    public double SpawnDateTime { get; private set; }
    public SwarmState SwarmState { get; private set; } = SwarmState.BuildingSwarm;

    /// <summary>
    /// Total bees the building phase tries to pull from the origin hive. It is clamped to at least
    /// zero.
    /// </summary>
    private double plannedPopulation;
    private BlockPos? targetPos;
    private bool targetIsVanillaSkep;
    private string? targetPopulatedSkepCode;
    private double buildingDurationHours = 3;
    private double hangingDurationHours = 5;
    /// <summary>
    /// Calendar total hours at which the current phase began. Building, hanging and migration
    /// progress are all measured from this value.
    /// </summary>
    private double stateStartTotalHours;
    /// <summary>
    /// Snapshot of Population when migration starts. Each update moves migrationStartPopulation *
    /// progress minus the amount already moved; for example, 1000 bees at progress 0.4 with 250
    /// already moved gives 150 to move.
    /// </summary>
    private double migrationStartPopulation;
    private double transferredDuringMigration;
    /// <summary>
    /// -1 means no retry is scheduled. Otherwise it is the day index from which a single retry is
    /// allowed during the morning window.
    /// </summary>
    private int retryDay = -1;
    /// <summary>
    /// Reused by every FindEligibleTargets call, which returns this same instance.
    /// targetHiveCandidates therefore aliases it, and each search overwrites the previous contents.
    /// </summary>
    private readonly List<SwarmTargetCandidate> _findEligibleTargetsList = [];
    /// <summary>
    /// Candidate count from the last search. It is persisted so block info can still show a count
    /// when targetHiveCandidates has not been rebuilt after a load.
    /// </summary>
    private int? eligibleTargetsAtLastSelection;
    private List<SwarmTargetCandidate>? targetHiveCandidates;
    private long? candidateRefreshListenerId;
    /// <summary>
    /// Scratch positions reused in loops to avoid allocating one per candidate.
    /// </summary>
    private readonly BlockPos _findEligibleTargetsBlockPos = new(0);
    private readonly BlockPos _tempBlockPos = new(0, 0, 0);

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // The tick is registered on both sides, but OnGameTick returns immediately on the client.
        RegisterGameTickListener(OnGameTick, 5000);
        if (api.Side != EnumAppSide.Server) return;

        // After a load, the refresh listener is restarted for any phase that can still pick a
        // target.
        if (SwarmState is SwarmState.BuildingSwarm or SwarmState.HangingOut)
        {
            StartCandidateRefresh();
        }
        // Passing true marks this as a catch-up, so unload debug messages are broadcast when
        // enabled.
        FastForwardTo(api.World.Calendar.TotalHours, true);
    }

    /// <summary>
    /// Resets every progress field for a freshly spawned swarm. Durations are floored at 0.1 hours
    /// so the progress divisions never divide by zero.
    /// </summary>
    public void InitializeFromOrigin(BlockPos originHivePos,
                                     double plannedPopulation,
                                     double spawnTotalHours,
                                     double buildingDurationHours,
                                     double hangingDurationHours)
    {
        // Stores a copy so that later changes to the caller's BlockPos cannot move the origin.
        OriginHivePos = originHivePos.Copy();
        this.plannedPopulation = Math.Max(0, plannedPopulation);
        SpawnDateTime = spawnTotalHours;
        stateStartTotalHours = spawnTotalHours;
        this.buildingDurationHours = Math.Max(0.1, buildingDurationHours);
        this.hangingDurationHours = Math.Max(0.1, hangingDurationHours);
        SwarmState = SwarmState.BuildingSwarm;
        Population = 0;
        retryDay = -1;
        targetPos = null;
        targetIsVanillaSkep = false;
        targetPopulatedSkepCode = null;
        targetHiveCandidates = null;
        migrationStartPopulation = 0;
        transferredDuringMigration = 0;
        MarkDirty(true);
    }

    private void OnGameTick(float dt)
    {
        if (Api.Side != EnumAppSide.Server) return;
        FastForwardTo(Api.World.Calendar.TotalHours);
    }

    /// <summary>
    /// Keeps the candidate list current every 5 seconds while building or hanging, mainly so block
    /// info can show a live count.
    /// </summary>
    private void OnCandidateRefreshTick(float dt)
    {
        if (Api.Side != EnumAppSide.Server) return;

        targetHiveCandidates = FindEligibleTargets();
        eligibleTargetsAtLastSelection = targetHiveCandidates.Count;
        MarkDirty();
    }

    private void StartCandidateRefresh()
    {
        // Unregisters any previous listener first, so repeated calls never stack listeners.
        StopCandidateRefresh();
        candidateRefreshListenerId = RegisterGameTickListener(OnCandidateRefreshTick, 5000);
    }

    private void StopCandidateRefresh()
    {
        if (candidateRefreshListenerId != null)
        {
            UnregisterGameTickListener(candidateRefreshListenerId.Value);
            candidateRefreshListenerId = null;
        }
    }

    public void FastForwardTo(double nowHours)
    {
        FastForwardTo(nowHours, false);
    }

    public void FastForwardTo(double nowHours, bool debugAsCatchUp)
    {
        if (Api?.Side != EnumAppSide.Server) return;
        // Nothing advances until the calendar passes the spawn time.
        if (nowHours <= SpawnDateTime) return;

        bool logUnloadDebug = debugAsCatchUp && Api.GetNorneRex()?.DebugUnloadEnabled == true;
        SwarmState startingState = SwarmState;
        double startingPopulation = Population;
        BlockPos? startingTargetPos = targetPos?.Copy();
        double startingTransferred = transferredDuringMigration;
        if (logUnloadDebug)
        {
            BroadcastUnloadDebug($"swarm {Pos}: catch-up start from state={startingState}, population={startingPopulation:F2}, spawnHour={SpawnDateTime:F2}, targetHour={nowHours:F2}");
        }

        // Each step applies one phase update at the same nowHours. A step that ends a phase lets
        // the next step process the new phase immediately, up to 12 steps in total.
        const int maxStepsPerCatchUp = 12;
        for (int step = 0; step < maxStepsPerCatchUp; step++)
        {
            // Stops if the block at this position is no longer a swarm, for example because an
            // earlier step removed it.
            if (Api.World.BlockAccessor.GetBlockEntity(Pos) is not BlockEntityBeeSwarm)
            {
                if (logUnloadDebug)
                {
                    BroadcastUnloadDebug($"swarm {Pos}: removed during catch-up");
                }
                return;
            }

            SwarmState stateBefore = SwarmState;
            double populationBefore = Population;
            double stateStartBefore = stateStartTotalHours;
            int retryDayBefore = retryDay;
            double transferredBefore = transferredDuringMigration;
            BlockPos? targetBefore = targetPos?.Copy();

            switch (SwarmState)
            {
                case SwarmState.BuildingSwarm:
                    UpdateBuildingSwarm(nowHours);
                    break;
                case SwarmState.HangingOut:
                    UpdateHangingOut(nowHours);
                    break;
                case SwarmState.MigratingToNewHive:
                    UpdateMigratingToNewHive(nowHours);
                    break;
            }

            // A phase update may remove the block through RemoveSwarmBlock or Disperse. This
            // entity must not continue after that.
            if (Api.World.BlockAccessor.GetBlockEntity(Pos) is not BlockEntityBeeSwarm)
            {
                if (logUnloadDebug)
                {
                    BroadcastUnloadDebug($"swarm {Pos}: finished and removed during catch-up");
                }
                return;
            }

            // Any change in state, timing, retry day, target or population (with 0.0001 tolerance)
            // means another step may make further progress.
            bool changed = stateBefore != SwarmState
                           || Math.Abs(populationBefore - Population) > 0.0001
                           || stateStartBefore != stateStartTotalHours
                           || retryDayBefore != retryDay
                           || Math.Abs(transferredBefore - transferredDuringMigration) > 0.0001
                           || !Equals(targetBefore, targetPos);

            if (logUnloadDebug)
            {
                if (stateBefore != SwarmState)
                {
                    BroadcastUnloadDebug($"swarm {Pos}: state {stateBefore} -> {SwarmState} at hour={nowHours:F2}");
                }

                double movedThisStep = transferredDuringMigration - transferredBefore;
                if (movedThisStep > 0.0001)
                {
                    BroadcastUnloadDebug($"swarm {Pos}: moved {movedThisStep:F2} bees this catch-up step (remaining={Population:F2})");
                }
            }

            // Nothing changed, so the swarm is settled for this nowHours.
            if (!changed)
            {
                if (logUnloadDebug)
                {
                    BroadcastUnloadDebug($"swarm {Pos}: catch-up reached stable state={SwarmState}, population={Population:F2}, transferred={transferredDuringMigration:F2}");
                }
                return;
            }
        }

        if (logUnloadDebug)
        {
            BroadcastUnloadDebug($"swarm {Pos}: catch-up loop limit reached; state {startingState}->{SwarmState}, population {startingPopulation:F2}->{Population:F2}, transferred {startingTransferred:F2}->{transferredDuringMigration:F2}, target {startingTargetPos}->{targetPos}");
        }
    }

    /// <summary>
    /// Progress is the fraction of buildingDurationHours elapsed. For example, planned 600, a
    /// 3-hour duration and 1.5 hours elapsed give progress 0.5, so 300 bees are expected; at
    /// population 200, 100 are requested. The origin may return less, and the shortfall is
    /// requested again on later ticks.
    /// </summary>
    private void UpdateBuildingSwarm(double nowHours)
    {
        double progress = Math.Clamp(Math.Max(0, nowHours - stateStartTotalHours) / buildingDurationHours, 0, 1);
        double shouldHaveReceived = plannedPopulation * progress;
        double toTransfer = shouldHaveReceived - Population;

        if (toTransfer > 0)
        {
            var originHive = GetOriginHive();
            if (originHive != null)
            {
                double transferred = originHive.TakeBeePopulationForSwarm(toTransfer);
                Population += transferred;
                MarkDirty();
            }
        }

        // If the origin hive is missing, no bees arrive, but the phase still ends once the time is
        // up.
        if (progress < 1) return;

        SwarmState = SwarmState.HangingOut;
        // The hanging phase is timed from the time of this update, not from when building was due
        // to finish.
        stateStartTotalHours = nowHours;
        StartCandidateRefresh();
        MarkDirty();
    }


    private void UpdateHangingOut(double nowHours)
    {
        // Once a retry is scheduled, the hanging duration no longer matters; only the day and hour
        // window do.
        if (retryDay >= 0)
        {
            if (CanRetryInCurrentWindow(nowHours))
            {
                TryStartMigration(nowHours);
            }
            return;
        }

        double elapsed = Math.Max(0, nowHours - stateStartTotalHours);
        if (elapsed < hangingDurationHours) return;

        TryStartMigration(nowHours);
    }


    private bool CanRetryInCurrentWindow(double nowHours)
    {
        // The day comes from nowHours, but the hour comes from the live calendar. Retries are
        // allowed from 8 to 12 inclusive on or after retryDay.
        int currentDay = GetCurrentDayIndex(nowHours);
        if (currentDay < retryDay) return false;

        float hourOfDay = Api.World.Calendar.HourOfDay;

        return hourOfDay is >= 8 and <= 12;
    }

    private void TryStartMigration(double nowHours)
    {
        targetHiveCandidates = FindEligibleTargets();
        eligibleTargetsAtLastSelection = targetHiveCandidates.Count;
        // With no targets, the first failure schedules one retry for the next day. A failure while
        // a retry is already pending disperses the swarm.
        if (targetHiveCandidates.Count == 0)
        {
            int day = GetCurrentDayIndex(nowHours);
            if (retryDay < 0)
            {
                retryDay = day + 1;
                MarkDirty();
            }
            else
            {
                Disperse();
            }

            return;
        }

        // Candidates are sorted best first. The first beehive is taken as it is, while a skep is
        // used only if its block exchange succeeds; otherwise the next candidate is tried.
        foreach (SwarmTargetCandidate candidate in targetHiveCandidates)
        {
            if (candidate.IsVanillaSkep)
            {
                if (!TryConvertSkepToPopulated(candidate.Pos, candidate.PopulatedSkepCode!)) continue;
                StartMigrating(nowHours, candidate.Pos, true, candidate.PopulatedSkepCode);
                return;
            }

            StartMigrating(nowHours, candidate.Pos, false, null);
            return;
        }

        // Reached only when every candidate was a skep that failed conversion.
        Disperse();
    }

    /// <summary>
    /// Stops refreshing candidates, snapshots the population and clears any pending retry. Only
    /// reusable beehives are told about the incoming swarm, because skeps were already converted in
    /// TryStartMigration.
    /// </summary>
    private void StartMigrating(double nowHours, StructVec3i targetPos, bool targetIsVanillaSkep, string? targetPopulatedSkepCode)
    {
        StopCandidateRefresh();
        SwarmState = SwarmState.MigratingToNewHive;
        stateStartTotalHours = nowHours;
        migrationStartPopulation = Population;
        transferredDuringMigration = 0;
        this.targetPos = targetPos.ToBlockPos();
        this.targetIsVanillaSkep = targetIsVanillaSkep;
        this.targetPopulatedSkepCode = targetPopulatedSkepCode;
        retryDay = -1;

        if (!targetIsVanillaSkep)
        {
            var targetHive = Api.World.BlockAccessor.GetBlockEntity(this.targetPos) as BlockEntityReusableBeehive;
            targetHive?.SetIncomingSwarm(Pos);
        }

        MarkDirty();
    }

    private void UpdateMigratingToNewHive(double nowHours)
    {
        if (targetPos == null)
        {
            Disperse();
            return;
        }

        // Progress is measured against MigrationPhaseDurationHours, and bees move in proportion to
        // the snapshot taken in StartMigrating.
        double progress = Math.Clamp(Math.Max(0, nowHours - stateStartTotalHours) / MigrationPhaseDurationHours, 0, 1);
        double shouldHaveMoved = migrationStartPopulation * progress;
        double toMove = shouldHaveMoved - transferredDuringMigration;

        if (toMove > 0)
        {
            double moved;
            if (targetIsVanillaSkep)
            {
                // The skep already holds its populated block, so bees are simply removed from the
                // swarm, capped by what remains.
                moved = Math.Min(Population, Math.Max(0, toMove));
            }
            else
            {
                // The hive may accept less than requested. Only the accepted amount counts as
                // moved, so the gap is retried on later ticks.
                moved = MoveToTargetHive(toMove);
            }

            transferredDuringMigration += moved;
            Population = Math.Max(0, Population - moved);
            MarkDirty();
        }

        // At full progress the swarm is removed even if some population was never accepted.
        if (progress < 1) return;

        RemoveSwarmBlock();
    }


    private double MoveToTargetHive(double amount)
    {
        // Returns 0 when the target is gone, so the migration keeps running but moves nothing.
        if (targetPos == null) return 0;
        var hive = Api.World.BlockAccessor.GetBlockEntity(targetPos) as BlockEntityReusableBeehive;
        if (hive == null) return 0;
        return hive.AddBeePopulationFromSwarm(amount);
    }


    private List<SwarmTargetCandidate> FindEligibleTargets()
    {
        List<SwarmTargetCandidate> candidates = _findEligibleTargetsList;
        candidates.Clear();
        Config cfg = Config.Instance;
        // The radius is floored at 1 so GetDistanceFactor never divides by zero.
        int radius = Math.Max(1, cfg.BeehiveRadius);

        NorneRexModSystem? orekiBees = Api.GetNorneRex();
        if (orekiBees != null)
        {
            foreach (StructVec3i beehivePos in orekiBees.BeehiveRegistry.BeehivePositions)
            {
                BlockPos candidatePos = _findEligibleTargetsBlockPos.Set(beehivePos.X, beehivePos.Y, beehivePos.Z);
                // Excludes the origin hive and the swarm's own position.
                if (candidatePos.Equals(OriginHivePos) || candidatePos.Equals(Pos)) continue;
                if (!Overlaps.IsWithinSphericalRadius(Pos, beehivePos, radius)) continue;

                var beehive = Api.World.BlockAccessor.GetBlockEntity(candidatePos) as BlockEntityReusableBeehive;
                // Only hives that report OpenForIncomingSwarms qualify.
                if (beehive == null || !beehive.OpenForIncomingSwarms) continue;

                double score = CalculateBeehiveTargetScore(beehive, candidatePos, radius);
                candidates.Add(new SwarmTargetCandidate(StructVec3i.FromBlockPos(candidatePos), false, score, null));
            }
        }


        VanillaSkepRegistry? skepRegistry = orekiBees?.VanillaSkepRegistry;
        if (skepRegistry != null)
        {
            foreach (var (skepPos, populatedSkepCode) in skepRegistry.Entries)
            {
                BlockPos skepBlockPos = new(skepPos.X, skepPos.Y, skepPos.Z);
                if (!Overlaps.IsWithinSphericalRadius(Pos, skepPos, radius)) continue;
                if (skepBlockPos.Equals(OriginHivePos) || skepBlockPos.Equals(Pos)) continue;

                RegistryObject? currentBlock = Api.World.BlockAccessor.GetBlock(skepBlockPos);
                // A registered skep qualifies only while its current block code path contains
                // "empty".
                if (currentBlock == null || currentBlock.Code?.Path?.Contains("empty") != true) continue;

                double score = CalculateSkepTargetScore(skepBlockPos, radius);
                candidates.Add(new SwarmTargetCandidate(
                    StructVec3i.FromBlockPos(skepBlockPos),
                    true,
                    score,
                    populatedSkepCode));
            }
        }

        // Sorted by descending score. Hive scores include +10 and skep scores are at most 1, so
        // any open hive outranks any skep.
        candidates.Sort((a, b) => b.Score.CompareTo(a.Score));

        return candidates;
    }

    /// <summary>
    /// Fails when the code does not resolve to a block or resolves to block id 0. On success,
    /// ExchangeBlock swaps the skep in place.
    /// </summary>
    private bool TryConvertSkepToPopulated(StructVec3i pos, string populatedCode)
    {
        Block populated = Api.World.GetBlock(new AssetLocation(populatedCode));
        if (populated == null || populated.Id == 0) return false;
        Api.World.BlockAccessor.ExchangeBlock(populated.BlockId, pos.ToBlockPos());
        return true;
    }

    /// <summary>
    /// For example, distance factor 0.5, flower factor 0.8 and at least one filled frame give 0.5 *
    /// 0.8 * 2 + 10 = 10.8.
    /// </summary>
    private double CalculateBeehiveTargetScore(BlockEntityReusableBeehive hive, BlockPos targetPos, int radius)
    {
        double distanceFactor = GetDistanceFactor(targetPos, radius);
        double flowerFactor = GetBeehiveFlowerFactor(hive);
        double framesFactor = hive.CountFilledFrames() > 0 ? 2.0 : 1.0;

        return distanceFactor * flowerFactor * framesFactor + 10;
    }

    /// <summary>
    /// Crops count a quarter each, capped at the configured maximum and floored at 0.05. With max
    /// 20, 8 flowers and 8 crops: min(20, 10) / 20 = 0.5. Null counts are treated as 0.
    /// </summary>
    private static double GetBeehiveFlowerFactor(BlockEntityReusableBeehive hive)
    {
        Config cfg = Config.Instance;
        int max = Math.Max(1, cfg.MaxFlowersForHoneyProduction);

        int flowers = hive.FlowersAround ?? 0;
        int crops = hive.CropsAround ?? 0;

        double score = Math.Min(max, flowers + crops * 0.25) / max;
        return Math.Max(0.05, score);
    }

    private double CalculateSkepTargetScore(BlockPos targetPos, int radius)
    {
        double distanceFactor = GetDistanceFactor(targetPos, radius);
        double flowerFactor = GetSkepFlowerFactor(targetPos);
        return distanceFactor * flowerFactor;
    }

    /// <summary>
    /// Same formula as the beehive factor, but counts come from the plant registry around the skep.
    /// It falls back to 0.05 when the registry is unavailable.
    /// </summary>
    private double GetSkepFlowerFactor(BlockPos targetPos)
    {
        IPlantPositionRegistry? plantRegistry = Api.GetPlantPositionRegistry();
        if (plantRegistry == null) return 0.05;
        var (flowerCount, flowerCropCount, _, _) = plantRegistry.GetPlantCountsNearPosition(targetPos, Config.Instance.BeehiveRadius);

        int maxFlowers = Math.Max(1, Config.Instance.MaxFlowersForHoneyProduction);
        double score = Math.Min(maxFlowers, flowerCount + flowerCropCount * 0.25) / maxFlowers;
        return Math.Max(0.05, score);
    }

    private double GetDistanceFactor(BlockPos targetPos, int radius)
    {
        // Distance 6 with radius 8 gives 0.25. Anything at or beyond the radius gets the 0.01
        // floor.
        BlockPos swarmPos = Pos;
        float distance = targetPos.DistanceTo(swarmPos);

        // Closer targets score higher. Keep a tiny minimum so far-but-valid targets are still possible.
        return Math.Clamp(1.0 - (distance / radius), 0.01, 1.0);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        dsc.AppendLine(GetPhaseStatusLine());
        dsc.AppendLine(Lang.Get("nornerex:beeswarm-info-population", Population.ToString("N0")));

        // During migration the candidate count is no longer relevant, so it is not shown.
        if (SwarmState == SwarmState.MigratingToNewHive)
        {
            return;
        }

        // Prefers the live list count and falls back to the persisted count. Nothing is shown if
        // neither exists.
        int? eligibleTargetsCount = targetHiveCandidates?.Count ?? eligibleTargetsAtLastSelection;
        if (eligibleTargetsCount == null)
        {
            return;
        }

        dsc.AppendLine(Lang.Get("nornerex:beeswarm-info-eligible-targets", eligibleTargetsCount.Value));
    }

    private string GetPhaseStatusLine()
    {
        double hoursLeftInPhase = GetHoursLeftInCurrentPhase();
        // One hour or more is rounded up, so 2.3 hours displays as 3.
        string timeLine = hoursLeftInPhase >= 1
            ? Lang.Get("nornerex:beeswarm-hours-left", Math.Ceiling(hoursLeftInPhase).ToString("F0"))
            : Lang.Get("nornerex:beeswarm-less-than-hour-left");

        return SwarmState switch
        {
            SwarmState.BuildingSwarm => Lang.Get("nornerex:beeswarm-phase-forming", timeLine),
            SwarmState.HangingOut => Lang.Get("nornerex:beeswarm-phase-scouting", timeLine),
            SwarmState.MigratingToNewHive => Lang.Get("nornerex:beeswarm-phase-moving", timeLine),
            _ => Lang.Get("nornerex:beeswarm-phase-scouting", timeLine),
        };
    }

    private double GetHoursLeftInCurrentPhase()
    {
        double now = Api.World.Calendar.TotalHours;

        if (SwarmState == SwarmState.BuildingSwarm)
        {
            return Math.Max(0, buildingDurationHours - (now - stateStartTotalHours));
        }

        if (SwarmState == SwarmState.HangingOut)
        {
            if (retryDay >= 0)
            {
                // The retry window opens at hour 8 of retryDay. For example, retryDay 10 with 24
                // hours per day gives total hour 248.
                float retryRollTotalHours = retryDay * Api.World.Calendar.HoursPerDay + 8;
                return Math.Max(0, retryRollTotalHours - now);
            }

            return Math.Max(0, hangingDurationHours - (now - stateStartTotalHours));
        }

        if (SwarmState == SwarmState.MigratingToNewHive)
        {
            return Math.Max(0, MigrationPhaseDurationHours - (now - stateStartTotalHours));
        }

        return 0;
    }

    private int GetCurrentDayIndex(double nowHours)
    {
        // Hours per day is floored at 1 before dividing, and the result is floored to a whole day
        // index.
        float hoursPerDay = Math.Max(1f, Api.World.Calendar.HoursPerDay);
        return (int)Math.Floor(nowHours / hoursPerDay);
    }

    private BlockEntityReusableBeehive? GetOriginHive()
    {
        return Api.World.BlockAccessor.GetBlockEntity(OriginHivePos) as BlockEntityReusableBeehive;
    }

    /// <summary>
    /// Returns the configured percentage (clamped to 0–100) of the remaining population to the
    /// origin; the rest is lost. For example, 400 bees at 25% returns 100. Nothing is returned if
    /// the origin hive is missing.
    /// </summary>
    private void Disperse()
    {
        StopCandidateRefresh();
        var originHive = GetOriginHive();
        if (originHive != null)
        {
            double dispersed = Population;
            if (dispersed > 0)
            {
                int keepPercent = Math.Clamp(Config.Instance.SwarmReturnToOriginOnFailedMigrationPercent, 0, 100);
                if (keepPercent > 0)
                {
                    double returned = dispersed * keepPercent / 100.0;
                    originHive.AddBeePopulationFromSwarm(returned);
                }
            }
        }

        RemoveSwarmBlock();
    }

    private void RemoveSwarmBlock()
    {
        // Notifications run before the block is replaced with air (id 0), while this entity still
        // holds its target and origin.
        NotifyTargetHiveSwarmFinished();
        NotifyOriginHiveSwarmFinished();
        Api.World.BlockAccessor.SetBlock(0, Pos);
    }

    private void NotifyOriginHiveSwarmFinished()
    {
        var originHive = GetOriginHive();
        originHive?.ClearActiveSwarm(Pos);
    }

    private void NotifyTargetHiveSwarmFinished()
    {
        if (targetIsVanillaSkep || targetPos == null) return;

        var targetHive = Api.World.BlockAccessor.GetBlockEntity(targetPos) as BlockEntityReusableBeehive;
        targetHive?.ClearIncomingSwarm(Pos);
    }

    /// <summary>
    /// Covers removal by any other means, so both hives still release their references to this
    /// swarm.
    /// </summary>
    public override void OnBlockRemoved()
    {
        NotifyTargetHiveSwarmFinished();
        NotifyOriginHiveSwarmFinished();
        base.OnBlockRemoved();
    }


    /// <summary>
    /// Writes the mod's own keys plus roamingbees_swarm_ keys that repeat the state, origin and
    /// target and add up to 10 candidate positions. FromTreeAttributes reads only the unprefixed
    /// keys.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        tree.SetBlockPos("originPos", OriginHivePos);
        tree.SetDouble("population", Population);
        tree.SetDouble("plannedPopulation", plannedPopulation);
        tree.SetDouble("spawnDateTime", SpawnDateTime);
        tree.SetDouble("stateStartTotalHours", stateStartTotalHours);
        tree.SetDouble("MigrationPhaseDurationHours", MigrationPhaseDurationHours);
        tree.SetDouble("buildingDurationHours", buildingDurationHours);
        tree.SetDouble("hangingDurationHours", hangingDurationHours);
        tree.SetInt("swarmState", (int)SwarmState);
        tree.SetDouble("migrationStartPopulation", migrationStartPopulation);
        tree.SetDouble("transferredDuringMigration", transferredDuringMigration);
        tree.SetInt("retryDay", retryDay);
        tree.SetBool("targetIsVanillaSkep", targetIsVanillaSkep);
        // A null code is stored as an empty string.
        tree.SetString("targetPopulatedSkepCode", targetPopulatedSkepCode ?? string.Empty);
        if (eligibleTargetsAtLastSelection != null)
        {
            tree.SetInt("eligibleTargetsAtLastSelection", eligibleTargetsAtLastSelection.Value);
        }

        tree.SetInt("roamingbees_swarm_state", (int)SwarmState);
        tree.SetBlockPos("roamingbees_swarm_originHivePos", OriginHivePos);

        if (targetPos != null)
        {
            tree.SetBlockPos("roamingbees_swarm_targetHivePos", targetPos);
        }

        tree["roamingbees_swarm_candidateHives"] = BuildCandidateHivesTreeArray();

        if (targetPos != null)
        {
            tree.SetBlockPos("targetPos", targetPos);
        }
    }

    /// <summary>
    /// Sends positions only, at most 10 of them, and an empty array when no candidate list exists.
    /// </summary>
    private TreeArrayAttribute BuildCandidateHivesTreeArray()
    {
        if (targetHiveCandidates == null)
        {
            return new TreeArrayAttribute([]);
        }

        const int maxCandidatesToSend = 10;
        int candidateCount = Math.Min(targetHiveCandidates.Count, maxCandidatesToSend);
        TreeAttribute[] candidates = new TreeAttribute[candidateCount];
        for (int i = 0; i < candidateCount; i++)
        {
            var candidateAttr = new TreeAttribute();
            _tempBlockPos.Set(targetHiveCandidates[i].Pos.X, targetHiveCandidates[i].Pos.Y, targetHiveCandidates[i].Pos.Z);
            candidateAttr.SetBlockPos("pos", _tempBlockPos);
            candidates[i] = candidateAttr;
        }

        return new TreeArrayAttribute(candidates);
    }

    /// <summary>
    /// targetHiveCandidates is not restored. It is rebuilt by the refresh listener or
    /// TryStartMigration, and until then the saved eligible count is displayed.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        OriginHivePos = tree.GetBlockPos("originPos");
        Population = tree.GetDouble("population", 0);
        plannedPopulation = tree.GetDouble("plannedPopulation", 0);
        SpawnDateTime = tree.GetDouble("spawnDateTime", 0);
        stateStartTotalHours = tree.GetDouble("stateStartTotalHours", 0);
        // Without the key, the current value (default 5) is kept.
        if(tree.HasAttribute("MigrationPhaseDurationHours"))
        {
            MigrationPhaseDurationHours = tree.GetDouble("MigrationPhaseDurationHours", 0);
        }

        buildingDurationHours = tree.GetDouble("buildingDurationHours", 0);
        hangingDurationHours = tree.GetDouble("hangingDurationHours", 0);
        SwarmState = (SwarmState)tree.GetInt("swarmState", (int)SwarmState.BuildingSwarm);
        migrationStartPopulation = tree.GetDouble("migrationStartPopulation", 0);
        transferredDuringMigration = tree.GetDouble("transferredDuringMigration", 0);
        retryDay = tree.GetInt("retryDay", 0);
        targetIsVanillaSkep = tree.GetBool("targetIsVanillaSkep", false);
        targetPopulatedSkepCode = tree.GetString("targetPopulatedSkepCode", null);
        eligibleTargetsAtLastSelection = tree.HasAttribute("eligibleTargetsAtLastSelection")
            ? tree.GetInt("eligibleTargetsAtLastSelection", 0)
            : null;
        targetPos = tree.GetBlockPos("targetPos");
    }

    /// <summary>
    /// Forwards to the mod system when it is present; otherwise the message is dropped.
    /// </summary>
    private void BroadcastUnloadDebug(string message)
    {
        Api.GetNorneRex()?.BroadcastUnloadDebug(message);
    }

}
