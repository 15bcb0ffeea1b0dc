/*
 * Stands in as the crank beside a compost tumbler: each interaction is passed on to the tumbler's
 * block entity with the crank proxy index, so the tumbler handles it as crank use. The tumbler is
 * found by reversing the offset its own side variant gives, which matches because the tumbler
 * picks the crank variant named after its side. Breaking the crank breaks the tumbler instead.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CompostTweak;

public class BlockCompostTumblerCrank : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        BlockEntityCompostTumbler? tumbler = GetTumbler(world, blockSel?.Position);
        if (tumbler == null) return false;

        // The crank's index tells the tumbler the interaction came through the crank rather than a
        // selection box of its own.
        tumbler.OnPlayerInteract(byPlayer, BlockEntityCompostTumbler.CrankProxySelectionBoxIndex);
        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        BlockEntityCompostTumbler? tumbler = GetTumbler(world, blockSel?.Position);
        // With no tumbler found the step returns false, so a lone crank cannot hold an
        // interaction.
        return tumbler != null && tumbler.OnPlayerInteractStep(secondsUsed, byPlayer, BlockEntityCompostTumbler.CrankProxySelectionBoxIndex);
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        GetTumbler(world, blockSel?.Position)?.OnPlayerInteractStop(secondsUsed, byPlayer, BlockEntityCompostTumbler.CrankProxySelectionBoxIndex);
    }

    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        BlockEntityCompostTumbler? tumbler = GetTumbler(world, blockSel?.Position);
        if (tumbler == null) return false;

        tumbler.OnPlayerInteractCancel(secondsUsed, byPlayer, BlockEntityCompostTumbler.CrankProxySelectionBoxIndex);
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        BlockPos? tumblerPos = GetTumblerPos(pos);
        if (tumblerPos != null && world.BlockAccessor.GetBlockEntity(tumblerPos) is BlockEntityCompostTumbler)
        {
            // The tumbler is broken on the player's behalf with normal drops, and its own break
            // handler then clears this crank.
            world.BlockAccessor.BreakBlock(tumblerPos, byPlayer, 1f);
            return;
        }

        // A crank with no tumbler behind it is broken with a drop multiplier of zero.
        base.OnBlockBroken(world, pos, byPlayer, 0f);
    }

    private BlockEntityCompostTumbler? GetTumbler(IWorldAccessor world, BlockPos? proxyPos)
    {
        BlockPos? tumblerPos = GetTumblerPos(proxyPos);
        return tumblerPos == null ? null : world.BlockAccessor.GetBlockEntity(tumblerPos) as BlockEntityCompostTumbler;
    }

    /// <summary>
    /// Returns null only when there is no proxy position; the result is not checked for a tumbler
    /// here.
    /// </summary>
    private BlockPos? GetTumblerPos(BlockPos? proxyPos)
    {
        if (proxyPos == null) return null;

        BlockFacing offset = BlockCompostTumbler.GetCrankOffset(BlockCompostTumbler.GetSide(this));
        // Example: a "north" crank gets offset SOUTH, and its opposite, NORTH, gives the tumbler
        // one block north of the crank.
        return proxyPos.AddCopy(offset.Opposite);
    }
}
