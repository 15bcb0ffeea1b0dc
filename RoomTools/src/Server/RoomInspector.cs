using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RoomTools.Server;

/// <summary>
/// Encapsulates all reflection and direct room registry calls needed to find a room,
/// including the <b>fresh room flood-fill</b> via the registry's internal
/// FindRoomForPosition.
/// </summary>
internal static class RoomInspector
{
    // Cached reflection handles for internal RoomRegistry members.
    private static readonly FieldInfo s_roomsByChunkIndex =
        typeof(RoomRegistry).GetField("roomsByChunkIndex",
            BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// The parameter types pin the overload; if the signature changes, GetMethod returns null and
    /// every fresh lookup returns null rather than throwing.
    /// </summary>
    private static readonly MethodInfo s_findRoomForPosition =
        typeof(RoomRegistry).GetMethod("FindRoomForPosition",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(BlockPos), typeof(ChunkRooms) },
            null);

    /// <summary>
    /// Only logs; callers still run and fall back to null results when a handle is missing.
    /// </summary>
    internal static void ValidateReflection(ILogger logger)
    {
        if (s_roomsByChunkIndex == null)
            logger.Warning("[RoomTools] Could not reflect 'roomsByChunkIndex' on RoomRegistry — VS version mismatch?");
        if (s_findRoomForPosition == null)
            logger.Warning("[RoomTools] Could not reflect 'FindRoomForPosition' on RoomRegistry — VS version mismatch?");
    }

    /// <summary>
    /// Returns ChunkRooms for the 32×32×32 chunk containing <paramref name="pos"/>,
    /// or null if not found / reflection failed.
    /// </summary>
    internal static ChunkRooms? GetChunkRooms(RoomRegistry registry, BlockPos pos, ICoreServerAPI sapi)
    {
        if (s_roomsByChunkIndex == null)
            return null;

        var roomsByChunk = s_roomsByChunkIndex.GetValue(registry) as Dictionary<long, ChunkRooms>;
        if (roomsByChunk == null)
            return null;

        // Integer division truncates toward zero, so this matches the 32-block chunk grid only for
        // non-negative coordinates.
        int cx = pos.X / 32;
        int cy = pos.Y / 32;
        int cz = pos.Z / 32;

        int blockAccessorMapSizeX = sapi.World.BlockAccessor.MapSizeX;
        int blockAccessorMapSizeZ = sapi.World.BlockAccessor.MapSizeZ;
        // Map sizes are in blocks; dividing by 32 gives the chunk-grid dimensions the index packs
        // against. Example: a 1024-wide map gives 32 chunks per row.
        int mapSizeX = blockAccessorMapSizeX / 32;
        int mapSizeZ = blockAccessorMapSizeZ / 32;

        long key = MapUtil.Index3dL(cx, cy, cz, mapSizeX, mapSizeZ);

        // A missing key leaves chunkRooms null, which is returned as "not found".
        roomsByChunk.TryGetValue(key, out var chunkRooms);
        return chunkRooms;
    }

    // ═══════════════════════════════════════════════════════════════
    //  Fresh room extraction via FindRoomForPosition + phantom Y correction
    // ═══════════════════════════════════════════════════════════════

    internal static Room? FreshRoomAtPosition(RoomRegistry registry, BlockPos pos, ICoreServerAPI sapi)
    {
        if (s_findRoomForPosition == null) return null;

        // Y-offsets: the BFS from pos may not find the room, but a position
        // one or two blocks higher may. We try pos, pos+1y, and pos+2y and
        // keep the best result that produces a valid (non-1x1x1) room.
        Room? best = null;
        // Each offset runs a full flood-fill, so this costs up to three searches per call.
        for (int yOff = 0; yOff <= 2; yOff++)
        {
            var tryPos = yOff == 0 ? pos : pos.AddCopy(0, yOff, 0);
            var room = DoFreshBFS(registry, tryPos, sapi);
            // Because IsBetterRoom needs a strictly larger volume, ties keep the lower offset's
            // room.
            if (room != null && IsRoomValid(room) && IsBetterRoom(room, best))
                best = room;
        }
        return best;
    }

