/*
 * Implements the /rooms chat commands on the server. The show subcommand and the auto-refresh tick
 * both go through ShowRoomForPlayer, which picks a room by the player's position or by index into
 * the chunk's room list and passes it to SendRoomHighlight. That method clears the player's
 * highlight slot, then after 100 ms rebuilds the overlay from RoomHighlighter.BuildHighlight using
 * the player's OverlayCache. PerPlayerRoomState entries live in a dictionary shared with the mod
 * system; hide clears the cache and auto toggles the refresh flag. The info, list and farmland
 * subcommands only read world data and report it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RoomTools.Helpers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Util;

namespace RoomTools.Server;

/// <summary>
/// Holds per-player room debug state for auto-refresh and overlay caching.
/// </summary>
internal class PerPlayerRoomState
{
    public bool AutoRefreshEnabled { get; set; }
    public BlockPos? LastPlayerPos { get; set; }
    public double TimeSinceLastRefresh { get; set; }
    /// <summary>
    /// Maps each highlighted position to the color last sent for it; it is emptied before every
    /// rebuild and on hide.
    /// </summary>
    public Dictionary<BlockPos, int> OverlayCache { get; } = new();
}

/// <summary>
/// Registers and implements server-side chat commands for the RoomTools debug overlay.
/// </summary>
internal class RoomCommands
{
    private readonly ICoreServerAPI _sapi;
    private readonly ConcurrentDictionary<string, PerPlayerRoomState> _playerStates;

    /// <summary>
    /// Every clear and every highlight uses this one slot id, so each new overlay replaces the
    /// previous one for that player.
    /// </summary>
    internal const int HighlightId = 50001;

    internal RoomCommands(ICoreServerAPI sapi, ConcurrentDictionary<string, PerPlayerRoomState> playerStates)
    {
        _sapi = sapi;
        _playerStates = playerStates;
    }

    internal void Register()
    {
        // Prevent duplicate registration
        if (_sapi.ChatCommands.Get("rooms") != null)
        {
            _sapi.Logger.Warning("[RoomTools] Command '/rooms' already registered, skipping.");
            return;
        }

        // The show argument defaults to 0 in the parser, but HandleShow checks IsMissing so an
        // omitted index becomes -1 rather than selecting room 0.
        _sapi.ChatCommands.Create("rooms")
            .WithDescription("Room debug overlay")
            .RequiresPrivilege(Privilege.chat)
            .BeginSubCommand("show")
                .WithDescription("Highlight current room or by index")
                .WithArgs(_sapi.ChatCommands.Parsers.OptionalInt("roomIndex", 0))
                .HandleWith(HandleShow)
            .EndSubCommand()
            .BeginSubCommand("hide")
                .WithDescription("Clear highlight")
                .HandleWith(HandleHide)
            .EndSubCommand()
            .BeginSubCommand("list")
                .WithDescription("List all rooms in your current chunk")
                .HandleWith(HandleList)
            .EndSubCommand()
            .BeginSubCommand("info")
                .WithDescription("Print room stats without highlighting")
                .HandleWith(HandleInfo)
            .EndSubCommand()
            .BeginSubCommand("auto")
                .WithDescription("Auto-refresh room highlight every 5 seconds while stationary")
                .WithArgs(_sapi.ChatCommands.Parsers.OptionalWord("state"))
                .HandleWith(HandleAuto)
            .EndSubCommand()
            .BeginSubCommand("farmland")
                .WithDescription("Check farmland greenhouse roomness near you")
                .HandleWith(HandleFarmland)
            .EndSubCommand();
    }

    /// <summary>Shared logic for show + auto-refresh.</summary>
    internal TextCommandResult ShowRoomForPlayer(IServerPlayer player, int roomIndex, bool silent)
    {
        var pos = player.Entity.Pos.AsBlockPos;
        var registry = _sapi.ModLoader.GetModSystem<RoomRegistry>();
        var rooms = RoomInspector.GetChunkRooms(registry, pos, _sapi);

        Room? room;
        // A negative index selects by position; a non-negative one selects from the chunk's room
        // list.
        if (roomIndex < 0)
        {
            if (silent)
            {
                // Auto-refresh: use cached rooms only
                room = RoomInspector.TryFindContainingRoom(registry, pos, _sapi);
            }
            else
            {
                // Prefer fresh BFS at the player position (avoids stale cached room at chunk corners)
                room = RoomInspector.FreshRoomAtPosition(registry, pos, _sapi);
                if (room == null || !RoomInspector.IsRoomValid(room))
                {
                    // Fallback: scan cached rooms for one that fully contains the player
                    room = RoomInspector.TryFindContainingRoom(registry, pos, _sapi);
                }
            }
            if (room == null)
            {
                // In silent mode an empty success is returned so the auto-refresh tick posts
                // nothing to chat.
                return silent
                    ? TextCommandResult.Success()
                    : TextCommandResult.Success("No valid room found at your current location.");
            }
        }
        else
        {
            if (rooms == null || rooms.Rooms.Count == 0)
                return TextCommandResult.Success("No rooms found in this chunk.");
            // Example: with 3 rooms, index 3 gives "Select between 0 and 2". Negative values never
            // get here because they take the branch above.
            if (roomIndex >= rooms.Rooms.Count)
                return TextCommandResult.Success($"Invalid room index. Select between 0 and {rooms.Rooms.Count - 1}.");
            room = rooms.Rooms[roomIndex];
        }

        if (room == null)
            return TextCommandResult.Success("No valid room found.");

        return SendRoomHighlight(player, room, silent);
    }

    // ── /rooms show [index] ──────────────────────────────

    private TextCommandResult HandleShow(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        // An explicit 0 picks the first room of the chunk, while no argument falls back to the
        // room at the player's position.
        int roomIndex = args.Parsers[0].IsMissing ? -1 : (int)args[0];
        return ShowRoomForPlayer(player, roomIndex, silent: false);
    }

    // ── /rooms hide ────────────────────────────────

    private TextCommandResult HandleHide(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        // Sending empty position and color lists under the same id removes the current overlay.
        _sapi.World.HighlightBlocks(player, HighlightId, new List<BlockPos>(), new List<int>(),
            EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);

        // Emptying the cache makes the next show send every position again instead of skipping
        // ones it thinks are already drawn.
        if (_playerStates.TryGetValue(player.PlayerUID, out var state))
            state.OverlayCache.Clear();

        return TextCommandResult.Success("Room overlay hidden.");
    }

    // ── /rooms list ────────────────────────────────

    private TextCommandResult HandleList(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        var pos = player.Entity.Pos.AsBlockPos;
        var rooms = RoomInspector.GetChunkRooms(
            _sapi.ModLoader.GetModSystem<RoomRegistry>(), pos, _sapi);

        if (rooms == null || rooms.Rooms.Count == 0)
            return TextCommandResult.Success("No rooms found in this chunk.");

        // The index printed by DescribeRoomListEntry is the position in this list, the same number
        // /rooms show accepts.
        string msg = $"Found {rooms.Rooms.Count} rooms in this chunk:\n";
        for (int i = 0; i < rooms.Rooms.Count; i++)
        {
            msg += RoomHighlighter.DescribeRoomListEntry(rooms.Rooms[i], i) + "\n";
        }

        return TextCommandResult.Success(msg);
    }

    // ── /rooms info ────────────────────────────────

    private TextCommandResult HandleInfo(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        var pos = player.Entity.Pos.AsBlockPos;
        var registry = _sapi.ModLoader.GetModSystem<RoomRegistry>();

        // Prefer fresh BFS over stale chunk cache (avoids corner-edge mismatches)
        var room = RoomInspector.FreshRoomAtPosition(registry, pos, _sapi);
        // Same lookup order as show: a fresh search at the position first, then the cached rooms
        // if that gives nothing valid.
        if (room == null || !RoomInspector.IsRoomValid(room))
        {
            room = RoomInspector.TryFindContainingRoom(registry, pos, _sapi);
        }

        if (room == null)
            return TextCommandResult.Success("No valid room found at your current location.");

        // Location bounds are inclusive, hence the +1: X1=10 and X2=14 give a width of 5.
        int sizex = room.Location.X2 - room.Location.X1 + 1;
        int sizey = room.Location.Y2 - room.Location.Y1 + 1;
        int sizez = room.Location.Z2 - room.Location.Z1 + 1;

        string msg = $"Room at your position:\n";
        msg += $"  Dimensions: {sizex}x{sizey}x{sizez}\n";
        msg += $"  Exits: {room.ExitCount}\n";
        msg += $"  IsSmallRoom (cellar): {room.IsSmallRoom}\n";
        msg += $"  CoolingWallCount: {room.CoolingWallCount}\n";
        msg += $"  NonCoolingWallCount: {room.NonCoolingWallCount}\n";

        // Cellar detection
        if (room.CoolingWallCount + room.NonCoolingWallCount > 0)
        {
            // A strict majority is needed, so 4 cooling against 4 non-cooling walls reports
            // insufficient.
            bool hasCooling = room.CoolingWallCount > room.NonCoolingWallCount;
            msg += hasCooling
                ? "  Cellar cooling: active (cooling walls dominant)\n"
                : "  Cellar cooling: insufficient (need more cooling walls)\n";
        }

        // Greenhouse detection
        if (room.SkylightCount > 0 || room.NonSkylightCount > 0)
        {
            msg += $"  SkylightCount: {room.SkylightCount}\n";
            msg += $"  NonSkylightCount: {room.NonSkylightCount}\n";
            // Also a strict majority: equal skylight and non-skylight counts report false.
            bool isGreenhouse = room.SkylightCount > room.NonSkylightCount;
            msg += $"  Greenhouse (skylight-dominant): {isGreenhouse}\n";
        }
        else
        {
            // Reached only when both skylight counts are zero.
            msg += $"  Skylight counts unavailable — VS did not compute them for this room.\n";
        }

        return TextCommandResult.Success(msg);
    }

    // ── /rooms auto ────────────────────────────────

    private TextCommandResult HandleAuto(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        // A missing or unrecognised word ends up at the usage message below; case is ignored, so
        // "ON" works.
        string state = args[0]?.ToString()?.ToLowerInvariant() ?? "";

        // The join event normally creates the entry; this covers a player who has none, so the
        // setting is not lost.
        if (!_playerStates.TryGetValue(player.PlayerUID, out var playerState))
        {
            playerState = new PerPlayerRoomState();
            _playerStates[player.PlayerUID] = playerState;
        }

        if (state == "on")
        {
            playerState.AutoRefreshEnabled = true;
            return TextCommandResult.Success("Room auto-refresh enabled. Overlay will update every 5 seconds while you stand still.");
        }
        if (state == "off")
        {
            playerState.AutoRefreshEnabled = false;
            return TextCommandResult.Success("Room auto-refresh disabled.");
        }

        return TextCommandResult.Success("Usage: /rooms auto on|off");
    }

    // ── /rooms farmland ──────────────────────────────

    private TextCommandResult HandleFarmland(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Success();

        var pos = player.Entity.Pos.AsBlockPos;
        var ba = _sapi.World.BlockAccessor;

        string msg = "";
        int count = 0;
        // Scans an 11 by 11 area around the player at their own block level and one below, 242
        // positions in all.
        for (int dx = -5; dx <= 5; dx++)
        {
            for (int dz = -5; dz <= 5; dz++)
            {
                for (int dy = -1; dy <= 0; dy++)
                {
                    var checkPos = pos.AddCopy(dx, dy, dz);
                    var be = ba.GetBlockEntity(checkPos) as BlockEntityFarmland;
                    if (be == null) continue;

                    int roomness = FarmlandHelper.GetRoomness(be);
                    // Any positive roomness value counts as a working greenhouse; zero or less
                    // does not.
                    string status = roomness > 0
                        ? $"greenhouse OK (roomness={roomness})"
                        : "not in a valid greenhouse";
                    msg += $"Farmland at ({checkPos.X}, {checkPos.Y}, {checkPos.Z}): {status}\n";
                    count++;
                }
            }
        }

        if (count == 0)
            return TextCommandResult.Success("No farmland found within 5 blocks.");

        return TextCommandResult.Success(msg);
    }

    // ── Core highlight logic ─────────────────────────

    private TextCommandResult SendRoomHighlight(IServerPlayer player, Room room, bool silent)
    {
        // Clear old highlight & cache
        _sapi.World.HighlightBlocks(player, HighlightId, new List<BlockPos>(), new List<int>(),
            EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);

        // Rebuild the highlight shortly after clearing
        _sapi.World.RegisterCallback(_ =>
        {
            // The callback runs later, so the state is fetched again here; a player who has
            // disconnected meanwhile gets no highlight and no new entry.
            if (!_sapi.World.AllOnlinePlayers.Contains(player)) return;
            // GetOrAdd recreates an entry if one is missing by the time the callback runs.
            var state = _playerStates.GetOrAdd(player.PlayerUID, _ => new PerPlayerRoomState());

            // Always clear cache so highlights reflect current block state.
            state.OverlayCache.Clear();

            // The cache was just cleared, so every cell BuildHighlight selects is new and the
            // returned lists describe the whole overlay; the return value counts only problem
            // blocks.
            int problems = RoomHighlighter.BuildHighlight(room, _sapi.World, state.OverlayCache,
                out var poses, out var colors);

            // Only problem blocks are logged, once per rebuild, including rebuilds from
            // auto-refresh.
            if (problems > 0)
            {
                _sapi.Logger.Notification($"[RoomTools] {room.Location} — {problems} problem block(s) in highlight.");
            }

            _sapi.World.HighlightBlocks(player, HighlightId, poses, colors,
                EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);
        }, 100);

        // Silent callers still get the highlight through the callback; only the chat text is
        // skipped.
        if (silent)
            return TextCommandResult.Success();

        string output = RoomHighlighter.DescribeRoom(room);
        // For open rooms an extra chat notice is sent in addition to the description returned as
        // the command result.
        if (room.ExitCount > 0)
        {
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                "[RoomTools] Room has exits — highlighting problem areas.",
                EnumChatType.Notification);
        }

        return TextCommandResult.Success(output);
    }
}
