// Stand-in for the host game's API, written from the parts' calls. Rooms are not detected here:
// the registry holds the rooms the host or a test gives it and answers from them.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class Room
    {
        public Cuboidi Location;
        /// <summary>One bit per cell of Location, set for the cells inside: index (dy * sizez + dz) * sizex + dx.</summary>
        public byte[] PosInRoom;
        public int ExitCount;
        public bool IsSmallRoom;
        public int SkylightCount;
        public int NonSkylightCount;
        public int CoolingWallCount;
        public int NonCoolingWallCount;

        public bool Contains(BlockPos pos)
        {
            if (!Location.Contains(pos)) return false;
            int sizex = Location.X2 - Location.X1 + 1, sizez = Location.Z2 - Location.Z1 + 1;
            int index = ((pos.Y - Location.Y1) * sizez + (pos.Z - Location.Z1)) * sizex + (pos.X - Location.X1);
            return (PosInRoom[index / 8] & (1 << (index % 8))) != 0;
        }
    }

    public class ChunkRooms
    {
        public List<Room> Rooms = new();
    }

    public class RoomRegistry : ModSystem
    {
        private ICoreAPI api;
        private Dictionary<long, ChunkRooms> roomsByChunkIndex = new();

        public override void Start(ICoreAPI api) { this.api = api; }

        private long ChunkIndex(int cx, int cy, int cz) =>
            MapUtil.Index3dL(cx, cy, cz, api.World.BlockAccessor.MapSizeX / 32, api.World.BlockAccessor.MapSizeZ / 32);

        /// <summary>Gives the registry a room: it is listed in every chunk its box overlaps.</summary>
        public void AddRoom(Room room)
        {
            for (int cx = room.Location.X1 / 32; cx <= room.Location.X2 / 32; cx++)
                for (int cy = room.Location.Y1 / 32; cy <= room.Location.Y2 / 32; cy++)
                    for (int cz = room.Location.Z1 / 32; cz <= room.Location.Z2 / 32; cz++)
                    {
                        long index = ChunkIndex(cx, cy, cz);
                        if (!roomsByChunkIndex.TryGetValue(index, out ChunkRooms chunkRooms)) roomsByChunkIndex[index] = chunkRooms = new ChunkRooms();
                        chunkRooms.Rooms.Add(room);
                    }
        }

        public Room GetRoomForPosition(BlockPos pos) =>
            roomsByChunkIndex.TryGetValue(ChunkIndex(pos.X / 32, pos.Y / 32, pos.Z / 32), out ChunkRooms chunkRooms) ? FindRoomForPosition(pos, chunkRooms) : null;

        private Room FindRoomForPosition(BlockPos pos, ChunkRooms otherRoomsInChunk) =>
            otherRoomsInChunk.Rooms.FirstOrDefault(room => room.Contains(pos));
    }

    /// <summary>Tilled soil; every few seconds it checks whether the room above it is a greenhouse (roomness 1) or not (0).</summary>
    public enum EnumSoilNutrient { N, P, K }

    /// <summary>A crop: its growth stage is the last part of its code.</summary>
    public class BlockCrop : Block
    {
        public int CurrentCropStage => int.TryParse(LastCodePart(), out int stage) ? stage : 0;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) =>
            base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public class BlockFarmland : Block { }

    public class BlockEntityFarmland : BlockEntity
    {
        private int roomness;
        /// <summary>Nitrogen, phosphorus and potassium, 0 to 100 each.</summary>
        private float[] nutrients = new float[3];
        private Dictionary<string, float> fertilizerOverlayStrength;
        /// <summary>How strongly the fertilizer overlay shows, once drawn; drawing is the host's.</summary>
        public float FertilizerOverlayShown { get; private set; }

        public float[] Nutrients => nutrients;

        /// <summary>How fast a crop grows on this nutrient: full from a level of 10 up, half below.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float GetGrowthRate(EnumSoilNutrient nutrient) => nutrients[(int)nutrient] >= 10 ? 1f : 0.5f;

        private void updateFertilizerQuad() => FertilizerOverlayShown = fertilizerOverlayStrength?.Values.Sum() ?? 0;

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("n", nutrients[0]);
            tree.SetFloat("p", nutrients[1]);
            tree.SetFloat("k", nutrients[2]);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            nutrients = new[] { tree.GetFloat("n"), tree.GetFloat("p"), tree.GetFloat("k") };
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(Update, 3300);
        }

        private void Update(float dt)
        {
            Room room = Api.ModLoader.GetModSystem<RoomRegistry>()?.GetRoomForPosition(Pos.UpCopy());
            roomness = room != null && room.ExitCount == 0 && room.SkylightCount > room.NonSkylightCount ? 1 : 0;
        }
    }
}
