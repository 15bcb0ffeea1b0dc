/*
 * Sets up the beehive mod on each side of a Vintage Story game: it registers block, block entity
 * and behaviour classes, applies Harmony patches and adds "beehives" chat commands. The server
 * loads the JSON config into the shared Config.Instance, converts legacy settings and sends the
 * result to each joining player over a network channel. A client overlays its own three
 * client-only settings (ambient volume, information verbosity, server-recommended toggle) on
 * whatever the server sends. When ConfigLib is present, its setting changes are applied to
 * Config.Instance, saved by the server and rebroadcast. On the client a small meta config records
 * the running version and controls a chat warning for dev builds.
 */
using System;
using System.Runtime.CompilerServices;
using ConfigLib;
using HarmonyLib;
using BeltaBex.Common.Configs;
using BeltaBex.Common;
using NorneRex.Behaviors;
using NorneRex.BlockEntities;
using NorneRex.Blocks;
using NorneRex.Utilities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace NorneRex;

public class NorneRexModSystem : ModSystem
{
    /// <summary>
    /// Used as the localisation prefix, the ConfigLib domain that OnSettingChanged filters on, and
    /// the domain passed to ConfigCommands.
    /// </summary>
    private const string lang_domain = "nornerex";
    private const string meta_config_filename = "NorneRexMeta.json";
    private ConfigLibModSystem? configLibSystem;
    /// <summary>
    /// Registered in Start on both sides, so both StartServerSide and StartClientSide can look the
    /// channel up by this name.
    /// </summary>
    public const string CONFIG_CHANNEL_NAME = "nornerex-config";
    private const string config_filename = "NorneRex.json";
    private Harmony? _harmony;
    private ICoreServerAPI? serverApi;
    /// <summary>
    /// Starts as a default instance so HandleTesterCommand can toggle it even if LoadMetaConfig has
    /// not run.
    /// </summary>
    private MetaConfig metaConfig = new();
    private ICoreAPI? api;

    public BeehiveRegistry BeehiveRegistry { get; } = new();
    public VanillaSkepRegistry VanillaSkepRegistry { get; } = new();
    /// <summary>
    /// Only changed by the debugUnload command and held in memory, so it resets to false whenever
    /// the mod system is created again.
    /// </summary>
    public bool DebugUnloadEnabled { get; private set; }

    /// <summary>
    /// ConfigCommands.Register gets false here and true on the server, and saves through
    /// SaveClientConfig rather than the server path.
    /// </summary>
    public void SetupClientCommands(ICoreClientAPI api)
    {
        var root = api.ChatCommands.Create("beehives");

        ConfigCommands.Register<Config>(
            root,
            api.ChatCommands,
            lang_domain,
            false,
            () => Config.Instance,
            SaveClientConfig
        );

        root.BeginSubCommand("tester")
            .HandleWith(HandleTesterCommand)
        .EndSubCommand();

        root.BeginSubCommand("version")
            .HandleWith(HandleVersionCommand)
        .EndSubCommand();
    }

    /// <summary>
    /// Runs after InitializeServerConfig, which matters because the setPopulation range below reads
    /// Config.Instance at registration time.
    /// </summary>
    public void SetupServerCommands(ICoreServerAPI api)
    {
        var root = api.ChatCommands.Create("beehives");

        ConfigCommands.Register<Config>(
            root,
            api.ChatCommands,
            lang_domain,
            true,
            () => Config.Instance,
            SaveServerConfig
        );

        // With no value the handler reports the current BlocksPerTick; a value is clamped by the
        // parser to 0..1000.
        root.BeginSubCommand("PlantReg")
            .BeginSubCommand("BlocksPerTick")
                .WithDescription(Lang.Get("nornerex:plantreg-blockpertick-desc"))
                .WithArgs(api.ChatCommands.Parsers.OptionalIntRange("value", 0, 1000, 0))
                .HandleWith(HandlePlantRegBlockPerTickCommand)
            .EndSubCommand()
        .EndSubCommand();

        root.BeginSubCommand("setPopulation")
            .WithDescription(Lang.Get("nornerex:setpopulation-desc"))
            .WithArgs(api.ChatCommands.Parsers.IntRange("value", 0, Config.Instance.MaxBeePopulation))
            .HandleWith(HandleSetPopulationCommand)
        .EndSubCommand();

        root.BeginSubCommand("debugUnload")
            .WithDescription(Lang.Get("nornerex:debugunload-desc"))
            .WithArgs(api.ChatCommands.Parsers.Bool("value", "on"))
            .HandleWith(HandleDebugUnloadCommand)
        .EndSubCommand();
    }

