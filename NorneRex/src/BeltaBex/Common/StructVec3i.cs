using Vintagestory.API.MathTools;

namespace BeltaBex.Common;

/// <summary>
/// A block position as a value: equal and hashed by X, Y and Z, so it serves as a dictionary key or set element.
/// </summary>
public readonly record struct StructVec3i(int X, int Y, int Z) {

    public static StructVec3i FromBlockPos(BlockPos pos) => new(pos.X, pos.Y, pos.Z);

    public BlockPos ToBlockPos() => new(X, Y, Z);
}
