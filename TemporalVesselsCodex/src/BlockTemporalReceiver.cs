/*
 * Handles a receiver block: a wrench toggles its binding, a temporal gear activates it through its
 * block entity on the server, and anything else falls through to default handling. Picking it
 * always yields the inactive variant, and breaking it also drops a new gear when the block entity
 * held one.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TemporalVesselsCodex;

public sealed class BlockTemporalReceiver : Block
{
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Lets the placed block handle interaction ahead of the held item.
        PlacedPriorityInteract = true;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        ItemStack? heldStack = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        if (TemporalVesselsUtil.IsWrench(heldStack))
        {
            if (world.Side == EnumAppSide.Server
                && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTemporalReceiver receiver)
            {
                receiver.TryToggleBinding(byPlayer);
            }

            // Returns true on both sides, so the client does not fall through to other handling
            // while the server toggles.
            return true;
        }

        if (!TemporalVesselsUtil.IsTemporalGear(heldStack))
        {
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        if (world.Side == EnumAppSide.Server)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTemporalReceiver receiver)
            {
                receiver.TryActivate(byPlayer);
            }
        }

        return true;
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        return new ItemStack(world.GetBlock(TemporalVesselsUtil.CodeWithSameOrientation(this, TemporalVesselsUtil.InactiveReceiverCodePath)) ?? this);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        var drops = new List<ItemStack> { OnPickBlock(world, pos) };
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityTemporalReceiver receiver && receiver.HasGear)
        {
            // A new gear stack is created here rather than being read from the block entity.
            ItemStack? gearStack = TemporalVesselsUtil.CreateTemporalGearStack(world);
            if (gearStack is not null)
            {
                drops.Add(gearStack);
            }
        }

        return drops.ToArray();
    }
}
