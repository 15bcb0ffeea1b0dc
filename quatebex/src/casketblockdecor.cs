using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace quatebex.src;

public class casketblockdecor : Block
{
    public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ItemStack byItemStack)
    {
        base.OnBlockPlaced(world, pos, byItemStack);

        var prefix = Code.Path.Split("casket")[0];

       
        if (!Code.Path.StartsWith($"{prefix}casketbasedecor"))
            return;

        // Get variant names
        string plank = Variant["plank"] ?? Variant["stone"];  
        string baseFacing = Variant["side"];

        // Determine offset direction
        var facing = BlockFacing.FromCode(baseFacing);

       
        BlockPos headPos = pos.AddCopy(facing);

        if (world.BlockAccessor.GetBlock(headPos).Id != 0)
            return;

        // Construct the matching head block
        string headCode =
            $"quatebex:{prefix}casketheaddecor-{plank}-{baseFacing}";

        var headBlock = world.BlockAccessor.GetBlock(new AssetLocation(headCode));
        if (headBlock == null)
        {
            api.World.Logger.Notification($"Caskets: {headCode} cannot be found?");
            return;
        }
   
        // Attach them together
        world.BlockAccessor.SetBlock(headBlock.BlockId, headPos);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

        // Extract prefix: "cedarcasketbasedecor" → "cedar"
        var prefix = Code.Path.Split("casket")[0];

        string baseFacing = Variant["side"];
        string plank = Variant["plank"] ?? Variant["stone"];

        var facing = BlockFacing.FromCode(baseFacing);

        BlockPos linkedPos;

        // If this is the BASE block, remove its head
        if (Code.Path.StartsWith($"{prefix}casketbasedecor"))
        {
            linkedPos = pos.AddCopy(facing);
        }
        // If this is the HEAD block, remove its base
        else if (Code.Path.StartsWith($"{prefix}casketheaddecor"))
        {
            linkedPos = pos.AddCopy(facing.Opposite);
        }
        else
        {
            return; 
        }

        var linked = world.BlockAccessor.GetBlock(linkedPos);

        if (linked.Code.Path.Contains(plank) && linked.Code.Path.Contains(baseFacing))
        {
            world.BlockAccessor.BreakBlock(linkedPos, byPlayer, 1.0f);
        }
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        var prefix = Code.Path.Split("casket")[0];

        // Only the casket base block should yield a casket item.
        if (!Code.Path.StartsWith($"{prefix}casketbasedecor"))
            return Array.Empty<ItemStack>();

        // Extract plank/stone from variant
        string plank = Variant["plank"] ?? Variant["stone"];

        string itemCode = $"quatebex:{prefix}casketsdecor-{plank}";
        Item item = world.GetItem(new AssetLocation(itemCode));

        if (item == null)
        {
            // fallback to block if item not found
            return new ItemStack[] { new ItemStack(this) };
        }

        // Return the correct casket item
        return new ItemStack[] { new ItemStack(item, (int)(1 * dropQuantityMultiplier)) };
    }
}
