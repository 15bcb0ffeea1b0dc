// Stand-in for the host game's engine: generating a chunk column on the server, with the mods' world-gen handlers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameApi.Host
{
    public class MapChunk : IMapChunk
    {
        private readonly Dictionary<string, object> moddata = new();

        public ushort[] WorldGenTerrainHeightMap { get; } = new ushort[32 * 32];
        public T GetModdata<T>(string key) => moddata.TryGetValue(key, out object value) ? (T)value : default;
        public void SetModdata<T>(string key, T data) => moddata[key] = data;
    }

    /// <summary>The server's block accessor as world generation sees it: changes are not passed on to clients.</summary>
    public class WorldGenBlockAccessor : IWorldGenBlockAccessor
    {
        private readonly World world;

        public WorldGenBlockAccessor(World world) { this.world = world; }

        private BlockAccessor Blocks => world.BlockAccessor;
        public int MapSizeX => Blocks.MapSizeX;
        public int MapSizeY => Blocks.MapSizeY;
        public int MapSizeZ => Blocks.MapSizeZ;
        public int ChunkSize => Blocks.ChunkSize;
        public bool IsValidPos(BlockPos pos) => pos.X >= 0 && pos.Z >= 0 && pos.Y >= 0 && pos.X < MapSizeX && pos.Y < MapSizeY && pos.Z < MapSizeZ;
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => world.GetMapChunk(chunkX, chunkZ);
        public int GetBlockId(BlockPos pos) => GetBlock(pos).Id;
        /// <summary>
        /// Always gives a zero vector here, whereas the game's accessor reports the wind at the
        /// position.
        /// </summary>
        public Vec3d GetWindSpeedAt(BlockPos pos) => new();
        public Block GetBlock(BlockPos pos) => Blocks.GetBlock(pos);
        /// <summary>
        /// The layer argument is ignored and the block at the position is returned, while the
        /// game's accessor reads the block in the given layer.
        /// </summary>
        public Block GetBlock(BlockPos pos, int layer) => Blocks.GetBlock(pos);
        public Block GetBlock(AssetLocation code) => Blocks.GetBlock(code);
        public Block GetBlockRaw(int x, int y, int z, int layer = 0) => Blocks.GetBlockRaw(x, y, z, layer);
        public void SetBlock(int blockId, BlockPos pos) => Blocks.SetBlockRaw(blockId, pos);
        /// <summary>
        /// The itemstack is ignored and the block id is written raw.
        /// </summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack) => Blocks.SetBlockRaw(blockId, pos);
        /// <summary>
        /// Only writes air (id 0), ignoring the player and the drop multiplier, unlike the game's
        /// BreakBlock, which breaks the block with its drops.
        /// </summary>
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => Blocks.SetBlockRaw(0, pos);
        public BlockEntity GetBlockEntity(BlockPos pos) => Blocks.GetBlockEntity(pos);
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => Blocks.GetBlockEntity<T>(pos);
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => Blocks.GetChunk(chunkX, chunkY, chunkZ);
        public int GetLightLevel(int x, int y, int z, EnumLightLevelType type) => Blocks.GetLightLevel(x, y, z, type);
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => Blocks.GetClimateAt(pos, mode, totalDays);
        public int GetRainMapHeightAt(int posX, int posZ) => Blocks.GetRainMapHeightAt(posX, posZ);
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) { }
        public void ExchangeBlock(int blockId, BlockPos pos) => Blocks.SetBlockRaw(blockId, pos);
        /// <summary>
        /// Does nothing here, while the game's accessor removes the block entity at the position.
        /// </summary>
        public void RemoveBlockEntity(BlockPos pos) { }
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => Blocks.GetChunkAtBlockPos(pos);
        public void MarkBlockEntityDirty(BlockPos pos) { }
    }

    public class WorldGenerator : IChunkProviderThread
    {
        private class Chunk : IServerChunk
        {
            public bool Modified;
            public void MarkModified() => Modified = true;
        }

        private class Request : IChunkColumnGenerateRequest
        {
            public int ChunkX { get; init; }
            public int ChunkZ { get; init; }
            public IServerChunk[] Chunks { get; init; }
        }

        private readonly World world;
        private readonly List<WorldGenThreadDelegate> accessorHandlers = new();
        private readonly List<(ChunkColumnGenerationDelegate Handler, EnumWorldGenPass Pass, string WorldType)> columnHandlers = new();
        private bool accessorsHanded;

        public WorldGenerator(World world) { this.world = world; }

        /// <summary>
        /// updateHeightmap is ignored, and each call builds a new accessor over the same world.
        /// </summary>
        public IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap) => new WorldGenBlockAccessor(world);
        public void AddAccessorHandler(WorldGenThreadDelegate handler) => accessorHandlers.Add(handler);
        public void AddColumnHandler(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string worldType) => columnHandlers.Add((handler, pass, worldType));

        /// <summary>
        /// Generates a column of the standard world: the terrain is filled up to its height (x, z) with the blocks
        /// given per position, then each pass's handlers run. The world-gen block accessor is handed out before the first column.
        /// </summary>
        public void GenerateColumn(int chunkX, int chunkZ, Func<int, int, int> terrainHeightAt, Func<BlockPos, Block> terrainAt)
        {
            if (!accessorsHanded)
            {
                accessorsHanded = true;
                foreach (var handler in accessorHandlers) handler(this);
            }
            MapChunk mapChunk = world.GetMapChunk(chunkX, chunkZ);
            var pos = new BlockPos(0);
            for (int dx = 0; dx < 32; dx++)
                for (int dz = 0; dz < 32; dz++)
                {
                    int height = terrainHeightAt(chunkX * 32 + dx, chunkZ * 32 + dz);
                    mapChunk.WorldGenTerrainHeightMap[dz * 32 + dx] = (ushort)height;
                    for (int y = 1; y <= height; y++)
                    {
                        pos.Set(chunkX * 32 + dx, y, chunkZ * 32 + dz);
                        world.BlockAccessor.SetBlockRaw(terrainAt(pos).Id, pos);
                    }
                }
            var request = new Request { ChunkX = chunkX, ChunkZ = chunkZ, Chunks = Enumerable.Range(0, world.BlockAccessor.MapSizeY / 32).Select(_ => (IServerChunk)new Chunk()).ToArray() };
            foreach (EnumWorldGenPass pass in Enum.GetValues<EnumWorldGenPass>())
            {
                // Only handlers registered for the world type "standard" run, pass by pass in enum
                // order, and the request's chunks only record MarkModified and hold no blocks.
                foreach (var (handler, _, _) in columnHandlers.Where(h => h.Pass == pass && h.WorldType == "standard")) handler(request);
            }
        }
    }
}
