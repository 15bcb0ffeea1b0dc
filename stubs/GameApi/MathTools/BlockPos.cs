// Stand-in for the host game's API, written from the parts' calls.
using ProtoBuf;

namespace Vintagestory.API.MathTools
{
    /// <summary>A block position, compared by value.</summary>
    [ProtoContract]
    public class BlockPos : IEquatable<BlockPos>
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public int dimension;

        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) : this(x, y, z) { dimension = dim; }

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos UpCopy(int dy = 1) => AddCopy(0, dy, 0);
        public BlockPos NorthCopy(int length = 1) => AddCopy(0, 0, -length);
        public BlockPos EastCopy(int length = 1) => AddCopy(length, 0, 0);
        public BlockPos SouthCopy(int length = 1) => AddCopy(0, 0, length);
        public BlockPos WestCopy(int length = 1) => AddCopy(-length, 0, 0);
        public BlockPos Up(int dy = 1) { Y += dy; return this; }
        public float DistanceTo(BlockPos pos) => (float)Math.Sqrt((X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z));
        public BlockPos DownCopy(int dy = 1) => AddCopy(0, -dy, 0);
        public Vec3d ToVec3d() => new(X, Y, Z);
        public float HorDistanceSqTo(double x, double z) => (float)((X - x) * (X - x) + (Z - z) * (Z - z));

        public bool Equals(BlockPos other) => other is not null && other.X == X && other.Y == Y && other.Z == Z && other.dimension == dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public static BlockPos operator +(BlockPos a, BlockPos b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.dimension);
        public Vec3f ToVec3f() => new(X, Y, Z);
        public static bool operator ==(BlockPos a, BlockPos b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }
}
