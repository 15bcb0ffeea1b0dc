// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public static float Cos(float value) => MathF.Cos(value);
        public static float Sin(float value) => MathF.Sin(value);
        public const float RAD2DEG = 180f / MathF.PI;
        public const float DEG2RAD = MathF.PI / 180f;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static float Sqrt(double value) => (float)Math.Sqrt(value);
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d other) => Add(other.X, other.Y, other.Z);
        public Vec3d Add(BlockPos pos) => Add(pos.X, pos.Y, pos.Z);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vec3d operator *(Vec3d a, double f) => new(a.X * f, a.Y * f, a.Z * f);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public Vec3d Clone() => new(X, Y, Z);
        public Vec3d Set(Vec3d other) { X = other.X; Y = other.Y; Z = other.Z; return this; }
        public double DistanceTo(Vec3d other) => Math.Sqrt(SquareDistanceTo(other.X, other.Y, other.Z));
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public override bool Equals(object obj) => obj is Vec3d v && v.X == X && v.Y == Y && v.Z == Z;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3i
    {
        public int X, Y, Z;

        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        /// <summary>The 26 offsets around a block: faces, edges and corners.</summary>
        public static readonly Vec3i[] DirectAndIndirectNeighbours =
            (from x in new[] { -1, 0, 1 } from y in new[] { -1, 0, 1 } from z in new[] { -1, 0, 1 }
             where x != 0 || y != 0 || z != 0 select new Vec3i(x, y, z)).ToArray();

        public bool Equals(int x, int y, int z) => X == x && Y == y && Z == z;
        public override bool Equals(object obj) => obj is Vec3i other && Equals(other.X, other.Y, other.Z);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public static bool operator ==(Vec3i a, Vec3i b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Vec3i a, Vec3i b) => !(a == b);
    }

    public class Vec4i
    {
        public int X, Y, Z, W;

        public Vec4i(int x, int y, int z, int w) { X = x; Y = y; Z = z; W = w; }
        public Vec4i(BlockPos pos, int w) : this(pos.X, pos.Y, pos.Z, w) { }
    }

    public static class ColorUtil
    {
        public const int WhiteArgb = -1;
        public const int BlackArgb = -16777216;

        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }
}

namespace Vintagestory.API.MathTools
{
    [ProtoBuf.ProtoContract]
    public class Vec3f
    {
        [ProtoBuf.ProtoMember(1)] public float X;
        [ProtoBuf.ProtoMember(2)] public float Y;
        [ProtoBuf.ProtoMember(3)] public float Z;

        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public Vec3f Clone() => new(X, Y, Z);
        public float DistanceSq(float x, float y, float z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    }

    public class Vec2f
    {
        public float X, Y;

        public Vec2f(float x, float y) { X = x; Y = y; }
    }

    public class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public float A { get => W; set => W = value; }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidf Clone() => (Cuboidf)MemberwiseClone();
        public Vec3f Start => new(X1, Y1, Z1);
        public Vec3f End => new(X2, Y2, Z2);
        public Vec3d Center => new((X1 + X2) / 2.0, (Y1 + Y2) / 2.0, (Z1 + Z2) / 2.0);
        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
        public bool Contains(double x, double y, double z) => x >= X1 && x <= X2 && y >= Y1 && y <= Y2 && z >= Z1 && z <= Z2;
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>A box of whole blocks, both corners included.</summary>
    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public bool Contains(BlockPos pos) => pos.X >= X1 && pos.X <= X2 && pos.Y >= Y1 && pos.Y <= Y2 && pos.Z >= Z1 && pos.Z <= Z2;
        public override string ToString() => $"X={X1}..{X2}, Y={Y1}..{Y2}, Z={Z1}..{Z2}";
    }

    public static class MapUtil
    {
        /// <summary>The index of a cell in a grid sizeX wide and sizeZ deep, x varying fastest, then z, then y.</summary>
        public static long Index3dL(int x, int y, int z, long sizeX, long sizeZ) => (y * sizeZ + z) * sizeX + x;
    }
}
