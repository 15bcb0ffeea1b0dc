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

        public T GetBlockEntity<T>(BlockSelection blockSel) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity<T>(blockSel.Position);

        /// <summary>Called each tick while a player breaks this block; returns the resistance left after dt of work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            return remainingResistance - dt;
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        public virtual void OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) { }
    }
}
