/*
 * Two-part casket block: a base, plus a head placed one step from it in the direction of the
 * "side" variant. Placing a base puts the matching head into that neighbouring spot if it is air.
 * On the server it also records the base position in the static AllCasketBases list and saves the
 * list to disk through the mod system. Breaking either half breaks its partner, and breaking a
 * base removes its entry and saves again. Code paths are split on "casket" to get a material
 * prefix, which is combined with the plank or stone variant to build the head and item codes. The
 * mod system reads AllCasketBases to choose respawn points.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace quatebex.src;

public class casketblock : Block
{
    /// <summary>
    /// This list is shared by all casket blocks. The mod system replaces it wholesale at server
    /// start from the saved JSON, and it is changed only on the server side.
    /// </summary>
    public static List<BlockPos> AllCasketBases = new();

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ItemStack byItemStack)
    {
        base.OnBlockPlaced(world, pos, byItemStack);

        // For a code path like "cedarcasketbaserevive-oak-north", the prefix is "cedar".
        var prefix = Code.Path.Split("casket")[0];

        // Only act if this is the base being placed
        if (!Code.Path.StartsWith($"{prefix}casketbaserevive"))
            return;

        // Get variant names
        string plank = Variant["plank"] ?? Variant["stone"];
        string baseFacing = Variant["side"];

    
        var facing = BlockFacing.FromCode(baseFacing);

       
        // The head sits one block along the facing, so a base at (10,5,10) facing east gets its
        // head at (11,5,10).
        BlockPos headPos = pos.AddCopy(facing);

        // If the head spot is not air, no head is placed and the base is not added to
        // AllCasketBases.
        if (world.BlockAccessor.GetBlock(headPos).Id != 0)
            return;

        // Construct the matching head block
        string headCode =
            $"quatebex:{prefix}casketheadrevive-{plank}-{baseFacing}";

        var headBlock = world.BlockAccessor.GetBlock(new AssetLocation(headCode));
        if (headBlock == null)
        {
            api.World.Logger.Notification($"Caskets: Could not find head block for {Code.Path}");
            return;
        }

        // Attach them together
        if (world.Side == EnumAppSide.Server)
        {
            // The position is copied before it is stored, so later changes to the caller's
            // BlockPos don't move the recorded entry.
            AllCasketBases.Add(pos.Copy());
            // The whole list is rewritten to disk every time a base is placed.
            quatebexModSystem.Instance.SaveCasketList();
        }
        
        world.BlockAccessor.SetBlock(headBlock.BlockId, headPos);
        
    }


    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier = 1)
    {
      
        // The base call runs first, so by the time the partner is broken this position no longer
        // holds the casket, and the partner's own break check here does not match again.
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

        // Extract prefix: "cedarcasketbaserevive" → "cedar"
        var prefix = Code.Path.Split("casket")[0];

        string baseFacing = Variant["side"];
        string plank = Variant["plank"] ?? Variant["stone"];

        var facing = BlockFacing.FromCode(baseFacing);

        BlockPos linkedPos;

        if (Code.Path.StartsWith($"{prefix}casketbaserevive"))
        {
            // A base looks forward along its facing and a head looks back along the opposite
            // direction. Because both halves carry the same "side" value, each finds the other.
            linkedPos = pos.AddCopy(facing);
        }
        else if (Code.Path.StartsWith($"{prefix}casketheadrevive"))
        {
            linkedPos = pos.AddCopy(facing.Opposite);
        }
        else
        {
            return; 
        }

        if (Code.Path.StartsWith($"{prefix}casketbaserevive")&& world.Side == EnumAppSide.Server)
        {
            // Every entry equal to pos is removed, so duplicate records of the same base go too.
            AllCasketBases.RemoveAll(p => p.Equals(pos));
            quatebexModSystem.Instance.SaveCasketList();
        }
        
        
        var linked = world.BlockAccessor.GetBlock(linkedPos);

        // The partner is broken only if its code path contains both the same material and the same
        // facing text. These are substring checks, not exact matches.
        if (linked.Code.Path.Contains(plank) && linked.Code.Path.Contains(baseFacing))
        {
            world.BlockAccessor.BreakBlock(linkedPos, byPlayer, 1.0f);
        }
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Only the base half drops anything. It drops the matching casket item, or the block
        // itself if no such item exists.
        var prefix = Code.Path.Split("casket")[0];

        // Only the casket base block should yield a casket item.
        if (!Code.Path.StartsWith($"{prefix}casketbaserevive"))
            return Array.Empty<ItemStack>();

        // Extract plank/stone from variant
        string plank = Variant["plank"] ?? Variant["stone"];

        // A multiplier of 1.5 gives a count of 1 after the int cast. A multiplier of 0.5 gives 0.
        string itemCode = $"quatebex:{prefix}casketsrevive-{plank}";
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
