using System.Numerics;

namespace RoamingBees.Particles;

/// <summary>
/// Immutable value with value equality; null LookDirection leaves facing unset.
/// </summary>
public readonly record struct BeePlannedPathPoint(Vector3 Position,
                                                  bool IsIntermediate,
                                                  bool IsSlowdown,
                                                  Vector3? LookDirection = null);
