// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockLeaves : Block
    {
        public BlockLeaves() { BlockMaterial = EnumBlockMaterial.Leaves; }
    }

    public class BlockLeavesNarrow : BlockLeaves { }

    public class BlockSnowLayer : Block
    {
        public BlockSnowLayer() { BlockMaterial = EnumBlockMaterial.Snow; Replaceable = 6000; }
    }

    public class BlockVines : Block
    {
        public BlockVines() { BlockMaterial = EnumBlockMaterial.Plant; }
    }
}
