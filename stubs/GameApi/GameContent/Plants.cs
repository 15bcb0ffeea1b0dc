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

namespace Vintagestory.GameContent
{
    public class BlockSoil : Block { }

    public class BlockPlantContainer : Block { }

    /// <summary>A pot or planter: what grows in it is a stack kept in its tree.</summary>
    public class BlockEntityPlantContainer : BlockEntity
    {
        private ItemStack contents;
        public ItemStack GetContents() => contents;
        public void SetContents(ItemStack stack) => contents = stack;
    }

    public class BlockBerryBush : Block { }

    public class BlockEntityBerryBush : BlockEntity
    {
        public bool IsFlowering;
    }

    public enum EnumFoliageState { Plain, Flowering, Fruiting, Ripe, Dead, DormantNoLeaves }

    public class BlockFruitTreePart : Block { }

    public class BlockEntityFruitTreeFoliage : BlockEntity
    {
        public EnumFoliageState FoliageState;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A plant: drawn up to drawnHeight (in 1/32 blocks), offset at random by up to RandomDrawOffset.</summary>
    public class BlockPlant : Block
    {
        public int RandomDrawOffset = 1;
        public int drawnHeight = 16;
    }

    public class BlockSkep : Block { }

    /// <summary>A block entity that shows the items of its inventory.</summary>
    public abstract class BlockEntityDisplay : BlockEntityContainer { }
}
