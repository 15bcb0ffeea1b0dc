/*
 * Extension methods on the core API that look up the plant position registry and this mod's own
 * system through the mod loader.
 */
using BeltaBex.Common;
using RoamingBees;
using Vintagestory.API.Common;

namespace RoamingBees.Utilities;

internal static class ApiExtensions
{
    /// <summary>
    /// Returns null when PlantPositionRegistryModSystem2 isn't loaded.
    /// </summary>
    public static IPlantPositionRegistry GetPlantPositionRegistry(this ICoreAPI api)
    {
        return api.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>(true);
    }

    public static RoamingBeesModSystem GetRoamingBeesModSystem(this ICoreAPI api)
    {
        // As with the registry lookup, this gives null if the system isn't loaded.
        return api.ModLoader.GetModSystem<RoamingBeesModSystem>(true);
    }
}
