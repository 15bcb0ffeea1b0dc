/*
 * Exposes a hive's current spawn packets so they can be replayed for catch-up.
 */
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RoamingBees.Particles.Catchup;

public interface IBeeSpawnCatchup
{
    IEnumerable<BeeSpawnPacket> ActiveBeesPackets { get; }
}
