// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class CollectibleBehavior
    {
        public CollectibleObject collObj;

        public CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public int MaxStackSize = 64;
    }

    public class Item : CollectibleObject
    {
        public EnumTool? Tool;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;
        public int StackSize;
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
        }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public bool Empty => Itemstack == null;
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) { Itemstack = stack; }
    }
}