    /// <summary>Run BFS from a specific position and return the room.</summary>
    private static Room? DoFreshBFS(RoomRegistry registry, BlockPos pos, ICoreServerAPI sapi)
    {
        // An empty ChunkRooms stands in when the chunk has no cached entry, so the search still
        // runs without prior room data.
        var chunkRooms = GetChunkRooms(registry, pos, sapi) ?? new ChunkRooms();
        if (s_findRoomForPosition == null) return null;
        // Reflection wraps failures in TargetInvocationException; any failure is treated as no
        // room.
        try { return s_findRoomForPosition.Invoke(registry, new object?[] { pos, chunkRooms }) as Room; }
        catch { return null; }
    }

    /// <summary>
    /// Find the best room containing or near workstation position.
    /// <para>
    /// Search order:
    /// 1. API query at exact position (may return stale/null-init room with broken calcs)
    /// 2. Farmland Y+1..+3 query (phantom room Y compensation for chunk boundary split)
    /// 3. Chunk-rooms direct scan for a room whose bounding box contains this position
    /// </para>
    /// Returns the best match, otherwise the direct query result (which may be null).
    /// </summary>
    internal static Room? TryFindContainingRoom(RoomRegistry registry, BlockPos origin, ICoreServerAPI sapi)
    {
        Room? stale = null;
        // Exceptions from the registry are swallowed so the fallbacks below still run.
        try { stale = registry.GetRoomForPosition(origin); } catch { }

        // Only accept stale result if it's genuinely enclosing
        if (stale != null && IsRoomValid(stale))
            return stale;

        // Farmland Y+1..+3: chunk boundary phantom room fix
        Room? best = stale;
        // Copied so that Up mutates the cursor and not the caller's origin; each pass moves one
        // block higher, covering Y+1, Y+2 and Y+3.
        var cursor = origin.Copy();
        for (int offset = 1; offset <= 3; offset++)
        {
            cursor.Up(1);
            Room? tryRoom = null;
            // A throw at one height skips only that height.
            try { tryRoom = registry.GetRoomForPosition(cursor); } catch { continue; }
            if (tryRoom == null) continue;
            if (!IsRoomValid(tryRoom)) continue;
            if (IsBetterRoom(tryRoom, best))
                best = tryRoom;
        }

        // Chunk-rooms fallback: scan the chunk's room list directly.
        var chunk = GetChunkRooms(registry, origin, sapi);
        if (chunk != null)
        {
            for (int i = 0; i < chunk.Rooms.Count; i++)
            {
                var chunkRoom = chunk.Rooms[i];
                // Null entries and rooms without bounds are skipped.
                if (chunkRoom?.Location == null) continue;
                // Accept if room contains origin or origin+UpY*1 (floor level + farmland)
                if (chunkRoom.Location.Contains(origin) ||
                    chunkRoom.Location.Contains(origin.UpCopy(1)))
                {
                    if (IsRoomValid(chunkRoom) && IsBetterRoom(chunkRoom, best))
                        best = chunkRoom;
                }
            }
        }

        // May still be an invalid 1×1×1 stale room or null when nothing better was found.
        return best;
    }

    /// <summary>A room must have a meaningful bounding box (not 1×1×1) to be useful.</summary>
    internal static bool IsRoomValid(Room room)
    {
        if (room?.Location == null) return false;
        // Bounds are inclusive, hence the +1; X1 == X2 is one block wide.
        int sx = room.Location.X2 - room.Location.X1 + 1;
        int sy = room.Location.Y2 - room.Location.Y1 + 1;
        int sz = room.Location.Z2 - room.Location.Z1 + 1;
        return !(sx == 1 && sy == 1 && sz == 1);
    }

    /// <summary>Prefer no exits over exits; among same exit status prefer larger volume.</summary>
    private static bool IsBetterRoom(Room candidate, Room? current)
    {
        if (current == null) return true;
        // An enclosed room outranks any room with exits, whatever their sizes.
        if (candidate.ExitCount == 0 && current.ExitCount > 0) return true;
        if (candidate.ExitCount > 0 && current.ExitCount == 0) return false;
        int candidateVolume = GetVolume(candidate);
        int currentVolume = GetVolume(current);
        // Strictly greater, so an equal-volume candidate does not replace the current room.
        return candidateVolume > currentVolume;
    }

    /// <summary>
    /// Inclusive bounds as in IsRoomValid. Example: X 0..4, Y 0..2, Z 0..3 gives 5×3×4 = 60.
    /// </summary>
    private static int GetVolume(Room room)
    {
        int sx = room.Location.X2 - room.Location.X1 + 1;
        int sy = room.Location.Y2 - room.Location.Y1 + 1;
        int sz = room.Location.Z2 - room.Location.Z1 + 1;
        return sx * sy * sz;
    }
}
