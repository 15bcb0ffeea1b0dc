/*
 * Plans a bee's flight as an array of points: it starts in front of a hive entrance, visits a
 * random number of randomly chosen plants, hovers at several random points inside each plant's
 * box, then flies back and ends at the entrance. Plant and entrance positions are relative to the
 * hive's world block, and block lookups add that anchor, except TryGetTargetBoxAtWorldBlock, which
 * passes world coordinates with a zero anchor. Reachability is tested by sampling along straight
 * segments and, when a segment is blocked, by trying one detour waypoint from a fixed offset
 * table. All methods share static scratch collections that GeneratePath clears on entry and copies
 * out with ToArray at the end.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RoamingBees.Particles;

public static class BeePathGeneration
{
    /// <summary>
    /// Shared source for every random choice here: the plant count, the plant pick, the hover count
    /// and the point offsets.
    /// </summary>
    private static Random random { get; } = new Random();
    /// <summary>
    /// Scratch list the path is built in. The helper methods append to it, and GeneratePath returns
    /// a copy of it.
    /// </summary>
    private static List<BeePlannedPathPoint> temp_list { get; } = new List<BeePlannedPathPoint>();

    /// <summary>
    /// The caller's plant positions, copied for one GeneratePath call.
    /// </summary>
    private static List<Vector3> temp_plants { get; } = new List<Vector3>();
    /// <summary>
    /// Plants already visited in this call. They are keyed by the listed, unadjusted position so
    /// that TryPickPlantPosition can skip them.
    /// </summary>
    private static HashSet<Vector3> used_plants { get; } = new HashSet<Vector3>();

    /// <summary>
    /// Bounds for the number of plant visits tried. GeneratePath passes max_plants_high + 1 to
    /// Random.Next so that both ends, 2 and 14, can occur.
    /// </summary>
    private const int max_plants_low = 2;
    private const int max_plants_high = 14;

    public static BeePlannedPathPoint[] GeneratePath(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 beehiveEntrancePosition, Vector3 frontDirection, List<Vector3> plantPositions)
    {
        // The static collections keep their contents between calls, so all three are reset before
        // planning.
        temp_list.Clear();
        temp_plants.Clear();
        used_plants.Clear();
        foreach (var pos in plantPositions)
        {
            temp_plants.Add(pos);
        }

        int plant_count = random.Next(max_plants_low, max_plants_high + 1);
        for (int i = 0; i < plant_count; i++)
        {

            Vector3 last_position;
            // The first visit starts from the point in front of the entrance, and later visits
            // continue from the last point added. A visit that adds nothing leaves the start point
            // unchanged for the next iteration.
            if (temp_list.Count <= 0)
            {
                last_position = GetFrontOfEntrance(beehiveEntrancePosition, frontDirection);
            }
            else
            {
                last_position = temp_list[^1].Position;
            }

            PickTargetAndGeneratePathPoints(blockAccessor, hiveWorldPos, last_position);
        }

        // The list is empty when no plant could be picked or reached, for example when
        // plantPositions is empty.
        if (temp_list.Count == 0)
        {
            return Array.Empty<BeePlannedPathPoint>();
        }

        // Path back to hive
        GetReturnPath(blockAccessor, hiveWorldPos, temp_list[^1].Position, beehiveEntrancePosition, frontDirection);

        // Slow down near the end of the path
        BeePlannedPathPoint lastPoint = temp_list[^1];
        // After GetReturnPath, the last point is always the spot in front of the entrance. It is
        // read, changed and written back so that the flag lands in the list entry.
        lastPoint.IsSlowdown = true;
        temp_list[^1] = lastPoint;

        // Start and end at the hive entry Point (Exact center of entry block)
        temp_list.Add(new BeePlannedPathPoint(beehiveEntrancePosition, false, true));

        // ToArray copies the list, so the returned array is unaffected when the next call clears
        // temp_list.
        return temp_list.ToArray();
    }

    public static bool TryGetTargetBoxAtWorldBlock(IBlockAccessor blockAccessor, BlockPos blockPosWorld, out Cuboidf targetBox)
    {
        // The box stays empty when false is returned.
        targetBox = new Cuboidf();
        Vector3 blockCenter = new Vector3(blockPosWorld.X + 0.5f, blockPosWorld.Y + 0.5f, blockPosWorld.Z + 0.5f);
        // Is plant
        var (plantOffset, plantSize) = GetPlantOffsetAndSize(blockAccessor, blockCenter, new BlockPos(0, 0, 0));
        if (!plantOffset.HasValue || !plantSize.HasValue)
        {
            // no plant to target
            return false;
        }

        Vector3 adjustPlantCenter = AdjustCenter(blockCenter, plantOffset.Value, plantSize.Value);
        Vector3 halfSize = plantSize.Value * 0.5f;
        // The box spans plantSize around the adjusted center, in world coordinates.
        targetBox = new Cuboidf(adjustPlantCenter.X - halfSize.X, adjustPlantCenter.Y - halfSize.Y, adjustPlantCenter.Z - halfSize.Z, adjustPlantCenter.X + halfSize.X, adjustPlantCenter.Y + halfSize.Y, adjustPlantCenter.Z + halfSize.Z);
        return true;
    }

    /// <summary>
    /// Adds the block-local offset to the block's floored corner and raises Y by half the height,
    /// giving the box center. For example, blockCenter (3.5, 7.5, -1.5), offset (0.5, 0, 0.5) and
    /// height 0.5 give corner (3, 7, -2) and center (3.5, 7.25, -1.5).
    /// </summary>
    private static Vector3 AdjustCenter(Vector3 blockCenter, Vector3 plantOffset, Vector3 plantSize)
    {
        Vector3 blockCorner = new Vector3((int)Math.Floor(blockCenter.X), (int)Math.Floor(blockCenter.Y), (int)Math.Floor(blockCenter.Z));
        return new Vector3(blockCorner.X + plantOffset.X, blockCorner.Y + plantOffset.Y + (plantSize.Y * 0.5f), blockCorner.Z + plantOffset.Z);
    }

    /// <summary>
    /// Returns the offset and size of the plant in the given block (a plant container or a plant),
    /// or nulls when the block holds no plant.
    /// </summary>
    private static (Vector3? plantOffset, Vector3? plantSize) GetPlantOffsetAndSize(IBlockAccessor blockAccessor, Vector3 blockCenter, BlockPos hiveWorldPos)
    {
        // Flooring maps any point inside a block to that block. Adding hiveWorldPos then turns the
        // hive-relative block into a world block.
        var roundedBlockCenter = new BlockPos((int)Math.Floor(blockCenter.X), (int)Math.Floor(blockCenter.Y), (int)Math.Floor(blockCenter.Z));
        BlockPos blockPosWorld = roundedBlockCenter + hiveWorldPos;
        Block block = blockAccessor.GetBlock(blockPosWorld);
        JsonObject attributes = block.GetAttributes(blockAccessor, blockPosWorld);

        // The container test runs first, and the plant test runs only when the container test
        // fails.
        if (TryGetPlantContainerOffsetAndSize(blockAccessor, blockPosWorld, block, attributes, out Vector3 offset, out Vector3 size) ||
            TryGetBlockPlantOffsetAndSize(blockAccessor, blockPosWorld, block, attributes, out offset, out size))
        {
            return (offset, size);
        }

        return (null, null);
    }

    private static bool TryGetPlantContainerOffsetAndSize(IBlockAccessor blockAccessor, BlockPos blockPosWorld, Block block, JsonObject attributes, out Vector3 offset, out Vector3 size)
    {
        offset = default;
        size = default;
        // The match is on the block class name, so only that exact class qualifies.
        if (block.Class != "BlockPlantContainer")
        {
            return false;
        }

        Cuboidf[] boxes = block.GetSelectionBoxes(blockAccessor, blockPosWorld);
        // Only the first selection box is used for the horizontal center and size.
        if (boxes.Length == 0)
        {
            return false;
        }

        Cuboidf sel = boxes[0];

        // A missing fillHeight defaults to 0.5. A missing sitHeight defaults to 0.2 above the
        // fill, capped at 0.9.
        float fillHeight = attributes["fillHeight"]?.AsFloat(0.5f) ?? 0.5f;
        float sitHeight = attributes["sitHeight"]?.AsFloat(Math.Min(0.9f, fillHeight + 0.2f)) ?? Math.Min(0.9f, fillHeight + 0.2f);

        // The box runs from just above the fill to just above the sit height, clamped inside the
        // block. For example, fill 0.5 and sit 0.7 give minY 0.55, maxY 0.8 and sizeY 0.25.
        float minY = Math.Clamp(fillHeight + 0.05f, 0f, 0.95f);
        float maxY = Math.Clamp(sitHeight + 0.1f, minY + 0.05f, 0.98f);
        float sizeY = maxY - minY;

        // X and Z are the selection box center, and Y is the bottom of the box. AdjustCenter later
        // adds these to the block corner.
        offset = new Vector3((float)sel.Center.X, minY, (float)sel.Center.Z);
        size = new Vector3(sel.Width, sizeY, sel.Length);
        return true;
    }

    private static bool TryGetBlockPlantOffsetAndSize(IBlockAccessor blockAccessor, BlockPos blockPosWorld, Block block, JsonObject attributes, out Vector3 offset, out Vector3 size)
    {
        offset = default;
        size = default;
        // Only plants with a nonzero RandomDrawOffset count. Every other block falls through to
        // "no plant".
        if (block is not BlockPlant plant || plant.RandomDrawOffset == 0)
        {
            return false;
        }
        Cuboidf[] boxes = plant.GetSelectionBoxes(blockAccessor, blockPosWorld);
        if (boxes.Length == 0)
        {
            return false;
        }

        Cuboidf sel = boxes[0];

        // The height comes from drawnHeight divided by 32, optionally scaled by sitHeight. For
        // example, drawnHeight 16 gives 0.5, and a sitHeight of 1.5 makes that 0.75.
        float sizeY = plant.drawnHeight / 32f;
        JsonObject? sitHeightModifierAttr = attributes["sitHeight"];
        if (sitHeightModifierAttr != null)
        {
            float sitHeightModifier = sitHeightModifierAttr.AsFloat(1f);
            sizeY *= sitHeightModifier;
        }

        // A Y offset of 0 puts the bottom of the box on the block floor.
        offset = new Vector3((float)sel.Center.X, 0f, (float)sel.Center.Z);
        size = new Vector3(sel.Width, sizeY, sel.Length);
        return true;
    }

    /// <summary>
    /// Picks an unused plant at random and adds path points within its bounds.
    /// If the picked plant can't be reached, tries once more with a nearby plant.
    /// </summary>
    private static void PickTargetAndGeneratePathPoints(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 lastPosition)
    {
        // The first attempt picks from all unused plants. The second attempt runs only if the
        // first plant was unreachable, and it only considers plants within 5 of lastPosition.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            bool nearbyOnly = attempt == 1;
            // False means no eligible unused plant is left, so this visit adds no points.
            if (!TryPickPlantPosition(lastPosition, nearbyOnly, out Vector3 plantCenter))
            {
                // No plant left to pick; this bee is stuck! Quit.
                return;
            }
            // The listed position, which is what marks the plant used.
            Vector3 listedPosition = plantCenter;

            // plantCenter is hive-relative, and hiveWorldPos turns it into a world block for the
            // lookup.
            var (plantOffset, plantSize) = GetPlantOffsetAndSize(blockAccessor, plantCenter, hiveWorldPos);
            if (plantSize.HasValue && plantOffset.HasValue)
            {
                plantCenter = AdjustCenter(plantCenter, plantOffset.Value, plantSize.Value);
            }

            // Without plant data, the target is a 1x1x1 box around the listed position itself.
            Vector3 targetSize = plantSize ?? new Vector3(1, 1, 1);

            bool success = TryPickPlantTarget(blockAccessor, hiveWorldPos, lastPosition, plantCenter, targetSize, out Vector3 plantTarget, out var waypoint, biasUpwards: true);
            if (success)
            {
                // The plant is marked only on success. A plant that failed stays available, so the
                // nearby retry may choose it again.
                used_plants.Add(listedPosition);

                if (waypoint != null)
                {
                    temp_list.Add(new BeePlannedPathPoint(waypoint.Value, true));
                }
                GetPlantTargets(plantCenter, targetSize, plantTarget);
                return;
            }
        }
    }

    /// <summary>
    /// Single-pass reservoir sampling picks uniformly among eligible plants. The i-th eligible
    /// plant replaces the choice with chance 1/i. With three eligible plants, the first is kept
    /// with chance 1 × 1/2 × 2/3 = 1/3, and each of the others also has chance 1/3.
    /// </summary>
    private static bool TryPickPlantPosition(Vector3 lastPosition, bool nearbyOnly, out Vector3 blockCenter)
    {
        blockCenter = Vector3.Zero;
        int count = 0;
        for (int i = 0; i < temp_plants.Count; i++)
        {
            Vector3 pos = temp_plants[i];
            if (used_plants.Contains(pos))
            {
                // already used this plant.
                continue;
            }
            // The distance is measured in the same hive-relative space as the stored positions.
            if (nearbyOnly && Vector3.Distance(lastPosition, pos) > 5)
            {
                // too far for a nearby pick
                continue;
            }
            count++;
            // probability of picking the current one (1 in count)
            if (random.Next(count) == 0)
            {
                blockCenter = pos;
            }
        }

        // When count is 0, blockCenter stays Vector3.Zero and must not be used.
        return count > 0;
    }

    // blockCenter here is the center of the selection box
    private static void GetPlantTargets(Vector3 blockCenter, Vector3 plantSize, Vector3 firstTarget)
    {
        temp_list.Add(new BeePlannedPathPoint(firstTarget));

        // Next(3, 10) yields 3 to 9 points in total. The first target counts as one, so 2 to 8
        // more random points follow.
        int plant_target_count = random.Next(3, 10);
        for (int i = 1; i < plant_target_count; i++)
        {
            temp_list.Add(new BeePlannedPathPoint(GetRandomPointInPlantBlock(blockCenter, plantSize)));
        }
    }

    private static bool TryPickPlantTarget(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 lastPosition, Vector3 blockCenter, Vector3 plantSize, out Vector3 target, out Vector3? waypoint, bool biasUpwards = false)
    {
        waypoint = null;
        // Only one random target is drawn. If neither the direct line nor one waypoint reaches it,
        // the caller's attempt fails rather than redrawing.
        target = GetRandomPointInPlantBlock(blockCenter, plantSize, biasUpwards);
        if (HasLineOfSight(blockAccessor, hiveWorldPos, lastPosition, target))
        {
            return true;
        }
        // At most one waypoint is inserted, and it must see both lastPosition and the target.
        if (TryFindWaypoint(blockAccessor, hiveWorldPos, lastPosition, target, out var newWaypoint))
        {
            waypoint = newWaypoint;
            return true;
        }
        // No way to reach the target.
        return false;
    }

    private static Vector3 GetRandomPointInPlantBlock(Vector3 blockCenter, Vector3 plantSize, bool biasUpwards = false)
    {
        // Each horizontal offset lies in [-half, +half) of the box size, so the point stays within
        // the plant's box around blockCenter.
        double halfWidth = plantSize.X / 2;
        float dx = (float)(random.NextDouble() * plantSize.X - halfWidth);

        double halfLength = plantSize.Z / 2;
        float dz = (float)(random.NextDouble() * plantSize.Z - halfLength);

        double halfHeight = plantSize.Y / 2;
        // Biases the target position to the high end of the plant's bounding box.
        float dy = biasUpwards ? (float)halfHeight : (float)(random.NextDouble() * plantSize.Y - halfHeight);

        return blockCenter + new Vector3(dx, dy, dz);
    }

    internal static bool HasLineOfSight(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float totalDistance = delta.Length();
        // Very short segments count as clear. Segments up to 0.2 long also pass below, because no
        // sample fits between the two end margins.
        if (totalDistance < 0.1f)
        {
            return true;
        }
        Vector3 direction = Vector3.Normalize(delta);
        const float startOffset = 0.1f;
        const float endOffset = 0.1f;
        if (totalDistance <= startOffset + endOffset)
        {
            return true;
        }

        // Do not test the starting block; bees need to pass out of it.
        Vec3i skipBlock = new(
            (int)MathF.Floor(from.X),
            (int)MathF.Floor(from.Y),
            (int)MathF.Floor(from.Z));

        // Samples run from 0.1 to 0.1 short of the end in steps of 0.4. For example, a length of 2
        // samples at 0.1, 0.5, 0.9, 1.3 and 1.7.
        const float sampleDistance = 0.4f;
        const float railOffset = 0.25f;

        // This is a horizontal vector perpendicular to the direction. The rails test points 0.25
        // to each side to keep clearance for the bee's width. For a purely vertical segment it is
        // zero, and only the center line is tested.
        Vector3 crossAroundAxis = new Vector3(-direction.Z, 0f, direction.X);
        Vector3 rail = crossAroundAxis.Length() > 0.001f
            ? Vector3.Normalize(crossAroundAxis) * railOffset
            : Vector3.Zero;
        Vector3 railNeg = rail * -1f;

        for (float d = startOffset; d <= totalDistance - endOffset; d += sampleDistance)
        {
            Vector3 sample = from + direction * d;
            if (IsBlockedAt(blockAccessor, hiveWorldPos, sample.X, sample.Y, sample.Z, skipBlock))
            {
                return false;
            }
            if (rail != Vector3.Zero && IsBlockedAt(blockAccessor, hiveWorldPos, sample.X + rail.X, sample.Y, sample.Z + rail.Z, skipBlock))
            {
                return false;
            }
            if (railNeg != Vector3.Zero && IsBlockedAt(blockAccessor, hiveWorldPos, sample.X + railNeg.X, sample.Y, sample.Z + railNeg.Z, skipBlock))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsBlockedAt(IBlockAccessor blockAccessor, BlockPos anchor, float rx, float ry, float rz, Vec3i skipBlock)
    {
        Vec3i samplePos = new(
             (int)MathF.Floor(rx),
             (int)MathF.Floor(ry),
             (int)MathF.Floor(rz));
        // The comparison uses hive-relative block coordinates, like skipBlock, so any sample
        // inside the start block is ignored.
        if (samplePos == skipBlock)
        {
            return false;
        }
        return BlocksLineOfSight(GetBlockAtRelative(blockAccessor, anchor, rx, ry, rz));
    }

    private static Block GetBlockAtRelative(IBlockAccessor blockAccessor, BlockPos anchor, float rx, float ry, float rz)
    {
        // The relative coordinates are floored before the anchor is added, which turns them into a
        // world block.
        BlockPos samplePos = new(
            anchor.X + (int)MathF.Floor(rx),
            anchor.Y + (int)MathF.Floor(ry),
            anchor.Z + (int)MathF.Floor(rz));
        return blockAccessor.GetBlock(samplePos);
    }

    internal static bool TryFindWaypoint(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 from, Vector3 to, out Vector3 waypoint)
    {
        // Candidates are tried around the midpoint first, then around the start, then around the
        // end. The first one that sees both ends wins.
        Vector3 midpoint = (from + to) * 0.5f;
        if (TryWaypointsAroundPosition(blockAccessor, hiveWorldPos, from, to, midpoint, Offsets, out waypoint))
        {
            return true;
        }
        if (TryWaypointsAroundPosition(blockAccessor, hiveWorldPos, from, to, from, Offsets, out waypoint))
        {
            return true;
        }
        if (TryWaypointsAroundPosition(blockAccessor, hiveWorldPos, from, to, to, Offsets, out waypoint))
        {
            return true;
        }
        return false;
    }

    private static bool TryWaypointsAroundPosition(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 from, Vector3 to, Vector3 basePos, Vector3[] offsets, out Vector3 waypoint)
    {
        waypoint = Vector3.Zero;
        // The offsets are tried in table order, so nearer candidates are preferred.
        for (int i = 0; i < offsets.Length; i++)
        {
            Vector3 offset = offsets[i];
            Vector3 candidateWaypoint = GetOuterEdgePosition(basePos, offset);
            if (HasLineOfSight(blockAccessor, hiveWorldPos, from, candidateWaypoint) &&
                HasLineOfSight(blockAccessor, hiveWorldPos, candidateWaypoint, to))
            {
                waypoint = candidateWaypoint;
                return true;
            }
        }
        return false;
    }

    internal static Vector3 GetOuterEdgePosition(Vector3 basePos, Vector3 offset)
    {
        // Each nonzero component is pushed a further 0.5 away from zero. For example, (2, 0, -1)
        // becomes (2.5, 0, -1.5), and (0, 1.5, 0) becomes (0, 2, 0).
        return basePos + new Vector3(
            offset.X != 0f ? offset.X + 0.5f * MathF.Sign(offset.X) : 0f,
            offset.Y != 0f ? offset.Y + 0.5f * MathF.Sign(offset.Y) : 0f,
            offset.Z != 0f ? offset.Z + 0.5f * MathF.Sign(offset.Z) : 0f
        );
    }

    internal static bool BlocksLineOfSight(Block block)
    {
        // A null block or block id 0 never blocks.
        if (block is null || block.BlockId == 0)
        {
            return false;
        }
        if (block.IsLiquid())
        {
            // Line of sight is blocked by ALL liquids (lava and water)
            return true;
        }
        // Apart from liquids, a block blocks only if it has collision boxes. Blocks without them,
        // even when solid-looking in selection, let the bee pass.
        if (block.CollisionBoxes is not null && block.CollisionBoxes.Length > 0)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Appends the way home and always ends with the point in front of the entrance. It uses the
    /// direct line if that is clear, otherwise one waypoint, and otherwise retraces the outbound
    /// path.
    /// </summary>
    private static void GetReturnPath(IBlockAccessor blockAccessor, BlockPos hiveWorldPos, Vector3 lastPosition, Vector3 beehiveEntrancePosition, Vector3 frontDirection)
    {
        Vector3 returnPathStart = GetFrontOfEntrance(beehiveEntrancePosition, frontDirection);
        // If line of sight back to the hive front exists, return directly instead of generating more waypoints.

        if (HasLineOfSight(blockAccessor, hiveWorldPos, lastPosition, returnPathStart))
        {
            temp_list.Add(new BeePlannedPathPoint(returnPathStart, true));
            return;
        }

        if (TryFindWaypoint(blockAccessor, hiveWorldPos, lastPosition, returnPathStart, out var waypoint))
        {
            temp_list.Add(new BeePlannedPathPoint(waypoint, true));
            temp_list.Add(new BeePlannedPathPoint(returnPathStart, true));
        }
        else
        {
            // i starts from the count before appending, so new entries don't affect the walk. All
            // earlier points are added in reverse, starting with a repeat of the last point and
            // ending with the first.
            for (int i = temp_list.Count - 1; i >= 0; i--)
            {
                temp_list.Add(new BeePlannedPathPoint(temp_list[i].Position, true));
            }
            temp_list.Add(new BeePlannedPathPoint(returnPathStart, true));
        }
    }

    internal static Vector3 GetFrontOfEntrance(Vector3 beehiveEntrancePosition, Vector3 frontDirection)
    {
        // The point is half a block out along the normalized front and 0.2 up. For example,
        // entrance (0.5, 1.5, 0.5) with front (2, 0, 0) gives (1.0, 1.7, 0.5).
        return beehiveEntrancePosition + Vector3.Normalize(frontDirection) * 0.5f + Vector3.UnitY * 0.2f;
    }

    /// <summary>
    /// 28 detour offsets, grouped by growing distance. GetOuterEdgePosition adds 0.5 to each
    /// nonzero component, so (1, 0, 0) reaches 1.5 blocks out.
    /// </summary>
    internal static Vector3[] Offsets { get; } =
    [
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1),
        new(1, 0, 1), new(1, 0, -1), new(-1, 0, 1), new(-1, 0, -1),
        new(0, 1.5f, 0), new(0, -1.5f, 0),
        new(2, 0, 0), new(-2, 0, 0), new(0, 0, 2), new(0, 0, -2),
        new(2, 0, 1), new(2, 0, -1), new(-2, 0, 1), new(-2, 0, -1),
        new(1, 0, 2), new(1, 0, -2), new(-1, 0, 2), new(-1, 0, -2),
        new(3, 0, 0), new(-3, 0, 0), new(0, 0, 3), new(0, 0, -3),
        new(0, 3, 0), new(0, -3, 0)
    ];
}
