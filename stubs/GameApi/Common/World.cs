// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common.Entities;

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
    }

    public interface IBlockAccessor
    {
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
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
