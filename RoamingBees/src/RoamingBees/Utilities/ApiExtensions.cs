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

    /// <summary>
    /// Despite the name, it returns RoamingBeesModSystem.
    /// </summary>
    public static RoamingBeesModSystem GetFlyingBeesModSystem(this ICoreAPI api)
    {
        return api.ModLoader.GetModSystem<RoamingBeesModSystem>(true);
    }
}
