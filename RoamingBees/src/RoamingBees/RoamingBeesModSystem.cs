/*
 * Registers the roaming bee behaviors and keeps the Config settings in step between server,
 * clients and disk. Start registers block and block entity behavior classes on both sides and
 * hooks ConfigLib events when that mod is enabled. The side-specific start methods load config,
 * register chat commands and open two channels: one for particle spawn and catch-up packets
 * handled by BeeSpawnPacketDistributor, one for Config packets. The server writes settings to
 * disk, sends them to each joining player and rebroadcasts changes, while a client adopts each
 * packet but keeps its local ReceiveParticles.
 */
using ConfigLib;
using RoamingBees.Behaviors;
using RoamingBees.Particles;
using RoamingBees.Particles.Catchup;
using BeltaBex.Common.Configs;
using BeltaBex.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using System;

namespace RoamingBees;

public class RoamingBeesModSystem : ModSystem
{
    /// <summary>
    /// Serves as the chat command root, the language key prefix and the ConfigLib domain that
    /// OnSettingChanged filters on.
    /// </summary>
    private const string lang_domain = "roamingbees";
    private const string config_filename = "RoamingBees.json";

    private ConfigLibModSystem? configLibSystem;
    private ICoreServerAPI? serverApi;
    private ICoreClientAPI? clientApi;
    private ICoreAPI? api;

    /// <summary>
    /// Both sides register this channel with the Config type, but only the client sets a handler.
    /// </summary>
    public const string CONFIG_CHANNEL_NAME = "roamingbees-config";

    #region Commands Client
    /// <summary>
    /// Builds the /roamingbees command tree on the client. It passes false to Register where the
    /// server passes true, and saves go through SaveClientConfig.
    /// </summary>
    public void SetupClientCommands(ICoreClientAPI api)
    {
        var builder = api.ChatCommands.Create(lang_domain);
        ConfigCommands.Register<Config>(builder, api.ChatCommands,
            lang_domain, false,
            () => Config.Instance,
            SaveClientConfig);

        // debugpaths takes an optional 0 or 1 that defaults to 0.
        builder.BeginSubCommand("debugpaths")
            .WithDescription(Lang.Get($"{lang_domain}:debugpaths-desc"))
            .WithArgs(api.ChatCommands.Parsers.OptionalIntRange("value", 0, 1, 0))
            .HandleWith(HandleDebugPathsCommand)
            .EndSubCommand();
    }
    #endregion
    #region Commands Server
    public void SetupServerCommands(ICoreServerAPI api)
    {
        var builder = api.ChatCommands.Create(lang_domain);
        ConfigCommands.Register<Config>(builder, api.ChatCommands,
            lang_domain, true,
            () => Config.Instance,
            SaveServerConfig);

        // /roamingbees PlantReg BlocksPerTick [0..1000]
        builder.BeginSubCommand("PlantReg").BeginSubCommand("BlocksPerTick")
            .WithDescription(Lang.Get($"{lang_domain}:plantreg-blockpertick-desc"))
            .WithArgs(api.ChatCommands.Parsers.OptionalIntRange("value", 0, 1000, 0))
            .HandleWith(HandlePlantRegBlockPerTickCommand)
            .EndSubCommand().EndSubCommand();
    }
    
    /// <summary>
    /// With no argument it only reports the current state. Otherwise only 1 enables, so
    /// "/roamingbees debugpaths 0" turns path debugging off and replies "debugpaths=0".
    /// </summary>
    TextCommandResult HandleDebugPathsCommand(TextCommandCallingArgs args)
    {
        if (args.Parsers[0].IsMissing) {
            return TextCommandResult.Success($"debugpaths={(DebugPathsEnabled ? 1 : 0)}");
        }

        int parsed;
        if (args.Parsers[0].GetValue() is int intValue) {
            parsed = intValue;
        }
        else {
            return TextCommandResult.Error($"{Lang.Get($"{lang_domain}:debugpaths-parse-error")}");
        }

        SetDebugPathsEnabled(parsed == 1);
        return TextCommandResult.Success($"debugpaths={(DebugPathsEnabled ? 1 : 0)}");
    }

