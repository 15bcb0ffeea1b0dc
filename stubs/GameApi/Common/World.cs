// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        List<GridRecipe> GridRecipes { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
    }

    public interface IBlockAccessor
    {
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity;
    }

    public class CraftingRecipeIngredient
    {
        public AssetLocation Code;
        public int Quantity = 1;
    }

    public class GridRecipe
    {
        public bool Enabled = true;
        public bool ShowInCreatedBy = true;
        public string IngredientPattern;
        public CraftingRecipeIngredient Output;
    }
}
