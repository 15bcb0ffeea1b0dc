/*
 * Mod entry point. On start it loads dormancy temperatures and a keep list from a JSON config and
 * registers the winter leaf, narrow leaf and vine classes. It also adds a privileged wl command
 * whose dormant and leafy subcommands call LeafDormancy.ForceAll. The client side then initialises
 * LeafDormancy; the server side initialises it too and applies SnowPatch, which Dispose undoes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace DecidousLeaves
{
    public class WinterLeavesModSystem : ModSystem
    {
        public const string ConfigFile = "deciduousleaves.json";

        // Dormancy temperatures (°C), overwritten from the config on start.
        public static float EnterDormancyTemp = 0f;
        public static float LeaveDormancyTemp = 19f;

        public override void Start(ICoreAPI api)
        {
            LoadConfig(api);
            // Registered under the class names BlockLeaves, BlockLeavesNarrow and BlockVines.
            api.RegisterBlockClass("BlockLeaves", typeof(WinterBlockLeaves));
            api.RegisterBlockClass("BlockLeavesNarrow", typeof(WinterBlockLeavesNarrow));
            api.RegisterBlockClass("BlockVines", typeof(WinterBlockVines));
            api.ChatCommands
                .GetOrCreate("wl")
                .WithDescription("Deciduous Leaves debug")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("dormant")
                    .HandleWith(args => { LeafDormancy.ForceAll(true); return TextCommandResult.Success("Forcing DORMANT — retessellating."); })
                .EndSubCommand()
                .BeginSubCommand("leafy")
                    .HandleWith(args => { LeafDormancy.ForceAll(false); return TextCommandResult.Success("Forcing LEAFY — retessellating."); })
                .EndSubCommand();
        }

        private void LoadConfig(ICoreAPI api)
        {
            DeciduousConfig cfg = null;
            try
            {
                cfg = api.LoadModConfig<DeciduousConfig>(ConfigFile);
                // A null result writes a fresh default config back under the same file name.
                if (cfg == null)
                {
                    cfg = new DeciduousConfig();
                    api.StoreModConfig(cfg, ConfigFile);
                }
            }
            catch (System.Exception e)
            {
                // On any load exception the defaults are used without rewriting the file.
                api.Logger.Warning("[DecidousLeaves] Could not load config, using defaults: {0}", e.Message);
                cfg = new DeciduousConfig();
            }

            // Copied into the static fields, replacing their initial 0 and 19; the keep list is
            // handed to LeafDormancy.
            EnterDormancyTemp = cfg.EnterDormancyTemp;
            LeaveDormancyTemp = cfg.LeaveDormancyTemp;
            LeafDormancy.SetKeepList(cfg.KeepLeavesTrees);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            LeafDormancy.Init(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            LeafDormancy.InitServer(api);

            SnowPatch.Apply(api);
        }

        public override void Dispose()
        {
            // Reverses the patch applied in StartServerSide.
            SnowPatch.Unapply();
        }
    }
}
