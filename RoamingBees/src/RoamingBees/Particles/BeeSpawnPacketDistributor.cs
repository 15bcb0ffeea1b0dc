/*
 * Routes bee particle packets between hive blocks and the network, keyed by hive block position
 * stored as a float Vector3. Hives register a manager at a position, and it can serve as a spawn
 * handler, a catchup source, or both. On the client, incoming spawn and catchup packets go to the
 * spawn handler at the packet's hive position, with replayed catchup packets flagged true. On the
 * server, a catchup request collects the hive's active bee packets and sends them back only to the
 * requesting player.
 */
using Vintagestory.API.MathTools;
using System.Numerics;
using Vintagestory.API.Common;
using System.Linq;
using Vintagestory.API.Server;
using RoamingBees.Particles.Catchup;
using System.Collections.Generic;
using BeltaBex.Common;

namespace RoamingBees.Particles;

internal class BeeSpawnPacketDistributor
{
    private readonly RoamingBeesModSystem modSystem;
    private readonly EnumAppSide appSide;

    /// <summary>
    /// Keys come from integer block coordinates converted to floats, so block (10, 64, -3) becomes
    /// (10f, 64f, -3f), and every lookup must build its key the same way.
    /// </summary>
    private Dictionary<Vector3, IBeeSpawnHandler> spawnHandlers { get; }
    private Dictionary<Vector3, IBeeSpawnCatchup> catchupHandlers { get; }
    public int SpawnHandlersCount => spawnHandlers.Count;

    public BeeSpawnPacketDistributor(RoamingBeesModSystem modSystem, EnumAppSide appSide)
    {
        this.modSystem = modSystem;
        this.appSide = appSide;
        spawnHandlers = [];
        catchupHandlers = [];
    }

    /// <summary>
    /// TryAdd keeps the first manager at a position, so a second registration there is ignored
    /// until Unregister runs.
    /// </summary>
    public void Register(BlockPos position, object manager)
    {
        if (manager is IBeeSpawnHandler handler)
        {
            spawnHandlers.TryAdd(
                new Vector3(position.X, position.Y, position.Z), 
                handler);
        }
        if (manager is IBeeSpawnCatchup catchup)
        {
            catchupHandlers.TryAdd(
                new Vector3(position.X, position.Y, position.Z),
                catchup);
        }
    }

    public void Unregister(BlockPos position)
    {
        Vector3 key = new (position.X, position.Y, position.Z);
        spawnHandlers.Remove(key);
        catchupHandlers.Remove(key);
    }

    public void HandleBeeParticleSpawn(BeeSpawnPacket packet)
    {
        // Any side carrying the server flag skips particles, and the client skips them when the
        // config turns receiving off; packets for unregistered positions are dropped silently.
        if (!Config.Instance.ReceiveParticles || appSide.HasFlag(EnumAppSide.Server))
        {
            return;
        }

        if (spawnHandlers.TryGetValue(
            new Vector3(packet.HivePosition.X, packet.HivePosition.Y, packet.HivePosition.Z),
            out var handler))
        {
            handler.HandleBeeParticleSpawn(packet, false);
        }
    }

    public void HandleBeeParticleCatchup(BeeCatchupPacket catchupPacket)
    {
        // This logging runs before the config check, so it also fires for catchups that are then
        // discarded.
        if (modSystem.Mod.Info.Version.Contains("dev"))
        {
            modSystem.Mod.Logger.Event(
                $"HandleBeeParticleCatchup, " +
                $"Pos: {catchupPacket.HivePosition.ToVec3f().ToVector3()}, " +
                $"Count: {catchupPacket.SpawnPackets.Count()}");
        }

        if (!Config.Instance.ReceiveParticles || appSide.HasFlag(EnumAppSide.Server))
        {
            return;
        }

        if (!spawnHandlers.TryGetValue(
            new Vector3(catchupPacket.HivePosition.X, catchupPacket.HivePosition.Y, catchupPacket.HivePosition.Z),
            out var handler))
        {
            return;
        }

        foreach (var packet in catchupPacket.SpawnPackets)
        {
            // Passing true lets the handler tell replayed bees from live spawns.
            handler.HandleBeeParticleSpawn(packet, true);
        }
    }

    internal void OnBeeCatchupRequest(IServerPlayer fromPlayer, BeeCatchupRequestPacket catchupRequest)
    {
        if (!appSide.HasFlag(EnumAppSide.Server))
        {
            return;
        }

        if (!catchupHandlers.TryGetValue(
            new Vector3(catchupRequest.HivePosition.X, catchupRequest.HivePosition.Y, catchupRequest.HivePosition.Z),
            out var catchup))
        {
            return;
        }

        // Taking one snapshot makes the empty check and the sent packet use the same set of bees,
        // so an empty hive sends nothing.
        var activeBeesPackets = catchup.ActiveBeesPackets.ToList();

        if (activeBeesPackets.Count == 0)
        {
            return;
        }

        BeeCatchupPacket packet = new ()
        {
            HivePosition = catchupRequest.HivePosition,
            SpawnPackets = activeBeesPackets
        };
        if (modSystem.Mod.Info.Version.Contains("dev"))
        {
            modSystem.Mod.Logger.Event(
                $"OnBeeCatchupRequest, " +
                $"Pos: {catchupRequest.HivePosition.ToVec3f().ToVector3()}, " +
                $"Count: {packet.SpawnPackets.Count()}");
        }
        // If ServerChannel is null, nothing is sent and no error is raised.
        modSystem.ServerChannel?.SendPacket(packet, fromPlayer);
    }

    public void Clear()
    {
        spawnHandlers.Clear();
        catchupHandlers.Clear();
    }
}
