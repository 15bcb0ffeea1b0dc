/*
 * Keeps a list of beehive positions that the growth boost looks up. The list allows duplicates, so
 * registering one hive twice needs two Unregister calls, since Remove drops only the first equal
 * entry.
 */
using System.Collections.Generic;
using BeltaBex.Common;
using NorneRex.BlockEntities;
using Vintagestory.API.MathTools;

namespace NorneRex.Utilities;

public class BeehiveRegistry
{
    private readonly List<StructVec3i> beehivePositions = new();

    public IEnumerable<StructVec3i> BeehivePositions => beehivePositions;

    public void Register(BlockEntityReusableBeehive beehive)
    {
        beehivePositions.Add(new StructVec3i(beehive.Pos.X, beehive.Pos.Y, beehive.Pos.Z));
    }

    public void Unregister(BlockPos pos)
    {
        var posVec = new StructVec3i(pos.X, pos.Y, pos.Z);
        beehivePositions.Remove(posVec);
    }
}
