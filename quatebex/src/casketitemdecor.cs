/*
 * Places a casket base block when this item is used on a block, and consumes one item. The block
 * code is built from three parts: the text of the item's code before "casket", its plank (or
 * stone) variant, and a compass facing taken from the player's yaw. The block goes into the target
 * cell only if that cell and the next cell along the facing are both air.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace quatebex.src;

public class casketitemdecor : Item
{
    public override void OnHeldInteractStart(
        ItemSlot slot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        EntitySelection entitySel,
        bool firstEvent,
        ref EnumHandHandling handling
    )
    {
        if (blockSel == null)
        {
            return;
        }

        IBlockAccessor blockAccessor = byEntity.World.BlockAccessor;

        string facing = GetFacingFromYaw(byEntity.Pos.Yaw);
        // Items with no plank variant fall back to their stone variant.
        string plank =
            slot.Itemstack.Collectible.Variant["plank"]
            ?? slot.Itemstack.Collectible.Variant["stone"];
        string prefix = this.Code.Path.Split("casket")[0];

        Block blockUnderCursor = blockAccessor.GetBlock(blockSel.Position);

        // Grass is replaced in place. Otherwise the block goes above the clicked block, whichever
        // face was hit.
        BlockPos pos =
            blockUnderCursor.Code.Path == "tallgrass" || blockUnderCursor.Code.Path == "grass"
                ? blockSel.Position.Copy()
                : blockSel.Position.UpCopy();

        BlockFacing baseFacing = BlockFacing.FromCode(facing);

        BlockPos headLocationPos = pos.AddCopy(baseFacing);

        string baseBlockCode = $"quatebex:{prefix}casketbasedecor-{plank}-{facing}";

        Block baseBlock = blockAccessor.GetBlock(new AssetLocation(baseBlockCode));

        if (baseBlock == null)
        {
            return;
        }

        Block block = blockAccessor.GetBlock(pos);
        // When grass is being replaced, pos equals the selection, so the occupancy check is
        // skipped.
        if (!pos.Equals(blockSel.Position) && block.Id != 0)
        {
            return;
        }
        Block headBlock = blockAccessor.GetBlock(headLocationPos);
        // The head cell must be air (id 0), even though only the base block is set here.
        if (headBlock.Id != 0)
        {
            return;
        }
        blockAccessor.SetBlock(baseBlock.BlockId, pos);

        slot.TakeOut(1);
        slot.MarkDirty();

        handling = EnumHandHandling.PreventDefault;
    }

    private string GetFacingFromYaw(float yawRad)
    {
        float yawDeg = yawRad * GameMath.RAD2DEG;
        // Normalizes negative angles into 0–360. For example, −90 becomes 270, which maps to west.
        yawDeg = (yawDeg % 360f + 360f) % 360f;

        if (yawDeg >= 315 || yawDeg < 45)
            return "south";
        if (yawDeg >= 45 && yawDeg < 135)
            return "east";
        if (yawDeg >= 135 && yawDeg < 225)
            return "north";
        return "west";
    }
}
