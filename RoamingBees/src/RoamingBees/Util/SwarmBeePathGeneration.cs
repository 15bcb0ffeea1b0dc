/*
 * Builds randomized flight paths as arrays of BeePlannedPathPoint, in coordinates relative to the
 * swarm's block position, for building, hovering, scouting and migrating bees. Each generator
 * clears the shared static temp_list, appends points in flight order and returns a copy.
 * AddLineOfSightSegment may append a detour waypoint into that same list, so it is called after a
 * segment's start point is added and before its end point. A segment with no line of sight and no
 * detour makes the generator return an empty array. NudgeOutOfSolid and IsSolidAt keep chosen
 * points out of solid blocks, and since the list and Random are shared, calls must not overlap.
 */
using ProtoBuf;
using System;
using System.Numerics;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System.Buffers;
using Vintagestory.API.Datastructures;
using System.Runtime.InteropServices;
using Vintagestory.API.Common.Entities;
using RoamingBees.Particles;

namespace RoamingBees.Util
{
    public static class SwarmBeePathGeneration
    {
        private const bool force_path_even_when_blocked = false;

        /// <summary>
        /// Projects the centroid of the hover surface onto the face named by swarmSide. A centroid
        /// (0.4,0.6,0.5) with "east" gives (1,0.6,0.5); unknown sides fall back to the north face,
        /// and an empty map uses the block centre.
        /// </summary>
        public static Vector3 ComputeHiddenAnchor(Vec3f[] hoverSurfaceMap, string swarmSide)
        {
            Vector3 hoverCenter = GetCentroid(hoverSurfaceMap);

            return swarmSide switch
            {
                "north" => new Vector3(hoverCenter.X, hoverCenter.Y, 0f),
                "south" => new Vector3(hoverCenter.X, hoverCenter.Y, 1f),
                "east" => new Vector3(1f, hoverCenter.Y, hoverCenter.Z),
                "west" => new Vector3(0f, hoverCenter.Y, hoverCenter.Z),
                "down" => new Vector3(hoverCenter.X, 0f, hoverCenter.Z),
                "up" => new Vector3(hoverCenter.X, 1f, hoverCenter.Z),
                _ => new Vector3(hoverCenter.X, hoverCenter.Y, 0f)
            };
        }

        public static BeePlannedPathPoint[] GenerateBuildingPath(
            IBlockAccessor blockAccessor,
            BlockPos swarmPos,
            Vector3 originEntranceRelative,
            Vector3 originFrontDir,
            Vector3 hiddenAnchor)
        {
            // The cell exit is intermediate, so the bee passes it without stopping. The front
            // point is a plain stop where the bee hovers for its dwell time, and the anchor is the
            // slowdown endpoint.
            temp_list.Clear();

            // 1. Cell exit: pin point stored in the cell
            temp_list.Add(new BeePlannedPathPoint(originEntranceRelative, isIntermediate: true, isSlowdown: false));

            // 2. Front of cell
            var frontPoint = BeePathGeneration.GetFrontOfEntrance(originEntranceRelative, originFrontDir);
            temp_list.Add(new BeePlannedPathPoint(frontPoint, isIntermediate: false, isSlowdown: false));

            // 3. Waypoint toward origin
            var waypoint = new Vector3(0.5f, 0.5f, 0.5f) + new Vector3(
                (float)(random.NextDouble() * 0.6 - 0.3),
                (float)(random.NextDouble() * 0.6 - 0.3),
                (float)(random.NextDouble() * 0.6 - 0.3));

            // The waypoint is the block centre jittered by up to 0.3 per axis. Checking line of
            // sight before adding it puts any detour between the front point and the waypoint.
            if (!AddLineOfSightSegment(blockAccessor, swarmPos, frontPoint, waypoint)) return Array.Empty<BeePlannedPathPoint>();
            temp_list.Add(new BeePlannedPathPoint(waypoint, isIntermediate: false, isSlowdown: false));

            // 4. Pass through centre
            if (!AddLineOfSightSegment(blockAccessor, swarmPos, waypoint, hiddenAnchor)) return Array.Empty<BeePlannedPathPoint>();
            // 5. Final destination: the hidden anchor
            temp_list.Add(new BeePlannedPathPoint(hiddenAnchor, isIntermediate: false, isSlowdown: true));

            // ToArray copies the list, so the next call's Clear leaves this path intact.
            return temp_list.ToArray();
        }

