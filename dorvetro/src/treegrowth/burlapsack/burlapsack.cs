using System.Linq;
using dorvetro.src.treegrowth.sackedsaplings;
using Vintagestory.API.Common;

namespace dorvetro.src.treegrowth.burlapsack
{
    /// <summary>
    /// A burlap sack of soil. Using a tree seed on it plants the seed: the sack becomes the sacked
    /// sapling whose block names that seed, and the sapling keeps the sack's soil.
    /// </summary>
    public class burlapsack : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            string seed = slot.Itemstack?.Collectible.Code?.ToString();
            Block sapling = seed == null ? null : world.Blocks.FirstOrDefault(b => b.Attributes?["seed"].AsString() == seed);
            if (sapling == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);

            if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlockEntity(blockSel.Position) is baseburlapsackBE sack)
            {
                string soil = sack.soilType;
                world.BlockAccessor.SetBlock(sapling.Id, blockSel.Position);
                (world.BlockAccessor.GetBlockEntity(blockSel.Position) as saplingsackedbase)?.SetSoil(soil);
                slot.TakeOut(1);
                slot.MarkDirty();
            }
            return true;
        }
    }

    /// <summary>
    /// What the sack holds: the full code of its soil block, from the block's "soil" attribute.
    /// </summary>
    public class baseburlapsackBE : BlockEntity
    {
        public string soilType;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            soilType ??= Block?.Attributes?["soil"].AsString();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            soilType = tree.GetString("soilType", soilType);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (soilType != null) tree.SetString("soilType", soilType);
        }
    }
}
