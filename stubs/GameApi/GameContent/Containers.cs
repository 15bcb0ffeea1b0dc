// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity holding an inventory, which it saves in its tree and drops when broken.</summary>
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize($"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
            Inventory.Pos = Pos;
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            foreach (ItemSlot slot in Inventory.Where(s => !s.Empty).ToArray())
            {
                // Items drop on whichever side runs this, whereas the game's container drops its
                // inventory only on the server.
                Api.World.SpawnItemEntity(slot.TakeOutWhole(), new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5));
            }
            base.OnBlockBroken(byPlayer);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            ITreeAttribute saved = tree.GetTreeAttribute("inventory");
            if (saved != null) Inventory.FromTreeAttributes(saved);
        }
    }

    /// <summary>A chest-like container, with as many slots as the block's "quantitySlots" attribute (16 by default).</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        protected InventoryGeneric inventory = new(16, null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";
        public GuiDialogBlockEntityInventory Dialog;
        public string type = "normal-generic";
        /// <summary>Which way the container faces, in radians.</summary>
        public float MeshAngle { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            int slots = Block.Attributes?["quantitySlots"].AsInt(16) ?? 16;
            if (slots != inventory.Count && inventory.All(s => s.Empty)) inventory = new InventoryGeneric(slots, null, api);
            base.Initialize(api);
        }

        public virtual void LateInitInventory()
        {
            inventory.LateInitialize($"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}", Api);
            inventory.Pos = Pos;
        }

        /// <summary>The player's right click opens the container; on the client its dialog opens too.</summary>
        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            inventory.Open(byPlayer);
            if (Api is ICoreClientAPI capi)
            {
                Dialog = new GuiDialogBlockEntityInventory(Block.Code.Path, inventory, Pos, 4, (inventory.Count + 3) / 4, capi);
                Dialog.TryOpen();
            }
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("meshAngle", MeshAngle);
        }

        /// <summary>The inventory takes the slot count and stacks that were saved.</summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            int slots = tree.GetTreeAttribute("inventory")?.GetInt("qslots", inventory.Count) ?? inventory.Count;
            if (slots != inventory.Count) inventory = new InventoryGeneric(slots, inventory.InventoryID, Api);
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MeshAngle = tree.GetFloat("meshAngle", MeshAngle);
        }
    }

    public class BlockEntityGenericContainer : BlockEntityGenericTypedContainer { }

    public class GuiDialogBlockEntityInventory : GuiDialog
    {
        public InventoryBase Inventory;
        public BlockPos BlockEntityPosition;
        public string DialogTitle;

        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, int rows, ICoreClientAPI capi) : base(capi)
        {
            DialogTitle = dialogTitle;
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
            // The dialog shows only a title and no slot grid, unlike the game's inventory dialog.
            SingleComposer = capi.Gui.CreateCompo("blockentityinventory" + blockEntityPos, ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, cols * 60, rows * 60))
                .AddStaticText(dialogTitle, null, ElementBounds.Fixed(0, 0, cols * 60, 20), "title")
                .Compose();
        }
    }

    /// <summary>A container block: placed, it faces away from the player; used, it opens.</summary>
    public class BlockGenericTypedContainer : Block
    {
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGenericTypedContainer container && byPlayer?.Entity != null)
            {
                // The player's yaw is taken as it is, whereas the game derives the angle from
                // where the player stands relative to the block and rounds it to steps of 22.5
                // degrees.
                container.MeshAngle = byPlayer.Entity.Pos.Yaw;
            }
            return true;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGenericTypedContainer container && container.OnPlayerRightClick(byPlayer, blockSel);
    }
}
