
/*
 * Adds debug lines to the block's hover info while entity debug mode is on: roaming bee counts,
 * spawn timing, nearby flower and crop counts, and scan progress. These values come from the
 * BlockEntityBehaviorRoamingBees at the hovered position.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;


namespace RoamingBees.Behaviors;

public class BlockBehaviorRoamingBees : BlockBehavior {
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) {
        if (!world.EntityDebugMode)
            return base.GetPlacedBlockInfo(world, pos, forPlayer);

        // Null when no such behavior is attached at pos, in which case only the base text is
        // shown.
        var beh = this.block.GetBEBehavior<BlockEntityBehaviorRoamingBees>(pos);

        if (beh == null)
            return base.GetPlacedBlockInfo(world, pos, forPlayer);

        string moretext = $"Roaming bees: {beh.ActiveBeesCount}\n";
        moretext += $"Target roaming bees: {beh.TargetParticleCount}\n";
        moretext += $"Time since last spawn + cooldown: {beh.TimeSinceLastSpawn:F1}\n";
        moretext += $"Flowers around: {beh.FlowerCount}, crops around: {beh.CropCount}\n";
        // Both progress values are multiplied by 100 and shown as percentages, so 0.425 displays
        // as 42.5%.
        moretext += $"Scan progress: {beh.InitialScanProgress * 100f:F1}%, rescan progress: {beh.RescanProgress * 100f:F1}%\n";

        return base.GetPlacedBlockInfo(world, pos, forPlayer) + moretext;
    }

    public BlockBehaviorRoamingBees(Block block) : base(block) {
    }

}