        public static BeePlannedPathPoint[] GenerateHoverPath(
            IBlockAccessor blockAccessor,
            BlockPos swarmPos,
            Vec3f[] hoverSurfaceMap,
            Vector3 hiddenAnchor,
            string swarmSide)
        {
            if (hoverSurfaceMap.Length == 0)
                return [];

            temp_list.Clear();

            // Points from the swarm's face into the block; the north face sits at z=0, so inward
            // is +Z.
            Vector3 inward = swarmSide switch
            {
                "north" => new Vector3(0, 0, 1),
                "south" => new Vector3(0, 0, -1),
                "east" => new Vector3(-1, 0, 0),
                "west" => new Vector3(1, 0, 0),
                "up" => new Vector3(0, -1, 0),
                "down" => new Vector3(0, 1, 0),
                _ => new Vector3(0, 0, 1)
            };
            // A reference axis parallel to inward would make the cross product zero and Normalize
            // return NaN, so vertical sides use UnitX.
            var worldRef = Math.Abs(inward.Y) < 0.99f
                ? Vector3.UnitY
                : Vector3.UnitX;
            var perp = Vector3.Normalize(Vector3.Cross(inward, worldRef));

            // In half the cases the hover points are up to 10 draws from the surface map, with
            // replacement, so points can repeat.
            if (random.NextDouble() < 0.5)
            {
                var numPoints = Math.Min(10, hoverSurfaceMap.Length);
                for (int j = 0; j < numPoints; j++)
                {
                    var surfacePoint = hoverSurfaceMap[random.Next(hoverSurfaceMap.Length)];
                    temp_list.Add(new BeePlannedPathPoint(new Vector3(surfacePoint.X, surfacePoint.Y, surfacePoint.Z)));
                }
            }
            else
            {
                // Branch: random walk through the air reachable from the anchor,
                // so the path always sits in passable space.
                var numPoints = random.Next(2, 4);
                var current = hiddenAnchor;
                for (int j = 0; j < numPoints; j++)
                {
                    // Each step moves 0.1 to 0.5 along inward, about ±0.13 along perp, and ±0.1
                    // vertically except on the up and down sides. random.Next(2,4) gives 2 or 3
                    // steps.
                    var outward = (float)random.NextDouble() * 0.4f + 0.1f;
                    var lateral = (float)random.NextDouble() * 0.27f - 0.13f;
                    var updown = Math.Abs(inward.Y) < 0.99f ? (float)random.NextDouble() * 0.2f - 0.1f : 0f;
                    var candidate = current + inward * outward + perp * lateral + Vector3.UnitY * updown;
                    var nudged = NudgeOutOfSolid(blockAccessor, swarmPos, candidate);
                    // If no free spot is found nearby, the step stays at the previous point.
                    candidate = nudged ?? current;
                    temp_list.Add(new BeePlannedPathPoint(candidate));
                    current = candidate;
                }
            }
            
            // Fisher–Yates shuffle of the hover points only; the anchor is appended afterwards, so
            // the path always ends there.
            for (int i = temp_list.Count - 1; i > 0; i--)
            {
                int randomIndex = random.Next(i + 1);
                (temp_list[i], temp_list[randomIndex]) = (temp_list[randomIndex], temp_list[i]);
            }
            temp_list.Add(new BeePlannedPathPoint(hiddenAnchor, isIntermediate: false, isSlowdown: true));
            return temp_list.ToArray();
        }

