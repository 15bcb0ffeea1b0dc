// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }
    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }

    [Flags]
    public enum EnumModifierKey { CTRL = 1, ALT = 2, SHIFT = 4 }

    public class ItemStackMergeOperation
    {
        public IWorldAccessor World;
        public EnumMouseButton MouseButton;
        public EnumModifierKey Modifiers;
        public EnumMergePriority CurrentPriority;
        public int RequestedQuantity;
        public int MovedQuantity;
        public ItemSlot SourceSlot;
        public ItemSlot SinkSlot;
        public IPlayer ActingPlayer;

        public ItemStackMergeOperation(IWorldAccessor world, EnumMouseButton mouseButton, EnumModifierKey modifiers, EnumMergePriority currentPriority, int requestedQuantity)
        {
            World = world;
            MouseButton = mouseButton;
            Modifiers = modifiers;
            CurrentPriority = currentPriority;
            RequestedQuantity = requestedQuantity;
        }
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        void MarkSlotDirty(int slotId);
        bool HasOpened(IPlayer player);
    }

    /// <summary>Takes the inventory packets a client sends about slots; the stand-in's slots are moved directly, so it has nothing to do.</summary>
    public class InventoryNetworkUtil
    {
        /// <summary>
        /// Returns null without touching any slot, whereas the game's handler carries out the slot
        /// operation the packet describes.
        /// </summary>
        public object HandleClientPacket(IPlayer player, int packetId, byte[] data) => null;
    }

    public abstract class InventoryBase : IInventory
    {
        protected ICoreAPI Api;
        public string InventoryID { get; protected set; }
        public string ClassName { get; protected set; }
        public InventoryNetworkUtil InvNetworkUtil { get; } = new();
        public BlockPos Pos { get; set; }
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }

        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
        }

        /// <summary>Takes its id and api; stacks read before then are resolved now.</summary>
        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
            if (api != null) foreach (ItemSlot slot in this) slot.Itemstack?.ResolveBlockOrItem(api.World);
        }

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual void MarkSlotDirty(int slotId) => this[slotId].MarkDirty();

        private readonly HashSet<string> openedBy = new();
        public bool HasOpened(IPlayer player) => openedBy.Contains(player.PlayerUID);
        public virtual void Open(IPlayer player) => openedBy.Add(player.PlayerUID);
        public virtual void Close(IPlayer player) => openedBy.Remove(player.PlayerUID);

        /// <summary>Each stack in a sub-tree keyed by its slot number.</summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", Count);
            ITreeAttribute slots = tree.GetOrAddTreeAttribute("slots");
            for (int i = 0; i < Count; i++) if (!this[i].Empty) slots.SetItemstack(i.ToString(), this[i].Itemstack);
        }

        /// <summary>The saved stacks, resolved in the world once the inventory has an api.</summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            ITreeAttribute slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++) this[i].Itemstack = slots?.GetItemstack(i.ToString());
            if (Api != null) foreach (ItemSlot slot in this) slot.Itemstack?.ResolveBlockOrItem(Api.World);
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A fixed number of plain slots.</summary>
    public class InventoryGeneric : InventoryBase
    {
        private readonly ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api) : base(invId, api)
        {
            slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot(this)).ToArray();
        }

        /// <summary>
        /// onNewSlot is never called in this stub, so every slot is a plain ItemSlot; the game's
        /// InventoryGeneric builds each slot through this delegate, passing it the slot index and
        /// the inventory.
        /// </summary>
        public InventoryGeneric(int quantitySlots, string className, string instanceID, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot) : this(quantitySlots, instanceID, api)
        {
            ClassName = className;
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    }

    public interface IBlockEntityContainer
    {
        IInventory Inventory { get; }
    }
}
