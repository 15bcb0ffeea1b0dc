// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI { }
}
