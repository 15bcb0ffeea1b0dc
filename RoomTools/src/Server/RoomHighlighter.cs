/*
 * Turns a Room's interior bitmask into parallel position and color lists for HighlightBlocks.
 * BuildHighlight dispatches on ExitCount: enclosed rooms get each interior cell in a type color
 * plus orange on boundary cells whose block leaks skylight, while open rooms get magenta only on
 * interior cells pinned between non-interior cells along one axis that do not hold a seal block.
 * Both passes skip positions whose cached color already matches and count the problem cells they
 * add. The geometry helpers address PosInRoom by offsets inside the room's inclusive bounding box,
 * and the description helpers build the chat text for show and list.
 */
using System.Collections.Generic;
using RoomTools.Helpers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Util;

namespace RoomTools.Server;

/// <summary>
/// Builds 3D overlay highlights for room blocks.
/// Replicates VS's own Room.ColorByInterior() to show interior voxels + boundary shell.
/// </summary>
internal static class RoomHighlighter
{
    /// <summary>
    /// Replicate VS's own Room.ColorByInterior() — show interior voxels + boundary shell.
    /// Color-coded by room type:
    ///   Enclosed greenhouse (skylight-dominant) → OverlayGreenhouseGreen
    ///   Enclosed cellar (IsSmallRoom)          → OverlayCellarBlue
    ///   Enclosed normal room                   → OverlayRoomYellow
    ///   Open room (issues to investigate)      → OverlayExitMagenta at gap blocks
    /// </summary>
    internal static int BuildHighlight(
        Room room,
        IWorldAccessor world,
        Dictionary<BlockPos, int> cache,
        out List<BlockPos> poses,
        out List<int> colors)
    {
        poses = new List<BlockPos>();
        colors = new List<int>();

        // Without bounds or a bitmask nothing is drawn and zero problems are reported, leaving
        // both lists empty.
        if (room?.Location == null || room.PosInRoom == null)
            return 0;

        int sizex = room.Location.X2 - room.Location.X1 + 1;
        int sizey = room.Location.Y2 - room.Location.Y1 + 1;
        int sizez = room.Location.Z2 - room.Location.Z1 + 1;

        bool isOpen = room.ExitCount > 0;
        var ba = world.BlockAccessor;

        if (!isOpen)
        {
            // A greenhouse needs a strict skylight majority and at least one skylight block.
            bool isGreenhouse = room.SkylightCount > room.NonSkylightCount && room.SkylightCount > 0;
            bool isSmallRoom = room.IsSmallRoom;
            return BuildEnclosedHighlight(room, ba, cache, poses, colors,
                isGreenhouse, isSmallRoom, sizex, sizey, sizez);
        }
        else
        {
            return BuildOpenHighlight(room, ba, cache, poses, colors,
                sizex, sizey, sizez);
        }
    }

    // ── Enclosed room (matches VS ColorByInterior logic) ──

    private static int BuildEnclosedHighlight(
        Room room,
        IBlockAccessor ba,
        Dictionary<BlockPos, int> cache,
        List<BlockPos> poses,
        List<int> colors,
        bool isGreenhouse,
        bool isSmallRoom,
        int sizex, int sizey, int sizez)
    {
        int mainColor = RoomColorHelper.EnclosedColor(isGreenhouse, isSmallRoom);
        int problemsHighlighted = 0;

        // First pass: interior voxels + boundary shell (matches VS ColorByInterior)
        for (int dx = 0; dx < sizex; dx++)
        {
            for (int dy = 0; dy < sizey; dy++)
            {
                for (int dz = 0; dz < sizez; dz++)
                {
                    if (IsInterior(room, dx, dy, dz, sizex, sizey, sizez))
                    {
                        var pos = new BlockPos(
                            room.Location.X1 + dx,
                            room.Location.Y1 + dy,
                            room.Location.Z1 + dz);

                        // A cell is only added when it is new to the cache or was last sent in
                        // another color; interior cells are not counted as problems.
                        if (!cache.TryGetValue(pos, out int cached) || cached != mainColor)
                        {
                            cache[pos] = mainColor;
                            poses.Add(pos);
                            colors.Add(mainColor);
                        }
                    }
                    else if (HasInteriorNeighbor(room, dx, dy, dz, sizex, sizey, sizez))
                    {
                        // Boundary shell: highlight non-interior cells adjacent to interior
                        // that leak skylight.
                        var pos = new BlockPos(
                            room.Location.X1 + dx,
                            room.Location.Y1 + dy,
                            room.Location.Z1 + dz);

                        // Only cells inside the bounding box are examined, so interior cells lying
                        // on a face of the box get no shell cell beyond it.
                        var block = ba.GetBlock(pos, BlockLayersAccess.Solid);

                        // Highlight skylight leakers
                        bool needsHighlight = block != null && RoomColorHelper.IsSkylightLeaker(block);

                        if (needsHighlight)
                        {
                            int leakColor = RoomColorHelper.GlassOrange;  // orange for skylight issues
                            if (!cache.TryGetValue(pos, out int cached2) || cached2 != leakColor)
                            {
                                cache[pos] = leakColor;
                                poses.Add(pos);
                                colors.Add(leakColor);
                                // Only orange skylight leakers count toward the returned problem
                                // total.
                                problemsHighlighted++;
                            }
                        }
                    }
                }
            }
        }

        return problemsHighlighted;
    }

