/*
 * Simulates, synchronizes and draws the bee particles that fly around a swarm block. Initialize
 * registers the behavior with the mod system's packet distributor, asks the server for bees to
 * catch up on, builds a hover surface map from the block's shape and starts a wind listener and a
 * fast tick listener. On the server each tick steps every bee, drops despawned ones and spawns
 * swarm and hover bees on their own cooldowns, broadcasting a spawn packet for each. On the
 * client, HandleBeeParticleSpawn turns received packets into bees, which each tick steps, pushes
 * out of the shape and renders. Swarm state, hive positions and phase durations are re-read from
 * the block entity's attributes every tick, and the mod system's global bee counter goes up with
 * server spawns and down with removals.
 */
using BeltaBex.Common;
using RoamingBees.Particles;
using RoamingBees.Particles.Catchup;
using RoamingBees.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RoamingBees.Behaviors;

public class BlockEntityBehaviorBeeSwarm : BlockEntityBehavior, IBeeSpawnHandler, IBeeSpawnCatchup, IModEntity
{
    /// <summary>
    /// Minimum seconds between swarm bee spawn attempts; also the upper bound of the random
    /// starting value of TimeSinceLastSpawn, so freshly loaded swarms start their cooldowns at
    /// different points.
    /// </summary>
    const float spawn_cooldown_seconds = 2f;
    /// <summary>
    /// Cooldown between hover bee spawns, and also the fixed step length used when a catch-up bee
    /// replays its missed time.
    /// </summary>
    const float hover_spawn_cooldown_seconds = 0.1f;

    /// <summary>
    /// Divides the server tick interval and sets how many sub-steps each bee gets per server tick;
    /// at 1 the server ticks every 20 ms with one full step.
    /// </summary>
    const int server_tick_frequency_decrease = 1;

    const bool swarm_collision_enabled = true;

    /// <summary>
    /// Shared by every instance for spawn timing, surface sampling and scout choices.
    /// </summary>
    static readonly Random random = new Random();

    RoamingBeesModSystem? modSystem;
    bool initialized;

    /// <summary>
    /// Random start in [0, 2) seconds.
    /// </summary>
    public float TimeSinceLastSpawn { get; private set; } = (float)(random.NextDouble() * spawn_cooldown_seconds);
    /// <summary>
    /// Starts at the full cooldown, so the first server tick already passes the hover spawn check.
    /// </summary>
    public float TimeSinceLastHoverSpawn { get; private set; } = hover_spawn_cooldown_seconds;

    BlockPos? originHivePos;
    BlockPos? targetHivePos;
    /// <summary>
    /// Twelve random points on one face of the shape's bounding box, in block-local units; rebuilt
    /// on every Initialize.
    /// </summary>
    Vec3f[] hoverSurfaceMap = Array.Empty<Vec3f>();
    /// <summary>
    /// Derived from hoverSurfaceMap; hover bees enter and leave here, and it is the default spawn
    /// and despawn point for the other roles.
    /// </summary>
    Vector3 hiddenAnchor;
    /// <summary>
    /// Calendar hour at which the current swarm state began, read from the block entity;
    /// GetPhaseProgress measures from it.
    /// </summary>
    double stateStartTotalHours;
    /// <summary>
    /// Reused every tick instead of allocating a new tree.
    /// </summary>
    readonly TreeAttribute swarmAttributeSnapshot = new();
    readonly List<InternalBeeParticle> activeBees = new();
    readonly List<BlockPos> candidateHivePositions = new();
    /// <summary>
    /// Shape element bounds clamped to 0..1; used for the hover bounds and for client-side
    /// collision.
    /// </summary>
    Cuboidf[] shapeElements = Array.Empty<Cuboidf>();
    string swarmSide = "north";
    /// <summary>
    /// These three durations are defaults that stay in effect only while the block entity's
    /// attributes lack the matching keys.
    /// </summary>
    double buildingDurationHours = 3;
    double hangingDurationHours = 5;
    double migrationPhaseDurationHours = 5.0;

    /// <summary>
    /// Refreshed every 10 s by UpdateWindSpeed; until then wind is a unit vector along X.
    /// </summary>
    Vec3d windVec = new Vec3d(1, 0, 0);
    readonly Stopwatch stopwatch = new Stopwatch();