    /// <summary>
    /// Reloads the file and copies only ReceiveParticles into it before storing, so server-sent
    /// values held in Config.Instance are not written into the client's file. With no file, a
    /// default Config carrying that one value is stored.
    /// </summary>
    void SaveClientConfig(bool onClosed)
    {
        var cfg = api?.LoadModConfig<Config>(config_filename) ?? new Config();
        cfg.ReceiveParticles = Config.Instance.ReceiveParticles;
        api?.StoreModConfig<Config>(cfg, config_filename);
    }

    /// <summary>
    /// Persists the whole instance, then broadcasts it to every connected client.
    /// </summary>
    void SaveServerConfig(bool onClosed)
    {
        api?.StoreModConfig(Config.Instance, config_filename);
        var channel = serverApi?.Network.GetChannel(CONFIG_CHANNEL_NAME);
        channel?.BroadcastPacket(Config.Instance);
    }

    /// <summary>
    /// Changes BlocksPerTick on the live registry mod system only; this method does not write it to
    /// the config file. For example, "/roamingbees PlantReg BlocksPerTick 50" replies "PlantReg
    /// BlocksPerTick=50".
    /// </summary>
    TextCommandResult HandlePlantRegBlockPerTickCommand(TextCommandCallingArgs args)
    {
        var plantReg = api?.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>(true);
        if (plantReg == null)
            return TextCommandResult.Error($"{Lang.Get($"{lang_domain}:plantreg-unavailable")}");

        if (args.Parsers[0].IsMissing)
            return TextCommandResult.Success($"PlantReg BlocksPerTick={plantReg.BlocksPerTick}");

        int parsed;
        if (args.Parsers[0].GetValue() is int intValue)
            parsed = intValue;
        else
            return TextCommandResult.Error($"{Lang.Get($"{lang_domain}:plantreg-blockpertick-parse-error")}");

        plantReg.BlocksPerTick = parsed;
        return TextCommandResult.Success($"PlantReg BlocksPerTick={plantReg.BlocksPerTick}");
    }
    #endregion
    #region Configurations

    /// <summary>
    /// The mod system is kept in configLibSystem so UnsubscribeFromConfigChange can detach the same
    /// handlers in Dispose.
    /// </summary>
    private void SubscribeToConfigChange(ICoreAPI api)
    {
        configLibSystem = api.ModLoader.GetModSystem<ConfigLibModSystem>(true);
        if (configLibSystem == null) return;
        
        configLibSystem.SettingChanged += OnSettingChanged;
        configLibSystem.ConfigsLoaded += OnConfigsLoaded;
    }

    private void UnsubscribeFromConfigChange()
    {
        if (configLibSystem == null) return;
        
        configLibSystem.SettingChanged -= OnSettingChanged;
        configLibSystem.ConfigsLoaded -= OnConfigsLoaded;
    }

    /// <summary>
    /// Copies the values ConfigLib loaded for this domain onto the existing Config.Instance.
    /// </summary>
    void OnConfigsLoaded()
    {
        var config = configLibSystem?.GetConfig(lang_domain);
        config?.AssignSettingsValues(Config.Instance);
    }
    
    /// <summary>
    /// Any failure is logged here rather than rethrown to ConfigLib.
    /// </summary>
    void OnSettingChanged(string domain, IConfig config, ISetting setting)
    {
        if (domain != lang_domain) return;
        try
        {
            // The server reloads from disk first so the changed setting is applied on top of the
            // stored values, not a stale instance; a client keeps the settings the server sent.
            if (api?.Side == EnumAppSide.Server)
                Config.Instance = api.LoadModConfig<Config>(config_filename) ?? Config.Instance;

            setting.AssignSettingValue(Config.Instance);
            // serverApi is null on a client, so only the server broadcasts the updated instance.
            var channel = serverApi?.Network.GetChannel(CONFIG_CHANNEL_NAME);
            channel?.BroadcastPacket(Config.Instance);
        }
        catch (System.Exception e)
        {
            Mod.Logger.Error(e);
        }
    }
    #endregion

