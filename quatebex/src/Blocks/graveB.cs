/*
 * Grave block that gives back the items held in its graveBE. Opening it with a right-click on the
 * server, or breaking it, looks up the graveBE at the position, calls DropAllItems, and then sets
 * the position to air. GetDrops returns nothing, so the block never drops itself as an item.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using quatebex.BlockEntities;

namespace quatebex.Blocks;

public class graveB : Block, IClaimTraverseable
{
    /// <summary>
    /// This returns true for every player, including null, so land-claim checks let anyone reach a
    /// grave.
    /// </summary>
    public bool IsTraversableBy(IPlayer? player)
    {
        return true;
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        return new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "Right-click to retrieve items",
                MouseButton = EnumMouseButton.Right
            }
        };
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // On the client it returns true without acting. Dropping the items and removing the block
        // happen only on the server side.
        if (world.Side != EnumAppSide.Server) return true;

        BlockPos pos = blockSel.Position;

        if (world.BlockAccessor.GetBlockEntity(pos) is graveBE be)
        {
            be.DropAllItems();
            // The items are dropped before the block is replaced with air (id 0). Done the other
            // way round, the graveBE holding them would no longer be found at pos.
            world.BlockAccessor.SetBlock(0, pos); // remove grave
        }

        return true;
    }
    
    /// <summary>
    /// The base method is not called here. Spilling the contents and setting the position to air
    /// are the whole break behaviour.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Drop all items
        if (world.BlockAccessor.GetBlockEntity(pos) is graveBE be)
        {
            be.DropAllItems();
        }
        

        // Actually break the block (normal behavior)
        world.BlockAccessor.SetBlock(0, pos);
    }

    /// <summary>
    /// The grave itself yields no item. Its contents come out only through DropAllItems.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        return new ItemStack[] { };
    }
}
