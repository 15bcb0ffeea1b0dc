/*
 * Held casket item that places a revive casket base on right-click, turned to face the direction
 * the player is looking. It builds the base block code from the item's prefix and plank or stone
 * variant. It then checks that the base spot and the head spot one step further along the facing
 * are both free. It sets only the base block and takes one item from the slot. GetFacingFromYaw
 * maps the player's yaw to one of four compass codes used in the block code.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace quatebex.src
{
    public class casketitem : Item
    {
        public override void OnHeldInteractStart(
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handling)
        {
            // With no targeted block there is nowhere to place, so handling is left unchanged.
            if (blockSel == null) return;

            IBlockAccessor blockAccessor = byEntity.World.BlockAccessor;

            
            

            string facing = GetFacingFromYaw(byEntity.Pos.Yaw);
            string plank = slot.Itemstack.Collectible.Variant["plank"] ?? slot.Itemstack.Collectible.Variant["stone"];

           
            string prefix = Code.Path.Split("casket")[0];
            Block blockUnderCursor = blockAccessor.GetBlock(blockSel.Position);
            
            // Grass and tall grass are replaced in place. Any other target gets the base on top of
            // it, one block up.
            BlockPos baseLocationPos = blockUnderCursor.Code.Path == "tallgrass" ||
                                       blockUnderCursor.Code.Path == "grass"
                ? blockSel.Position.Copy()
                : blockSel.Position.UpCopy();
            BlockFacing baseFacing = BlockFacing.FromCode(facing);
            BlockPos headLocationPos = baseLocationPos.AddCopy(baseFacing);

            string baseBlockCode = $"quatebex:{prefix}casketbaserevive-{plank}-{facing}";
            
            Block baseBlock = blockAccessor.GetBlock(new AssetLocation(baseBlockCode));
            if (baseBlock == null)
            {
                return;
            }

            
            // When the base goes above the clicked block, that spot must be air. When grass is
            // being replaced, the check is skipped because the base position equals the clicked
            // position.
            if (!baseLocationPos.Equals(blockSel.Position) && blockAccessor.GetBlock(baseLocationPos).Id != 0)
            {
                
                return;
            }

            // The head spot must be air. Otherwise nothing is placed and the item is not used up.
            if (blockAccessor.GetBlock(headLocationPos).Id != 0)
            {
                
                return;
            }

            
            blockAccessor.SetBlock(baseBlock.BlockId, baseLocationPos);

            // Consume 1 of the item
            slot.TakeOut(1);
            // Marking the slot dirty lets the reduced stack be sent to the player.
            slot.MarkDirty();

            // Prevent further interaction
            handling = EnumHandHandling.PreventDefault;
        }

        // Converts yaw rad → compass facing string "north", "east", "south", "west"
        private string GetFacingFromYaw(float yawRad)
        {
            // Example: a yaw of -π/2 gives -90°. Then (-90 % 360 + 360) % 360 = 270, which falls
            // in the last range and returns "west".
            float yawDeg = yawRad * GameMath.RAD2DEG;
            yawDeg = (yawDeg % 360f + 360f) % 360f; // normalize

            // The ranges are [315,45) south, [45,135) east and [135,225) north. Everything else is
            // west.
            if (yawDeg >= 315f || yawDeg < 45f) return "south";
            if (yawDeg >= 45f && yawDeg < 135f) return "east";
            if (yawDeg >= 135f && yawDeg < 225f) return "north";
            return "west";
        }
    }
}