    #region Config Sync

    /// <summary>
    /// Runs before serverApi is assigned, so it works through its parameter.
    /// </summary>
    private void InitializeServerConfig(ICoreServerAPI api)
    {
        try
        {
            // LoadModConfig gives null when no file exists; the store right after writes the
            // loaded or default values back to disk.
            Config.Instance = api.LoadModConfig<Config>(config_filename);
            if (Config.Instance == null)
            {
                Config.Instance = new Config();
            }
            api.StoreModConfig(Config.Instance, config_filename);
            // PlayerJoin is subscribed inside the try, so it happens only after a successful load
            // and store.
            api.Event.PlayerJoin += OnPlayerJoin;
        }
        catch (System.Exception e)
        {
            Mod.Logger.Error("Could not load config! Loading default settings instead.");
            Mod.Logger.Error(e);
            Config.Instance = new Config();
        }
    }
    
    /// <summary>
    /// Only ReceiveParticles comes from the local file. The other settings stay as they are until
    /// the server's packet replaces the instance.
    /// </summary>
    private void InitializeClientConfig(ICoreClientAPI api)
    {
        try
        {
            // Read existing file first so we don't nuke the server-received config.
            var existing = api.LoadModConfig<Config>(config_filename);
            if (existing != null)
            {
                Config.Instance.ReceiveParticles = existing.ReceiveParticles;
            }
        }
        catch (System.Exception e)
        {
            Mod.Logger.Error("Could not load config! Loading default settings instead.");
            Mod.Logger.Error(e);
            Config.Instance = new Config();
        }
    }

    /// <summary>
    /// Sends the current settings to the joining player only. serverApi is assigned in
    /// StartServerSide before any player can join.
    /// </summary>
    private void OnPlayerJoin(IServerPlayer byPlayer)
    {
        serverApi!.Network.GetChannel(CONFIG_CHANNEL_NAME).SendPacket(Config.Instance, byPlayer);
    }
    
    /// <summary>
    /// The packet becomes the new instance outright, so members it lacks take protobuf defaults.
    /// ReceiveParticles is the exception and is copied back from the previous instance.
    /// </summary>
    private void OnConfigReceivedFromServer(Config packet)
    {
        Config? previous = Config.Instance;
        Config.Instance = packet;
        if (previous == null) return;
        // Do not overwrite client-only options from server packet.
        Config.Instance.ReceiveParticles = previous.ReceiveParticles;
    }
    #endregion
    #region Bee Particles Stuff
    /// <summary>
    /// StartServerSide or StartClientSide creates this with its own side, so each side has a
    /// separate distributor.
    /// </summary>
    internal BeeSpawnPacketDistributor BeeSpawnPacketDistributor { get; private set; }
    internal int GlobalActiveBees { get; set; }
    /// <summary>
    /// SetDebugPathsEnabled sets this so the flag and the render manager change together.
    /// </summary>
    internal bool DebugPathsEnabled { get; set; }


    public IServerNetworkChannel? ServerChannel { get; private set; }
    public IClientNetworkChannel? ClientChannel { get; private set; }
    #endregion

    /// <summary>
    /// Keeps api for the save and command handlers that read it later. The ConfigLib check runs in
    /// a try, so on failure it only logs at verbose level and the mod runs without live setting
    /// updates.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        this.api = api;
        
        api.RegisterBlockBehaviorClass("BlockBehaviorRoamingBees", typeof(BlockBehaviorRoamingBees));
        api.RegisterBlockEntityBehaviorClass("BlockEntityBehaviorRoamingBees", typeof(BlockEntityBehaviorRoamingBees));

