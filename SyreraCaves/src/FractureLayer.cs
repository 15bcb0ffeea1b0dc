/*
 * Carves one horizontal band of caves into each generated chunk column and records how low the
 * band's floor lies. Generate first rebuilds, from the world seed alone, the rock clusters of the
 * chunk and its eight neighbours. For each column not inside a solid cluster it derives a floor
 * from three ridged samples of floorNoise. The ceiling comes from a gap term plus ceilingNoise
 * lumps, both shrunk toward ocean, and the blocks between are cleared. Floor heights are merged
 * into the map chunk's mod data under FractureFloorMapKey, keeping the lowest per column, and
 * GetFloorY recomputes the same floor on demand.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace SyreraCaves
{
    public class FractureLayer
    {
        // Noise generators
        private readonly SimplexNoise floorNoise;
        private readonly SimplexNoise ceilingNoise;

        // World properties
        private readonly int worldHeight;
        private readonly int floorOffset;
        private readonly int worldSeed;
        private readonly ICoreServerAPI api;
        private readonly int seaLevel;
        private readonly double noiseScale;

        // Storage map: floor heights per chunk, one entry per (wx, wz) pair.

        public const string FractureFloorMapKey = "syrera:fracturefloors";

        // Skip cluster radius range — constant across all layers.
        private const int GLOBAL_SKIP_RADIUS_MIN = 4;
        /// <summary>
        /// Used as Next(MIN, MAX + 1), so cluster radii run 4 to 16 inclusive before the per-axis
        /// stretch.
        /// </summary>
        private const int GLOBAL_SKIP_RADIUS_MAX = 16;

        // Randomization constants
        private const double SHELL_START = 0.8;
        /// <summary>
        /// Serves twice: as the chance a cluster is a shell, and as the chance each block in a
        /// shell's outer band is still cleared.
        /// </summary>
        private const double SHELL_ERODE_CHANCE = 0.2;
        /// <summary>
        /// Terrain at or above sea level gives an ocean factor of 1 and a full ceiling, while
        /// terrain 15 or more blocks below sea level gives 0 and collapses the ceiling onto the
        /// floor.
        /// </summary>
        private const int OCEAN_DEPTH_CUTOFF = 15;

        // Layer-specific properties — set per instance, not static
        public string Name { get; set; }
        public int MinHeight { get; set; }
        public int AvgHeight { get; set; } = 5;
        public int MaxHeight { get; set; } = 25;

        public FractureLayer(int seed, ICoreServerAPI api, FractureLayerConfig config)
        {
            worldSeed = seed;
            this.api = api;
            worldHeight = api.World.BlockAccessor.MapSizeY;

            floorOffset = config.FloorOffset;
            Name = config.Name;
            AvgHeight = config.AvgHeight;
            MinHeight = config.MinHeight;
            MaxHeight = config.MaxHeight;
            noiseScale = config.NoiseScale;

            seaLevel = api.World.SeaLevel;

            floorNoise = new SimplexNoise(
                new double[] { 0.03, 0.07, 0.15 },
                new double[] { 1.0, 0.5, 0.25 },
                seed + 100
            );
            ceilingNoise = new SimplexNoise(
                new double[] { 0.08, 0.25 },
                new double[] { 1.0, 0.5 },
                seed + 200
            );
        }

        public void Generate(int chunkX, int chunkZ, IWorldGenBlockAccessor accessor, bool hasSkipCluster)
        {
            var startX = chunkX * GlobalConstants.ChunkSize;
            var startZ = chunkZ * GlobalConstants.ChunkSize;
            var rng = new Random(worldSeed + chunkX * 92821 + chunkZ * 68921);

            // Edge noise for skip clusters (layer-independent)
            var surfaceNoise = new SimplexNoise(
                new double[] { 0.1, 0.25 },
                new double[] { 1.0, 0.5 },
                worldSeed + 9999
            );

            // Skip clusters from this chunk and its eight neighbours
            var globalClusterList = new List<(int cx, int cz, int radius, double rScale, double flattenZ, bool isShell)>();

            // A cluster centred in an adjacent chunk can reach across the border (radius up to 16,
            // stretched up to 1.35, plus edge noise), so the whole 3×3 neighbourhood is rebuilt to
            // keep clusters continuous between chunks.
            for (int offsetX = -1; offsetX <= 1; offsetX++)
            {
                for (int offsetZ = -1; offsetZ <= 1; offsetZ++)
                {
                    int neighborChunkX = chunkX + offsetX;
                    int neighborChunkZ = chunkZ + offsetZ;

                    // Seeded exactly like that neighbour's own per-chunk generator, so every chunk
                    // that rebuilds this neighbour draws the same cluster positions, radii and
                    // shapes.
                    var neighborRng = new Random(worldSeed + neighborChunkX * 92821 + neighborChunkZ * 68921);

                    int neighborSkipClusters = 0;
                    // About 40% of chunks get no cluster; otherwise one, plus a second at 35% and
                    // a third at 15%, drawn independently, for at most three.
                    if (neighborRng.NextDouble() < 0.6)
                    {
                        neighborSkipClusters = 1;
                        if (neighborRng.NextDouble() < 0.35)
                        {
                            neighborSkipClusters += 1;
                        }
                        if (neighborRng.NextDouble() < 0.15)
                        {
                            neighborSkipClusters += 1;
                        }
                    }

                    int chunkStartX = neighborChunkX * GlobalConstants.ChunkSize;
                    int chunkStartZ = neighborChunkZ * GlobalConstants.ChunkSize;
                    for (int i = 0; i < neighborSkipClusters; i++)
                    {
                        int radius = neighborRng.Next(GLOBAL_SKIP_RADIUS_MIN, GLOBAL_SKIP_RADIUS_MAX + 1);
                        // Centres sit 4 to 27 blocks into the neighbour's column on each axis;
                        // rScale and flattenZ each range 0.75 to 1.35, so radius 10 with rScale
                        // 1.2 spans 12 blocks along x.
                        int cx = chunkStartX + neighborRng.Next(4, 28);
                        int cz = chunkStartZ + neighborRng.Next(4, 28);
                        double rScale = 0.75 + neighborRng.NextDouble() * 0.6;
                        double flattenZ = 0.75 + neighborRng.NextDouble() * 0.6;

                        bool isShell = neighborRng.NextDouble() < SHELL_ERODE_CHANCE;
                        globalClusterList.Add((cx, cz, radius, rScale, flattenZ, isShell));
                    }
                }
            }

            var minOcean = seaLevel - OCEAN_DEPTH_CUTOFF;
            var blockPos = new BlockPos(0);

            // Terrain height map for the ocean factor; this layer's floor heights are collected locally
            var mapChunk = accessor.GetMapChunk(chunkX, chunkZ);
            var terrainHeightMap = mapChunk?.WorldGenTerrainHeightMap;
            var localFloorMap = new Dictionary<(int, int), int>();

            for (int dx = 0; dx < GlobalConstants.ChunkSize; dx++)
            {
                int worldX = startX + dx;
                for (int dz = 0; dz < GlobalConstants.ChunkSize; dz++)
                {
                    int worldZ = startZ + dz;
                    int idx = dz * GlobalConstants.ChunkSize + dx;

                    double surfaceHeight = terrainHeightMap != null ? terrainHeightMap[idx] : seaLevel;
                    // Example: a surface 7.5 blocks below sea level gives 7.5 / 15 = 0.5, halving
                    // the ceiling gap and lumps.
                    double oceanFactor = GameMath.Clamp((surfaceHeight - minOcean) / 15.0, 0.0, 1.0);

                    bool inClusterRegion = false;
                    double distToCluster = 0;
                    bool isShellLocation = false;

                    // Clusters are tested in neighbour order, and the first one containing the
                    // column decides its distance and shell status where clusters overlap.
                    foreach (var cluster in globalClusterList)
                    {
                        // Dividing each axis by its stretched radius makes 1.0 the ellipse
                        // boundary; 6 blocks off-centre in x with radius 10 and rScale 1.2 gives
                        // 0.5.
                        double dxCluster = (worldX - cluster.cx) / (cluster.radius * cluster.rScale);
                        double dzCluster = (worldZ - cluster.cz) / (cluster.radius * cluster.flattenZ);
                        double distance = Math.Sqrt(dxCluster * dxCluster + dzCluster * dzCluster);

                        // The edge term depends only on the column and adds 0.25 times the noise
                        // to the normalized distance, roughening the outline.
                        double edgeOffset = surfaceNoise.Noise(worldX * 0.08, worldZ * 0.08) * 0.25;
                        double effectiveDist = distance + edgeOffset;

                        if (effectiveDist <= 1.0)
                        {
                            inClusterRegion = true;
                            distToCluster = effectiveDist;
                            isShellLocation = cluster.isShell;
                            break;
                        }
                    }

                    // Solid-cluster columns are skipped entirely: no blocks are cleared and no
                    // floor is stored, leaving a rock pillar through this layer. Shell-cluster
                    // columns are carved like open ground apart from erosion at their rim.
                    if (!inClusterRegion || isShellLocation)
                    {
                        // --- Floor profile ---

                        // 1. Upper trench
                        var trenchSignal = 1.0 - Math.Abs(floorNoise.Noise(worldX * 0.015 * noiseScale, worldZ * 0.015 * noiseScale));
                        // Raising 1 - |noise| to the fifth power keeps this term small except near
                        // noise zero-crossings; a signal of 0.9 gives 0.59 × 60 ≈ 35 blocks.
                        double trenchComponent = Math.Pow(trenchSignal, 5.0) * 60.0;

                        // 2. Middle plateau
                        var bandSignal = 1.0 - Math.Abs(floorNoise.Noise(worldX * 0.04 * noiseScale, worldZ * 0.04 * noiseScale));
                        double bandComponent = (bandSignal * bandSignal) * 44.0;

                        // 3. Fine surface detail
                        var detailSignal = 1.0 - Math.Abs(floorNoise.Noise(worldX * 0.12 * noiseScale, worldZ * 0.12 * noiseScale));
                        double detailComponent = detailSignal;
                        detailComponent *= 16.0;

                        // Floor height
                        int floorY = 6 + (int)(trenchComponent + bandComponent + detailComponent) + floorOffset;
                        // The three terms sum to at most 120, so floorY starts at or below 126 +
                        // floorOffset. Terms 35.4 + 28.2 + 8 truncate to 71, and with offset -85
                        // that gives -8, clamped to 4.
                        floorY = Math.Max(4, Math.Min(worldHeight - 2, floorY));

                        localFloorMap[(worldX, worldZ)] = floorY;

                        // --- Ceiling profile ---

                        double ceilingMacro = floorNoise.Noise(worldX * 0.1 * noiseScale, worldZ * 0.1 * noiseScale);
                        // AvgHeight plus the noise times half the Min–Max spread, truncated:
                        // AvgHeight 11, Min 9, Max 27 and noise 0.5 give 11 + (int)4.5 = 15.
                        int ceilingDelta = AvgHeight + (int)(ceilingMacro * (MaxHeight - MinHeight) / 2.0);

                        ceilingDelta = (int)(ceilingDelta * oceanFactor);
                        // Scaled by the ocean factor and floored at zero, so the gap vanishes over
                        // deep water.
                        ceilingDelta = Math.Max(0, ceilingDelta);

                        // Ceiling noise with ocean scale
                        double ceilingLumps = 0;
                        // Lumps of 20 and 10 blocks per unit of noise, also ocean-scaled; they can
                        // be negative and pull the ceiling to or below the floor, and then nothing
                        // is carved.
                        ceilingLumps += ceilingNoise.Noise(worldX * 0.1 * noiseScale, worldZ * 0.1 * noiseScale) * 8.0 * 2.5 * oceanFactor;
                        ceilingLumps += ceilingNoise.Noise(worldX * 0.25 * noiseScale, worldZ * 0.25 * noiseScale) * 4.0 * 2.5 * oceanFactor;

                        int ceilingY = floorY + ceilingDelta + (int)ceilingLumps;

                        // --- Carve vertical slice ---
                        if (floorY < ceilingY)
                        {
                            for (int y = floorY; y <= ceilingY; y++)
                            {
                                blockPos.Set(worldX, y, worldZ);
                                if (accessor.IsValidPos(blockPos))
                                {
                                    Block existing = accessor.GetBlock(blockPos);
                                    // The first liquid, muddygravel or sandwavy- block ends the
                                    // upward walk, leaving it and everything above untouched.
                                    if (existing.BlockMaterial == EnumBlockMaterial.Liquid) break;
                                    if (existing.Code?.Path == "muddygravel") break;
                                    if (existing.Code?.Path.StartsWith("sandwavy-") == true) break;

                                    // In a shell cluster, blocks at effective distance 0.8 to 1.0
                                    // are cleared only when the draw is at most 0.2, leaving a
                                    // pitted rim; the shell interior is fully carved.
                                    if (isShellLocation && distToCluster >= SHELL_START && distToCluster <= 1.0)
                                    {
                                        if (rng.NextDouble() > SHELL_ERODE_CHANCE) continue;
                                    }
                                    accessor.SetBlock(0, blockPos);
                                }
                            }
                        }
                    }
                }
            }

            // Persist this layer's floor heights. If another layer already wrote this chunk's map,
            // merge by keeping the lowest floor per (wx, wz).
            var storedFloorMap = mapChunk.GetModdata<Dictionary<(int, int), int>>(FractureFloorMapKey);
            if (storedFloorMap == null)
            {
                mapChunk.SetModdata(FractureFloorMapKey, localFloorMap);
            }
            else
            {
                foreach (var kvp in localFloorMap)
                {
                    // Keeps the lowest floor per column, so a stored 40 and a new 12 leave 12;
                    // columns not yet in the map are added.
                    if (!storedFloorMap.TryGetValue(kvp.Key, out int prev) || kvp.Value < prev)
                        storedFloorMap[kvp.Key] = kvp.Value;
                }
                mapChunk.SetModdata(FractureFloorMapKey, storedFloorMap);
            }
        }

        /// <summary>
        /// Uses the same three terms, truncation and clamp as Generate, ignoring clusters and
        /// ocean, so it matches the floor Generate computed for this layer at any carved column.
        /// </summary>
        public int GetFloorY(int wx, int wz)
        {
            var macroNoise = 1.0 - Math.Abs(floorNoise.Noise(wx * 0.015 * noiseScale, wz * 0.015 * noiseScale));
            var macroValue = Math.Pow(macroNoise, 5.0);
            double macroOffset = macroValue * 60.0;

            var bandNoise = 1.0 - Math.Abs(floorNoise.Noise(wx * 0.04 * noiseScale, wz * 0.04 * noiseScale));
            double bandOffset = (bandNoise * bandNoise) * 44.0;

            double floorDetail = 1.0 - Math.Abs(floorNoise.Noise(wx * 0.12 * noiseScale, wz * 0.12 * noiseScale));
            floorDetail *= 16.0;

            double gradFactor = 1;

            return GameMath.Clamp(6 + (int)((macroOffset + bandOffset + floorDetail) * gradFactor) + floorOffset, 4, worldHeight - 2);
        }
    }
}
