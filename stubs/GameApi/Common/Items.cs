// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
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
        protected ICoreAPI api;
        public int Id;
        public AssetLocation Code;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public int MaxStackSize = 64;
        public int Durability;

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }

        public bool HasBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior => GetBehavior<T>(withInheritance) != null;

        public T GetBehavior<T>(bool withInheritance = true) where T : CollectibleBehavior =>
            (T)CollectibleBehaviors.FirstOrDefault(b => withInheritance ? b is T : b.GetType() == typeof(T));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));

        /// <summary>Takes durability from the stack in the slot; a stack worn down to nothing is removed.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool withDurabilityChangePacket = true)
        {
            ItemStack stack = itemslot.Itemstack;
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity) => "interactstatic";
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

        public virtual void MarkDirty() { }
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) { Itemstack = stack; }
    }
}
