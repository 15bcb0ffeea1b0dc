/*
 * Handles a container vessel block: after placement it snaps its block entity to a cardinal
 * facing, and a sneak or shift interaction while holding a temporal gear starts a teleport on the
 * server instead of opening the container. Picking and drops always use the idle variant in the
 * same orientation, so a charging vessel never leaves an active-variant item.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TemporalVesselsCodex;

public sealed class BlockTemporalVessel : BlockGenericTypedContainer
{
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Lets the placed vessel handle interaction ahead of the held item.
        PlacedPriorityInteract = true;
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        if (placed)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTemporalVessel vessel)
            {
                vessel.SnapToCardinalPlacement();
            }
        }

        return placed;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (!IsTeleportInteraction(byPlayer))
        {
            // Ordinary use, such as opening the container, goes to the base container handling.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        if (world.Side == EnumAppSide.Server)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTemporalVessel vessel)
            {
                vessel.TryStartTeleport(byPlayer);
            }
        }

        // Returns true on the client too, so the gear interaction is not also passed to the base
        // container.
        return true;
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        Block block = world.BlockAccessor.GetBlock(pos);
        return new ItemStack(world.GetBlock(TemporalVesselsUtil.CodeWithSameOrientation(block, TemporalVesselsUtil.InactiveVesselCodePath)) ?? block);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        ItemStack[] drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        Block block = world.BlockAccessor.GetBlock(pos);
        Block directionPreservingIdleBlock = world.GetBlock(TemporalVesselsUtil.CodeWithSameOrientation(block, TemporalVesselsUtil.InactiveVesselCodePath)) ?? block;

        for (int index = 0; index < drops.Length; index++)
        {
            Block dropBlock = drops[index].Block;
            if (TemporalVesselsUtil.HasCodePrefix(dropBlock, TemporalVesselsUtil.ActiveVesselCodePath) || TemporalVesselsUtil.HasCodePrefix(dropBlock, TemporalVesselsUtil.InactiveVesselCodePath))
            {
                // Keeps the stack size while swapping the active or idle vessel item for the idle
                // variant facing the same way.
                drops[index] = new ItemStack(directionPreservingIdleBlock, drops[index].StackSize);
            }
        }

        return drops;
    }

    private static bool IsTeleportInteraction(IPlayer? byPlayer)
    {
        return byPlayer?.Entity?.Controls is { } controls
               && (controls.Sneak || controls.ShiftKey)
               && TemporalVesselsUtil.IsTemporalGear(byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack);
    }
}
