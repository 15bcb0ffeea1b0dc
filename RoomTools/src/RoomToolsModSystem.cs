/*
 * Wires the mod into the server. On start it runs RoomInspector's reflection check, registers the
 * /rooms commands, and creates a per-player state dictionary keyed by player UID that it shares
 * with RoomCommands. A join adds an entry for the player and a disconnect removes it. A 500 ms
 * tick walks that dictionary and, for each player with auto-refresh on, re-runs the room highlight
 * once they have stood on the same block for five seconds.
 */
using System;
using System.Collections.Concurrent;
using RoomTools.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RoomTools;

/// <summary>
/// Entry point for the RoomTools mod. Registers server-side room debug commands
/// and the auto-refresh tick listener.
/// </summary>
public class RoomToolsModSystem : ModSystem
{
    private ICoreServerAPI? _sapi;
    private RoomCommands? _commands;
    /// <summary>
    /// This instance is passed by reference to RoomCommands, so entries that the commands add or
    /// change are the ones this tick reads.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerPlayerRoomState> _playerStates = new();

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        _sapi = sapi;

        RoomInspector.ValidateReflection(sapi.Logger);

        _commands = new RoomCommands(sapi, _playerStates);
        _commands.Register();

        // Track player join/disconnect for per-player state cleanup
        sapi.Event.PlayerJoin += (IServerPlayer player) =>
        {
            _playerStates.TryAdd(player.PlayerUID, new PerPlayerRoomState());
        };
        sapi.Event.PlayerDisconnect += (IServerPlayer player) =>
        {
            _playerStates.TryRemove(player.PlayerUID, out _);
        };

        // Auto-refresh tick
        sapi.Event.RegisterGameTickListener(OnServerTick, 500); // 500ms tick
    }

    private void OnServerTick(float deltaTime)
    {
        if (_sapi == null || _commands == null) return;

        foreach (var kvp in _playerStates)
        {
            var state = kvp.Value;
            if (!state.AutoRefreshEnabled) continue;

            var player = _sapi.World.PlayerByUid(kvp.Key) as IServerPlayer;
            if (player?.Entity == null) continue;

            var pos = player.Entity.Pos.AsBlockPos;
            // The first tick after enabling, or any tick on a new block, only records the position
            // and zeroes the timer; with deltaTime about 0.5 per tick, the tenth unchanged tick
            // brings the total to 5.0 and triggers a refresh.
            if (state.LastPlayerPos == null || !pos.Equals(state.LastPlayerPos))
            {
                // Player moved — reset timer for next stationary period
                state.LastPlayerPos = pos.Copy();
                state.TimeSinceLastRefresh = 0;
                continue;
            }

            state.TimeSinceLastRefresh += deltaTime;

            if (state.TimeSinceLastRefresh >= 5.0)
            {
                // Index -1 asks for the room that contains the player; silent restricts the lookup
                // to cached rooms and suppresses chat output.
                _commands.ShowRoomForPlayer(player, -1, silent: true);
                state.TimeSinceLastRefresh = 0;
            }
        }
    }
}
