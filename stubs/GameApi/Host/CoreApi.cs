// Stand-in for the host game's engine: the API object each side hands to the mod systems.
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Common;
using Vintagestory.API.Server;

namespace GameApi.Host
{
    public abstract class CoreApi : ICoreAPI
    {
        public EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public ModLoader ModLoader { get; }
        IModLoader ICoreAPI.ModLoader => ModLoader;
        public World World { get; }
        IWorldAccessor ICoreAPI.World => World;
        public EventApi Event { get; }
        IEventAPI ICoreAPI.Event => Event;
        public ChatCommandApi ChatCommands { get; } = new();
        public NetworkApi Network { get; }
        INetworkAPI ICoreAPI.Network => Network;
        public IAssetManager Assets => Host.Assets;
        public Vintagestory.Server.EntityTagRegistry EntityTagRegistry => World.EntityTagRegistry;
        public void RegisterEntityBehaviorClass(string code, Type behaviorType) => Host.Classes.EntityBehaviors[code] = behaviorType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => Host.Classes.BlockBehaviors[className] = blockBehaviorType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => Host.Classes.BlockEntityBehaviors[className] = blockEntityBehaviorType;
        IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;
        public string DataBasePath { get; }
        public GameHost Host { get; }

        protected CoreApi(GameHost host, EnumAppSide side)
        {
            Host = host;
            Side = side;
            DataBasePath = host.DataPath;
            Logger = new Logger(side.ToString());
            ModLoader = new ModLoader(this);
            World = side == EnumAppSide.Server ? new Vintagestory.Server.ServerMain(this) : new World(this);
            Event = new EventApi(World);
            Network = new NetworkApi(this);
        }

        private string ConfigPath(string filename) => Path.Combine(DataBasePath, "ModConfig", filename);

        public string GetOrCreateDataPath(string foldername) => Directory.CreateDirectory(Path.Combine(DataBasePath, foldername)).FullName;
        public void RegisterBlockClass(string blockClassName, Type blockType) => Host.Classes.Blocks[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => Host.Classes.BlockEntities[className] = blockentityType;
        public void RegisterItemClass(string itemClassName, Type itemType) => Host.Classes.Items[itemClassName] = itemType;

        /// <summary>Reads a JSON file from the ModConfig folder; a missing file gives the default (null).</summary>
        public T LoadModConfig<T>(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public Vintagestory.API.Datastructures.JsonObject LoadModConfig(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? new Vintagestory.API.Datastructures.JsonObject(Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(path))) : null;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            string path = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }

    public class ServerApi : CoreApi, ICoreServerAPI
    {
        public ServerApi(GameHost host) : base(host, EnumAppSide.Server) { }
        IServerEventAPI ICoreServerAPI.Event => Event;
        IServerNetworkAPI ICoreServerAPI.Network => Network;
        public IWorldManagerAPI WorldManager => worldManager ??= new WorldManager(this);

        /// <summary>Every online player is told.</summary>
        public void BroadcastMessageToAllGroups(string message, EnumChatType type, string data = null)
        {
            foreach (IServerPlayer player in World.AllOnlinePlayers.Cast<IServerPlayer>()) player.SendMessage(0, message, type, data);
        }

        /// <summary>The player is told: the text goes to their messages.</summary>
        public void SendIngameError(IServerPlayer player, string errorCode, string text = null, params object[] langparams) =>
            player.SendMessage(0, text ?? Vintagestory.API.Config.Lang.Get("ingameerror-" + errorCode, langparams), EnumChatType.Notification);
        private WorldManager worldManager;
    }

    /// <summary>The save game's data, kept in memory for as long as the program runs, and the loaded chunk columns.</summary>
    public class WorldManager : IWorldManagerAPI, ISaveGame
    {
        private readonly Dictionary<string, byte[]> data = new();
        private readonly ServerApi sapi;

        public WorldManager(ServerApi sapi) { this.sapi = sapi; }

        /// <summary>Loads the column on both sides; then the loaded callback runs.</summary>
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null)
        {
            // Both sides load the column before this returns, so OnLoaded runs at once, inside
            // this call. The game's server queues a priority load and calls OnLoaded later, once
            // the column is actually loaded.
            sapi.World.BlockAccessor.LoadChunkColumn(chunkX, chunkZ);
            sapi.Host.Client?.World.BlockAccessor.LoadChunkColumn(chunkX, chunkZ);
            options?.OnLoaded?.Invoke();
        }

        public void UnloadChunkColumn(int chunkX, int chunkZ)
        {
            sapi.World.BlockAccessor.UnloadChunkColumn(chunkX, chunkZ);
            sapi.Host.Client?.World.BlockAccessor.UnloadChunkColumn(chunkX, chunkZ);
        }

        public ISaveGame SaveGame => this;
        public void StoreData(string name, byte[] value) => data[name] = value;
        public byte[] GetData(string name) => data.GetValueOrDefault(name);
    }

    public class ClientApi : CoreApi, ICoreClientAPI
    {
        public ClientApi(GameHost host) : base(host, EnumAppSide.Client) { Gui = new GuiApi(this); }

