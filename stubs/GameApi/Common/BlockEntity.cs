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
        public List<BlockEntityBehavior> Behaviors = new();
        private readonly List<long> listenerIds = new();
        private readonly List<long> callbackIds = new();

        /// <summary>The entity joins its world, with the behaviors its block's JSON names.</summary>
        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            // If behaviors are already present, none of them is initialized here, unlike the game,
            // whose Initialize calls Initialize on each behavior.
            if (Behaviors.Count > 0 || Block?.BlockEntityBehaviors == null) return;
            foreach (JsonObject behaviorJson in Block.BlockEntityBehaviors)
            {
                if (!((GameApi.Host.CoreApi)api).Host.Classes.BlockEntityBehaviors.TryGetValue(behaviorJson["name"].AsString(), out Type type)) continue;
                var behavior = (BlockEntityBehavior)Activator.CreateInstance(type, this);
                Behaviors.Add(behavior);
                behavior.Initialize(api, behaviorJson["properties"]);
            }
        }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved()
        {
            StopListeners();
            foreach (BlockEntityBehavior behavior in Behaviors) behavior.OnBlockRemoved();
        }
        public virtual void OnBlockUnloaded()
        {
            StopListeners();
            foreach (BlockEntityBehavior behavior in Behaviors) behavior.OnBlockUnloaded();
        }
        public T GetBehavior<T>() where T : BlockEntityBehavior => Behaviors.OfType<T>().FirstOrDefault();

        private void StopListeners()
        {
            foreach (long id in listenerIds) Api?.Event.UnregisterGameTickListener(id);
            foreach (long id in callbackIds) Api?.Event.UnregisterCallback(id);
            listenerIds.Clear();
            callbackIds.Clear();
        }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            foreach (BlockEntityBehavior behavior in Behaviors) behavior.ToTreeAttributes(tree);
        }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            foreach (BlockEntityBehavior behavior in Behaviors) behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }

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

        /// <summary>The block entity's state reaches the client: its copy there reads the server's tree.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            // redrawOnClient and skipPlayer are ignored here, and nothing happens on the client;
            // in the game, redrawOnClient also has the block redrawn.
            if (Api?.Side == EnumAppSide.Server) (Api.World as GameApi.Host.World)?.BlockAccessor.SyncBlockEntityToClient(Pos);
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
        {
            foreach (BlockEntityBehavior behavior in Behaviors) behavior.GetBlockInfo(forPlayer, dsc);
        }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual bool OnTesselation(Client.ITerrainMeshPool mesher, Client.ITesselatorAPI tessThreadTesselator) => false;

        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
            callbackIds.Add(id);
            return id;
        }

        public virtual void UnregisterDelayedCallback(long listenerId)
        {
            Api.Event.UnregisterCallback(listenerId);
            callbackIds.Remove(listenerId);
        }
    }
}