    /// <summary>
    /// serverApi is set only in StartServerSide, so on a client, or while debugging is off, this is
    /// a no-op.
    /// </summary>
    public void BroadcastUnloadDebug(string message)
    {
        if (!DebugUnloadEnabled || serverApi == null)
        {
            return;
        }
        var fullMessage = $"[Beehives CatchUp] {message}";
        serverApi.BroadcastMessageToAllGroups(fullMessage, EnumChatType.Notification);
    }

    /// <summary>
    /// Reads the file as it is on disk and copies over only the three client-only fields, so values
    /// the server sent into Config.Instance are not written into the local file; a missing file or
    /// api yields a new default Config as the base.
    /// </summary>
    private void SaveClientConfig(bool onClosed)
    {
        Config config = api?.LoadModConfig<Config>(config_filename) ?? new Config();
        config.InformationVerbosity = Config.Instance.InformationVerbosity;
        config.DisableServerRecommended = Config.Instance.DisableServerRecommended;
        config.BeehiveAmbientVolume = Config.Instance.BeehiveAmbientVolume;

        api?.StoreModConfig(config, config_filename);
    }

    /// <summary>
    /// Saves the whole config and pushes it to every connected client; each client's
    /// OnConfigReceivedFromServer then keeps its own three client-only fields.
    /// </summary>
    private void SaveServerConfig(bool onClosed)
    {
        api?.StoreModConfig(Config.Instance, config_filename);
        serverApi?.Network.GetChannel(CONFIG_CHANNEL_NAME).BroadcastPacket(Config.Instance);
    }

    private TextCommandResult HandlePlantRegBlockPerTickCommand(TextCommandCallingArgs args)
    {
        var plantRegistry = api?.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>(true);
        if (plantRegistry == null)
        {
            return TextCommandResult.Error(Lang.Get("nornerex:plantreg-unavailable"));
        }

        // An omitted optional argument means a query: for example ".beehives PlantReg
        // BlocksPerTick" just prints the current value without changing it.
        if (args.Parsers[0].IsMissing)
        {
            return TextCommandResult.Success($"PlantReg BlocksPerTick={plantRegistry.BlocksPerTick}");
        }

        int value;
        object? parsedValue = args.Parsers[0].GetValue();
        if (parsedValue is int)
        {
            value = (int)parsedValue;
        }
        else
        {
            return TextCommandResult.Error(Lang.Get("nornerex:plantreg-blockpertick-parse-error"));
        }

        plantRegistry.BlocksPerTick = value;
        return TextCommandResult.Success($"PlantReg BlocksPerTick={plantRegistry.BlocksPerTick}");
    }

    /// <summary>
    /// Needs a player caller because the target is the block that player is looking at.
    /// </summary>
    private TextCommandResult HandleSetPopulationCommand(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TextCommandResult.Error("This command can only be used by a player.");
        }

        int population;
        object? parsedValue = args.Parsers[0].GetValue();
        if (parsedValue is int)
        {
            population = (int)parsedValue;
        }
        else
        {
            return TextCommandResult.Error("Couldn't parse population value.");
        }

        var selection = player.CurrentBlockSelection;
        if (selection == null)
        {
            return TextCommandResult.Error("Look at a beehive block first.");
        }

        var beehive = api?.World.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityReusableBeehive;
        if (beehive == null)
        {
            return TextCommandResult.Error("The targeted block is not a reusable beehive.");
        }