        api.RegisterBlockBehaviorClass("BlockBehaviorBeeSwarm", typeof(BlockBehaviorBeeSwarm));
        api.RegisterBlockEntityBehaviorClass("BlockEntityBehaviorBeeSwarm", typeof(BlockEntityBehaviorBeeSwarm));

        try
        {
            if (api.ModLoader.IsModSystemEnabled("ConfigLib.ConfigLibModSystem"))
            {
                SubscribeToConfigChange(api);
            }
        }
        catch (System.Exception)
        {
            Mod.Logger.VerboseDebug("Failed to subscribe to config change");
        }

    }

    public override void StartServerSide(ICoreServerAPI serverApi)
    {
        InitializeServerConfig(serverApi);
        this.serverApi = serverApi;
        
        SetupServerCommands(serverApi);
        BeeSpawnPacketDistributor = new BeeSpawnPacketDistributor(this, serverApi.Side);
        // Both sides register the same three message types in the same order. The server handles
        // only catch-up requests, while the client handles spawn and catch-up packets.
        ServerChannel = serverApi.Network.RegisterChannel("bee particle spawns")
            .RegisterMessageType<BeeSpawnPacket>()
            .RegisterMessageType<BeeCatchupRequestPacket>().SetMessageHandler<BeeCatchupRequestPacket>(BeeSpawnPacketDistributor.OnBeeCatchupRequest)
            .RegisterMessageType<BeeCatchupPacket>();

        // The server registers the Config type without a handler because it only sends on this
        // channel.
        serverApi.Network.RegisterChannel(CONFIG_CHANNEL_NAME)
            .RegisterMessageType<Config>();
    }

    public override void StartClientSide(ICoreClientAPI clientApi)
    {
        this.clientApi = clientApi;
        InitializeClientConfig(clientApi);
        SetupClientCommands(clientApi);
        
        BeeSpawnPacketDistributor = new BeeSpawnPacketDistributor(this, clientApi.Side);
        ClientChannel = clientApi.Network.RegisterChannel("bee particle spawns")
            .RegisterMessageType<BeeSpawnPacket>().SetMessageHandler<BeeSpawnPacket>(BeeSpawnPacketDistributor.HandleBeeParticleSpawn)
            .RegisterMessageType<BeeCatchupRequestPacket>()
            .RegisterMessageType<BeeCatchupPacket>().SetMessageHandler<BeeCatchupPacket>(BeeSpawnPacketDistributor.HandleBeeParticleCatchup); 
        
        clientApi.Network.RegisterChannel(CONFIG_CHANNEL_NAME)
            .RegisterMessageType<Config>()
            .SetMessageHandler<Config>(OnConfigReceivedFromServer);
    }
    /// <summary>
    /// Lower orders start earlier, so 0.12 places this among the early systems.
    /// </summary>
    public override double ExecuteOrder() => 0.12;

    /// <summary>
    /// Turns debug paths off first so the render manager is told before teardown. It then clears
    /// the distributor and detaches the join and ConfigLib handlers.
    /// </summary>
    public override void Dispose()
    {
        SetDebugPathsEnabled(false);
        BeeSpawnPacketDistributor?.Clear();
        if (serverApi != null) serverApi.Event.PlayerJoin -= OnPlayerJoin;
        if (api?.ModLoader.IsModSystemEnabled("ConfigLib.ConfigLibModSystem") ?? false)
        {
            UnsubscribeFromConfigChange();
        }
    }

    /// <summary>
    /// On a server, clientApi is null and is passed to the render manager as is.
    /// </summary>
    internal void SetDebugPathsEnabled(bool enabled)
    {
        DebugPathsEnabled = enabled;
        DebugPathRenderManager.SetEnabled(clientApi, enabled);
    }


}