        // ─── SCOUT (Seeking) ─────────────────────────────────────────────────────
        public static BeePlannedPathPoint[] GenerateScoutPath(
            IBlockAccessor blockAccessor,
            BlockPos swarmPos,
            Vector3 targetEntranceRelative,
            Vector3 targetFrontDir,
            Vector3 hiddenAnchor)
        {
            temp_list.Clear();
            var frontDir = Vector3.Normalize(targetFrontDir);
            // The outer target sits one block in front of the entrance and cellHome 0.3 in front.
            // Both are nudged out of solids, and a point that is already free stays where it is.
            Vector3 target = targetEntranceRelative + frontDir * 1.0f;
            var nudged = NudgeOutOfSolid(blockAccessor, swarmPos, target);
            target = nudged ?? target;
            if (!AddLineOfSightSegment(blockAccessor, swarmPos, hiddenAnchor, target)) return Array.Empty<BeePlannedPathPoint>();
            // Intermediate, so the bee flies through it on the way to cellHome.
            temp_list.Add(new BeePlannedPathPoint(target, isIntermediate: true, isSlowdown: false));
            var cellHome = targetEntranceRelative + frontDir * 0.3f;
            nudged = NudgeOutOfSolid(blockAccessor, swarmPos, cellHome);
            cellHome = nudged ?? cellHome;
            // Bees at the entrance face back into it.
            var lookDir = -frontDir;
            temp_list.Add(new BeePlannedPathPoint(cellHome, isIntermediate: false, isSlowdown: false, LookDirection: lookDir));
            // Each extra point is offset from cellHome, not from the previous point. The offset is
            // 0 to 0.6 along frontDir, a ring of radius 0.4 across it, and ±0.2 vertically.
            var numPoints = random.Next(2, 4);
            var current = cellHome;
            for (int i = 0; i < numPoints; i++)
            {
                var forward = (float)random.NextDouble() * 0.6f;
                var updown = (float)random.NextDouble() * 0.4f - 0.2f;
                var angle = (float)random.NextDouble() * MathF.PI * 2;

                var worldRef = Math.Abs(frontDir.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX;
                var perp = Vector3.Normalize(Vector3.Cross(frontDir, worldRef));
                // perp and perp2 are unit vectors perpendicular to frontDir and to each other, so
                // the cos/sin mix has length exactly 0.4.
                var perp2 = Vector3.Cross(frontDir, perp);

                var lateral = perp * MathF.Cos(angle) * 0.4f + perp2 * MathF.Sin(angle) * 0.4f;

                var candidate = cellHome + frontDir * forward + lateral + Vector3.UnitY * updown;
                nudged = NudgeOutOfSolid(blockAccessor, swarmPos, candidate);
                candidate = nudged ?? cellHome;
                temp_list.Add(new BeePlannedPathPoint(candidate, isIntermediate: false, isSlowdown: false, LookDirection: lookDir));
                // Only the last point matters here; the return leg's line-of-sight check starts
                // from it.
                current = candidate;
            }

            if (!AddLineOfSightSegment(blockAccessor, swarmPos, current, hiddenAnchor)) return Array.Empty<BeePlannedPathPoint>();
            temp_list.Add(new BeePlannedPathPoint(hiddenAnchor, isIntermediate: false, isSlowdown: true));
            return temp_list.ToArray();
        }

        // ─── MIGRATION (Entering) ──────────────────────────────────────────────────
        public static BeePlannedPathPoint[] GenerateMigrationPath(
            IBlockAccessor blockAccessor,
            BlockPos swarmPos,
            Vector3 targetEntranceRelative,
            Vector3 targetFrontDir,
            Vector3 hiddenAnchor)
        {
            temp_list.Clear();
            // Starts at the anchor as a pass-through point, then crosses a waypoint jittered ±0.4
            // horizontally and ±0.3 vertically around the block centre.
            temp_list.Add(new BeePlannedPathPoint(hiddenAnchor, isIntermediate: true, isSlowdown: false));

            var waypoint = new Vector3(0.5f, 0.5f, 0.5f) + new Vector3(
                (float)(random.NextDouble() * 0.8 - 0.4),
                (float)(random.NextDouble() * 0.6 - 0.3),
                (float)(random.NextDouble() * 0.8 - 0.4));

            if (!AddLineOfSightSegment(blockAccessor, swarmPos, hiddenAnchor, waypoint)) return Array.Empty<BeePlannedPathPoint>();
            temp_list.Add(new BeePlannedPathPoint(waypoint, isIntermediate: true, isSlowdown: false));

            var frontPoint = BeePathGeneration.GetFrontOfEntrance(targetEntranceRelative, targetFrontDir);
            if (!AddLineOfSightSegment(blockAccessor, swarmPos, waypoint, frontPoint)) return Array.Empty<BeePlannedPathPoint>();
            // Both intermediate and slowdown, so it is passed within 0.6 without dwelling. Within
            // 2.5 of it, though, it still brings the 0.02 approach speed, stronger pull and no
            // wind noise.
            temp_list.Add(new BeePlannedPathPoint(frontPoint, isIntermediate: true, isSlowdown: true));
            temp_list.Add(new BeePlannedPathPoint(targetEntranceRelative, isIntermediate: false, isSlowdown: true));

            return temp_list.ToArray();
        }

        // This implementation pushes the point away from any surrounding solids
        private static Vector3? NudgeOutOfSolid(IBlockAccessor blockAccessor, BlockPos swarmPos, Vector3 relPos)
        {
            // A free point is returned unchanged. Otherwise offsets of 0.25, 0.5, 0.75 and 1.0 are
            // tried along six axis directions in the listed order, and the first free one wins. A
            // point at (0.5,-0.1,0.5) inside the floor is first tried at (0.5,0.15,0.5); null
            // means every axis-aligned try was solid.
            if (!IsSolidAt(blockAccessor, swarmPos, relPos))
                return relPos;
            Span<Vector3> directions =
            [
                Vector3.UnitY,   //up
                -Vector3.UnitY,  //down
                Vector3.UnitX,   //right
                -Vector3.UnitX,  //left
                Vector3.UnitZ,   //inside
                -Vector3.UnitZ,  //outside
            ];
            for (var r = 1; r <= 4; r++)
            {
                var planeStep = r * 0.25f;
                foreach (var dir in directions)
                {
                    var nextPos = relPos + dir * planeStep;
                    if (!IsSolidAt(blockAccessor, swarmPos, nextPos))
                    {
                        return nextPos;
                    }
                }
            }

            return null;
        }

        private static bool IsSolidAt(IBlockAccessor blockAccessor, BlockPos swarmPos, Vector3 relPos)
        {
            // Floor rather than truncation maps a relative coordinate to a block offset, so -0.1
            // lands in the block below the swarm.
            var pos = new BlockPos(swarmPos.X + (int)MathF.Floor(relPos.X), swarmPos.Y + (int)MathF.Floor(relPos.Y), swarmPos.Z + (int)MathF.Floor(relPos.Z));
            var block = blockAccessor.GetBlock(pos);
            // Missing blocks, air and blocks with Replaceable 6000 or more all count as passable.
            return block != null && block.BlockMaterial != EnumBlockMaterial.Air && block.Replaceable < 6000;
        }

        /// <summary>
        /// With a clear line nothing is added. Otherwise a detour from TryFindWaypoint is appended
        /// as an intermediate point, which is why callers add the segment's end only after this
        /// returns true.
        /// </summary>
        private static bool AddLineOfSightSegment(IBlockAccessor blockAccessor, BlockPos anchor, Vector3 from, Vector3 to)
        {
            if (BeePathGeneration.HasLineOfSight(blockAccessor, anchor, from, to))
                return true;

            if (BeePathGeneration.TryFindWaypoint(blockAccessor, anchor, from, to, out var wp))
            {
                temp_list.Add(new BeePlannedPathPoint(wp, isIntermediate: true, isSlowdown: false));
                return true;
            }

            return false;
        }

        private static Vector3 GetCentroid(Vec3f[] points)
        {
            // An empty map gives the block centre, so ComputeHiddenAnchor still has a point to
            // project.
            if (points.Length == 0)
                return new Vector3(0.5f, 0.5f, 0.5f);

            var sum = Vector3.Zero;
            foreach (var p in points)
                sum += new Vector3(p.X, p.Y, p.Z);

            return sum / points.Length;
        }

        static Random random { get; } = new Random();
        static List<BeePlannedPathPoint> temp_list { get; } = new List<BeePlannedPathPoint>();
    }
}
