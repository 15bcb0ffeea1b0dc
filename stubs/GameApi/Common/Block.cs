// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mallet }

    public enum EnumItemUseCancelReason { ReleasedMouse, MovedAway, ChangeSlot, Death, Destroyed }

    public class BlockSelection
    {
        public BlockPos Position;
    }

    public class Block : CollectibleObject
    {
        public int BlockId { get => Id; set => Id = value; }
        public string EntityClass;
        public float Resistance = 1f;
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;

        public T GetBlockEntity<T>(BlockSelection blockSel) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity<T>(blockSel.Position);

        /// <summary>Called each tick while a player breaks this block; returns the resistance left after dt of work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            return remainingResistance - dt;
        }

        /// <summary>What breaking drops: the block itself, as many as the multiplier rounds to.</summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            int quantity = (int)Math.Floor(dropQuantityMultiplier + 0.5f);
            return quantity > 0 ? new[] { new ItemStack(this, quantity) } : Array.Empty<ItemStack>();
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
        public virtual void OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) { }
    }
}
