// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mallet }

    public class BlockSelection
    {
        public BlockPos Position;
    }

    public class Block : CollectibleObject
    {
        public int BlockId { get => Id; set => Id = value; }
        public float Resistance = 1f;

        /// <summary>Called each tick while a player breaks this block; returns the resistance left after dt of work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            return remainingResistance - dt;
        }
    }
}