    // ── Open room (non-enclosed): show interior + exit gap highlights ──

    private static int BuildOpenHighlight(
        Room room,
        IBlockAccessor ba,
        Dictionary<BlockPos, int> cache,
        List<BlockPos> poses,
        List<int> colors,
        int sizex, int sizey, int sizez)
    {
        int problemsHighlighted = 0;

        // First pass: interior voxels
        for (int dx = 0; dx < sizex; dx++)
        {
            for (int dy = 0; dy < sizey; dy++)
            {
                for (int dz = 0; dz < sizez; dz++)
                {
                    if (!IsInterior(room, dx, dy, dz, sizex, sizey, sizez))
                        continue;

                    // Two-axis wall check: neighbor on positive side AND negative side
                    bool wallXPos = IsWall(room, dx + 1, dy, dz, sizex, sizey, sizez);
                    bool wallXNeg = IsWall(room, dx - 1, dy, dz, sizex, sizey, sizez);
                    bool wallYPos = IsWall(room, dx, dy + 1, dz, sizex, sizey, sizez);
                    bool wallYNeg = IsWall(room, dx, dy - 1, dz, sizex, sizey, sizez);
                    bool wallZPos = IsWall(room, dx, dy, dz + 1, sizex, sizey, sizez);
                    bool wallZNeg = IsWall(room, dx, dy, dz - 1, sizex, sizey, sizez);

                    // IsWall treats cells outside the box as not walls, so a cell on a face of the
                    // box can never be trapped along the axis that leaves it.
                    int wallCount = (wallXPos ? 1 : 0) + (wallXNeg ? 1 : 0) +
                                    (wallYPos ? 1 : 0) + (wallYNeg ? 1 : 0) +
                                    (wallZPos ? 1 : 0) + (wallZNeg ? 1 : 0);

                    // Only highlight positions sandwiched between walls on at least one two-axis pair
                    if (wallCount < 2)
                        continue;

                    // Example: an interior cell whose neighbors at dx-1 and dx+1 are both
                    // non-interior cells inside the box is trappedX; the wallCount test above is
                    // implied by any trapped pair and only exits early.
                    bool trappedX = wallXPos && wallXNeg;
                    bool trappedY = wallYPos && wallYNeg;
                    bool trappedZ = wallZPos && wallZNeg;

                    if (!(trappedX || trappedY || trappedZ))
                        continue;

                    var pos = new BlockPos(
                        room.Location.X1 + dx,
                        room.Location.Y1 + dy,
                        room.Location.Z1 + dz);

                    // Don't highlight existing solid blocks (walls, not cuts)
                    var block = ba.GetBlock(pos, BlockLayersAccess.Solid);
                    // A cell that already holds a likely sealing block is not treated as a gap.
                    if (block != null && RoomColorHelper.IsLikelyRoomSeal(block))
                        continue;

                    int color = RoomColorHelper.ExitColor();
                    if (!cache.TryGetValue(pos, out int cached)
                        || cached != color)
                    {
                        cache[pos] = color;
                        poses.Add(pos);
                        colors.Add(color);
                        // Each magenta cell added counts as one problem.
                        problemsHighlighted++;
                    }
                }
            }
        }

        return problemsHighlighted;
    }

    // ── Geometry helpers ────────────────────────

