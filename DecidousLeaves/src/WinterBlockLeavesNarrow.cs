/*
 * Narrow leaf block that asks LeafDormancy about each placement, keyed by its block code and
 * position. When the tessellation check reports the spot as dormant, the base mesh is not built.
 * While dormant, the block also refuses snow cover, offers no snow-covered variant, and returns no
 * collision or selection boxes.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace DecidousLeaves
{
    public class WinterBlockLeavesNarrow : BlockLeavesNarrow
    {
        public override void OnJsonTesselation(
            ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos,
            Block[] chunkExtBlocks, int extIndex3d)
        {
            // RecordAndCheck runs on every tessellation of this position; a true result returns
            // early, leaving sourceMesh as it was passed in.
            if (LeafDormancy.RecordAndCheck(Code, pos)) return;
            base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);
        }

        public override bool AllowSnowCoverage(IWorldAccessor world, BlockPos pos)
        {
            if (LeafDormancy.IsDormantAt(Code, pos)) return false;
            return base.AllowSnowCoverage(world, pos);
        }

        public override Block GetSnowCoveredVariant(BlockPos pos, float snowLevel)
        {
            if (LeafDormancy.IsDormantAt(Code, pos)) return null;
            return base.GetSnowCoveredVariant(pos, snowLevel);
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (LeafDormancy.IsDormantAt(Code, pos)) return null;
            return base.GetCollisionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (LeafDormancy.IsDormantAt(Code, pos)) return null;
            return base.GetSelectionBoxes(blockAccessor, pos);
        }
    }
}
