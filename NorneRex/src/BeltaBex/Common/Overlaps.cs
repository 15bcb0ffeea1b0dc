using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

/// <summary>
/// Sphere tests are inclusive of the boundary: with radius 2, offset (2,0,0) is inside and (2,1,0)
/// is outside, since 5 &gt; 4.
/// </summary>
public static class Overlaps {

    /// <summary>
    /// Checks whether the given block position is within a spherical radius ("blocks in sphere") around the center.
    /// </summary>
    /// <param name="center">The center position of the spherical area.</param>
    /// <param name="pos">The position to check.</param>
    /// <param name="radius">The radius of the spherical area.</param>
    /// <returns>true if the position is within the spherical radius; otherwise, false.</returns>
    public static bool IsWithinSphericalRadius(BlockPos center, StructVec3i pos, int radius) {
        // Squaring happens in int arithmetic, so very large radii overflow.
        return IsWithinSphericalRadiusSq(center, pos, radius * radius);
    }

    /// <summary>
    /// Takes an already squared radius so callers in loops can square it once.
    /// </summary>
    public static bool IsWithinSphericalRadiusSq(BlockPos center, StructVec3i pos, int radiusSq) {
        var dx = pos.X - center.X;
        var dy = pos.Y - center.Y;
        var dz = pos.Z - center.Z;

        // Use squared distance for efficiency (avoid sqrt)
        return (dx * dx + dy * dy + dz * dz) <= radiusSq;
    }

    /// <summary>
    /// Checks whether the given block position is within a spherical radius ("blocks in sphere") around the center.
    /// </summary>
    /// <param name="center">The center position of the spherical area.</param>
    /// <param name="pos">The position to check.</param>
    /// <param name="radius">The radius of the spherical area.</param>
    /// <returns>true if the position is within the spherical radius; otherwise, false.</returns>
    public static bool IsWithinSphericalRadius(StructVec3i center, StructVec3i pos, int radius) {
        return IsWithinSphericalRadiusSq(center, pos, radius * radius);
    }

    /// <summary>
    /// Same test as the BlockPos overload, for callers that already hold struct positions.
    /// </summary>
    public static bool IsWithinSphericalRadiusSq(StructVec3i center, StructVec3i pos, int radiusSq) {
        var dx = pos.X - center.X;
        var dy = pos.Y - center.Y;
        var dz = pos.Z - center.Z;

        // Use squared distance for efficiency (avoid sqrt)
        return (dx * dx + dy * dy + dz * dz) <= radiusSq;
    }
}
