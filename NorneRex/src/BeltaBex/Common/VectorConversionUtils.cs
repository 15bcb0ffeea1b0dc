/*
 * Converts between the game's Vec3f and System.Numerics Vector3 by copying X, Y and Z into a new
 * value.
 */
using System.Numerics;
using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

public static class VectorConversionUtils
{
    #region Vector3
    public static Vector3 ToVector3(this Vec3f v)
    {
        return new Vector3(v.X, v.Y, v.Z);
    }

    public static Vec3f ToVec3f(this Vector3 v)
    {
        return new Vec3f(v.X, v.Y, v.Z);
    }
    #endregion
}
