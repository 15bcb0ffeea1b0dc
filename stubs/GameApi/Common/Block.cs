// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Datastructures;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mallet }

    public enum EnumItemUseCancelReason { ReleasedMouse, MovedAway, ChangeSlot, Death, Destroyed }

    public class BlockSelection
    {
        public BlockPos Position;
        public int SelectionBoxIndex;
        public Block Block;
        public Vec3d HitPosition;
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
        public Vec3f RotateXYZCopy => new(rotateX, rotateY, rotateZ);
    }

    public class BlockCropProperties
    {
        public int GrowthStages;
    }

    /// <summary>A behavior the block's JSON gives it; it hears of placing, removal and neighbour changes.</summary>
    public abstract class BlockBehavior
    {
        protected Block block;
        public JsonObject properties;

        protected BlockBehavior(Block block) { this.block = block; }

        public virtual void Initialize(JsonObject properties) { this.properties = properties; }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handled) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handling) { }
    }

    public class Block : CollectibleObject
    {
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public string Class;
        public virtual JsonObject GetAttributes(IBlockAccessor blockAccessor, BlockPos pos) => Attributes ?? new JsonObject(null);
        public JsonObject[] BlockEntityBehaviors;

        /// <summary>What the player sees looking at the placed block: its entity's info, then its behaviors'.</summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var info = new System.Text.StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, info);
            foreach (BlockBehavior behavior in BlockBehaviors) info.Append(behavior.GetPlacedBlockInfo(world, pos, forPlayer));
            return info.ToString();
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (BlockBehavior behavior in BlockBehaviors) behavior.OnNeighbourBlockChange(world, pos, neibpos, ref handling);
        }

        public virtual float GetAmbientSoundStrength(IWorldAccessor world, BlockPos pos) => 0;
        public virtual bool DoParticalSelection(IWorldAccessor world, BlockPos pos) => false;
        public virtual Vec4f GetSelectionColor(Vintagestory.API.Client.ICoreClientAPI capi, BlockPos pos) => new(1, 1, 1, 1);
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity(pos) as T;
        public T GetBEBehavior<T>(BlockPos pos) where T : BlockEntityBehavior => api.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<T>();
        public int BlockId { get => Id; set => Id = value; }
        public string EntityClass;
        public float Resistance = 1f;
        /// <summary>How readily another block takes this one's place: 6000 and over can be replaced (air is 9999).</summary>
        public int Replaceable = 100;
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        /// <summary>Whether each face (north, east, south, west, up, down) is solid.</summary>
        public bool[] SideSolid = { true, true, true, true, true, true };

        public virtual bool IsLiquid() => BlockMaterial == EnumBlockMaterial.Liquid;
        public Cuboidf[] CollisionBoxes = { new(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] SelectionBoxes = { new(0, 0, 0, 1, 1, 1) };

        /// <summary>Client: the block's part of its chunk's mesh is built; the stand-in builds nothing.</summary>
        public virtual void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d) { }

        public virtual bool AllowSnowCoverage(IWorldAccessor world, BlockPos blockPos) => BlockMaterial != EnumBlockMaterial.Air;

        /// <summary>The snow-covered form of this block: here the variant whose "cover" is "snow", if registered.</summary>
        public virtual Block GetSnowCoveredVariant(BlockPos pos, float snowLevel) =>
            Variant.ContainsKey("cover") ? api.World.GetBlock(new AssetLocation(Code.Domain, Code.Path.Replace("-" + Variant["cover"], "-snow"))) : null;

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;

        /// <summary>Snow settles at pos: air gets a snow layer, a block that allows snow turns into its snow-covered variant.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformSnowLevelUpdate(IBlockAccessor ba, BlockPos pos)
        {
            Block snowy = Id == 0 ? api.World.GetBlock(new AssetLocation("snowlayer-1")) : AllowSnowCoverage(api.World, pos) ? GetSnowCoveredVariant(pos, 1) : null;
            if (snowy != null && snowy != this) ba.SetBlock(snowy.Id, pos);
        }

        public T GetBlockEntity<T>(BlockSelection blockSel) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity<T>(blockSel.Position);

        /// <summary>Called each tick while a player breaks this block; returns the resistance left after dt of work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            return remainingResistance - dt;
        }

        public bool PlacedPriorityInteract;

        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000;

        public CompositeShape Shape = new();
        public BlockCropProperties CropProps;

        /// <summary>Whether the block may go at the selected position: only where the block there can be replaced.</summary>
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (world.BlockAccessor.GetBlock(blockSel.Position).Replaceable >= 6000) return true;
            failureCode = "notreplaceable";
            return false;
        }

        /// <summary>A player places the block from a stack, as the engine does: if it can go there, it is placed.</summary>
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode) =>
            CanPlaceBlock(world, byPlayer, blockSel, ref failureCode) && DoPlaceBlock(world, byPlayer, blockSel, itemstack);

        /// <summary>The block at pos is about to be replaced or removed.</summary>
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (BlockBehavior behavior in BlockBehaviors) behavior.OnBlockRemoved(world, pos, ref handling);
        }

        /// <summary>Places this block at the selected position, as the engine does when a player places it.</summary>
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(Id, blockSel.Position, byItemStack);
            return true;
        }

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new(this);

        /// <summary>After the block is set in the world (on the server): its block entity hears of it.</summary>
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            var handling = EnumHandling.PassThrough;
            foreach (BlockBehavior behavior in BlockBehaviors) behavior.OnBlockPlaced(world, blockPos, ref handling);
            world.BlockAccessor.GetBlockEntity(blockPos)?.OnBlockPlaced(byItemStack);
        }

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => Array.Empty<WorldInteraction>();

        /// <summary>The drops the block's JSON names; null where it names none.</summary>
        public JsonItemStack[] Drops;

        /// <summary>What breaking drops: the JSON's drops, else the block itself, as many as the multiplier rounds to.</summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Drops != null) return Drops.Where(drop => drop.Resolve(world)).Select(drop => drop.ResolvedItemStack).ToArray();
            int quantity = (int)Math.Floor(dropQuantityMultiplier + 0.5f);
            return quantity > 0 && BlockMaterial != EnumBlockMaterial.Air ? new[] { new ItemStack(this, quantity) } : Array.Empty<ItemStack>();
        }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            foreach (ItemStack drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier))
            {
                world.SpawnItemEntity(drop, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
            }
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
    }
}