        public GuiApi Gui { get; }
        public InputApi Input { get; } = new();
        IInputAPI ICoreClientAPI.Input => Input;
        IGuiAPI ICoreClientAPI.Gui => Gui;
        public ITesselatorAPI Tesselator { get; } = new Tesselator();
        public ITesselatorManager TesselatorManager { get; } = new Tesselator();
        public RenderApi Render => render ??= new RenderApi(Host.Assets);
        private RenderApi render;
        IRenderAPI ICoreClientAPI.Render => Render;
        public ShaderApi Shader { get; } = new();
        IShaderAPI ICoreClientAPI.Shader => Shader;
        public IAmbientManager Ambient { get; } = new AmbientManager();
        public bool IsShuttingDown { get; set; }
        IClientEventAPI ICoreClientAPI.Event => Event;

        /// <summary>The chat lines shown to the player, newest last; each is also printed.</summary>
        public List<string> ChatMessages { get; } = new();

        public void ShowChatMessage(string message)
        {
            ChatMessages.Add(message);
            Console.WriteLine("[Chat] " + message);
        }
        IClientWorldAccessor ICoreClientAPI.World => World;
        IClientNetworkAPI ICoreClientAPI.Network => Network;
    }

    /// <summary>Builds no geometry: a shape becomes an empty mesh.</summary>
    public class Tesselator : ITesselatorAPI, ITesselatorManager
    {
        public ITexPositionSource GetTextureSource(CollectibleObject collectible) => new TexPositionSource();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vintagestory.API.MathTools.Vec3f meshRotationDeg = null) =>
            modeldata = new MeshData(shapeBase.Elements.Length * 24);
        public MultiTextureMeshRef GetDefaultBlockMeshRef(Block block) => new();
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata) => TesselateShape(collObj.Code?.ToString(), shape, out modeldata, null);
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = new MeshData(24);

        private class TexPositionSource : ITexPositionSource { }
    }

    /// <summary>Draws nothing: an svg icon is only looked up among the assets.</summary>
    /// <summary>The client's hotkeys: a press runs the handler set for the key's code.</summary>
    public class InputApi : IInputAPI
    {
        public Dictionary<string, (string Name, GlKeys Key)> HotKeys { get; } = new();
        private readonly Dictionary<string, ActionConsumable<KeyCombination>> handlers = new();

        /// <summary>
        /// Only the name and key are kept. The hotkey type and the alt, ctrl and shift flags are
        /// ignored, unlike the game, which registers the whole key combination.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
            HotKeys[hotkeyCode] = (name, key);
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => handlers[hotkeyCode] = handler;
        public bool PressHotKey(string hotkeyCode) => handlers.TryGetValue(hotkeyCode, out var handler) && handler(new KeyCombination { KeyCode = (int)HotKeys[hotkeyCode].Key });
    }

    public class GuiApi : IGuiAPI
    {
        private readonly ClientApi capi;

        public GuiApi(ClientApi capi) { this.capi = capi; }

        public List<GuiDialog> OpenedGuis { get; } = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(dialogName, bounds) { Api = capi };

        public LoadedTexture LoadSvgWithPadding(AssetLocation loc, int textureWidth, int textureHeight, int padding = 0, int? color = 0)
        {
            if (!capi.Host.Assets.Exists(loc)) throw new FileNotFoundException("No such svg asset: " + loc);
            // The padding and color arguments are ignored, and the returned texture of the asked
            // size is left empty. The game rasterizes the svg into the texture.
            return new LoadedTexture(capi, textureWidth, textureHeight);
        }
    }

    /// <summary>The one player, seen by both sides of the process.</summary>
    public class ServerPlayer : IServerPlayer, IClientPlayer, IWorldPlayerData
    {
        public string PlayerName { get; init; }
        public string PlayerUID { get; init; }
        public EntityPlayer Entity { get; init; }
        public PlayerInventoryManager InventoryManager { get; }

        public ServerPlayer() { InventoryManager = new PlayerInventoryManager { player = this }; }
        IPlayerInventoryManager IPlayer.InventoryManager => InventoryManager;
        public BlockSelection CurrentBlockSelection { get; set; }
        public EnumGameMode GameMode = EnumGameMode.Survival;
        public IWorldPlayerData WorldData => this;
        EnumGameMode IWorldPlayerData.CurrentGameMode => GameMode;

        /// <summary>The chat messages the server sent this player, newest last; each is also printed.</summary>
        public List<string> Messages { get; } = new();

        /// <summary>
        /// The group id, chat type and data are ignored, and the message is only recorded and
        /// printed. The game's server sends it to the player's client in the given chat group.
        /// </summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            Messages.Add(message);
            Console.WriteLine($"[Chat to {PlayerName}] {message}");
        }

        public EnumHandInteract LastFpAnimation;
        public void TriggerFpAnimation(EnumHandInteract anim) => LastFpAnimation = anim;

        public void SendLocalisedMessage(int groupId, string message, params object[] args) =>
            SendMessage(groupId, Vintagestory.API.Config.Lang.Get(message, args), EnumChatType.Notification);
    }
}
