// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CollectibleBehavior
    {
        public CollectibleObject collObj;

        public CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
    }

    public abstract class RegistryObject
    {
        public AssetLocation Code;
    }

    public abstract class CollectibleObject : RegistryObject
    {
        public bool WildCardMatch(AssetLocation wildCard) => Code != null && Code.WildCardMatch(wildCard);
        /// <summary>The player lets go of use after holding it; eating is the host's and keeps nothing here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity) { }

        protected ICoreAPI api;
        public int Id;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public int MaxStackSize = 64;
        public int Durability;
        public int ToolTier;
        public EnumTool? Tool;
        public EnumItemDamageSource[] DamagedBy;
        public JsonObject Attributes;
        public TransitionableProperties[] TransitionableProps;
        public CombustibleProperties CombustibleProps;
        public virtual EnumItemClass ItemClass => this is Block ? EnumItemClass.Block : EnumItemClass.Item;
        public VariantDictionary Variant { get; set; } = new();

        /// <summary>
        /// Only stores the api; the game's version also passes OnLoaded on to each of the
        /// collectible's behaviors.
        /// </summary>
        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
        public virtual void OnUnloaded(ICoreAPI api) { }

        /// <summary>The dash-separated part of the code's path at this index, from the start or from the end.</summary>
        public string FirstCodePart(int atPosition = 0) => Code?.Path.Split('-').ElementAtOrDefault(atPosition);
        public string LastCodePart(int atPosition = 0)
        {
            string[] parts = Code?.Path.Split('-') ?? Array.Empty<string>();
            return parts.ElementAtOrDefault(parts.Length - 1 - atPosition);
        }

        public bool HasBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior => GetBehavior<T>(withInheritance) != null;

        public T GetBehavior<T>(bool withInheritance = true) where T : CollectibleBehavior =>
            (T)CollectibleBehaviors.FirstOrDefault(b => withInheritance ? b is T : b.GetType() == typeof(T));

        /// <summary>How many of the source stack fit onto the sink stack: only equal stacks merge, up to the max stack size.</summary>
        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority) =>
            sinkStack.Equals(sourceStack) ? Math.Max(0, Math.Min(MaxStackSize - sinkStack.StackSize, sourceStack.StackSize)) : 0;

        public virtual void TryMergeStacks(ItemStackMergeOperation op)
        {
            ItemStack sink = op.SinkSlot.Itemstack, source = op.SourceSlot.Itemstack;
            int moved = Math.Min(op.RequestedQuantity, GetMergableQuantity(sink, source, op.CurrentPriority));
            sink.StackSize += moved;
            source.StackSize -= moved;
            if (source.StackSize <= 0) op.SourceSlot.Itemstack = null;
            op.MovedQuantity = moved;
        }

        public virtual string GetHeldItemName(ItemStack itemStack) =>
            Config.Lang.Get(Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code.Path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));

        /// <summary>Takes durability from the stack in the slot; a stack worn down to nothing is removed.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool withDurabilityChangePacket = true)
        {
            ItemStack stack = itemslot.Itemstack;
            // The withDurabilityChangePacket flag is never read in this stub, so nothing is sent
            // and a stack worn to zero just empties the slot; the game's version uses the flag to
            // send the durability change and also plays a break sound when a player's tool wears
            // out.
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity) => "interactstatic";
        public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) => "breakhand";

        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;
        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => 0;
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }

        /// <summary>Each tick of breaking a block with this in hand: the block takes dt of work.</summary>
        public virtual float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            Block block = player.Entity.World.BlockAccessor.GetBlock(blockSel.Position);
            return block.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        }

        /// <summary>When the block gives way: it breaks with its drops, and the tool wears if block breaking damages it.</summary>
        public virtual bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            IPlayer byPlayer = (byEntity as EntityPlayer)?.Player;
            world.BlockAccessor.BreakBlock(blockSel.Position, byPlayer, dropQuantityMultiplier);
            if (DamagedBy != null && DamagedBy.Contains(EnumItemDamageSource.BlockBreaking)) DamageItem(world, byEntity, itemslot);
            return true;
        }
    }

    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAnimation, PreventDefaultAction }

    /// <summary>The variant groups' states by group code; a missing group reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get => TryGetValue(key, out string value) ? value : null;
            set => base[key] = value;
        }
    }

    public class Item : CollectibleObject
    {
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;
        public int StackSize;
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
        public ITreeAttribute TempAttributes { get; set; } = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
        }

        private AssetLocation savedCode;
        private EnumItemClass savedClass;
        public EnumItemClass Class => Collectible?.ItemClass ?? savedClass;
        public string GetName() => Collectible.GetHeldItemName(this);
        public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone(), savedCode = savedCode, savedClass = savedClass };

        /// <summary>The stack as saved data gives it back: as in the engine, it knows its collectible only by code until resolved.</summary>
        internal ItemStack Unresolved() => new(null, StackSize) { Attributes = Attributes.Clone(), savedCode = Collectible?.Code ?? savedCode, savedClass = Class };

        /// <summary>Finds the collectible again in the given world, by code; false when it has none of that code.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            AssetLocation code = Collectible?.Code ?? savedCode;
            CollectibleObject found = Class == EnumItemClass.Block ? resolver.GetBlock(code) : resolver.GetItem(code);
            if (found != null) Collectible = found;
            return found != null;
        }

        /// <summary>Same collectible and same attributes, whatever the stack size.</summary>
        public bool Equals(ItemStack other) => other != null && other.Collectible == Collectible && TreeAttribute.Same(Attributes, other.Attributes);
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public InventoryBase Inventory;

        public ItemSlot() { }
        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// <summary>The slot's contents changed: it hears of it.</summary>
        public virtual void MarkDirty() => OnItemSlotModified(null);

        /// <summary>
        /// Empty in this stub, so a change never reaches the slot's Inventory; in the game this
        /// notifies the owning inventory that the slot was modified.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnItemSlotModified(ItemStack sinkStack) { }

        public virtual ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            ItemStack taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>Moves up to quantity items into the sink slot, when it is empty or holds the same; how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            // Only the collectible is compared, attributes are not, and the world argument is
            // unused; the game's version also asks the sink slot whether it may take from this one
            // and merges only stacks that match.
            if (Empty || (!sinkSlot.Empty && sinkSlot.Itemstack.Collectible != Itemstack.Collectible)) return 0;
            int moved = Math.Min(quantity, Math.Min(StackSize, Itemstack.Collectible.MaxStackSize - sinkSlot.StackSize));
            if (moved <= 0) return 0;
            if (sinkSlot.Empty) sinkSlot.Itemstack = new ItemStack(Itemstack.Collectible, 0) { Attributes = Itemstack.Attributes.Clone() };
            sinkSlot.Itemstack.StackSize += moved;
            TakeOut(moved);
            sinkSlot.MarkDirty();
            MarkDirty();
            return moved;
        }

        public virtual ItemStack TakeOutWhole()
        {
            ItemStack taken = Itemstack;
            Itemstack = null;
            return taken;
        }
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) { Itemstack = stack; }
    }
}
