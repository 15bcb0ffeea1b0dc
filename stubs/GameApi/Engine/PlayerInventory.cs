// Stand-in for the host game's API, written from the parts' calls: the engine's own player inventory classes.
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    /// <summary>The player's own inventories: hotbar, backpack, crafting grid, mouse slot and character (worn) slots.</summary>
    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        public Dictionary<string, InventoryGeneric> Inventories { get; } = new()
        {
            ["hotbar"] = new InventoryBasePlayer(10, "hotbar"),
            ["backpack"] = new InventoryBasePlayer(4, "backpack"),
            ["crafting"] = new InventoryBasePlayer(10, "craftinggrid"),
            ["mouse"] = new InventoryBasePlayer(1, "mouse"),
            ["character"] = new InventoryBasePlayer(15, "character")
        };

        public int ActiveHotbarSlotNumber;
        public ItemSlot ActiveHotbarSlot => Inventories["hotbar"][ActiveHotbarSlotNumber];
        public IInventory GetHotbarInventory() => Inventories["hotbar"];
        public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);
        public IPlayer player;
        /// <summary>The player's own inventories are always open.</summary>
        public IEnumerable<IInventory> OpenedInventories => Inventories.Values;

        public PlayerInventoryManager()
        {
            foreach (InventoryBasePlayer inventory in Inventories.Values.Cast<InventoryBasePlayer>()) inventory.Manager = this;
        }

        /// <summary>Puts the stack in the first empty hotbar or backpack slot; false when there is none.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            ItemSlot slot = Inventories["hotbar"].Concat(Inventories["backpack"]).FirstOrDefault(s => s.Empty);
            if (slot == null) return false;
            slot.Itemstack = itemstack;
            return true;
        }

        public void CloseInventoryAndSync(IInventory inventory) => (inventory as InventoryBase)?.Close(player);
        public void OpenInventory(IInventory inventory) => (inventory as InventoryBase)?.Open(player);
        public void CloseInventory(IInventory inventory) => (inventory as InventoryBase)?.Close(player);
    }

    public class InventoryPlayerCreative : InventoryBasePlayer
    {
        public InventoryPlayerCreative() : base(1, "creative") { }
    }
}

namespace Vintagestory.Client.NoObf
{
    /// <summary>The client's copy of a player's inventories; in this one process the server's manager serves both sides.</summary>
    public class ClientPlayerInventoryManager : Vintagestory.Common.PlayerInventoryManager { }
}

namespace Vintagestory.API.Common
{
    /// <summary>One of a player's own inventories.</summary>
    public class InventoryBasePlayer : InventoryGeneric
    {
        internal Vintagestory.Common.PlayerInventoryManager Manager;
        public IPlayer Player => Manager?.player;

        public InventoryBasePlayer(int quantitySlots, string className) : base(quantitySlots, className, null) { }
    }
}
