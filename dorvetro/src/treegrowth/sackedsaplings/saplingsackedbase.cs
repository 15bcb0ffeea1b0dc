using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    /// <summary>
    /// The sapling in a sack of soil. It takes its growth time in days from the block's
    /// "growthDays" attribute when it starts; the sack that planted it gives it its soil.
    /// </summary>
    public class saplingsackedbase : BlockEntity
    {
        public const double DefaultGrowthDays = 7;

        public double growthDays;
        /// <summary>
        /// The full block code of the soil in the sack, dropped again when the sapling breaks.
        /// </summary>
        public string soilType;
        public string soilTypeFinal;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (growthDays <= 0) growthDays = Block?.Attributes?["growthDays"].AsDouble(DefaultGrowthDays) ?? DefaultGrowthDays;
        }

        /// <summary>
        /// Gives the sapling the soil of the sack it was planted in.
        /// </summary>
        public void SetSoil(string soilCode)
        {
            soilType = soilCode;
            Block soil = Api?.World.GetBlock(new AssetLocation(soilCode));
            soilTypeFinal = soil == null ? soilCode : new ItemStack(soil).GetName();
            MarkDirty();
        }

        /// <summary>
        /// Marks the sapling's position dirty so the client draws it; the species skip this.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            Api?.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthDays = tree.GetDouble("growthDays", growthDays);
            soilType = tree.GetString("soilType", soilType);
            soilTypeFinal = tree.GetString("soilTypeFinal", soilTypeFinal);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthDays", growthDays);
            if (soilType != null) tree.SetString("soilType", soilType);
            if (soilTypeFinal != null) tree.SetString("soilTypeFinal", soilTypeFinal);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }
    }
}
