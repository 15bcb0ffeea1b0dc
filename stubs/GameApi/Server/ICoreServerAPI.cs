// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer { }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
    }
}
