// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        long RegisterCallback(Action<float> onTimePassed, int millisecondDelay);
        void UnregisterCallback(long listenerId);
    }
}

namespace Vintagestory.API.Server
{
    using Vintagestory.API.Common;

    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);
    public delegate void EntityDeathDelegate(Common.Entities.Entity entity, DamageSource damageSource);
    /// <summary>Asked before the world spawns a creature; false refuses the spawn.</summary>
    public delegate bool TrySpawnEntityDelegate(Common.Entities.Entity entity);

    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling);
    public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event BlockBreakDelegate BreakBlock;
        event BlockPlacedDelegate DidPlaceBlock;
        event PlayerDelegate PlayerRespawn;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDeathDelegate PlayerDeath;
        event EntityDeathDelegate OnEntityDeath;
        event TrySpawnEntityDelegate OnTrySpawnEntity;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler);
        void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType);
    }
}
