/*
 * Vine block that reports leaf material once loaded. On each tessellation it asks LeafDormancy
 * whether the vine at this position should hide and records the answer.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace DecidousLeaves
{
    public class WinterBlockVines : BlockVines
    {
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Assigned after base.OnLoaded, so this value is the one left in place.
            BlockMaterial = EnumBlockMaterial.Leaves;
        }

        public override void OnJsonTesselation(
            ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos,
            Block[] chunkExtBlocks, int extIndex3d)
        {
            // Record the vine visibility state for this pos.
            if (LeafDormancy.VineShouldHide(pos))
            {
                LeafDormancy.RecordVineHidden(pos);
            }
            else
            {
                LeafDormancy.RecordVineVisible(pos);
            }

            // The mesh is built here whether the vine was recorded hidden or visible.
            base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);
        }

    }
}
