using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

/// <summary>
/// States a swarm moves through.
/// </summary>
public enum SwarmState
{
    BuildingSwarm,
    HangingOut,
    MigratingToNewHive,
}

/// <summary>
/// Gives shared code access to the owning mod, e.g. for logging.
/// </summary>
public interface IModEntity
{
    public Mod Mod { get; }
}
