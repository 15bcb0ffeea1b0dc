/*
 * Gives a hive block entity a swarm of roaming bee particles. On the server, a 500 ms spawn tick
 * checks the target count, the cooldown, nearby plants, sun height, rain and a global cap. If they
 * allow it, the tick builds a flight path toward flowers and crops from the plant position
 * registry and broadcasts a BeeSpawnPacket. Clients rebuild the same particle from that packet; on
 * load they request catch-up packets, which are fast-forwarded by the elapsed game time. A 20 ms
 * particle tick steps bees on both sides, removes finished ones and keeps the mod system's
 * GlobalActiveBees counter in step with activeBees. Climate and wind are refreshed every 10 s, and
 * both ticks wait until they have been read once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using BeltaBex.Common;
using RoamingBees.Particles;
using RoamingBees.Particles.Catchup;
using RoamingBees.Utilities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RoamingBees.Behaviors;

public class BlockEntityBehaviorRoamingBees : BlockEntityBehavior, IBeeSpawnHandler, IBeeSpawnCatchup, IModEntity
{
    /// <summary>
    /// Minimum value TimeSinceLastSpawn must reach before TrySpawnNewBee can spawn. It also bounds
    /// the random starting value below, which staggers the first spawns of hives loaded together.
    /// </summary>
    private const float spawn_cooldown_seconds = 1.5f;

    private static readonly Random random = Random.Shared;

    /// <summary>
    /// Bees owned by this hive. Each Add or RemoveAt is paired with a change to
    /// modSystem.GlobalActiveBees, and Clear subtracts the whole count, so that counter stays
    /// consistent.
    /// </summary>
    private readonly List<InternalBeeParticle> activeBees = [];

    /// <summary>
    /// Refilled from the block entity's tree attributes on every particle tick.
    /// GetTargetBeeParticleCountFromBlockEntity and UpdatePlantInfo read from it, so their values
    /// can lag by up to one tick and are empty before the first tick.
    /// </summary>
    private readonly TreeAttribute entityAttributeSnapshot = [];
    /// <summary>
    /// Scratch tree that is cleared and refilled on each GetRadiusFromBlockEntity call.
    /// </summary>
    private readonly TreeAttribute _tempTreeAttribute = [];

    /// <summary>
    /// Keys under which the scan statistics travel from server to client through ToTreeAttributes
    /// and FromTreeAttributes.
    /// </summary>
    private const string flower_count_attribute = "roamingbees_flowerCount";
    private const string crop_count_attribute = "roamingbees_cropCount";
    private const string initial_scan_progress_attribute = "roamingbees_initialScanProgress";
    private const string rescan_progress_attribute = "roamingbees_rescanProgress";

    private Dictionary<string, Vector3> entrancePositions;
    private Dictionary<string, Vector3> frontDirections;
    private RoamingBeesModSystem modSystem;
    private IPlantPositionRegistry plantPositionRegistry;
    private string facingVariantKey = "side";
    private float rainfall;
    private float temperature;
    private bool initialized;
    private ClimateCondition climate;
    private Vec3d windVec;
    /// <summary>
    /// Radius last handed to the plant registry. UpdateRadius compares against it, so the hive is
    /// re-registered only when the radius changes.
    /// </summary>
    private int? registeredRadius;

    private readonly Stopwatch plantInfoStopwatch = new Stopwatch();
    private readonly Stopwatch particleStopwatch = new Stopwatch();
    private readonly Stopwatch serverSpawnStopwatch = new Stopwatch();
    private readonly Stopwatch handleSpawnStopwatch = new Stopwatch();

    /// <summary>
    /// Counts ticks that went over the 0.1 s time budget. Each slow tick adds one, and
    /// DecreaseStopwatchCounts takes one away per minute. The particle count also makes Update skip
    /// ten of the newest bees per unit.
    /// </summary>
    private int onParticleTickStopwatchTriggerCount;
    private int spawnStopwatchTriggerCount;

    private readonly List<StructVec3i> flowerPositions = [];
    private readonly List<StructVec3i> cropPositions = [];

    private readonly List<Vector3> relativePlantPositions = [];

    public const string TARGET_BEE_PARTICLE_COUNT_ATTRIBUTE = "roamingbees_targetBeeParticleCount";

    public const string RADIUS_ATTRIBUTE = "roamingbees_radius";

    public const string NETWORK_CHANNEL_NAME = "bee particle spawns";

    /// <summary>
    /// Starts somewhere in [0, 1.5) seconds, so the first spawn can come sooner than a full
    /// cooldown.
    /// </summary>
    public float TimeSinceLastSpawn { get; private set; } = (float)(random.NextDouble() * spawn_cooldown_seconds);

    public BlockEntityBehaviorRoamingBees(BlockEntity blockEntity) : base(blockEntity)
    {
    }

    public int ActiveBeesCount => activeBees.Count;

    public IEnumerable<BeeSpawnPacket> ActiveBeesPackets => activeBees.Select(x => x.SpawnPacket);

    public int TargetParticleCount { get; private set; }

    /// <summary>
    /// Recomputed on every access by serializing the whole block entity.
    /// </summary>
    public int ScanRadius => GetRadiusFromBlockEntity();

    public int FlowerCount { get; private set; }

    public int CropCount { get; private set; }

    public float InitialScanProgress { get; private set; }
    
    public float RescanProgress { get; private set; }

    public Mod Mod { get; private set; }

    /// <summary>
    /// The initialized flag makes repeated calls no-ops, so registrations and tick listeners are
    /// set up only once.
    /// </summary>
    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        if (initialized)
        {
            return;
        }

        base.Initialize(api, properties);

        initialized = true;

        facingVariantKey = properties["facingVariantKey"].AsString("side");
        entrancePositions = properties["entrancePositions"].ParseVector3Map();
        frontDirections = properties["frontDirections"].ParseVector3Map();

        modSystem = api.ModLoader.GetModSystem<RoamingBeesModSystem>();
        Mod = modSystem?.Mod;

        // Registers with the distributor so that incoming spawn packets for this position reach
        // HandleBeeParticleSpawn.
        modSystem?.BeeSpawnPacketDistributor?.Register(Blockentity.Pos, this);

        // Asks the server for this hive's current bees. The null-conditional skips the request
        // wherever ClientChannel is unset.
        modSystem?.ClientChannel?.SendPacket(new BeeCatchupRequestPacket()
        {
            HivePosition = Pos
        });

        if ((modSystem?.Mod.Info.Version.Contains("dev") ?? false) && modSystem?.ClientChannel != null)
        {
            modSystem?.Mod.Logger.Event($"{nameof(BlockEntityBehaviorRoamingBees)} sent {nameof(BeeCatchupRequestPacket)} Pos: {Pos}");
        }

        // Registers with the radius from the block entity. UpdateRadius later keeps this
        // registration in step with that radius.
        plantPositionRegistry = api.GetPlantPositionRegistry();
        var initialRadius = GetRadiusFromBlockEntity();
        plantPositionRegistry?.RegisterBeehive(Blockentity.Pos, initialRadius);
        registeredRadius = initialRadius;

        // 20 ms gives about 50 particle steps per second.
        const int particleTickIntervalMs = 20;
        Blockentity.RegisterGameTickListener(OnParticleTick, particleTickIntervalMs);
        Blockentity.RegisterGameTickListener(UpdateClimateInfo, 10000);
        Blockentity.RegisterGameTickListener(DecreaseStopwatchCounts, 60000);

        // Only the server spawns bees and queries plants. Clients get their bees solely from
        // packets.
        if (api.Side.IsServer())
        {
            const int spawnTickIntervalMs = 500; // This helps determine the minimum time between spawning new ones

            Blockentity.RegisterGameTickListener(OnSpawnTick, spawnTickIntervalMs);
            Blockentity.RegisterGameTickListener(OnUpdatePlantInfoTick, 5000);
        }
    }

    /// <summary>
    /// Logs a warning while either counter is above 10, then decays it by one, never below zero.
    /// For example, after 12 slow ticks it takes 12 minutes without slow ticks to get back to zero.
    /// </summary>
    private void DecreaseStopwatchCounts(float dt)
    {
        if (spawnStopwatchTriggerCount > 10)
        {
            modSystem?.Mod.Logger.Warning($"{nameof(spawnStopwatchTriggerCount)} is {spawnStopwatchTriggerCount}");
        }
        
        spawnStopwatchTriggerCount = Math.Max(0, spawnStopwatchTriggerCount - 1);
        
        if (onParticleTickStopwatchTriggerCount > 10)
        {
            modSystem?.Mod.Logger.Warning($"{nameof(onParticleTickStopwatchTriggerCount)} is {onParticleTickStopwatchTriggerCount}");
        }

        onParticleTickStopwatchTriggerCount = Math.Max(0, onParticleTickStopwatchTriggerCount - 1);
    }

    private void UpdateClimateInfo(float dt)
    {
        windVec = Api.World.BlockAccessor.GetWindSpeedAt(Blockentity.Pos);
        climate =
            Api.World.BlockAccessor.GetClimateAt(Blockentity.Pos, EnumGetClimateMode.NowValues);
    }

    /// <summary>
    /// The default comes from the behavior's JSON properties (10 if absent). A radius attribute in
    /// the block entity's own tree overrides it.
    /// </summary>
    private int GetRadiusFromBlockEntity()
    {
        // Read from block entity 
        var radius = properties[RADIUS_ATTRIBUTE].AsInt(10);
        _tempTreeAttribute.Clear();
        Blockentity.ToTreeAttributes(_tempTreeAttribute);
        radius = _tempTreeAttribute.GetAsInt(RADIUS_ATTRIBUTE, radius);

        return radius;
    }

    /// <summary>
    /// Same layering as the radius, but it reads the per-tick snapshot instead of serializing
    /// again.
    /// </summary>
    private int GetTargetBeeParticleCountFromBlockEntity()
    {
        // Read from block entity 
        var count = properties[TARGET_BEE_PARTICLE_COUNT_ATTRIBUTE].AsInt(10);
        count = entityAttributeSnapshot.GetInt(TARGET_BEE_PARTICLE_COUNT_ATTRIBUTE, count);

        return count;
    }

    /// <summary>
    /// Clear runs before the base call so the global count and registrations are released whether
    /// the block is removed or unloaded.
    /// </summary>
    public override void OnBlockRemoved()
    {
        Clear();

        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        Clear();

        base.OnBlockUnloaded();
    }

    /// <summary>
    /// Publishes the server's scan results so that clients can show them.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        tree.SetInt(flower_count_attribute, FlowerCount);
        tree.SetInt(crop_count_attribute, CropCount);
        tree.SetFloat(initial_scan_progress_attribute, InitialScanProgress);
        tree.SetFloat(rescan_progress_attribute, RescanProgress);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        // The server keeps the values computed by UpdatePlantInfo, and nothing is applied before
        // Initialize has set Api.
        if (Api is null || Api.Side == EnumAppSide.Server)
        {
            return;
        }

        FlowerCount = tree.GetInt(flower_count_attribute, 0);
        CropCount = tree.GetInt(crop_count_attribute, 0);
        InitialScanProgress = tree.GetFloat(initial_scan_progress_attribute, 0f);
        RescanProgress = tree.GetFloat(rescan_progress_attribute, 0f);
    }

    /// <summary>
    /// Rejects packets for other hives and packets with null or empty paths before creating
    /// anything. Catch-up packets older than 240 s are dropped; otherwise the new bee is
    /// fast-forwarded to where it should be by now.
    /// </summary>
    public void HandleBeeParticleSpawn(BeeSpawnPacket packet, bool catchup = false)
    {
        handleSpawnStopwatch.Restart();

        if (Blockentity.Pos != packet.HivePosition)
        {
            return;
        }

        if (packet.Path is null)
        {
            modSystem?.Mod.Logger.Warning($"Received packet with {nameof(packet.Path)} == null");
            return;
        }

        if (packet.Path.Length == 0)
        {
            modSystem?.Mod.Logger.Warning($"Received packet with {nameof(packet.Path)}.Length == 0");
            return;
        }

        if (catchup)
        {
            // Math.Abs lets clock differences in either direction count as age.
            var elapsed = Math.Abs(Api.World.Calendar.ElapsedSeconds - packet.TimeElapsedSeconds);

            if (elapsed > 240)
            {
                Mod?.Logger.Notification($"BlockEntityBehaviorBeeSwarm {nameof(HandleBeeParticleSpawn)} totalDelta: {elapsed}s, discarding");
                return;
            }
        }

        // The server's facing wins, so the client bee leaves from the same entrance as the server
        // bee. The local GetFacing can pick a random entrance.
        var facing = packet.Facing ?? GetFacing();
        var entrancePosition = GetEntrancePosition(facing);
        var bee = new InternalBeeParticle(entrancePosition, GetFrontDirection(facing),
            packet.Path.Select(x => x.ToPoint()).ToArray(), BeeRole.Forager, entrancePosition, packet);

        // Client-side bees count in the client's GlobalActiveBees too, as despawns in Update
        // decrement it on both sides.
        activeBees.Add(bee);
        if (modSystem != null) modSystem.GlobalActiveBees++;

        if (catchup)
        {
            var elapsed = Math.Abs(Api.World.Calendar.ElapsedSeconds - packet.TimeElapsedSeconds);

            if (modSystem?.Mod.Info.Version.Contains("dev") ?? false)
            {
                modSystem.Mod.Logger.Notification($"HandleBeeParticleSpawn catchup totalDelta: {elapsed}s");
            }

            // Replays the elapsed time in 0.1 s steps with a wind magnitude of 0.1. For example, 3
            // s elapsed gives about 30 steps.
            for (var i = 0; i < elapsed / 0.1f; i++)
            {
                bee.Step(0.1f, 0.1f);
            }
        }

        handleSpawnStopwatch.StopAndLogTime(this, 0.05, sourceMethodName: nameof(HandleBeeParticleSpawn));
    }

    /// <summary>
    /// Does nothing when modSystem is null. Otherwise it removes this hive's bees from the global
    /// count before emptying the list, and unregisters from both the distributor and the plant
    /// registry.
    /// </summary>
    public void Clear()
    {
        if (modSystem == null)
        {
            return;
        }

        modSystem.GlobalActiveBees -= activeBees.Count;
        modSystem.BeeSpawnPacketDistributor?.Unregister(Blockentity.Pos);
        plantPositionRegistry?.UnregisterBeehive(Blockentity.Pos);
        activeBees.Clear();
    }

    /// <summary>
    /// Runs every 5 s on the server. It refreshes the plant targets first, then re-registers the
    /// radius if it changed.
    /// </summary>
    private void OnUpdatePlantInfoTick(float dt)
    {
        if (!ShouldTick())
        {
            return;
        }

        plantInfoStopwatch.Restart();

        UpdatePlantInfo();
        UpdateRadius();

        var label = $"global bees: {modSystem?.GlobalActiveBees}, " +
                    $"registered hives: {modSystem?.BeeSpawnPacketDistributor?.SpawnHandlersCount}, " +
                    $"radius: {Config.Instance.BeeRoamingRadius}";

        plantInfoStopwatch.StopAndLogTime(this, 0.1, label: label, sourceMethodName: nameof(OnUpdatePlantInfoTick));
    }

    /// <summary>
    /// A failing registry update is only logged. registeredRadius is still updated, so the update
    /// is not retried until the radius changes again.
    /// </summary>
    private void UpdateRadius()
    {
        var radius = GetRadiusFromBlockEntity();

        if (registeredRadius == radius)
        {
            return;
        }

        var registry = Api.GetPlantPositionRegistry();

        try
        {
            registry?.UpdateBeehiveRadius(Pos, radius);
        }
        catch (Exception e)
        {
            Mod?.Logger.Warning($"Couldn't update radius");
            Mod?.Logger.Warning(e);
        }

        registeredRadius = radius;
    }

    /// <summary>
    /// Vanilla skeps depend on a config switch. Langstroth stacks from the fromgoldencombs domain
    /// need their switch plus a base in the display inventory. Ceramic brood pots need their
    /// switch. Every other block always ticks.
    /// </summary>
    private bool ShouldTick()
    {
        if (Block is BlockSkep && !Config.Instance.EnableOnVanillaSkeps)
        {
            return false;
        }

        var isFgcBlock = Block?.Code?.Domain == "fromgoldencombs";
        var blockPath = Block?.Code?.Path ?? string.Empty;
        var isLangstroth = isFgcBlock && blockPath.Contains("langstrothstack", StringComparison.OrdinalIgnoreCase);
        var isCeramic = isFgcBlock && blockPath.Contains("ceramicbroodpot", StringComparison.OrdinalIgnoreCase);

        if (isLangstroth)
        {
            if (!Config.Instance.EnableOnFgcLangstroth)
            {
                return false;
            }

            if (!HasRequiredLangstrothBase())
            {
                return false;
            }
        }

        if (isCeramic && !Config.Instance.EnableOnFgcCeramic)
        {
            return false;
        }

        return true;
    }

    private void OnParticleTick(float dt)
    {
        if (!ShouldTick())
        {
            return;
        }

        var isFgcBlock = Block?.Code?.Domain == "fromgoldencombs";
        var blockPath = Block?.Code?.Path ?? string.Empty;
        var isLangstroth = isFgcBlock && blockPath.Contains("langstrothstack", StringComparison.OrdinalIgnoreCase);
        var isCeramic = isFgcBlock && blockPath.Contains("ceramicbroodpot", StringComparison.OrdinalIgnoreCase);

        particleStopwatch.Restart();

        // Refreshes the snapshot that the target count and UpdatePlantInfo read.
        entityAttributeSnapshot.Clear();
        Blockentity.ToTreeAttributes(entityAttributeSnapshot);

        var targetCount = GetTargetBeeParticleCountFromBlockEntity();

        TargetParticleCount = Math.Max(0, targetCount);

        // A block entity target of zero or less ends the tick before the config overrides and
        // before Update. Existing bees then neither move nor despawn, and TargetParticleCount
        // stays 0, so no new bees spawn.
        if (TargetParticleCount <= 0)
        {
            return;
        }

        // Known hive types take their bee count from config. This replaces any positive value read
        // from the block entity.
        if (Block is BlockSkep)
        {
            TargetParticleCount = Config.Instance.RoamingBeesPerVanillaSkep;
        }

        if (isLangstroth)
        {
            TargetParticleCount = Config.Instance.RoamingBeesPerFgcLangstroth;
        }

        if (isCeramic)
        {
            TargetParticleCount = Config.Instance.RoamingBeesPerFgcCeramic;
        }

        Update(dt);

        // A tick over 0.1 s raises the counter, which makes later updates skip more bees.
        if (particleStopwatch.StopAndLogTime(this, 0.1, label: $"global bees: {modSystem?.GlobalActiveBees}, " +
                                                               $"registered hives: {modSystem?.BeeSpawnPacketDistributor?.SpawnHandlersCount}",
                sourceMethodName: nameof(OnParticleTick)))
        {
            onParticleTickStopwatchTriggerCount++;
        }
    }

    private void Update(float dt)
    {
        // A gap of more than 10 s is ignored entirely. Smaller gaps are capped at 0.5 s below so
        // that bees cannot jump.
        if (dt > 10)
        {
            return; // Probably halted
        }

        // The climate is unset until UpdateClimateInfo has run once.
        if (climate is null || windVec is null)
        {
            return;
        }

        // Clamp dt
        dt = Math.Min(0.5f, dt);

        // Wind strength is capped at 1 before being passed to Step.
        var cappedWindMagnitude = (float)Math.Min(windVec.Length(), 1);
        rainfall = climate?.Rainfall ?? 0;
        temperature = climate?.Temperature ?? 20;

        // Runs backwards so that RemoveAt does not shift bees not yet visited. The start is
        // lowered by 10 per slow-tick count. For example, with 25 bees and a count of 1 it starts
        // at 14, and bees 15 to 24 are neither stepped nor despawned this tick.
        for (var i = activeBees.Count - 1 - onParticleTickStopwatchTriggerCount * 10; i >= 0; i--)
        {
            InternalBeeParticle bee = activeBees[i];

            // Both sides step with the same inputs. Only the client also draws a visual particle,
            // and only when ReceiveParticles is enabled.
            if (Api.Side == EnumAppSide.Client)
            {
                bee.Step(dt, cappedWindMagnitude);

                if (Config.Instance.ReceiveParticles && Api.World is IClientWorldAccessor clientWorld)
                {
                    BeeVisualParticleRenderer.Spawn(clientWorld, Blockentity.Pos, bee);
                }
            }

            if (Api.Side == EnumAppSide.Server)
            {
                bee.Step(dt, cappedWindMagnitude);
            }

            // Bees are despawned only when modSystem is set, so the global counter is always
            // adjusted alongside.
            if (bee.ShouldBeDespawned && modSystem != null)
            {
                activeBees.RemoveAt(i);
                modSystem.GlobalActiveBees--;
            }
        }

        // Advanced by the clamped dt on both sides, but only the server's TrySpawnNewBee reads it.
        TimeSinceLastSpawn += dt;
    }

    /// <summary>
    /// Server only, every 500 ms. It uses the TargetParticleCount last set by the particle tick.
    /// </summary>
    private void OnSpawnTick(float dt)
    {
        if (!ShouldTick())
        {
            return;
        }

        if (climate is null || windVec is null)
        {
            return;
        }

        serverSpawnStopwatch.Restart();
        TrySpawnNewBee(TargetParticleCount);

        if (serverSpawnStopwatch.StopAndLogTime(this, 0.1, sourceMethodName: nameof(OnSpawnTick)))
        {
            spawnStopwatchTriggerCount++;
        }
    }

    /// <summary>
    /// The cheap checks (count, cooldown, plants) run first, then sun, rain and the global cap. At
    /// most one bee spawns per call.
    /// </summary>
    private void TrySpawnNewBee(int targetParticleCount)
    {
        // Check against target amount
        if (activeBees.Count >= targetParticleCount)
        {
            return;
        }

        // Check against cooldown
        if (TimeSinceLastSpawn < spawn_cooldown_seconds)
        {
            return;
        }

        // Check plants
        if (relativePlantPositions.Count == 0)
        {
            return;
        }

        // Check sun
        var config = Config.Instance;
        var sunPosition = Api.World.Calendar.GetSunPosition(new Vec3d(Blockentity.Pos.X, Blockentity.Pos.Y, Blockentity.Pos.Z),
            Api.World.Calendar.TotalDays);
        // Converts the vertical part of the sun direction into degrees of altitude. For example, y
        // = 0.5 gives 30 degrees.
        var sunAltitude = MathF.Asin(sunPosition.Y) * 180 / MathF.PI;

        if (sunAltitude <= config.SunAltitudeMinDegrees)
        {
            return;
        }

        // Check rain
        if (rainfall >= config.RainfallSpawnStopThreshold)
        {
            return; // Don't spawn new bee particles
        }

        // Check global cap
        var maxGlobalParticleCount = config.MaxGlobalRoamingBees;

        // Also stops when no server channel exists, because the spawn could not be broadcast.
        if (modSystem?.ServerChannel == null || modSystem.GlobalActiveBees >= maxGlobalParticleCount)
        {
            return;
        }

        // Equals 1 at the minimum altitude and falls to 0 at minimum plus range. For example, with
        // a minimum of 5 and a range of 30, an altitude of 20 gives 1 - 15/30 = 0.5.
        var sunFactor = 1 - Math.Clamp((sunAltitude - config.SunAltitudeMinDegrees) / config.SunAltitudeRangeDegrees, 0.0f, 1.0f);
        var sunlightFactor = sunFactor * config.MaxSunAltitudeCooldownPenalty;
        // Grows linearly with rainfall up to the full penalty at the stop threshold.
        var rainFactor = rainfall / config.RainfallSpawnStopThreshold * config.MaxRainfallCooldownPenalty;
        var cooldownFactor = rainFactor + sunlightFactor;
        var temperatureRange = config.MaxTemperatureParticleSpawn - config.MinTemperatureParticleSpawn;
        // Equals 1 at or below the minimum temperature and 0 at or above the maximum.
        var temperatureFactor =
            Math.Clamp((config.MaxTemperatureParticleSpawn - temperature) / temperatureRange, 0.0f, 1.0f);

        // The spawn is skipped only when all three draws exceed their factors, so at least 30% of
        // the calls that reach this point proceed. A skip sets a negative timer. For example, a
        // cooldownFactor of 4 with both draws at 0.5 gives -(2 + 1) = -3, so 4.5 s must pass
        // before the next try.
        if (random.NextDouble() > temperatureFactor && random.NextDouble() > sunFactor &&
            random.NextDouble() > 0.3f)
        {
            var time = random.NextDouble() * 2;

            TimeSinceLastSpawn = (float)(-(random.NextDouble() * cooldownFactor + time));
            return;
        }

        var facing = GetFacing();
        var entrancePosition = GetEntrancePosition(facing);

        var directionOfFace = GetFrontDirection(facing);

        var path = BeePathGeneration.GeneratePath(Api.World.BlockAccessor, Blockentity.Pos, entrancePosition,
            directionOfFace, relativePlantPositions);

        // A missing path leaves the timer unchanged, so the next spawn tick tries again.
        if (path == null || path.Length == 0)
        {
            return;
        }

        // TimeElapsedSeconds lets clients that request catch-up later compute how far to advance
        // this bee.
        var spawnPacket = new BeeSpawnPacket
        {
            HivePosition = Blockentity.Pos,
            Path = path.Select(x => BeePlannedPathPointContract.FromPoint(x)).ToArray(),
            Facing = facing,
            Role = BeeRole.Forager,
            TimeElapsedSeconds = Api.World.Calendar.ElapsedSeconds,
            EntrancePosition = entrancePosition,
            DespawnPosition = entrancePosition
        };

        // The server keeps its own particle, built from the same path, so that its count and
        // despawns follow the bee's flight.
        activeBees.Add(new InternalBeeParticle(entrancePosition, directionOfFace, path, BeeRole.Forager, entrancePosition, spawnPacket));
        modSystem.GlobalActiveBees++;
        
        TimeSinceLastSpawn = 0f; // reset timer
        modSystem.ServerChannel.BroadcastPacket(spawnPacket);
    }

    /// <summary>
    /// True only when the block entity is a display and one of its slots holds a block whose path
    /// contains "langstrothbase".
    /// </summary>
    private bool HasRequiredLangstrothBase()
    {
        if (Blockentity is not BlockEntityDisplay display)
        {
            return false;
        }

        return display.Inventory.Any(x => x.Itemstack?.Block?.Code?.Path?.Contains("langstrothbase", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    public Vector3 GetEntrancePosition() => GetEntrancePosition(GetFacing());

    public Vector3 GetFrontDirection() => GetFrontDirection(GetFacing());
    
    /// <summary>
    /// Lookup order is the exact facing, then the "*" entry, then built-in offsets for the four
    /// cardinal facings. An unknown facing gets the north value.
    /// </summary>
    private Vector3 GetEntrancePosition(string facing)
    {
        if (entrancePositions != null)
        {
            if (entrancePositions.TryGetValue(facing, out var pos))
            {
                return pos;
            }

            if (entrancePositions.TryGetValue("*", out var wildPos))
            {
                return wildPos;
            }
        }

        // fallback
        return facing switch
        {
            "north" => new Vector3(0.5f, 0.2f, 0.9f),
            "east" => new Vector3(0.1f, 0.2f, 0.5f),
            "south" => new Vector3(0.5f, 0.2f, 0.1f),
            "west" => new Vector3(0.9f, 0.2f, 0.5f),
            _ => new Vector3(0.5f, 0.2f, 0.9f)
        };
    }

    /// <summary>
    /// The plant list is emptied first, so any early return below leaves no targets and blocks
    /// spawning.
    /// </summary>
    private void UpdatePlantInfo()
    {
        // Clear all plantpositions
        relativePlantPositions.Clear();

        // The config radius takes priority. The snapshot radius, default 10, is used only when the
        // config value is zero or less.
        var radius = Config.Instance.BeeRoamingRadius;

        if (radius <= 0)
        {
            radius = entityAttributeSnapshot.GetInt(RADIUS_ATTRIBUTE, 10);

            if (radius <= 0)
            {
                return;
            }
        }

        var registry = Api.GetPlantPositionRegistry();

        if (registry == null)
        {
            return;
        }

        var (initialPercent, rePercent) = registry.GetPlantsNearPosition(
            Blockentity.Pos,
            radius,
            flowerPositions,
            cropPositions);

        FlowerCount = flowerPositions.Count;
        CropCount = cropPositions.Count;
        InitialScanProgress = initialPercent;
        RescanProgress = rePercent;

        // Turns absolute block coordinates into offsets from the hive block origin that point at
        // block centers. For example, a flower at (105,64,98) with the hive at (100,63,100) gives
        // (5.5,1.5,-1.5).
        foreach (var flowerPosition in flowerPositions)
        {
            var relativeX = flowerPosition.X - Blockentity.Pos.X + 0.5f;
            var relativeY = flowerPosition.Y - Blockentity.Pos.Y + 0.5f;
            var relativeZ = flowerPosition.Z - Blockentity.Pos.Z + 0.5f;
            relativePlantPositions.Add(new Vector3(relativeX, relativeY, relativeZ));
        }

        foreach (var cropPosition in cropPositions)
        {
            var relativeX = cropPosition.X - Blockentity.Pos.X + 0.5f;
            var relativeY = cropPosition.Y - Blockentity.Pos.Y + 0.5f;
            var relativeZ = cropPosition.Z - Blockentity.Pos.Z + 0.5f;
            relativePlantPositions.Add(new Vector3(relativeX, relativeY, relativeZ));
        }
    }

    /// <summary>
    /// Same lookup order as GetEntrancePosition, with unit vectors as the fallback. Unknown facings
    /// get the north vector.
    /// </summary>
    private Vector3 GetFrontDirection(string facing)
    {
        if (frontDirections != null)
        {
            if (frontDirections.TryGetValue(facing, out var vec))
            {
                return vec;
            }

            if (frontDirections.TryGetValue("*", out var wildVec))
            {
                return wildVec;
            }
        }

        // Fallback to direction string mapping
        return facing switch
        {
            "north" => new Vector3(0, 0, 1),
            "east" => new Vector3(-1, 0, 0),
            "south" => new Vector3(0, 0, -1),
            "west" => new Vector3(1, 0, 0),
            _ => new Vector3(0, 0, 1)
        };
    }

    /// <summary>
    /// Without a matching variant, a random non-wildcard entrance key is chosen. Separate calls,
    /// such as the public GetEntrancePosition and GetFrontDirection, can therefore get different
    /// facings.
    /// </summary>
    private string GetFacing()
    {
        // 1. From block variant
        if (!string.IsNullOrWhiteSpace(facingVariantKey))
        {
            var block = Blockentity.Block;

            if (block?.Variant?.ContainsKey(facingVariantKey) == true)
            {
                return block.Variant[facingVariantKey];
            }
        }

        // 2. Fallback from entrance config
        if (entrancePositions is { Count: > 0 })
        {
            var keys = entrancePositions.Keys.Where(k => k != "*").ToList();

            if (keys.Count > 0)
            {
                return keys[random.Next(keys.Count)];
            }
        }

        // 3. Final fallback
        return "north";
    }
}
