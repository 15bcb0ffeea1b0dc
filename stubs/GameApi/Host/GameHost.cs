// Stand-in for the host game's engine: one process holding the server and the client, as in a single-player game.
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameApi.Host
{
    public class GameHost : IDisposable
    {
        /// <summary>The host's own mod systems, started beside the parts'.</summary>
        public static readonly Type[] GameSystems = { typeof(SystemTemporalStability) };

        public string ModsPath { get; }
        public string DataPath { get; }
        public ServerApi Server { get; private set; }
        public ClientApi Client { get; private set; }
        public ServerPlayer Player { get; private set; }
        public ClassRegistry Classes { get; } = new();

        /// <summary>Called on each side while its assets load, before AssetsLoaded: the place to give the world its content.</summary>
        public event Action<CoreApi> AssetsLoading;

        public GameHost(string modsPath, string dataPath)
        {
            ModsPath = modsPath;
            DataPath = dataPath;
            Classes.Blocks["BlockGrindingWheel"] = typeof(BlockGrindingWheel);
            Classes.BlockEntities["GrindingWheel"] = typeof(BlockEntityGrindingWheel);
        }

        public IEnumerable<CoreApi> Sides => new CoreApi[] { Server, Client };

        public void Start()
        {
            List<Mod> mods = ModLoader.Discover(ModsPath);
            var gameMod = new Mod { Info = new ModInfo { ModID = "game", Name = "Game" }, Logger = new Logger("game") };
            Server = new ServerApi(this);
            Client = new ClientApi(this);
            foreach (CoreApi api in Sides)
            {
                api.ModLoader.CreateSystems(mods, gameMod, GameSystems);
                api.ModLoader.StartAll(() => AssetsLoading?.Invoke(api));
            }
        }

        /// <summary>Joins one player to the server world, with the entity stats and behaviors the game gives a player.</summary>
        public ServerPlayer JoinPlayer(string name)
        {
            var entity = new EntityPlayer { Api = Server, World = Server.World, EntityId = 1, Code = new AssetLocation("player") };
            entity.Stats.Register("hungerrate");
            entity.AddBehavior(new EntityBehaviorHunger(entity));
            Player = new ServerPlayer { PlayerName = name, PlayerUID = name + "-uid", Entity = entity };
            entity.Player = Player;
            Server.World.Players.Add(Player);
            Server.Event.FirePlayerJoin(Player);
            return Player;
        }

        /// <summary>Runs a chat command line as the joined player: '/' on the server, '.' on the client.</summary>
        public string RunCommand(string line)
        {
            return "Unknown command: " + line;
        }

        /// <summary>Lets game time pass: entities tick on the server, then due tick listeners and callbacks run on each side.</summary>
        public void Advance(float seconds)
        {
            foreach (CoreApi api in Sides) api.World.ElapsedMilliseconds += (long)(seconds * 1000);
            foreach (IPlayer player in Server.World.Players) player.Entity.OnGameTick(seconds);
            foreach (CoreApi api in Sides) api.Event.RunDue();
        }

        public void Dispose()
        {
            Client?.ModLoader.DisposeAll();
            Server?.ModLoader.DisposeAll();
        }
    }
}
