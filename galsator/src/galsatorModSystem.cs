using System.IO;
using Vintagestory.API.Common;
using galsator.src.item;

namespace galsator;

/// <summary>
/// Mod entry point that loads the chisel-pick config before any item code runs and registers the
/// item class.
/// </summary>
public class galsatorModSystem : ModSystem
{
    /// <summary>
    /// Static so chiselpick can read it without a reference to this system; it is set in StartPre,
    /// which runs before items load.
    /// </summary>
    public static ChiselPickConfig Config;

    public int AshlarDropAmount;

    public override void StartPre(ICoreAPI api)
    {
        string modName = "GalsaTor";
        string configFileName = "galsator.json";

        // Get the ModConfig folder path
        string configFolderPath = Path.Combine(api.GetOrCreateDataPath("ModConfig"), modName);

        // Ensure the mod's config folder exists
        if (!Directory.Exists(configFolderPath))
        {
            Directory.CreateDirectory(configFolderPath);
        }

        // Full relative path for LoadModConfig and StoreModConfig: "ModConfig/GalsaTor/galsator.json"
        string configRelativePath = Path.Combine(modName, configFileName);

        // Load or create the config
        Config = api.LoadModConfig<ChiselPickConfig>(configRelativePath);
        // A missing or unreadable file gives null, so defaults are written out for the player to
        // edit.
        if (Config == null)
        {
            Config = new ChiselPickConfig();
            api.StoreModConfig(Config, configRelativePath);
        }
    }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);

        // Register item class with unique mod ID
        api.RegisterItemClass(Mod.Info.ModID + ".chiselpick", typeof(chiselpick));
    }

    public class ChiselPickConfig
    {
        /// <summary>
        /// Number of stone brick items dropped per rock broken in ashlar mode; zero drops nothing
        /// while still removing the block and wearing the tool.
        /// </summary>
        public int AshlarDropAmount = 9;
    }
}
