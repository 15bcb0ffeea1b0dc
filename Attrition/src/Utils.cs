/*
 * Static helpers for server-side spawn control. They convert positions to spawn-relative
 * coordinates, count living entities near a point that match a filter's tags, origins and groups,
 * and decide whether a spawn passes because of a nearby rift or low temporal stability. Init
 * stores the server API and the temporal stability mod system in shared static fields. Until it
 * runs, the rift, storm and stability checks return 9999 or false. LogSpawnEvent builds one debug
 * line per spawn verdict and reuses the group and position helpers.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Server;
 
namespace Attrition;
 
public static class Utils
{
    private static ICoreServerAPI? _sapi;
    private static SystemTemporalStability? _systemTemporalStability;
 
    public static void Init(ICoreServerAPI api)
    {
        _sapi = api;
        // With a null api both fields end up null, so later checks take their fallback paths.
        _systemTemporalStability = api?.ModLoader.GetModSystem<SystemTemporalStability>(true);
    }

    public static Vec3i ToSpawnRelative(IWorldAccessor world, Vec3d pos)
    {
        var spawn = world.DefaultSpawnPosition;
        // Only X and Z are offset from spawn, while Y stays absolute. The casts truncate toward
        // zero, so a relative X of -0.7 becomes 0.
        return new Vec3i((int)(pos.X - spawn.X), (int)pos.Y, (int)(pos.Z - spawn.Z));
    }

    public static string FormatSpawnRelative(IWorldAccessor world, Vec3d pos)
    {
        var rel = ToSpawnRelative(world, pos);
        return $"{rel.X},{rel.Y},{rel.Z}";
    }

    // Walks the chunks overlapping the sphere
    public static int CountTrackedNear(ICoreServerAPI sapi, SpawnFilterConfig filter, Vec3d center, double radius)
    {
        // An empty tag set can match nothing, so the chunk scan is skipped.
        if (filter.RequiredTagSet.IsEmpty) return 0;

        if (radius <= 0) return 0;

        var accessor = sapi.World.BlockAccessor;
        // The chunk range covers the sphere's bounding box. If ChunkSize were 32, center X 100 and
        // radius 10 give floor(90/32)=2 to floor(110/32)=3, so chunks 2 and 3 are scanned.
        int minCx = (int)Math.Floor((center.X - radius) / GlobalConstants.ChunkSize);
        int maxCx = (int)Math.Floor((center.X + radius) / GlobalConstants.ChunkSize);
        int minCy = (int)Math.Floor((center.Y - radius) / GlobalConstants.ChunkSize);
        int maxCy = (int)Math.Floor((center.Y + radius) / GlobalConstants.ChunkSize);
        int minCz = (int)Math.Floor((center.Z - radius) / GlobalConstants.ChunkSize);
        int maxCz = (int)Math.Floor((center.Z + radius) / GlobalConstants.ChunkSize);

        // Squared distances are compared below, so no square root is needed.
        double r2 = radius * radius;
        var requiredTags = filter.RequiredTagSet;
        var requiredOrigins = filter.RequiredSpawnOrigins;
        var requiredGroups = filter.RequiredSpawnGroups;
        int count = 0;

        for (int cx = minCx; cx <= maxCx; cx++)
        {
            for (int cy = minCy; cy <= maxCy; cy++)
            {
                for (int cz = minCz; cz <= maxCz; cz++)
                {
                    var chunk = accessor.GetChunk(cx, cy, cz);
                    // Unloaded chunks or chunks without an entity array are skipped.
                    if (chunk?.Entities is not { } chunkEntities) continue;
                    int entitiesCount = chunk.EntitiesCount;
                    for (int i = 0; i < chunkEntities.Length; i++)
                    {
                        var e = chunkEntities[i];
                        // The array can have null gaps. Nulls before EntitiesCount are skipped,
                        // and the first null at or past it ends the scan of this chunk.
                        if (e is null)
                        {
                            if (i >= entitiesCount) break;
                            continue;
                        }
                        if (e.State == EnumEntityState.Despawned || !e.Alive) continue;
                        var type = e.Properties;
                        if (type is null || !type.Tags.Overlaps(requiredTags)) continue;
                        // Entities with no origin attribute are looked up as an empty string.
                        if (!requiredOrigins.Contains(e.Attributes?.GetString("origin", string.Empty) ?? string.Empty)) continue;
                        if (!requiredGroups.Contains(GetEntityGroup(e, type))) continue;

                        double dx = e.Pos.X - center.X;
                        double dy = e.Pos.Y - center.Y;
                        double dz = e.Pos.Z - center.Z;
                        // The chunk boxes over-cover the sphere, so each entity is still tested
                        // against the exact radius.
                        if (dx * dx + dy * dy + dz * dz > r2) continue;

                        count++;
                    }
                }
            }
        }

        return count;
    }

    public static string GetEntityGroup(Entity entity, EntityProperties? type)
    {
        // "(none)" is also the value the locust check below tests against.
        var group = type?.Server?.SpawnConditions?.Runtime?.Group ?? "(none)";
        if (group == "(none)" && entity.Code != null)
        {
            var code = entity.Code.ToString();
            // Entity codes containing "locust" but not "hacked" count as hostile when they have no
            // spawn group.
            if (code.Contains("locust") && !code.Contains("hacked")) return "hostile";
        }
        return group;
    }

    /// <summary>
    /// UnsafeAccessor binds to the private method by name at runtime, passing the instance as the
    /// first argument.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "NearestRiftDistance")]
    private static extern float NearestRiftDistance(SystemTemporalStability modsys, Vec3d pos);

    /// <summary>
    /// Returns a ref to the private field, so callers can read it or assign through it.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "temporalStabilityEnabled")]
    public static extern ref bool temporalStabilityEnabled(SystemTemporalStability modsys);

    public static float NearestRiftDistance(Vec3d pos)
    {
        // 9999 stands in when Init found no stability system, so distance thresholds of 6 or 20
        // fail.
        if (_systemTemporalStability is null) return 9999;
        return NearestRiftDistance(_systemTemporalStability, pos);
    }

    public static bool IsTemporalStormActive() => _systemTemporalStability?.StormData?.nowStormActive == true;

    public static bool PassedDueToNearbyRift(Entity entity, EntityProperties type)
    {
        if (_sapi is null || type.Server?.SpawnConditions?.Runtime == null) return false;
        // Only entity types whose attributes set spawnCloserDuringLowStability to true can pass
        // here. The same gate appears in PassedDueToLowStability.
        if (type.Attributes?["spawnCloserDuringLowStability"].AsBool(false) != true) return false;

        var pos = entity.Pos;

        // Requires full sunlight of 16 at the spawn block.
        if (_sapi.World.BlockAccessor.GetLightLevel((int)pos.X, (int)pos.Y, (int)pos.Z, EnumLightLevelType.OnlySunLight) < 16) return false;

        var conds = type.Server.SpawnConditions.Runtime;
        if (_sapi.World.BlockAccessor.GetLightLevel((int)pos.X, (int)pos.Y, (int)pos.Z, conds.LightLevelType) > conds.MaxLightLevel) return false;

        float riftDist = NearestRiftDistance(pos.XYZ);
        // A null sun position counts as night. Rifts closer than 6 blocks pass by day and closer
        // than 20 by night, so a rift at 10 blocks passes only at night.
        bool isDay = _sapi.World.Calendar.GetSunPosition(pos.XYZ, _sapi.World.Calendar.TotalDays)?.Y >= 0;
        return riftDist < (isDay ? 6f : 20f);
    }

    public static bool PassedDueToLowStability(Entity entity, EntityProperties type)
    {
        if (_sapi is null || type.Server?.SpawnConditions?.Runtime == null || _systemTemporalStability is null) return false;
        if (type.Attributes?["spawnCloserDuringLowStability"].AsBool(false) != true) return false;

        var pos = entity.Pos;
        var player = _sapi.World.NearestPlayer(pos.X, pos.Y, pos.Z);
        if (player?.Entity is null) return false;

        // Stability is 1.0 when the feature is off. Otherwise it is four times the nearest
        // player's value, capped at 1, so 0.2 gives 0.8 and 0.3 gives 1.0.
        double stability = !temporalStabilityEnabled(_systemTemporalStability)
            ? 1.0
            : Math.Min(1.0, 4.0 * player.Entity.WatchedAttributes.GetDouble("temporalStability", 1.0));
        // The threshold is max(0, 1 - 2×glitch). With glitch 0.25 it is 0.5, and a stability of
        // 0.8 returns false here. If AllowDuringTemporalStorm is set, this gate is skipped.
        if (Math.Max(0, 1.0 - 2.0 * (_systemTemporalStability.StormData?.stormGlitchStrength ?? 0)) < stability && !AttritionModSystem._filterConfig.AllowDuringTemporalStorm) return false;

        var conds = type.Server.SpawnConditions.Runtime;
        int lightLevel = _sapi.World.BlockAccessor.GetLightLevel((int)pos.X, (int)pos.Y, (int)pos.Z, conds.LightLevelType);
        // Light outside the type's allowed range passes outright.
        if (lightLevel > conds.MaxLightLevel || lightLevel < conds.MinLightLevel) return true;

        double distanceSq = player.Entity.Pos.SquareDistanceTo(pos.X, pos.Y, pos.Z);
        // Otherwise the spawn passes only if the nearest player is within MinDistanceToPlayer.
        // That squared comparison turns 8 into 64.
        return distanceSq <= conds.MinDistanceToPlayer * conds.MinDistanceToPlayer;
    }

    public static void LogSpawnEvent(
        ICoreServerAPI sapi,
        string verdict,
        Entity entity,
        EntityProperties? type,
        RegionHeatState? heatState = null,
        int? density = null,
        float? sampledCap = null,
        int? densityCap = null,
        string? killedBy = null)
    {
        // A missing origin is logged as "(none)", unlike the empty string used in
        // CountTrackedNear.
        var origin = entity.Attributes?.GetString("origin", null) ?? "(none)";
        var group = GetEntityGroup(entity, type);
        var posText = FormatSpawnRelative(sapi.World, entity.Pos.XYZ);

        var message = new StringBuilder(256);
        message.Append("[Attrition] ").Append(verdict)
            .Append(" | entity=").Append(entity.Code)
            .Append(" | origin=").Append(origin)
            .Append(" | group=").Append(group)
            .Append(" | pos=").Append(posText);
        // Tag names are only resolved when the world is the concrete ServerMain, through its tag
        // registry.
        if (type is not null && sapi.World is ServerMain sm)
            message.Append(" | tags=").AppendJoin(",", sm.EntityTagRegistry.SlowEnumerateTagNames(type.Tags));
        if (heatState is { } heat)
            message.Append(" | heat=").Append(heat.Heat.ToString("F3")).Append(" | quietTicks=").Append(heat.QuietTicks);
        if (sampledCap is not null)
        {
            message.Append(" | cap=").Append(sampledCap.Value.ToString("F2"));
            // The density cap is appended as "sampled/cap" only when a sampled cap was given.
            if (densityCap is not null) message.Append('/').Append(densityCap.Value);
        }
        if (density is not null) message.Append(" | density=").Append(density.Value);
        if (killedBy is not null) message.Append(" | killedBy=").Append(killedBy);

        sapi.Logger.Debug(message.ToString());
    }
}
