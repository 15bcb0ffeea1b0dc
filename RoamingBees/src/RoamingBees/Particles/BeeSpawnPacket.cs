/*
 * Declares bee roles and the handler interface through which hives receive bee spawns, including
 * catch-up replays.
 */
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RoamingBees.Particles;

public enum BeeRole
{
    Forager,
    Hovering,
    Traveling,
    Scouting,
}

public interface IBeeSpawnHandler
{
    void HandleBeeParticleSpawn(BeeSpawnPacket packet, bool catchup = false);
}
