// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        IInventory GetHotbarInventory();
        IInventory GetOwnInventory(string className);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
        IEnumerable<IInventory> OpenedInventories { get; }
        void CloseInventoryAndSync(IInventory inventory);
        void OpenInventory(IInventory inventory);
        void CloseInventory(IInventory inventory);
    }

    public interface IPlayer
    {
        string PlayerName { get; }
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        BlockSelection CurrentBlockSelection { get; }
        IWorldPlayerData WorldData { get; }
    }

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }
}
