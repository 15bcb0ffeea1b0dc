/*
 * Registers ItemDolabra under the class name "ItemDolabra" in Start, which runs on both client and
 * server; the client, server and dispose hooks do nothing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Dolabra
{
    public class DolabraMod : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterItemClass("ItemDolabra", typeof(ItemDolabra));
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
        }

        public override void Dispose()
        {
        }
    }
}