        // MarkDirty(true) flags the block entity so the new population is saved and synced, with
        // the block redrawn on clients.
        beehive.BeePopulation = population;
        beehive.MarkDirty(true);
        return TextCommandResult.Success($"Bee population set to {population}.");
    }

    private TextCommandResult HandleDebugUnloadCommand(TextCommandCallingArgs args)
    {
        bool enabled;
        object? parsedValue = args.Parsers[0].GetValue();
        if (parsedValue is bool)
        {
            enabled = (bool)parsedValue;
        }
        else
        {
            return TextCommandResult.Error("Couldn't parse. Use true or false.");
        }

        DebugUnloadEnabled = enabled;
        return TextCommandResult.Success($"debugUnload={DebugUnloadEnabled}");
    }

    /// <summary>
    /// The toggled flag is stored straight away, so ShowDevVersionWarningIfNeeded sees it on the
    /// next client start.
    /// </summary>
    private TextCommandResult HandleTesterCommand(TextCommandCallingArgs args)
    {
        // Toggle the suppress dev version warning setting
        metaConfig.IsTester = !metaConfig.IsTester;

        // Save the updated meta config
        api?.StoreModConfig(metaConfig, meta_config_filename);

        string message = metaConfig.IsTester
            ? "Dev version warning disabled."
            : "Dev version warning enabled.";

        return TextCommandResult.Success(message);
    }

    /// <summary>
    /// Builds one "ModID@Version" line for this mod, plus a second line for the "roamingbees" mod
    /// when the mod loader reports it.
    /// </summary>
    private TextCommandResult HandleVersionCommand(TextCommandCallingArgs args)
    {
        // Get mod versions
        string calmeRiasVersion = Mod.Info.ModID + "@" + Mod.Info.Version;
        Mod? roamingBeesMod = api?.ModLoader.GetMod("roamingbees");
        if (roamingBeesMod != null)
        {
            calmeRiasVersion +=  "\n" + roamingBeesMod.Info.ModID + "@" + roamingBeesMod.Info.Version;
        }
        return TextCommandResult.Success(calmeRiasVersion);
    }

    /// <summary>
    /// Keeps the ConfigLib system in a field so UnsubscribeFromConfigChange can detach the same
    /// handlers in Dispose.
    /// </summary>
    private void SubscribeToConfigChange(ICoreAPI api)
    {
        configLibSystem = api.ModLoader.GetModSystem<ConfigLibModSystem>(true);
        if (configLibSystem == null)
        {
            return;
        }

        configLibSystem.SettingChanged += OnSettingChanged;
        configLibSystem.ConfigsLoaded += OnConfigsLoaded;
    }

    private void UnsubscribeFromConfigChange()
    {
        if (configLibSystem == null)
        {
            return;
        }

        configLibSystem.SettingChanged -= OnSettingChanged;
        configLibSystem.ConfigsLoaded -= OnConfigsLoaded;
    }

    /// <summary>
    /// When ConfigLib finishes loading, its values for this domain are written into
    /// Config.Instance.
    /// </summary>
    private void OnConfigsLoaded()
    {
        configLibSystem?.GetConfig(lang_domain)?.AssignSettingsValues(Config.Instance);
    }

    /// <summary>
    /// Changes for other mods' domains are ignored.
    /// </summary>
    private void OnSettingChanged(string domain, IConfig config, ISetting setting)
    {
        if (domain != lang_domain)
        {
            return;
        }
        try
        {
            // Only the server reloads its file; a client keeps the settings the server sent it.
            if (api?.Side == EnumAppSide.Server)
            {
                // The server rereads the file first so the other settings are current, then
                // applies only the one changed setting on top.
                Config.Instance = api.LoadModConfig<Config>(config_filename) ?? Config.Instance;
            }
            setting.AssignSettingValue(Config.Instance);
            // On a client serverApi is null, so only the server broadcasts the updated config.
            serverApi?.Network.GetChannel(CONFIG_CHANNEL_NAME).BroadcastPacket(Config.Instance);

            if (api?.Side == EnumAppSide.Server)
            {
                api.StoreModConfig(Config.Instance, config_filename);
            }
        }
        catch (Exception e)
        {
            // Any failure while reloading or saving is logged and Config.Instance keeps whatever
            // state it reached.
            Mod.Logger.Error(e);
        }
    }

    /// <summary>
    /// Order matters: the legacy CropBonus and temperature keys are read from the raw JSON before
    /// StoreModConfig rewrites the file from Config.Instance.
    /// </summary>
    private void InitializeServerConfig(ICoreServerAPI api)
    {
        try
        {
            CropBonusType? cropBonus = GetBackCompatibilityCropBonus(api);

            Config.Instance = api.LoadModConfig<Config>(config_filename);
            // A missing file loads as null and is replaced by defaults, which the following
            // StoreModConfig then writes to disk.
            if (Config.Instance == null)
            {
                Config.Instance = new Config();
            }

            ConvertOldCropBonus(cropBonus, Config.Instance);
            var updatedTemperature = ConvertBackCompatibilityTemperature(api, Config.Instance);

            api.StoreModConfig(Config.Instance, config_filename);

            // ConfigLib is only told to reread the file when a legacy value was actually
            // converted.
            if ((cropBonus.HasValue || updatedTemperature) && api.ModLoader.IsModEnabled("configlib"))
            {
                // Reload ConfigLib so it reads the updated file
                ReloadConfigForConfigLib(api);
            }
        }
        catch (Exception e)
        {
            // On any failure the server runs with defaults; the PlayerJoin subscription below sits
            // outside the try, so clients still receive a config either way.
            Mod.Logger.Error("Could not load config! Loading default settings instead.");
            Mod.Logger.Error(e);
            Config.Instance = new Config();
        }
        // Joining clients get the server's settings, the defaults included.
        api.Event.PlayerJoin += OnPlayerJoin;
    }

    /// <summary>
    /// A read error falls back to a new Config, whose defaults then replace the three client-only
    /// fields.
    /// </summary>
    private void InitializeClientConfig(ICoreClientAPI api)
    {
        Config? savedConfig;
        try
        {
            savedConfig = api.LoadModConfig<Config>(config_filename);
        }
        catch (Exception e)
        {
            Mod.Logger.Error("Could not load client-side config! Loading default client-side settings instead.");
            Mod.Logger.Error(e);
            savedConfig = new Config();
        }

        // With no saved file the current client-only values in Config.Instance are left unchanged.
        if (savedConfig == null)
        {
            return;
        }

        Config.Instance.BeehiveAmbientVolume = savedConfig.BeehiveAmbientVolume;
        Config.Instance.InformationVerbosity = savedConfig.InformationVerbosity;
        Config.Instance.DisableServerRecommended = savedConfig.DisableServerRecommended;
    }

    /// <summary>
    /// Handle conversion to new config settings from the old crop bonus setting. Will convert to the new settings in some cases.
    /// </summary>
    /// <param name="cropBonus"></param>
    /// <param name="config"></param>
    private void ConvertOldCropBonus(CropBonusType? cropBonus, Config config)
    {
        // A null cropBonus means the file had no readable legacy CropBonus value.
        if (!cropBonus.HasValue)
        {
            // No legacy CropBonus value, nothing to convert.
            return;
        }

        // Clear old values
        config.SpeedBoost = false;
        // Both flags are cleared first so the legacy value fully decides them: "None" leaves both
        // false, and "YieldAndSpeed" sets both true.
        config.YieldBoost = false;
        switch (cropBonus.Value)
        {
            case CropBonusType.Yield:
                config.YieldBoost = true;
                break;
            case CropBonusType.Speed:
                config.SpeedBoost = true;
                break;
            case CropBonusType.YieldAndSpeed:
                config.YieldBoost = true;
                config.SpeedBoost = true;
                break;
        }

        Mod.Logger.Event($"Converted CropBonus:{cropBonus} to YieldBoost:{config.YieldBoost}, SpeedBoost:{config.SpeedBoost}");
    }

    /// <summary>
    /// Handle conversion to new temperature config settings from the old min/max temperature growth settings. Will convert to new settings in some cases.
    /// </summary>
    /// <param name="api"></param>
    /// <param name="config"></param>
    /// <returns>True if config was converted, false otherwise.</returns>
    private bool ConvertBackCompatibilityTemperature(ICoreAPI api, Config config)
    {
        // Reads the raw JSON because the legacy keys are only visible there.
        JsonObject obj = api.LoadModConfig(config_filename)!;
        if (obj == null)
        {
            return false;
        }

        bool hasConverted = false;

        // A legacy key is converted only when its new counterpart is absent: for example a file
        // with MinTemperatureGrowth 5 and no TemperatureMinimum ends with TemperatureMinimum 5 and
        // a true result.
        if (!obj.KeyExists("TemperatureMinimum") && obj.KeyExists("MinTemperatureGrowth"))
        {
            // AsFloat falls back to the current config value when the legacy entry cannot be read
            // as a number.
            config.TemperatureMinimum = obj["MinTemperatureGrowth"].AsFloat(config.TemperatureMinimum);
            hasConverted = true;
        }
        if (!obj.KeyExists("TemperatureOptimal") && obj.KeyExists("MaxTemperatureGrowth"))
        {
            config.TemperatureOptimal = obj["MaxTemperatureGrowth"].AsFloat(config.TemperatureOptimal);
            hasConverted = true;
        }
        if (hasConverted)
        {
            Mod.Logger.Event($"Converted legacy temperature config values to TemperatureMinimum:{config.TemperatureMinimum}, TemperatureOptimal:{config.TemperatureOptimal}");
        }
        return hasConverted;
    }

    /// <summary>
    /// Obselete number type config values from early versions of the mod.
    /// </summary>
    /// <param name="api"></param>
    /// <returns></returns>
    private static CropBonusType? GetBackCompatibilityCropBonus(ICoreAPI api)
    {
        JsonObject? obj = api.LoadModConfig(config_filename);
        if (obj == null || !obj.KeyExists("CropBonus"))
        {
            return null;
        }
        JsonObject cropBonusJson = obj["CropBonus"];
        if (cropBonusJson == null)
        {
            return null;
        }

        // -1 is the fallback for an entry that does not read as an integer, so anything that is
        // not a non-negative integer goes to the string match below.
        int numberValue = cropBonusJson.AsInt(-1);
        if (numberValue >= 0)
        {
            // Non-negative numbers are cast directly to the enum.
            return (CropBonusType)numberValue;
        }
        else
        {
            var stringValue = cropBonusJson.AsString(null);

            switch (stringValue)
            {
                case "Yield":
                    return CropBonusType.Yield;
                case "Speed":
                    return CropBonusType.Speed;
                case "YieldAndSpeed":
                    return CropBonusType.YieldAndSpeed;
                case "None":
                    return CropBonusType.None;
                default:
                    // An unrecognised string yields null, so ConvertOldCropBonus leaves the boost
                    // settings as loaded.
                    return null;
            }
        }
    }


    private static void ReloadConfigForConfigLib(ICoreAPI api)
    {
        // Makes ConfigLib reread the file so its copy shows the converted values instead of the
        // ones it read before conversion.
        api.ModLoader.GetModSystem<ConfigLibModSystem>(true).GetConfig(lang_domain)?.ReadFromFile();
    }

    private void OnPlayerJoin(IServerPlayer byPlayer)
    {
        // The whole server config is sent to the joining player only.
        serverApi!.Network.GetChannel(CONFIG_CHANNEL_NAME).SendPacket(Config.Instance, byPlayer);
    }

    /// <summary>
    /// The server's packet replaces Config.Instance, but the three client-only fields are restored
    /// from the previous local instance.
    /// </summary>
    private void OnConfigReceivedFromServer(Config packet)
    {
        Config localSettings = Config.Instance;
        Config.Instance = packet;
        Config.Instance.InformationVerbosity = localSettings.InformationVerbosity;
        Config.Instance.DisableServerRecommended = localSettings.DisableServerRecommended;
        Config.Instance.BeehiveAmbientVolume = localSettings.BeehiveAmbientVolume;
    }

    /// <summary>
    /// Whether or not greenhouse mod is detected
    /// </summary>
    public static bool IsSteadyGreenhousesLoaded { get; private set; }

    /// <summary>
    /// Runs on both sides; the class names registered here are the ones block and block entity
    /// definitions refer to.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        this.api = api;

        IsSteadyGreenhousesLoaded = api.ModLoader.IsModEnabled("steadygreenhouses");

        api.RegisterBlockBehaviorClass("BlockBehaviorBeehiveAffected", typeof(BlockBehaviorBeehiveAffected));

        // Register BlockEntity behaviour for yield multiplier.
        api.RegisterBlockEntityBehaviorClass("BlockEntityBehaviorBeehiveYieldMultiplier", typeof(BlockEntityBehaviorBeehiveYieldMultiplier));
        api.RegisterBlockEntityBehaviorClass("BlockEntityBehaviorVanillaSkepSwarmTarget", typeof(BlockEntityBehaviorVanillaSkepSwarmTarget));

        api.RegisterBlockClass("BlockBeeSwarm", typeof(BlockBeeSwarm));
        api.RegisterBlockClass("BlockBeehiveFrame", typeof(BlockBeehiveFrame));
        api.RegisterBlockClass("BlockReusableBeehive", typeof(BlockReusableBeehive));

        api.RegisterBlockEntityClass("BlockEntityReusableBeehive", typeof(BlockEntityReusableBeehive));
        api.RegisterBlockEntityClass("BlockEntityBeeSwarm", typeof(BlockEntityBeeSwarm));

        // Registering Config as the message type lets OnPlayerJoin, SaveServerConfig and
        // OnSettingChanged send the Config object itself.
        api.Network.RegisterChannel(CONFIG_CHANNEL_NAME).RegisterMessageType<Config>();

        _harmony = new Harmony("com.calmeria.beehives");
        // When patches with this id already exist in the process, patching is skipped so the same
        // methods are not patched a second time.
        if (Harmony.HasAnyPatches(_harmony.Id)) return;
        // Uncategorised patches always apply; the categories below add patches only when the game
        // version string starts with the matching prefix.
        _harmony.PatchAllUncategorized();
        if (api.ModLoader.GetMod("game").Info.Version.StartsWith("1.22"))
        {
            _harmony.PatchCategory("1.22");
        }
        if (api.ModLoader.GetMod("game").Info.Version.StartsWith("1.21"))
        {
            _harmony.PatchCategory("1.21");
        }
    }

    /// <summary>
    /// Mod systems are started in ascending order of this value.
    /// </summary>
    public override double ExecuteOrder()
    {
        return 0.12;
    }
    /// <summary>
    /// Removes every patch under the Harmony id and detaches the event handlers added in
    /// StartServerSide and SubscribeToConfigChange.
    /// </summary>
    public override void Dispose()
    {
        _harmony?.UnpatchAll("com.calmeria.beehives");
        if (serverApi != null)
        {
            serverApi.Event.PlayerJoin -= OnPlayerJoin;
        }
        if (api?.ModLoader.IsModSystemEnabled("ConfigLib.ConfigLibModSystem") ?? false)
        {
            UnsubscribeFromConfigChange();
        }
        base.Dispose();
    }

    /// <summary>
    /// serverApi is set first because InitializeServerConfig and the command handlers use it for
    /// broadcasts and player packets.
    /// </summary>
    public override void StartServerSide(ICoreServerAPI api)
    {
        serverApi = api;

        InitializeServerConfig(api);
        SetupServerCommands(api);

        try
        {
            // A failure to hook ConfigLib is only logged at verbose level, and the mod runs
            // without live setting updates.
            if (api.ModLoader.IsModSystemEnabled("ConfigLib.ConfigLibModSystem"))
            {
                SubscribeToConfigChange(api);
            }
        }
        catch (Exception)
        {
            Mod.Logger.VerboseDebug("Failed to subscribe to config change");
        }
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        // Local client-only settings are loaded before the server's packet can arrive, so
        // OnConfigReceivedFromServer has them to preserve.
        InitializeClientConfig(api);
        SetupClientCommands(api);
        // The handler is attached only if the channel exists; the null-conditional skips it
        // otherwise.
        api.Network.GetChannel(CONFIG_CHANNEL_NAME)?.SetMessageHandler<Config>(OnConfigReceivedFromServer);

        try
        {
            if (api.ModLoader.IsModSystemEnabled("ConfigLib.ConfigLibModSystem"))
            {
                SubscribeToConfigChange(api);
            }
        }
        catch (Exception)
        {
            Mod.Logger.VerboseDebug("Failed to subscribe to config change");
        }

        // Load meta config and check for dev version warning
        LoadMetaConfig(api);
        // LoadMetaConfig must run first, since the warning check reads the tester flag it loads.
        ShowDevVersionWarningIfNeeded(api);
    }

    /// <summary>
    /// A missing or unreadable meta file yields defaults, which resets the tester flag to its
    /// default.
    /// </summary>
    private void LoadMetaConfig(ICoreClientAPI api)
    {
        try
        {
            metaConfig = api.LoadModConfig<MetaConfig>(meta_config_filename) ?? new MetaConfig();
        }
        catch (Exception e)
        {
            Mod.Logger.Warning("Could not load meta config: {0}", e.Message);
            metaConfig = new MetaConfig();
        }

        // Update mod version if changed
        if (metaConfig.ModVersion != Mod.Info.Version)
        {
            metaConfig.ModVersion = Mod.Info.Version;
            api.StoreModConfig(metaConfig, meta_config_filename);
        }
    }

    /// <summary>
    /// Shows nothing unless the version string contains "-dev" and the player has not turned on the
    /// tester flag.
    /// </summary>
    private void ShowDevVersionWarningIfNeeded(ICoreClientAPI api)
    {
        // Only show warning for dev versions
        if (!Mod.Info.Version.Contains("-dev"))
        {
            return;
        }

        // Don't show if setting is enabled
        if (metaConfig.IsTester)
        {
            return;
        }

        // Show warning when level is finalized
        api.Event.LevelFinalize += () =>
        {
            api.ShowChatMessage(
                "This is a development version of CalmeRia's Beehives. It can break and crash. When reporting issues, mention the exact version of this mod (and Roaming Bees mod if installed).");
            api.ShowChatMessage("To disable this warning, use \".beehives tester\"");
            api.ShowChatMessage("To check mod versions, use \".beehives version\"");
        };
    }
}
