// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.MathTools
{
    /// <summary>The six faces of a block; north is -Z, east +X, south +Z, west -X.</summary>
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1), 0);
        public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0), 1);
        public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1), 2);
        public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0), 3);
        public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0), 4);
        public static readonly BlockFacing DOWN = new("down", new Vec3i(0, -1, 0), 5);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };

        public string Code { get; }
        public Vec3i Normali { get; }
        public int Index { get; }
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];
        public bool IsHorizontal => Index < 4;

        private BlockFacing(string code, Vec3i normal, int index)
        {
            Code = code;
            Normali = normal;
            Index = index;
        }

        public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());
        public override string ToString() => Code;
    }
}
