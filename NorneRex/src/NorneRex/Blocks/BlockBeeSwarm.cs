/*
 * Defines a bee swarm block that drops nothing when broken and hums at a volume set by the
 * population of its block entity. It uses one thin box for both selection and collision, picked by
 * the block's "side" variant so the swarm sits against that face.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace NorneRex.Blocks;

public class BlockBeeSwarm : Block
{
    /// <summary>
    /// Each box is a 0.5 by 0.5 slab, 0.2 blocks thick, pressed against the face in its name.
    /// </summary>
    private static readonly Cuboidf northBox = new (0.25f, 0.25f, 0.0f, 0.75f, 0.75f, 0.2f);
    private static readonly Cuboidf eastBox  = new (0.8f, 0.25f, 0.25f, 1f, 0.75f, 0.75f);
    private static readonly Cuboidf southBox = new (0.25f, 0.25f, 0.8f, 0.75f, 0.75f, 1f);
    private static readonly Cuboidf westBox  = new (0f, 0.25f, 0.25f, 0.2f, 0.75f, 0.75f);
    private static readonly Cuboidf downBox  = new (0.25f, 0f, 0.25f, 0.75f, 0.2f, 0.75f);
    private static readonly Cuboidf upBox    = new (0.25f, 0.8f, 0.25f, 0.75f, 1f, 0.75f);

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer,
        float dropQuantityMultiplier = 1)
    {
        return Array.Empty<ItemStack>();
    }
    
    public override float GetAmbientSoundStrength(IWorldAccessor world, BlockPos pos)
    {
        // Volume steps: with no swarm entity or under 100 bees the block is silent. Under the
        // empty threshold it plays at a fifth of the configured volume, otherwise at the full
        // volume, always clamped to 0..1. For example, a volume of 0.8 gives 0.16 for a weak
        // swarm.
        NorneRex.BlockEntities.BlockEntityBeeSwarm? swarm = world.BlockAccessor.GetBlockEntity(pos) as NorneRex.BlockEntities.BlockEntityBeeSwarm;
        if (swarm == null)
            return 0;
        if (swarm.Population < 100)
            return 0;
        if (swarm.Population < Config.Instance.BeehiveConsideredEmptyBelowPopulation)
            return Math.Clamp(Config.Instance.BeehiveAmbientVolume * 0.2f, 0, 1);
        return Math.Clamp(Config.Instance.BeehiveAmbientVolume, 0, 1);
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        // A clone is returned so a caller that changes the box cannot alter the static box shared
        // by every swarm.
        return new[] { GetCurrentVariantBox().Clone() };
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        return new[] { GetCurrentVariantBox().Clone() };
    } 

    private Cuboidf GetCurrentVariantBox()
    {
        // A missing variant or an unknown side falls back to the north box.
        var side = Variant?["side"] ?? "north";
        return side switch
        {
            "north" => northBox,
            "east"  => eastBox,
            "south" => southBox,
            "west"  => westBox,
            "down"  => downBox,
            "up"    => upBox,
            _       => northBox
        };
    }
}
