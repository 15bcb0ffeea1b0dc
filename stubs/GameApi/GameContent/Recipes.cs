// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    /// <summary>A stack named by code in JSON, resolved to a real stack once the world's blocks and items are known.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public ItemStack ResolvedItemStack;

        public bool Resolve(IWorldAccessor resolver)
        {
            CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            ResolvedItemStack = collectible == null ? null : new ItemStack(collectible, StackSize);
            return ResolvedItemStack != null;
        }
    }
}

namespace Vintagestory.GameContent
{
    public class BarrelOutputStack : JsonItemStack
    {
        public float Litres;
    }

    public class BarrelRecipeIngredient : JsonItemStack
    {
        public int Quantity;
        public float Litres;

        /// <summary>A stack satisfies the ingredient when its code matches, wildcards allowed.</summary>
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true) =>
            inputStack?.Collectible.Code != null && inputStack.Collectible.Code.WildCardMatch(Code);
    }

    public class BarrelRecipe
    {
        public bool Enabled = true;
        public string Code;
        public BarrelRecipeIngredient[] Ingredients;
        public BarrelOutputStack Output;
        public double SealHours;
    }

    /// <summary>The world's recipes beyond the crafting grid.</summary>
    public class RecipeRegistrySystem : ModSystem
    {
        public List<BarrelRecipe> BarrelRecipes { get; } = new();
    }
}