    private static bool IsInterior(Room room, int dx, int dy, int dz, int sizex, int sizey, int sizez)
    {
        if (dx < 0 || dx >= sizex || dy < 0 || dy >= sizey || dz < 0 || dz >= sizez)
            return false;

        // Cells are numbered with x varying fastest, then z, then y, one bit per cell and eight
        // per byte. Example: sizex=5, sizez=4, dx=2, dy=1, dz=3 gives (1*4+3)*5+2 = 37, byte 4,
        // bit 5.
        int relPosIndex3d = (dy * sizez + dz) * sizex + dx;
        // An index past the end of the array is read as not interior instead of throwing.
        if (relPosIndex3d / 8 >= room.PosInRoom!.Length)
            return false;

        return (room.PosInRoom[relPosIndex3d / 8] & (1 << (relPosIndex3d % 8))) != 0;
    }

    private static bool IsWall(Room room, int dx, int dy, int dz, int sizex, int sizey, int sizez)
    {
        // Out-of-box cells return false here, whereas inside the box any cell that is not interior
        // is a wall.
        if (dx < 0 || dx >= sizex || dy < 0 || dy >= sizey || dz < 0 || dz >= sizez)
            return false;
        return !IsInterior(room, dx, dy, dz, sizex, sizey, sizez);
    }

    /// <summary>
    /// Checks the six face neighbors only; diagonal contact does not put a cell in the shell.
    /// </summary>
    private static bool HasInteriorNeighbor(Room room, int dx, int dy, int dz, int sizex, int sizey, int sizez)
    {
        return IsInterior(room, dx + 1, dy, dz, sizex, sizey, sizez)
            || IsInterior(room, dx - 1, dy, dz, sizex, sizey, sizez)
            || IsInterior(room, dx, dy + 1, dz, sizex, sizey, sizez)
            || IsInterior(room, dx, dy - 1, dz, sizex, sizey, sizez)
            || IsInterior(room, dx, dy, dz + 1, sizex, sizey, sizez)
            || IsInterior(room, dx, dy, dz - 1, sizex, sizey, sizez);
    }

    // ── Description helpers ─────────────────────

    internal static string DescribeRoom(Room room)
    {
        int sizex = room.Location.X2 - room.Location.X1 + 1;
        int sizey = room.Location.Y2 - room.Location.Y1 + 1;
        int sizez = room.Location.Z2 - room.Location.Z1 + 1;

        bool isOpen = room.ExitCount > 0;
        bool isGreenhouse = room.SkylightCount > room.NonSkylightCount && room.SkylightCount > 0;

        // Open is checked first, so a room with exits is never described as a greenhouse or
        // cellar.
        if (isOpen)
            return $"Room is open — {room.ExitCount} exit(s). Magenta highlights show gaps to seal. ({sizex}x{sizey}x{sizez})";
        if (isGreenhouse)
            return $"Enclosed greenhouse highlighted in green. Orange = skylight wall blocks. (skylight {room.SkylightCount}, non-skylight {room.NonSkylightCount}) ({sizex}x{sizey}x{sizez})";
        if (room.IsSmallRoom)
            return $"Enclosed cellar highlighted in blue. Orange = wall blocks leaking skylight. ({sizex}x{sizey}x{sizez})";
        return $"Enclosed room highlighted in yellow. Orange = wall blocks leaking skylight. ({sizex}x{sizey}x{sizez})";
    }

    internal static string DescribeRoomListEntry(Room room, int index)
    {
        int sizex = room.Location.X2 - room.Location.X1 + 1;
        int sizey = room.Location.Y2 - room.Location.Y1 + 1;
        int sizez = room.Location.Z2 - room.Location.Z1 + 1;

        bool isEnclosed = room.ExitCount == 0;
        bool isGreenhouse = room.SkylightCount > room.NonSkylightCount && room.SkylightCount > 0;

        string roomType;
        // Here cellar wins over greenhouse, the reverse of DescribeRoom's order, so a small
        // skylight-dominant room is listed as Cellar but described as a greenhouse.
        if (room.IsSmallRoom) roomType = "Cellar";
        else if (isGreenhouse) roomType = "Greenhouse";
        else roomType = "Room";

        string status = isEnclosed ? "enclosed OK" : $"open ({room.ExitCount} exits) X";

        // Skylight counts are appended only when at least one of them is nonzero.
        string countInfo = (room.SkylightCount > 0 || room.NonSkylightCount > 0)
            ? $"  (skylight {room.SkylightCount}, non-skylight {room.NonSkylightCount})"
            : "";

        return $"[{index}] {sizex}x{sizey}x{sizez} {roomType}, {status}{countInfo}";
    }
}
