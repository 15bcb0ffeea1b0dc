// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IWorldAccessor
    {
        bool EntityDebugMode { get; }
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        List<GridRecipe> GridRecipes { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        Random Rand { get; }
        int SeaLevel { get; }
        int Seed { get; }
        ITreeAttribute Config { get; }
        IGameCalendar Calendar { get; }
        Entities.EntityPos DefaultSpawnPosition { get; }
        IPlayer NearestPlayer(double x, double y, double z);
        void SpawnEntity(Entities.Entity entity);
        long RegisterCallback(Action<float> onTimePassed, int millisecondDelay);
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1);
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
        IPlayer PlayerByUid(string playerUid);
        Item[] SearchItems(AssetLocation wildcard);
        Block[] SearchBlocks(AssetLocation wildcard);
        void PlaySoundAt(AssetLocation location, Entities.Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        Entities.Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
    }

    public enum EnumHighlightBlocksMode { Absolute, AttachedToSelectedBlock, CenteredToSelectedBlock, AttachedToBlockSelectionIndex }
    public enum EnumHighlightShape { Arbitrary, Cube, Cubes, Ball, Cylinder }

    public interface IBlockAccessor
    {
        int GetBlockId(BlockPos pos);
        Vec3d GetWindSpeedAt(BlockPos pos);
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int ChunkSize { get; }
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        int GetLightLevel(int x, int y, int z, EnumLightLevelType type);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        int GetRainMapHeightAt(int posX, int posZ);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        Block GetBlock(AssetLocation code);
        Block GetBlockRaw(int x, int y, int z, int layer = 0);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        void RemoveBlockEntity(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        void MarkBlockEntityDirty(BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        BlockEntity GetBlockEntity(BlockPos pos);
        T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity;
    }

    public class CraftingRecipeIngredient
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int Quantity = 1;
        public ItemStack ResolvedItemStack;
    }

    public class GridRecipe : IRecipeBase
    {
        public bool Enabled = true;
        public bool ShowInCreatedBy = true;
        public string IngredientPattern;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients = new();
        public CraftingRecipeIngredient Output;

        /// <summary>Crafting takes one of each filled input slot.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ConsumeInput(IPlayer byPlayer, ItemSlot[] inputSlots, int gridWidth)
        {
            // Takes exactly one from each filled slot, ignoring byPlayer, gridWidth, the pattern
            // and each ingredient's Quantity, and always reports success; the game's version
            // consumes by the matched ingredients, so quantities above one and tool ingredients
            // are handled there but not here.
            foreach (ItemSlot slot in inputSlots.Where(s => !s.Empty)) slot.TakeOut(1);
            return true;
        }
    }
}