    public int ActiveBeesCount => activeBees.Count;
    /// <summary>
    /// Each of these counts scans the whole bee list on every call.
    /// </summary>
    public int ActiveHoveringCount => activeBees.Count(b => b.Role == BeeRole.Hovering);
    public int ActiveTravelingCount => activeBees.Count(b => b.Role == BeeRole.Traveling);
    public int ActiveScoutingCount => activeBees.Count(b => b.Role == BeeRole.Scouting);
    public int TargetHoveringCount => ComputeHoverTarget(Config.Instance);
    public int TargetTravelingCount => ComputeTravelingTarget(Config.Instance);
    /// <summary>
    /// Scouts are wanted only while the swarm is hanging out.
    /// </summary>
    public int TargetScoutingCount => SwarmState == SwarmState.HangingOut ? Math.Max(0, Config.Instance.BeesPerSwarmTraveling) : 0;

    /// <summary>
    /// Yields the spawn packet each active bee was created from.
    /// </summary>
    public IEnumerable<BeeSpawnPacket> ActiveBeesPackets => activeBees.Select(x => x.SpawnPacket);

    public BlockEntityBehaviorBeeSwarm(BlockEntity blockEntity) : base(blockEntity)
    {
    }

    public SwarmState SwarmState { get; private set; }

    public Vintagestory.API.Common.Mod Mod { get; private set; }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        // A second call returns before base.Initialize, so registration, the catch-up request and
        // the tick listeners happen once per instance.
        if (initialized)
            return;

        base.Initialize(api, properties);

        initialized = true;

        // If the mod system is not found, Mod stays null and nothing is registered or sent.
        modSystem = api.ModLoader.GetModSystem<RoamingBees.RoamingBeesModSystem>();
        Mod = modSystem?.Mod;
        modSystem?.BeeSpawnPacketDistributor?.Register(Blockentity.Pos, this);

        // ask server if there are active bees available to catchup (if the server receives the packet)
        modSystem?.ClientChannel?.SendPacket(new BeeCatchupRequestPacket() { HivePosition = Pos });
        // The log line is written only for versions containing "dev" and only when a client
        // channel exists, that is when a request was actually sent.
        if ((modSystem?.Mod.Info.Version.Contains("dev") ?? false))
        {
            if (modSystem?.ClientChannel != null)
                modSystem?.Mod.Logger.Event($"{nameof(BlockEntityBehaviorBeeSwarm)} sent {nameof(BeeCatchupRequestPacket)} Pos: {Pos}");

        }
        // Side comes from the block's "side" variant; blocks without it are treated as facing
        // north.
        swarmSide = Blockentity.Block?.Variant?.ContainsKey("side") == true
            ? Blockentity.Block.Variant["side"]
            : "north";
        
        // Must run after swarmSide is set, because the sampled face depends on it.
        BuildHoverSurfaceMap();

        // needs to run roughly every 20ms server side so receiving player adjacent to a swarm can catch up enough to enjoy
        // ReceiveParticles = true (e.g. keeps Spawn effect active the same duration on both sides instead of giving server
        // 100ms more than client and higher probability of seeing swarm at all)
        int tickTime = 20;
        // With the divisor at 1 the server interval stays 20 ms.
        if (api.Side == EnumAppSide.Server)
        {
            tickTime /= server_tick_frequency_decrease;
        }

