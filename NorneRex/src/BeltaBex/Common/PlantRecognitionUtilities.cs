/*
 * Decides whether a block is a crop or a bee-usable flower. Crops are recognised by block type;
 * flowers by a "flower" code prefix, a flower planted in a plant container, or the flowering state
 * of fruiting bushes, berry bushes and fruit tree foliage. The StructVec3i overloads route through
 * the BlockPos versions.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BeltaBex.Common;

public static class PlantRecognitionUtilities {
    /// <summary>
    /// Scratch position that the StructVec3i overloads overwrite on every call, so the BlockPos
    /// they pass on must not be kept by callees.
    /// </summary>
    private static readonly BlockPos blockPos = new BlockPos(0);
    public static bool IsCrop(Block block)
    => block is BlockCrop;

    public static bool IsFlower(Block block, IBlockAccessor accessor, BlockPos pos) {
        var blockCode = block.FirstCodePart();

        // Forageable D-Shape flowers
        if (blockCode == "flower") {
            return true;
        }

        // Blueberry bushes due to offshoot of berry - everything that has fruitingbush in code should have no fruit during flowering stage
        // Berry bushes all use fruitingbush so they will fall under
        if (blockCode == "fruitingbush") {
            var entity = accessor.GetBlockEntity(pos);
            // A fruitingbush without a block entity is rejected outright, before the type checks
            // below run.
            if (entity == null) {
                return false;
            }

            // One flowering behavior is enough; if none is flowering, the checks below still run.
            foreach (var behavior in entity.Behaviors) {
                if (behavior.IsFruitingBushFlowering()) {
                    return true;
                }
            }
        }

        if (block is BlockPlantContainer plantContainer) {
            var gardenSoil = plantContainer.GetBlockEntity<BlockEntityPlantContainer>(pos);
            if (gardenSoil == null) {
                return false;
            }

            // Null contents mean an empty container, which is not a flower.
            var content = gardenSoil.GetContents();
            if (content == null) {
                return false;
            }

            if (content.Block?.FirstCodePart() == "flower") {
                return true;
            }
        }

        // Berry bushes

        if (block is BlockBerryBush) {
            if (accessor.GetBlockEntity(pos) is BlockEntityBerryBush berryBush) {
                // A berry bush with this entity answers here, flowering or not, ending the search.
                return berryBush.IsFlowering;
            }
        }

        // Fruit Trees

        if (block is BlockFruitTreePart) {
            if (accessor.GetBlockEntity(pos) is BlockEntityFruitTreeFoliage fruitTree) {
                return fruitTree.FoliageState == EnumFoliageState.Flowering;
            }
        }

        return false;
    }

    public static bool IsFlower(Block block, IBlockAccessor accessor, StructVec3i pos)
    => IsFlower(block, accessor, blockPos.Set(pos.X, pos.Y, pos.Z));

    /// <summary>
    /// Crops are tested first, so a crop never reaches the flower checks.
    /// </summary>
    public static bool IsPlant(Block block, IBlockAccessor accessor, BlockPos pos)
        => IsCrop(block) || IsFlower(block, accessor, pos);

    public static bool IsPlant(Block block, IBlockAccessor accessor, StructVec3i pos)
    => IsPlant(block, accessor, blockPos.Set(pos.X, pos.Y, pos.Z));
}
