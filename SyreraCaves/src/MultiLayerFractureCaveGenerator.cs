/*
 * Runs every configured layer in list order on a chunk column, all through the same block
 * accessor. A per-chunk flag drawn from the world seed and the configured frequency is passed to
 * each layer.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace SyreraCaves
{
    public class MultiLayerFractureCaveGenerator
    {
        private readonly double globalSkipClusterFrequency;
        private readonly int worldSeed;

        public List<FractureLayer> Layers { get; private set; }

        public MultiLayerFractureCaveGenerator(int seed, ICoreServerAPI api, SyreraCavesConfig config, List<FractureLayer> layers)
        {
            worldSeed = seed;
            globalSkipClusterFrequency = config.GlobalSkipClusterFrequency;
            Layers = layers;
        }

        public void GenerateAllLayers(int chunkX, int chunkZ, IWorldGenBlockAccessor accessor)
        {
            // Determine per chunk whether a global skip cluster applies
            var rng = new Random(worldSeed + chunkX * 92821 + chunkZ * 68921);
            // Seeded like each layer's per-chunk generator, so the flag is identical for all
            // layers and for every regeneration of this chunk.
            bool hasSkipCluster = rng.NextDouble() < globalSkipClusterFrequency;

            foreach (var layer in Layers)
            {
                layer.Generate(chunkX, chunkZ, accessor, hasSkipCluster);
            }
        }
    }
}
