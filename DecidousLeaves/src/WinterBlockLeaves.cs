/*
 * Leaf block that asks LeafDormancy whether its position is dormant and, if so, skips the base
 * leaf behaviour for meshing, snow cover and boxes; otherwise it behaves as an ordinary leaf.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace DecidousLeaves
{
    public class WinterBlockLeaves : BlockLeaves
    {
        // While dormant the leaf adds no mesh, takes no snow cover and has
        // no collision or selection boxes.
        public override void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d)
        {
            // Unlike IsDormantAt, RecordAndCheck also adds or removes this position in the dormant
            // set, so tessellation keeps the snapshot pushed to the hide mask on the next client
            // tick current.
            if (LeafDormancy.RecordAndCheck(Code, pos)) return;
            base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);
        }

        public override bool AllowSnowCoverage(IWorldAccessor world, BlockPos pos)
        {
            // IsDormantAt is false for codes with an evergreen token, and otherwise uses the force
            // flags or the cached per-column temperature decision.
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
