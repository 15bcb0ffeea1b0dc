// Stand-in for the host game's API, written from the parts' calls. World generation is the host's: it fills a
// column with terrain, then the mods' chunk column handlers shape it.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IMapChunk
    {
        ushort[] WorldGenTerrainHeightMap { get; }
        T GetModdata<T>(string key);
        void SetModdata<T>(string key, T data);
    }

    public interface IWorldGenBlockAccessor : IBlockAccessor
    {
        bool IsValidPos(BlockPos pos);
        IMapChunk GetMapChunk(int chunkX, int chunkZ);
    }
}

namespace Vintagestory.API.Common.CommandAbbr
{
    /// <summary>Short forms of the command argument parsers.</summary>
    public static class CommandArgumentAbbreviations
    {
    }
}

namespace Vintagestory.API.Server
{
    public enum EnumWorldGenPass { None, Terrain, TerrainFeatures, Vegetation, NeighbourSunLightFlood, PreDone, Done }

    public interface IServerChunk
    {
        void MarkModified();
    }

    public interface IChunkColumnGenerateRequest
    {
        int ChunkX { get; }
        int ChunkZ { get; }
        IServerChunk[] Chunks { get; }
    }

    public interface IChunkProviderThread
    {
        IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap);
    }

    public delegate void WorldGenThreadDelegate(IChunkProviderThread chunkProvider);
    public delegate void ChunkColumnGenerationDelegate(IChunkColumnGenerateRequest request);
}

namespace Vintagestory.ServerMods
{
    public static class TerraGenConfig
    {
        /// <summary>How many caves the host carves per chunk column.</summary>
        public static double CavesPerChunkColumn = 0.37;
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>Octaves of 2D simplex noise: each octave's amplitude and frequency, with a permutation drawn from the seed.</summary>
    public class SimplexNoise
    {
        private static readonly int[][] Gradients = { new[] { 1, 1 }, new[] { -1, 1 }, new[] { 1, -1 }, new[] { -1, -1 }, new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
        private readonly double[] amplitudes;
        private readonly double[] frequencies;
        private readonly int[][] permutations;

        public SimplexNoise(double[] amplitudes, double[] frequencies, long seed)
        {
            this.amplitudes = amplitudes;
            this.frequencies = frequencies;
            permutations = new int[amplitudes.Length][];
            for (int octave = 0; octave < amplitudes.Length; octave++)
            {
                // Permutations come from System.Random seeded with seed + octave * 7919 cast to
                // int, so noise for a given seed need not match the game's.
                var rand = new Random((int)(seed + octave * 7919));
                int[] p = Enumerable.Range(0, 256).OrderBy(_ => rand.Next()).ToArray();
                permutations[octave] = p.Concat(p).ToArray();
            }
        }

        public double Noise(double x, double z)
        {
            double value = 0;
            for (int octave = 0; octave < amplitudes.Length; octave++)
            {
                value += amplitudes[octave] * Noise2D(permutations[octave], x * frequencies[octave], z * frequencies[octave]);
            }
            return value;
        }

        /// <summary>Simplex noise in 2D, about -1 to 1.</summary>
        private static double Noise2D(int[] perm, double x, double y)
        {
            const double F2 = 0.36602540378443865, G2 = 0.21132486540518713;
            double s = (x + y) * F2;
            int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s);
            double t = (i + j) * G2;
            double x0 = x - (i - t), y0 = y - (j - t);
            int i1 = x0 > y0 ? 1 : 0, j1 = x0 > y0 ? 0 : 1;
            double x1 = x0 - i1 + G2, y1 = y0 - j1 + G2, x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
            int ii = i & 255, jj = j & 255;
            double Corner(double cx, double cy, int gradient)
            {
                double falloff = 0.5 - cx * cx - cy * cy;
                if (falloff < 0) return 0;
                int[] g = Gradients[gradient % 8];
                return falloff * falloff * falloff * falloff * (g[0] * cx + g[1] * cy);
            }
            return 70 * (Corner(x0, y0, perm[ii + perm[jj]]) + Corner(x1, y1, perm[ii + i1 + perm[jj + j1]]) + Corner(x2, y2, perm[ii + 1 + perm[jj + 1]]));
        }
    }
}
