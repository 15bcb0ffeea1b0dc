// Stand-in for the host game's engine: one process holding the server and the client, as in a single-player game.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameApi.Host
{
    public class GameHost : IDisposable
    {
        /// <summary>The host's own mod systems, started beside the parts'.</summary>
        public static readonly Type[] GameSystems = { typeof(SystemTemporalStability), typeof(ModSleeping), typeof(RoomRegistry), typeof(RecipeRegistrySystem) };

        public string ModsPath { get; }
        public string DataPath { get; }
        public ServerApi Server { get; private set; }
        public ClientApi Client { get; private set; }
        public ServerPlayer Player { get; private set; }
        public ClassRegistry Classes { get; } = new();
        public AssetManager Assets { get; private set; }

        /// <summary>The world's settings, the same on both sides.</summary>
        public TreeAttribute WorldConfig { get; } = new();

        /// <summary>The temperature everywhere in the world, in °C.</summary>
        public float Temperature = 15f;
        /// <summary>The rainfall everywhere, 0 to 1; a test may set it.</summary>
        public float Rainfall = 0.5f;

        /// <summary>The light level everywhere in the world.</summary>
        public int LightLevel = 20;

        public int WorldSeed = 12345;

        /// <summary>The calendar's hour at the start, and game seconds per real second.</summary>
        public double StartHours = 12;
        public double SpeedOfTime = 60;

        /// <summary>Called on each side while its assets load, before AssetsLoaded: the place to give the world its content.</summary>
        public event Action<CoreApi> AssetsLoading;

        public GameHost(string modsPath, string dataPath)
        {
            ModsPath = modsPath;
            DataPath = dataPath;
            Classes.Blocks["BlockGrindingWheel"] = typeof(BlockGrindingWheel);
            Classes.BlockEntities["GrindingWheel"] = typeof(BlockEntityGrindingWheel);
            Classes.Blocks["BlockLeaves"] = typeof(BlockLeaves);
            Classes.Blocks["BlockLeavesNarrow"] = typeof(BlockLeavesNarrow);
            Classes.Blocks["BlockVines"] = typeof(BlockVines);
            Classes.Blocks["BlockSnowLayer"] = typeof(BlockSnowLayer);
            Classes.BlockEntities["GenericContainer"] = typeof(BlockEntityGenericContainer);
            Classes.BlockEntities["GenericTypedContainer"] = typeof(BlockEntityGenericTypedContainer);
            Classes.Blocks["BlockGenericTypedContainer"] = typeof(BlockGenericTypedContainer);
            Classes.BlockEntities["Bed"] = typeof(BlockEntityBed);
            Classes.BlockEntities["Farmland"] = typeof(BlockEntityFarmland);
            Classes.Blocks["BlockFarmland"] = typeof(BlockFarmland);
            Classes.Blocks["BlockCrop"] = typeof(BlockCrop);
            Classes.Blocks["BlockPlant"] = typeof(BlockPlant);
            Classes.Blocks["BlockSoil"] = typeof(BlockSoil);
            Classes.Blocks["BlockSkep"] = typeof(BlockSkep);
            Classes.Items["ItemProspectingPick"] = typeof(ItemProspectingPick);
        }

        public IEnumerable<CoreApi> Sides => new CoreApi[] { Server, Client };

        public void Start()
        {
            List<Mod> mods = ModLoader.Discover(ModsPath);
            Assets = new AssetManager(mods);
            var gameMod = new Mod { Info = new ModInfo { ModID = "game", Name = "Game", Version = "1.21.0" }, Logger = new Logger("game") };
            Server = new ServerApi(this);
            Client = new ClientApi(this);
            foreach (CoreApi api in Sides)
            {
                api.ModLoader.CreateSystems(mods, gameMod, GameSystems);
                api.ModLoader.StartAll(() =>
                {
                    Assets.LoadCollectibles(api.World, Classes);
                    Assets.LoadGridRecipes(api.World);
                    Assets.LoadEntityTypes(api.World);
                    AssetsLoading?.Invoke(api);
                });
            }
            Server.Event.EnterRunPhase(EnumServerRunPhase.RunGame);
        }

        /// <summary>The server's creature spawner: the spawn is asked of the server's listeners and made if none refuses.</summary>
        public Entity TrySpawnCreature(string typeCode, Vec3d pos, string origin = "entityspawner")
        {
            Entity entity = Server.World.CreateEntity(typeCode, pos, origin);
            if (!Server.Event.FireTrySpawnEntity(entity)) return null;
            Server.World.SpawnEntity(entity);
            return entity;
        }

        /// <summary>Joins one player to the server world, with the entity stats and behaviors the game gives a player.</summary>
        public ServerPlayer JoinPlayer(string name)
        {
            var entity = new EntityPlayer
            {
                Api = Server, World = Server.World, EntityId = 1, Code = new AssetLocation("player"),
                Properties = new EntityProperties { Code = new AssetLocation("player"), Server = new EntityServerProperties() }
            };
            entity.Stats.Register("hungerrate");
            entity.AddBehavior(new EntityBehaviorHunger(entity));
            Player = new ServerPlayer { PlayerName = name, PlayerUID = name + "-uid", Entity = entity };
            entity.Player = Player;
            // The behaviors the content's player type names (e.g. ones the mods patch in).
            if (Server.World.EntityTypes.TryGetValue("game:player", out EntityProperties type)) Server.World.AddBehaviors(entity, type);
            Server.World.Players.Add(Player);
            Server.World.SpawnEntity(entity);
            Server.Event.FirePlayerJoin(Player);
            Client.Event.FireEntitySpawn(entity);
            Client.Event.FireIsPlayerReady();
            Client.Event.FireLevelFinalize();
            return Player;
        }

        /// <summary>The player leaves: the disconnect listeners run, then the player and its entity leave the world.</summary>
        public void DisconnectPlayer()
        {
            Server.Event.FirePlayerDisconnect(Player);
            Server.World.Players.Remove(Player);
            Server.World.LoadedEntities.Remove(Player.Entity.EntityId);
            Client.Event.FireEntityDespawn(Player.Entity, new EntityDespawnData { Reason = EnumDespawnReason.Disconnect });
        }

        /// <summary>
        /// The joined player dies: the death listeners run, then, unless the player's type keeps its contents,
        /// every item the player carries drops where they fell.
        /// </summary>
        public void KillPlayer(DamageSource damageSource = null)
        {
            EntityPlayer entity = Player.Entity;
            damageSource ??= new DamageSource { Source = EnumDamageSource.Fall };
            entity.Die(EnumDespawnReason.Death, damageSource);
            Server.Event.FirePlayerDeath(Player, damageSource);
            if (entity.Properties.Server.Attributes?.GetBool("keepContents") == true) return;
            foreach (ItemSlot slot in Player.InventoryManager.Inventories.Values.SelectMany(inv => inv).Where(slot => !slot.Empty))
            {
                Server.World.SpawnItemEntity(slot.TakeOutWhole(), entity.Pos.XYZ);
            }
        }

        /// <summary>The dead player comes back at the world's spawn; then the respawn listeners run.</summary>
        public void RespawnPlayer()
        {
            EntityPlayer entity = Player.Entity;
            entity.Alive = true;
            entity.TeleportTo(Server.World.DefaultSpawnPosition.X, Server.World.DefaultSpawnPosition.Y, Server.World.DefaultSpawnPosition.Z);
            Server.Event.FirePlayerRespawn(Player);
        }

        /// <summary>Runs a chat command line as the joined player: '/' on the server, '.' on the client.</summary>
        public string RunCommand(string line)
        {
            CoreApi api = line.StartsWith('/') ? Server : line.StartsWith('.') ? Client : null;
            if (api == null) return "Commands start with '/' (server) or '.' (client)";
            var caller = new Caller { Player = Player, Side = api.Side };
            TextCommandResult result = api.ChatCommands.Execute(line.Substring(1), caller);
            return result.StatusMessage;
        }

        /// <summary>
        /// Lets game time pass: entities tick on each side (the player once), the server's creatures reach the client,
        /// due tick listeners and callbacks run on each side, then the client renders a frame.
        /// </summary>
        public void Advance(float seconds)
        {
            foreach (CoreApi api in Sides) api.World.ElapsedMilliseconds += (long)(seconds * 1000);
            foreach (CoreApi api in Sides)
            {
                foreach (var entity in api.World.LoadedEntities.Values.ToArray())
                {
                    if (api.Side == EnumAppSide.Server || entity is not EntityPlayer) entity.OnGameTick(seconds);
                }
            }
            Server.World.SyncEntitiesToClient();
            foreach (CoreApi api in Sides)
            {
                api.Event.RunDue();
                api.Event.RunMainThreadTasks();
            }
            Client.Event.RenderFrame(seconds);
        }

        /// <summary>
        /// The joined player breaks the block at pos with the held item, as the engine does: a tick every 1/30 s
        /// while it resists, then the item's OnBlockBrokenWith while the block is still there. False if it never gives way.
        /// </summary>
        public bool MineBlock(BlockPos pos, float maxSeconds = 60)
        {
            var world = Server.World;
            var blockSel = new BlockSelection { Position = pos.Copy(), Block = world.BlockAccessor.GetBlock(pos) };
            Player.CurrentBlockSelection = blockSel;
            ItemSlot slot = Player.InventoryManager.ActiveHotbarSlot;
            float remaining = world.BlockAccessor.GetBlock(pos).Resistance;
            const float dt = 1 / 30f;
            for (int counter = 0; remaining > 0; counter++)
            {
                if (counter * dt > maxSeconds) return false;
                CollectibleObject held = slot.Itemstack?.Collectible;
                remaining = held != null
                    ? held.OnBlockBreaking(Player, blockSel, slot, remaining, dt, counter)
                    : world.BlockAccessor.GetBlock(pos).OnGettingBroken(Player, blockSel, slot, remaining, dt, counter);
            }
            float dropQuantityMultiplier = 1;
            var handling = EnumHandling.PassThrough;
            Server.Event.FireBreakBlock(Player, blockSel, ref dropQuantityMultiplier, ref handling);
            if (slot.Itemstack != null) slot.Itemstack.Collectible.OnBlockBrokenWith(world, Player.Entity, slot, blockSel);
            else world.BlockAccessor.BreakBlock(pos, Player);
            return true;
        }

        /// <summary>The joined player places the block at pos from a stack of it, as the engine does; the server's listeners hear of it.</summary>
        public bool PlaceBlock(Block block, BlockPos pos)
        {
            var blockSel = new BlockSelection { Position = pos.Copy() };
            var stack = new ItemStack(block);
            int oldBlockId = Server.World.BlockAccessor.GetBlockId(pos);
            string failureCode = null;
            if (!block.TryPlaceBlock(Server.World, Player, stack, blockSel, ref failureCode)) return false;
            Server.Event.FireDidPlaceBlock(Player, oldBlockId, blockSel, stack);
            return true;
        }

        public void Dispose()
        {
            if (Client != null) Client.IsShuttingDown = true;
            foreach (CoreApi api in new CoreApi[] { Client, Server }.Where(a => a != null))
            {
                foreach (var collectible in api.World.Blocks.Cast<CollectibleObject>().Concat(api.World.Items)) collectible.OnUnloaded(api);
                api.ModLoader.DisposeAll();
            }
        }
    }
}
