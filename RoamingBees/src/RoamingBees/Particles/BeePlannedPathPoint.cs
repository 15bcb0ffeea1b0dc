using System.Numerics;

namespace RoamingBees.Particles;

/// <summary>
/// A point of a bee's planned path, with value equality; null LookDirection leaves facing unset.
/// </summary>
public record struct BeePlannedPathPoint
{
    public Vector3 Position { get; set; }
    public bool IsIntermediate { get; set; }
    public bool IsSlowdown { get; set; }
    public Vector3? LookDirection { get; set; }

    public BeePlannedPathPoint(Vector3 Position, bool isIntermediate = false, bool isSlowdown = false, Vector3? LookDirection = null)
    {
        this.Position = Position;
        IsIntermediate = isIntermediate;
        IsSlowdown = isSlowdown;
        this.LookDirection = LookDirection;
    }
}
