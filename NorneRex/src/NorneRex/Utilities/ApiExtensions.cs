/*
 * Shortcuts that fetch this mod's main mod system and the plant position registry from an API's
 * mod loader.
 */
using BeltaBex.Common;
using Vintagestory.API.Common;

namespace NorneRex.Utilities;

internal static class ApiExtensions
{
    public static NorneRexModSystem GetNorneRex(this ICoreAPI api)
    {
        return api.ModLoader.GetModSystem<NorneRexModSystem>();
    }

    public static IPlantPositionRegistry GetPlantPositionRegistry(this ICoreAPI api)
    {
        return api.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>();
    }
}
