// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity holding an inventory, with as many slots as the block's "quantitySlots" attribute (16 by default).</summary>
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        protected InventoryGeneric inventory;
        public IInventory Inventory => inventory;
        public GuiDialogBlockEntityInventory Dialog;

        protected BlockEntityContainer() { inventory = new InventoryGeneric(16, null, null); }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            int slots = Block.Attributes?["quantitySlots"].AsInt(16) ?? 16;
            if (slots != inventory.Count) inventory = new InventoryGeneric(slots, null, api);
            inventory.LateInitialize($"{GetType().Name}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
            inventory.Pos = Pos;
        }

        /// <summary>Client: the player's right click opens the container's dialog.</summary>
        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api is ICoreClientAPI capi)
            {
                Dialog = new GuiDialogBlockEntityInventory(Block.Code.Path, inventory, Pos, 4, (inventory.Count + 3) / 4, capi);
                Dialog.TryOpen();
            }
            return true;
        }
    }

    public class BlockEntityGenericContainer : BlockEntityContainer { }

    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        public string type = "normal-generic";
    }

    public class GuiDialogBlockEntityInventory : GuiDialog
    {
        public InventoryBase Inventory;
        public BlockPos BlockEntityPosition;

        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, int rows, ICoreClientAPI capi) : base(capi)
        {
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
            SingleComposer = capi.Gui.CreateCompo("blockentityinventory" + blockEntityPos, ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, cols * 60, rows * 60))
                .AddStaticText(dialogTitle, null, ElementBounds.Fixed(0, 0, cols * 60, 20), "title")
                .Compose();
        }
    }
}
