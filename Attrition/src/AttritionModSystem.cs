using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Attrition;

/// <summary>
/// Server side only: tracks kills of the configured creatures as heat per chunk, and refuses world
/// spawns of those creatures where too many already stand nearby, the more so the hotter the chunk.
/// </summary>
public class AttritionModSystem : ModSystem
{
    internal static SpawnFilterConfig _filterConfig;
    private static ICoreServerAPI? _sapi;

    /// <summary>
    /// The running heat map: per-chunk heat and statistics can be read from it.
    /// </summary>
    public static HeatMapService? Service { get; private set; }

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        ModConfig.LoadConfig(api);
        Utils.Init(api);
        Service = new HeatMapService(ModConfig.Instance.ToHeatMapConfig());
        ModConfig.Instance.ToSpawnFilterConfig(api, ref _filterConfig);
        api.Event.OnEntityDeath += OnEntityDeath;
        api.Event.OnTrySpawnEntity += OnTrySpawnEntity;
        Service.Start();
    }

    /// <summary>
    /// Re-applies ModConfig.Instance to the live heat map and spawn filter.
    /// </summary>
    public static void ApplyConfig()
    {
        if (_sapi is null || Service is null) return;
        Service.Config = ModConfig.Instance.ToHeatMapConfig();
        ModConfig.Instance.ToSpawnFilterConfig(_sapi, ref _filterConfig);
    }

    public override void Dispose()
    {
        if (_sapi is not null)
        {
            _sapi.Event.OnEntityDeath -= OnEntityDeath;
            _sapi.Event.OnTrySpawnEntity -= OnTrySpawnEntity;
        }
        Service?.Stop();
        Service = null;
        _sapi = null;
    }

    public static Vec3i ChunkOf(EntityPos pos) => new(
        (int)Math.Floor(pos.X / GlobalConstants.ChunkSize),
        (int)Math.Floor(pos.Y / GlobalConstants.ChunkSize),
        (int)Math.Floor(pos.Z / GlobalConstants.ChunkSize));

    /// <summary>
    /// The same test CountTrackedNear applies to each entity: tags, origin and group.
    /// </summary>
    private static bool IsTracked(Entity entity, SpawnFilterConfig filter)
    {
        var type = entity.Properties;
        if (type is null || filter.RequiredTagSet.IsEmpty || !type.Tags.Overlaps(filter.RequiredTagSet)) return false;
        if (!filter.RequiredSpawnOrigins.Contains(entity.Attributes?.GetString("origin", string.Empty) ?? string.Empty)) return false;
        return filter.RequiredSpawnGroups.Contains(Utils.GetEntityGroup(entity, type));
    }

    private void OnEntityDeath(Entity entity, DamageSource damageSource)
    {
        var filter = _filterConfig;
        if (_sapi is null || Service is null || !IsTracked(entity, filter)) return;

        Vec3i chunk = ChunkOf(entity.Pos);
        Service.EnqueueKill(chunk);
        if (filter.DebugLogging)
        {
            Utils.LogSpawnEvent(_sapi, "kill", entity, entity.Properties, Service.GetHeat(chunk), killedBy: damageSource?.GetCauseEntity()?.Code?.ToString());
        }
    }

    /// <summary>
    /// A tracked creature may spawn while fewer than DensityCap × (1 − heat) tracked creatures
    /// stand within DensityProbeRadius; past that only an allowed exemption lets it through.
    /// </summary>
    private bool OnTrySpawnEntity(Entity entity)
    {
        var filter = _filterConfig;
        if (_sapi is null || Service is null || filter.DensityCap <= 0 || !IsTracked(entity, filter)) return true;

        var type = entity.Properties!;
        RegionHeatState heat = Service.GetHeat(ChunkOf(entity.Pos));
        float cap = filter.DensityCap * (1f - heat.Heat);
        int density = Utils.CountTrackedNear(_sapi, filter, entity.Pos.XYZ, filter.DensityProbeRadius);

        string verdict;
        if (density < cap) verdict = "allowed";
        else if (filter.AllowDuringTemporalStorm && Utils.IsTemporalStormActive()) verdict = "allowed (temporal storm)";
        else if (filter.AllowNearRifts && Utils.PassedDueToNearbyRift(entity, type)) verdict = "allowed (near rift)";
        else if (filter.AllowNearUnstablePlayers && Utils.PassedDueToLowStability(entity, type)) verdict = "allowed (unstable player)";
        else verdict = "refused";

        if (filter.DebugLogging)
        {
            Utils.LogSpawnEvent(_sapi, verdict, entity, type, heat, density, cap, filter.DensityCap);
        }
        return verdict != "refused";
    }
}
