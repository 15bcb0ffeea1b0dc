/*
 * Maps block positions to the populated skep code given at registration. Registering a position
 * again replaces its code, and unregistering an absent position does nothing. Entries exposes the
 * live dictionary, so changing it during enumeration throws.
 */
using System.Collections.Generic;
using BeltaBex.Common;
using NorneRex.BlockEntities;
using Vintagestory.API.MathTools;

namespace NorneRex.Utilities;

public class VanillaSkepRegistry
{
    private readonly Dictionary<StructVec3i, string> emptySkepPositions = new();

    public IEnumerable<KeyValuePair<StructVec3i, string>> Entries => emptySkepPositions;

    public void RegisterVanillaSkep(BlockPos pos, string populatedSkepCode)
    {
        var posVec = new StructVec3i(pos.X, pos.Y, pos.Z);
        emptySkepPositions[posVec] = populatedSkepCode;
    }

    public void UnregisterVanillaSkep(BlockPos pos)
    {
        var posVec = new StructVec3i(pos.X, pos.Y, pos.Z);
        emptySkepPositions.Remove(posVec);
    }
}
