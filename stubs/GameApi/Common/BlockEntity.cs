// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block { get; set; }
        private readonly List<long> listenerIds = new();

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved()
        {
            foreach (long id in listenerIds) Api?.Event.UnregisterGameTickListener(id);
            listenerIds.Clear();
        }
        public virtual void OnBlockUnloaded() => OnBlockRemoved();
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            listenerIds.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            listenerIds.Remove(listenerId);
        }

        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { }
    }
}
