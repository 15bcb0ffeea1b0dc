// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumReplaceMode { Replaceable, ReplaceAll, ReplaceAllNoAir, ReplaceOnlyAir }

    /// <summary>
    /// A structure to place: the block codes it uses by number, and its blocks as [dx, dy, dz, number] from its
    /// origin.
    /// </summary>
    public class BlockSchematicPartial
    {
        public Dictionary<int, string> BlockCodes = new();
        public List<int[]> Blocks = new();

        /// <summary>Places the blocks whose codes resolve, as the mode allows; returns how many were placed.</summary>
        public virtual int Place(IBlockAccessor blockAccessor, IWorldAccessor worldForBlockResolve, BlockPos startPos, EnumReplaceMode mode, bool replaceMetaBlocks = true)
        {
            int placed = 0;
            foreach (int[] entry in Blocks)
            {
                Block block = worldForBlockResolve.GetBlock(new AssetLocation(BlockCodes[entry[3]]));
                if (block == null) continue;
                var pos = startPos.AddCopy(entry[0], entry[1], entry[2]);
                Block existing = blockAccessor.GetBlock(pos);
                bool allowed = mode switch
                {
                    EnumReplaceMode.ReplaceOnlyAir => existing.Id == 0,
                    EnumReplaceMode.ReplaceAllNoAir => block.Id != 0,
                    EnumReplaceMode.Replaceable => existing.Replaceable >= 6000,
                    _ => true
                };
                if (!allowed) continue;
                blockAccessor.SetBlock(block.Id, pos);
                placed++;
            }
            return placed;
        }
    }
}