        // Wind changes slowly, so it is sampled every 10000 ms instead of every tick.
        Blockentity.RegisterGameTickListener(UpdateWindSpeed, 10000);
        Blockentity.RegisterGameTickListener(OnTick, tickTime);
    }

    private void UpdateWindSpeed(float dt)
    {
        windVec = Api.World.BlockAccessor.GetWindSpeedAt(Blockentity.Pos);
    }

    /// <summary>
    /// Merges all shape elements into one bounding box, then samples points on the face named by
    /// swarmSide. Example: with the fallback cuboid and side "north", every point has z = 0.75 and
    /// x, y random in [0.25, 0.75].
    /// </summary>
    void BuildHoverSurfaceMap()
    {
        shapeElements = ComputeShapeElements();

        // Start at extremes so the first element sets both corners; shapeElements is never empty
        // because ComputeShapeElements falls back to a cube.
        Vector3 minV = new(float.MaxValue);
        Vector3 maxV = new(float.MinValue);
        foreach (var element in shapeElements)
        {
            var start = element.Start.ToVector3();
            var end = element.End.ToVector3();
            minV = Vector3.Min(minV, start);
            maxV = Vector3.Max(maxV, end);
        }

        var map = new List<Vec3f>();
        int samples = 12;
        for (int s = 0; s < samples; s++)
        {
            float x, y, z;
            switch (swarmSide)
            {
                case "north":
                    x = minV.X + (float)random.NextDouble() * (maxV.X - minV.X);
                    y = minV.Y + (float)random.NextDouble() * (maxV.Y - minV.Y);
                    z = maxV.Z;
                    break;
                case "south":
                    x = minV.X + (float)random.NextDouble() * (maxV.X - minV.X);
                    y = minV.Y + (float)random.NextDouble() * (maxV.Y - minV.Y);
                    z = minV.Z;
                    break;
                case "east":
                    x = minV.X;
                    y = minV.Y + (float)random.NextDouble() * (maxV.Y - minV.Y);
                    z = minV.Z + (float)random.NextDouble() * (maxV.Z - minV.Z);
                    break;
                case "west":
                    x = maxV.X;
                    y = minV.Y + (float)random.NextDouble() * (maxV.Y - minV.Y);
                    z = minV.Z + (float)random.NextDouble() * (maxV.Z - minV.Z);
                    break;
                case "up":
                    x = minV.X + (float)random.NextDouble() * (maxV.X - minV.X);
                    y = minV.Y;
                    z = minV.Z + (float)random.NextDouble() * (maxV.Z - minV.Z);
                    break;
                // Any side other than the five named ones, including "down", samples the top
                // face.
                default:
                    x = minV.X + (float)random.NextDouble() * (maxV.X - minV.X);
                    y = maxV.Y;
                    z = minV.Z + (float)random.NextDouble() * (maxV.Z - minV.Z);
                    break;
            }
            map.Add(new Vec3f(x, y, z));
        }
        hoverSurfaceMap = map.ToArray();

        // The anchor depends on these samples, so it changes whenever the map is rebuilt.
        hiddenAnchor = SwarmBeePathGeneration.ComputeHiddenAnchor(hoverSurfaceMap, swarmSide);
    }

    /// <summary>
    /// Loads the block's shape JSON and returns its element bounds; any missing shape, missing
    /// asset, empty element list or empty result falls back to a centred half-block cube from 0.25
    /// to 0.75.
    /// </summary>
    Cuboidf[] ComputeShapeElements()
    {
        var block = Blockentity.Block;
        if (block?.Shape?.Base == null)
        {
            return new[] { new Cuboidf(0.25f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f) };
        }

        var shapeLoc = block.Shape.Base.Clone();
        // The shape path is turned into an asset path by adding the "shapes/" folder and the
        // ".json" extension.
        shapeLoc.Path = "shapes/" + shapeLoc.Path + ".json";
        var asset = Api.Assets.TryGet(shapeLoc);
        if (asset == null)
        {
            return new[] { new Cuboidf(0.25f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f) };
        }

        var shape = asset.ToObject<Shape>();
        if (shape?.Elements == null || shape.Elements.Length == 0)
        {
            return new[] { new Cuboidf(0.25f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f) };
        }

        // The block-level rotation is applied to every element's bounds, children included.
        var rotX = block.Shape.rotateX;
        var rotY = block.Shape.rotateY;
        var rotZ = block.Shape.rotateZ;
        var result = new List<Cuboidf>();
        CollectElementCuboids(shape.Elements, result, rotX, rotY, rotZ);
        if (result.Count <= 0)
        {
            return new[] { new Cuboidf(0.25f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f) };
        }

        return result.ToArray();
    }

    /// <summary>
    /// Walks the element tree depth first, adding one cuboid per element that has both From and To,
    /// then descending into its children.
    /// </summary>
    static void CollectElementCuboids(ShapeElement[] elements, List<Cuboidf> cuboids, float rotX, float rotY, float rotZ)
    {
        foreach (var element in elements)
        {
            if (element.From != null && element.To != null)
            {
                // Shape coordinates are in sixteenths of a block and may be given in either order;
                // From 12, To 4 becomes 0.25..0.75.
                float minX = MathF.Min((float)element.From[0], (float)element.To[0]) / 16f;
                float minY = MathF.Min((float)element.From[1], (float)element.To[1]) / 16f;
                float minZ = MathF.Min((float)element.From[2], (float)element.To[2]) / 16f;
                float maxX = MathF.Max((float)element.From[0], (float)element.To[0]) / 16f;
                float maxY = MathF.Max((float)element.From[1], (float)element.To[1]) / 16f;
                float maxZ = MathF.Max((float)element.From[2], (float)element.To[2]) / 16f;

                // Unrotated shapes skip the corner transform.
                if (rotX != 0 || rotY != 0 || rotZ != 0)
                {
                    RotateBounds(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, rotX, rotY, rotZ);
                }

                // Clamped so rotated or oversized elements stay inside the unit block.
                cuboids.Add(new Cuboidf(
                    Math.Clamp(minX, 0f, 1f),
                    Math.Clamp(minY, 0f, 1f),
                    Math.Clamp(minZ, 0f, 1f),
                    Math.Clamp(maxX, 0f, 1f),
                    Math.Clamp(maxY, 0f, 1f),
                    Math.Clamp(maxZ, 0f, 1f)
                ));
            }

            if (element.Children != null)
            {
                CollectElementCuboids(element.Children, cuboids, rotX, rotY, rotZ);
            }
        }
    }

    /// <summary>
    /// Rotates all eight corners around the block centre and takes their axis-aligned bounds.
    /// Example: a slab from x 0 to 0.5, spanning full Z, rotated 90° about Y ends up spanning full
    /// X and only half of Z.
    /// </summary>
    static void RotateBounds(ref float minX, ref float minY, ref float minZ, ref float maxX, ref float maxY, ref float maxZ, float rotXDeg, float rotYDeg, float rotZDeg)
    {
        Vector3[] corners = new Vector3[]
        {
            new Vector3(minX, minY, minZ), new Vector3(maxX, minY, minZ),
            new Vector3(minX, maxY, minZ), new Vector3(maxX, maxY, minZ),
            new Vector3(minX, minY, maxZ), new Vector3(maxX, minY, maxZ),
            new Vector3(minX, maxY, maxZ), new Vector3(maxX, maxY, maxZ)
        };

        Vector3 pivot = new Vector3(0.5f, 0.5f, 0.5f);
        // Angles are converted from degrees; yaw turns about Y, pitch about X and roll about Z.
        Matrix4x4 m = Matrix4x4.CreateFromYawPitchRoll(rotYDeg * MathF.PI / 180f, rotXDeg * MathF.PI / 180f, rotZDeg * MathF.PI / 180f);

        Vector3 rotatedMin = new Vector3(float.MaxValue);
        Vector3 rotatedMax = new Vector3(float.MinValue);
        foreach (var corner in corners)
        {
            var rotated = Vector3.Transform(corner - pivot, m) + pivot;
            rotatedMin = Vector3.Min(rotatedMin, rotated);
            rotatedMax = Vector3.Max(rotatedMax, rotated);
        }
        minX = rotatedMin.X; minY = rotatedMin.Y; minZ = rotatedMin.Z;
        maxX = rotatedMax.X; maxY = rotatedMax.Y; maxZ = rotatedMax.Z;
    }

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
    /// Removes this swarm's bees from the global counter in one step, unregisters from the
    /// distributor and empties the list; it does nothing when no mod system was found.
    /// </summary>
    public void Clear()
    {
        if (modSystem == null)
            return;

        modSystem.GlobalActiveBees -= activeBees.Count;
        modSystem.BeeSpawnPacketDistributor?.Unregister(Blockentity.Pos);
        activeBees.Clear();
    }

    /// <summary>
    /// Serializes the block entity into the snapshot and reads swarm data back; the state defaults
    /// to BuildingSwarm, and the durations and start hour keep their current values when their keys
    /// are absent.
    /// </summary>
    void ReadSwarmAttributesFromBlockEntity()
    {
        swarmAttributeSnapshot.Clear();
        Blockentity.ToTreeAttributes(swarmAttributeSnapshot);

        SwarmState = (SwarmState)swarmAttributeSnapshot.GetInt("roamingbees_swarm_state", (int)SwarmState.BuildingSwarm);
        originHivePos = swarmAttributeSnapshot.GetBlockPos("roamingbees_swarm_originHivePos");
        targetHivePos = swarmAttributeSnapshot.GetBlockPos("roamingbees_swarm_targetHivePos");
        stateStartTotalHours = swarmAttributeSnapshot.GetDouble("stateStartTotalHours", stateStartTotalHours);
        buildingDurationHours = swarmAttributeSnapshot.GetDouble("buildingDurationHours", buildingDurationHours);
        hangingDurationHours = swarmAttributeSnapshot.GetDouble("hangingDurationHours", hangingDurationHours);
        migrationPhaseDurationHours = swarmAttributeSnapshot.GetDouble("MigrationPhaseDurationHours", migrationPhaseDurationHours);

        // The candidate list is rebuilt on every read; if the attribute is missing or not a tree
        // array it stays empty.
        candidateHivePositions.Clear();
        var hives = swarmAttributeSnapshot["roamingbees_swarm_candidateHives"] as TreeArrayAttribute;
        if (hives == null)
            return;

        // Entries that are not trees or have no "pos" are skipped.
        foreach (var hiveTree in hives.value.OfType<ITreeAttribute>())
        {
            var pos = hiveTree?.GetBlockPos("pos");
            if (pos != null)
            {
                candidateHivePositions.Add(pos);
            }
        }
    }

    /// <summary>
    /// Creates a local bee from a spawn packet. Packets for another position and packets with an
    /// empty path are ignored; catch-up packets older than 240 s are discarded, and newer ones are
    /// fast-forwarded.
    /// </summary>
    public void HandleBeeParticleSpawn(BeeSpawnPacket packet, bool catchup = false)
    {
        if (Blockentity.Pos != packet.HivePosition)
        {
            return;
        }

        if (packet.Path == null || packet.Path.Length == 0)
        {
            return;
        }

        if (catchup)
        {
            // Absolute difference, so a packet time ahead of the local calendar is treated the
            // same as one behind it.
            long totalDelta = (long)Math.Abs(Api.World.Calendar.ElapsedSeconds - packet.TimeElapsedSeconds);
            if (totalDelta > 60 * 4)
            {
                Mod?.Logger.Notification($"{nameof(BlockEntityBehaviorBeeSwarm)} {nameof(HandleBeeParticleSpawn)} totalDelta: {totalDelta}s, discarding");
                return;
            }
        }
        stopwatch.Restart();

        var points = packet.Path.Select(x => x.ToPoint()).ToArray();

        var bee = new InternalBeeParticle(packet.EntrancePosition, GetFrontDirection(), points, packet.Role, packet.DespawnPosition, packet);

        if (packet.Role == BeeRole.Hovering)
        {
            // Hover bees face back toward the block, opposite to its front direction.
            bee.LookDirection = -GetFrontDirection();
        }
        activeBees.Add(bee);

        if (catchup)
        {
            long totalDelta = (long)Math.Abs(Api.World.Calendar.ElapsedSeconds - packet.TimeElapsedSeconds);

            if (modSystem?.Mod.Info.Version.Contains("dev") ?? false)
                modSystem.Mod.Logger.Notification($"{nameof(HandleBeeParticleSpawn)} totalDelta: {totalDelta}s");

            // The age is cut to whole seconds and replayed in 0.1 s steps; a 3.7 s old packet
            // gives a delta of 3 and so about 30 steps.
            for (int i = 0; i < totalDelta / hover_spawn_cooldown_seconds; i++)
                bee.Step(hover_spawn_cooldown_seconds, hover_spawn_cooldown_seconds);
        }

        stopwatch.StopAndLogTime(this, 0.05, null, nameof(HandleBeeParticleSpawn));
    }

    void OnTick(float dt)
    {
        stopwatch.Restart();

        Update(dt);

        stopwatch.StopAndLogTime(this, 0.05, null, nameof(OnTick));
    }


    /// <summary>
    /// Ticks with a gap above 10 s are skipped entirely, and shorter gaps are capped at 0.5 s so
    /// bees don't jump far in one step.
    /// </summary>
    void Update(float dt)
    {
        if (dt > 10f)
            return;

        dt = Math.Min(0.5f, dt);

        // Re-read every tick, so state, hive or duration changes made to the block entity take
        // effect immediately.
        ReadSwarmAttributesFromBlockEntity();

        // Wind strength passed to the bees is capped at 1.
        float windSpeed = (float)Math.Min(windVec.Length(), 1);

        // Iterates backward so RemoveAt doesn't shift unvisited bees.
        for (int i = activeBees.Count - 1; i >= 0; i--)
        {
            var bee = activeBees[i];

            if (Api.Side == EnumAppSide.Client)
            {
                HandleBeeClientSide(dt, windSpeed, bee);
            }

            if (Api.Side == EnumAppSide.Server)
            {

#pragma warning disable CS0162 // Unreachable code detected
                // With the divisor at 1 this is a single step of the full dt.
                for (int k = 0; k < server_tick_frequency_decrease; k++)
                    bee.Step(dt / server_tick_frequency_decrease, windSpeed);
#pragma warning restore CS0162 // Unreachable code detected
            }

            // Removal only happens with a mod system present, which keeps the global counter
            // matched to the list.
            if (bee.ShouldBeDespawned && modSystem != null)
            {
                activeBees.RemoveAt(i);
                modSystem.GlobalActiveBees -= 1;
            }
        }

        // Both timers advance on both sides, though only the server spawns; the client values can
        // be overwritten from attributes.
        TimeSinceLastSpawn += dt;
        TimeSinceLastHoverSpawn += dt;

        // Spawning is server-only; clients get their bees through broadcast packets.
        if (Api.Side == EnumAppSide.Server)
        {
            TrySpawnSwarmBee();
            TrySpawnHoverBee();
        }
    }

    /// <summary>
    /// Steps a bee, pushes it out of the first shape cuboid it is inside unless it is heading to a
    /// slowdown point, and renders it if particles are enabled.
    /// </summary>
    private void HandleBeeClientSide(float dt, float windSpeed, InternalBeeParticle bee)
    {
        bee.Step(dt, windSpeed);

        if (bee.Target == null || !bee.Target.Value.IsSlowdown)
        {
            var beePos = bee.Position;
            Vector3 swarmNormal;
            // Same side-to-normal mapping as GetFrontDirection; any unknown side shares the north
            // case.
            switch (swarmSide)
            {
                default:
                case "north": swarmNormal = new Vector3(0, 0, 1); break;
                case "south": swarmNormal = new Vector3(0, 0, -1); break;
                case "east": swarmNormal = new Vector3(-1, 0, 0); break;
                case "west": swarmNormal = new Vector3(1, 0, 0); break;
                case "up": swarmNormal = new Vector3(0, -1, 0); break;
                case "down": swarmNormal = new Vector3(0, 1, 0); break;
            }

            // Only the first containing cuboid is resolved per tick.
            foreach (var cuboid in shapeElements)
            {
                var cMin = cuboid.Start.ToVector3();
                var cMax = cuboid.End.ToVector3();

                if (beePos.X >= cMin.X && beePos.X <= cMax.X &&
                    beePos.Y >= cMin.Y && beePos.Y <= cMax.Y &&
                    beePos.Z >= cMin.Z && beePos.Z <= cMax.Z)
                {
                    bee.SolveCollision(cMin, cMax, swarmNormal);
                    break;
                }
            }
        }

        if (Config.Instance.ReceiveParticles)
        {
            if (Api.World is IClientWorldAccessor clientWorldAccessor)
            {
                BeeVisualParticleRenderer.Spawn(clientWorldAccessor, Blockentity.Pos, bee);
            }
        }
    }

    /// <summary>
    /// Spawns one swarm bee at most every 2 s when the global cap allows, then broadcasts its
    /// packet. An empty path still resets the cooldown, so failed attempts also wait 2 s.
    /// </summary>
    void TrySpawnSwarmBee()
    {
        if (TimeSinceLastSpawn < spawn_cooldown_seconds)
        {
            return;
        }

        if (modSystem?.ServerChannel == null)
        {
            return;
        }

        var cfg = Config.Instance;
        if (modSystem.GlobalActiveBees >= cfg.MaxGlobalRoamingBees)
        {
            return;
        }

        // Generate path point
        var (points, role, spawnPos, despawnPos) = GeneratePathForCurrentState();
        if (points == null || points.Length == 0)
        {
            TimeSinceLastSpawn = 0;
            return;
        }
        var packet = new BeeSpawnPacket
        {
            HivePosition = Blockentity.Pos,
            Path = points.Select(x => BeePlannedPathPointContract.FromPoint(x)).ToArray(),
            Facing = swarmSide,
            Role = role,
            EntrancePosition = spawnPos,
            DespawnPosition = despawnPos,
            TimeElapsedSeconds = Api.World.Calendar.ElapsedSeconds
        };
        // The server also simulates its own copy of each bee so it can despawn it and count it
        // against the caps.
        activeBees.Add(new InternalBeeParticle(spawnPos, GetFrontDirection(), points, role, despawnPos, packet));
        modSystem.GlobalActiveBees += 1;

        TimeSinceLastSpawn = 0;
        modSystem.ServerChannel.BroadcastPacket(packet);
    }

    /// <summary>
    /// Tops hover bees up toward the target at most one per 0.1 s. Unlike swarm spawns, failed
    /// checks leave the timer alone, so it retries on the next tick; hover bees start and end at
    /// the hidden anchor.
    /// </summary>
    void TrySpawnHoverBee()
    {
        if (TimeSinceLastHoverSpawn < hover_spawn_cooldown_seconds)
        {
            return;
        }

        if (modSystem?.ServerChannel == null)
        {
            return;
        }

        var cfg = Config.Instance;
        if (modSystem.GlobalActiveBees >= cfg.MaxGlobalRoamingBees)
        {
            return;
        }

        if (hoverSurfaceMap == null || hoverSurfaceMap.Length == 0)
        {
            return;
        }

        if (ActiveHoveringCount >= ComputeHoverTarget(cfg))
        {
            return;
        }

        var points = SwarmBeePathGeneration.GenerateHoverPath(
            Api.World.BlockAccessor,
            Blockentity.Pos,
            hoverSurfaceMap,
            hiddenAnchor,
            swarmSide
        );
        if (points == null || points.Length == 0)
        {
            return;
        }

        var packet = new BeeSpawnPacket
        {
            HivePosition = Blockentity.Pos,
            Path = points.Select(x => BeePlannedPathPointContract.FromPoint(x)).ToArray(),
            Facing = swarmSide,
            Role = BeeRole.Hovering,
            EntrancePosition = hiddenAnchor,
            DespawnPosition = hiddenAnchor,
            TimeElapsedSeconds = Api.World.Calendar.ElapsedSeconds
        };
        var bee = new InternalBeeParticle(hiddenAnchor, GetFrontDirection(), points, BeeRole.Hovering, hiddenAnchor, packet);
        bee.LookDirection = -GetFrontDirection();
        activeBees.Add(bee);
        modSystem.GlobalActiveBees += 1;

        TimeSinceLastHoverSpawn = 0;
        modSystem.ServerChannel.BroadcastPacket(packet);
    }

    /// <summary>
    /// Building ramps the hover target up and migrating ramps it down. Example with 20 max hover
    /// bees at progress 0.45: normalized 0.5 gives 10 in both phases; migrating at progress 0.9 or
    /// more gives 0.
    /// </summary>
    int ComputeHoverTarget(Config cfg)
    {
        var maxHover = Math.Max(0, cfg.BeesPerSwarmHovering);
        return SwarmState switch
        {
            SwarmState.BuildingSwarm => ComputePhaseScaledTarget(maxHover, GetPhaseProgress(buildingDurationHours), invert: false),
            SwarmState.HangingOut => maxHover,
            SwarmState.MigratingToNewHive => ComputePhaseScaledTarget(maxHover, GetPhaseProgress(migrationPhaseDurationHours), invert: true),
            _ => maxHover
        };
    }

    /// <summary>
    /// Traveling bees stop being wanted once migration is 90% through; every other state uses the
    /// configured maximum.
    /// </summary>
    int ComputeTravelingTarget(Config cfg)
    {
        var maxTraveling = Math.Max(0, cfg.BeesPerSwarmTraveling);
        if (SwarmState == SwarmState.MigratingToNewHive)
        {
            return GetPhaseProgress(migrationPhaseDurationHours) >= 0.9 ? 0 : maxTraveling;
        }
        return maxTraveling;
    }

    /// <summary>
    /// Fraction of the phase elapsed, clamped to 0..1. Example: start 100 h, now 101.5 h, duration
    /// 3 h gives 0.5. Without a calendar, or with a near-zero duration, the phase counts as
    /// finished.
    /// </summary>
    double GetPhaseProgress(double durationHours)
    {
        if (Api?.World?.Calendar == null || durationHours <= 0.0001)
            return 1.0;

        return Math.Clamp((Api.World.Calendar.TotalHours - stateStartTotalHours) / durationHours, 0, 1);
    }

    static int ComputePhaseScaledTarget(int maxTarget, double progress, bool invert)
    {
        double normalized = Math.Clamp(progress / 0.9, 0, 1); // Scale down by ten percent. Just to see all states for testing purpose
        double ratio = invert ? (1.0 - normalized) : normalized;
        // Halves round up: 5 max at ratio 0.5 gives 2.5, rounded to 3.
        return (int)Math.Round(maxTarget * ratio, MidpointRounding.AwayFromZero);
    }

    (BeePlannedPathPoint[]? points, BeeRole role, Vector3 spawnPos, Vector3 despawnPos) GeneratePathForCurrentState()
    {
        // Without surface samples there is no meaningful anchor, so no swarm bee is spawned.
        if (hoverSurfaceMap == null || hoverSurfaceMap.Length == 0)
        {
            return (null, BeeRole.Hovering, hiddenAnchor, hiddenAnchor);
        }

        var cfg = Config.Instance;
        var blockAccessor = Api.World.BlockAccessor;
        // Building sends traveling bees from the origin hive to the anchor, hanging out sends
        // scouts from the anchor, and migrating sends traveling bees from the anchor to the target
        // hive entrance, where they despawn.
        switch (SwarmState)
        {
            case SwarmState.BuildingSwarm:
                    var buildPath = GenerateBuildingSwarmPath(blockAccessor, cfg);
                    // The bee appears at the first path point so it doesn't jump at spawn.
                    var buildSpawn = buildPath != null && buildPath.Length > 0 ? buildPath[0].Position : hiddenAnchor;
                    return (buildPath, BeeRole.Traveling, buildSpawn, hiddenAnchor);
            case SwarmState.HangingOut:
                return (GenerateHangingOutPath(blockAccessor, cfg), BeeRole.Scouting, hiddenAnchor, hiddenAnchor);
            case SwarmState.MigratingToNewHive:
                {
                    var (path, despawn) = GenerateMigrationStatePath(blockAccessor, cfg);
                    return (path, BeeRole.Traveling, hiddenAnchor, despawn);
                }
            // Unknown states spawn nothing.
            default:
                return (null, BeeRole.Hovering, hiddenAnchor, hiddenAnchor);
        }
    }

    BeePlannedPathPoint[]? GenerateBuildingSwarmPath(IBlockAccessor blockAccessor, Config cfg)
    {
        var maxTraveling = ComputeTravelingTarget(cfg);
        // Needs a known origin hive and room under the traveling target.
        if (originHivePos == null || maxTraveling <= 0 || ActiveTravelingCount >= maxTraveling)
            return null;

        var originBeh = GetRoamingBehavior(originHivePos);
        if (originBeh == null)
            return null;

        // Hive positions are turned into coordinates relative to this block: a hive at (10, 64, 5)
        // seen from a swarm at (8, 64, 5) is offset (2, 0, 0), plus the value from
        // GetEntrancePosition.
        Vector3 originEntrance = ToSwarmRelative(originHivePos) + originBeh.GetEntrancePosition();
        Vector3 originFacing = originBeh.GetFrontDirection();

        return SwarmBeePathGeneration.GenerateBuildingPath(
            blockAccessor,
            Blockentity.Pos,
            originEntrance,
            originFacing,
            hiddenAnchor);
    }

    BeePlannedPathPoint[]? GenerateHangingOutPath(IBlockAccessor blockAccessor, Config cfg)
    {
        // Each attempt succeeds with only a 30% chance, and scouts are capped by the traveling bee
        // setting; since failed attempts also reset the 2 s cooldown, a scout leaves on roughly
        // one attempt in three.
        if (candidateHivePositions.Count == 0 || ActiveScoutingCount >= cfg.BeesPerSwarmTraveling || random.NextDouble() >= 0.30)
            return null;

        // A random candidate is picked; one without a roaming behavior yields no path for this
        // attempt.
        var target = candidateHivePositions[random.Next(candidateHivePositions.Count)];
        var targetBeh = GetRoamingBehavior(target);
        if (targetBeh == null)
            return null;

        Vector3 targetEntrance = ToSwarmRelative(target) + targetBeh.GetEntrancePosition();
        Vector3 targetFacing = targetBeh.GetFrontDirection();

        return SwarmBeePathGeneration.GenerateScoutPath(
            blockAccessor,
            Blockentity.Pos,
            targetEntrance,
            targetFacing,
            hiddenAnchor);
    }

    (BeePlannedPathPoint[]? points, Vector3 despawnPos) GenerateMigrationStatePath(IBlockAccessor blockAccessor, Config cfg)
    {
        // Same traveling cap as building; it drops to zero late in the migration.
        var maxTraveling = ComputeTravelingTarget(cfg);
        if (targetHivePos == null || maxTraveling <= 0 || ActiveTravelingCount >= maxTraveling)
            return (null, hiddenAnchor);

        var targetBeh = GetRoamingBehavior(targetHivePos);
        if (targetBeh == null)
            return (null, hiddenAnchor);

        Vector3 targetEntrance = ToSwarmRelative(targetHivePos) + targetBeh.GetEntrancePosition();
        Vector3 targetFacing = targetBeh.GetFrontDirection();

        var points = SwarmBeePathGeneration.GenerateMigrationPath(
            blockAccessor,
            Blockentity.Pos,
            targetEntrance,
            targetFacing,
            hiddenAnchor);
        // Despawning at the target entrance makes the bee vanish at the new hive.
        return (points, targetEntrance);
    }

    BlockEntityBehaviorRoamingBees? GetRoamingBehavior(BlockPos pos)
    {
        // Null when there is no block entity at the position or it lacks the roaming behavior.
        return Api.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BlockEntityBehaviorRoamingBees>();
    }

    Vector3 ToSwarmRelative(BlockPos worldPos)
    {
        return new Vector3(
            worldPos.X - Blockentity.Pos.X,
            worldPos.Y - Blockentity.Pos.Y,
            worldPos.Z - Blockentity.Pos.Z
        );
    }

    /// <summary>
    /// Direction the swarm face points; unknown sides fall back to north.
    /// </summary>
    Vector3 GetFrontDirection()
    {
        return swarmSide switch
        {
            "north" => new Vector3(0, 0, 1),
            "east" => new Vector3(-1, 0, 0),
            "south" => new Vector3(0, 0, -1),
            "west" => new Vector3(1, 0, 0),
            "down" => new Vector3(0, 1, 0),
            "up" => new Vector3(0, -1, 0),
            _ => new Vector3(0, 0, 1)
        };
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // The spawn timers are written with the block entity's data.
        tree.SetFloat("dbg_timeSinceLastSpawn", TimeSinceLastSpawn);
        tree.SetFloat("dbg_timeSinceLastHoverSpawn", TimeSinceLastHoverSpawn);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Only the client adopts the saved timers; the server keeps its own running values.
        if (Api?.Side.IsClient() == true)
        {
            TimeSinceLastSpawn = tree.GetFloat("dbg_timeSinceLastSpawn", TimeSinceLastSpawn);
            TimeSinceLastHoverSpawn = tree.GetFloat("dbg_timeSinceLastHoverSpawn", TimeSinceLastHoverSpawn);
        }
    }
}
