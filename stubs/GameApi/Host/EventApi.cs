// Stand-in for the host game's engine: tick listeners, callbacks and the events each side fires.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GameApi.Host
{
    public class EventApi : IServerEventAPI, IClientEventAPI
    {
        private class Timer
        {
            public Action<float> Handler;
            public long Interval;
            public long NextAt;
            public long LastAt;
            public bool Repeat;
        }

        private readonly World world;
        private readonly Dictionary<long, Timer> timers = new();
        private long nextId = 1;

        public EventApi(World world)
        {
            this.world = world;
            WorldGen = new WorldGenerator(world);
        }

        public event PlayerDelegate PlayerJoin;
        public event EntityDelegate OnEntitySpawn;
        public event EntityDelegate OnEntityLoaded;
        public event EntityDespawnDelegate OnEntityDespawn;
        public event ActionBoolReturn ReloadShader;
        public event Action ReloadTextures;

        public void FireEntitySpawn(Vintagestory.API.Common.Entities.Entity entity) => OnEntitySpawn?.Invoke(entity);
        public void FireEntityDespawn(Vintagestory.API.Common.Entities.Entity entity, Vintagestory.API.Common.Entities.EntityDespawnData data) => OnEntityDespawn?.Invoke(entity, data);
        public void FireReloadShaders() => ReloadShader?.Invoke();
        public void FireReloadTextures() => ReloadTextures?.Invoke();

        public List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers { get; } = new();
        private readonly Queue<Action> mainThreadTasks = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        /// <summary>One frame: each renderer draws its stages in order, then the queued main-thread tasks run.</summary>
        public void RenderFrame(float deltaTime)
        {
            foreach (var (renderer, stage) in Renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToArray()) renderer.OnRenderFrame(deltaTime, stage);
            if (world.Api is ClientApi capi) foreach (GuiDialog dialog in capi.Gui.OpenedGuis.ToArray()) dialog.OnRenderGUI(deltaTime);
            RunMainThreadTasks();
        }

        public void RunMainThreadTasks()
        {
            while (mainThreadTasks.Count > 0) mainThreadTasks.Dequeue()();
        }
        public event PlayerDelegate PlayerRespawn;
        public event PlayerDelegate PlayerDisconnect;

        public void FirePlayerDisconnect(IServerPlayer player) => PlayerDisconnect?.Invoke(player);
        public event PlayerDeathDelegate PlayerDeath;

        public void FirePlayerDeath(IServerPlayer player, DamageSource damageSource) => PlayerDeath?.Invoke(player, damageSource);
        public void FirePlayerRespawn(IServerPlayer player) => PlayerRespawn?.Invoke(player);
        public event EntityDeathDelegate OnEntityDeath;
        public event TrySpawnEntityDelegate OnTrySpawnEntity;

        public void FireEntityDeath(Vintagestory.API.Common.Entities.Entity entity, DamageSource damageSource) => OnEntityDeath?.Invoke(entity, damageSource);
        public bool FireTrySpawnEntity(Vintagestory.API.Common.Entities.Entity entity) =>
            OnTrySpawnEntity?.GetInvocationList().Cast<TrySpawnEntityDelegate>().All(handler => handler(entity)) ?? true;

        public void FirePlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);

        public event BlockBreakDelegate BreakBlock;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event IsPlayerReadyDelegate IsPlayerReady;
        public event Action LevelFinalize;
        public void FireLevelFinalize() => LevelFinalize?.Invoke();
        public void FireBreakBlock(IServerPlayer player, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling) =>
            BreakBlock?.Invoke(player, blockSel, ref dropQuantityMultiplier, ref handling);
        public void FireDidPlaceBlock(IServerPlayer player, int oldblockId, BlockSelection blockSel, ItemStack withItemStack) => DidPlaceBlock?.Invoke(player, oldblockId, blockSel, withItemStack);

        /// <summary>The client's player is ready to play: every listener is asked.</summary>
        public void FireIsPlayerReady()
        {
            // Whatever handling the listeners set is discarded here. In the game, a listener that
            // sets PreventDefault keeps the client from reporting the player as ready.
            var handling = EnumHandling.PassThrough;
            IsPlayerReady?.Invoke(ref handling);
        }

        public WorldGenerator WorldGen { get; }
        public void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler) => WorldGen.AddAccessorHandler(handler);
        public void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType) => WorldGen.AddColumnHandler(handler, pass, forWorldType);

        private readonly List<(EnumServerRunPhase Phase, Action Handler)> runPhaseHandlers = new();
        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) => runPhaseHandlers.Add((runPhase, handler));

        /// <summary>The server enters a run phase: its handlers run in the order they were given.</summary>
        public void EnterRunPhase(EnumServerRunPhase runPhase)
        {
            foreach (var (phase, handler) in runPhaseHandlers.ToArray()) if (phase == runPhase) handler();
        }

        private long Add(Action<float> handler, long interval, long delay, bool repeat)
        {
            long now = world.ElapsedMilliseconds;
            timers[nextId] = new Timer { Handler = handler, Interval = interval, NextAt = now + delay, LastAt = now, Repeat = repeat };
            return nextId++;
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) =>
            Add(onGameTick, millisecondInterval, millisecondInterval + initialDelayOffsetMs, true);
        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);
        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay) => Add(onTimePassed, 0, millisecondDelay, false);
        public void UnregisterCallback(long listenerId) => timers.Remove(listenerId);

        /// <summary>Runs every listener and callback due by now, in time order, a listener once per interval that passed.</summary>
        public void RunDue()
        {
            long now = world.ElapsedMilliseconds;
            while (true)
            {
                var due = timers.Where(t => t.Value.NextAt <= now).OrderBy(t => t.Value.NextAt).FirstOrDefault();
                if (due.Value == null) return;
                Timer timer = due.Value;
                float dt = (timer.NextAt - timer.LastAt) / 1000f;
                timer.LastAt = timer.NextAt;
                if (timer.Repeat) timer.NextAt += Math.Max(1, timer.Interval);
                else timers.Remove(due.Key);
                timer.Handler(dt);
            }
        }
    }
}
