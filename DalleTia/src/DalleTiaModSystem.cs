using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace DalleTia
{
    /// <summary>
    /// Main mod system class derived from the Vintage Story ModSystem.
    /// Handles mod initialization and registration with the game engine.
    /// </summary>
    public class DalleTiaModSystem : ModSystem
    {
        private JournalNetworkHandler networkHandler;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // Register the item class for the drawing journal
            api.RegisterItemClass("ItemDalleTia", typeof(ItemDalleTia));

            // Initialize network handler for multiplayer support
            networkHandler = new JournalNetworkHandler(api);
            // Start runs on both client and server, so the handler and its channel exist on each
            // side before the side-specific startup methods are called.
            networkHandler.RegisterChannel();
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
        }

        /// <summary>
        /// Provides access to the network handler for journal data synchronization
        /// </summary>
        public JournalNetworkHandler GetNetworkHandler()
        {
            // This is null until Start has run.
            return networkHandler;
        }

        public override void Dispose()
        {
        }
    }
}
