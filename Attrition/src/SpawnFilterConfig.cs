using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace Attrition;

/// <summary>
/// The spawn gate's settings, filled from ModConfig by ToSpawnFilterConfig and read by Utils and
/// the gate. A struct, so a copy taken for one spawn decision is not changed by an Apply Changes
/// running at the same time.
/// </summary>
public struct SpawnFilterConfig
{
    public HashSet<string> RequiredSpawnGroups;
    public HashSet<string> RequiredSpawnOrigins;
    public int DensityProbeRadius;
    /// <summary>
    /// 0 turns the gate off.
    /// </summary>
    public int DensityCap;
    public bool AllowDuringTemporalStorm;
    public bool AllowNearRifts;
    public bool AllowNearUnstablePlayers;
    public bool DebugLogging;
    public TagSetFast RequiredTagSet;
}
