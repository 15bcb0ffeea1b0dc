
/*
 * Appends a debug readout of a bee swarm's state to the block's hover info, but only while the
 * world's entity debug mode is on. The numbers are read from the BlockEntityBehaviorBeeSwarm found
 * at the hovered position.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace RoamingBees.Behaviors;



public class BlockBehaviorBeeSwarm : BlockBehavior {
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) {
        if (!world.EntityDebugMode)
            return base.GetPlacedBlockInfo(world, pos, forPlayer);
        // Returns null when the block entity at pos does not carry this behavior, so the base text
        // is used alone.
        var beh = this.block.GetBEBehavior<BlockEntityBehaviorBeeSwarm>(pos);
        if (beh == null)
            return base.GetPlacedBlockInfo(world, pos, forPlayer);

        string moretext = $"Active bees: {beh.ActiveBeesCount} (hover: {beh.ActiveHoveringCount}, travel: {beh.ActiveTravelingCount}, scout: {beh.ActiveScoutingCount})\n";
        moretext += $"Target bees: hover {beh.TargetHoveringCount}, travel {beh.TargetTravelingCount}, scout {beh.TargetScoutingCount}\n";
        moretext += $"State: {beh.SwarmState}\n";
        moretext += $"Time since last spawn: {beh.TimeSinceLastSpawn:F1} | hover: {beh.TimeSinceLastHoverSpawn:F1}\n";

        // The debug lines go after the base info, each ending in a newline.
        return base.GetPlacedBlockInfo(world, pos, forPlayer) + moretext;
    }

    public BlockBehaviorBeeSwarm(Block block) : base(block) {
    }
}
