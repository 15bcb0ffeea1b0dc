// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumChatType { CommandSuccess, CommandError, Notification, OwnMessage, OthersMessage, AllGroups }

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendLocalisedMessage(int groupId, string message, params object[] args);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IWorldManagerAPI WorldManager { get; }
        void BroadcastMessageToAllGroups(string message, EnumChatType type, string data = null);
        void SendIngameError(IServerPlayer player, string errorCode, string text = null, params object[] langparams);
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>Data a mod keeps in the save game, by key.</summary>
    public interface ISaveGame
    {
        void StoreData(string name, byte[] value);
        byte[] GetData(string name);
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null);
        void UnloadChunkColumn(int chunkX, int chunkZ);
    }
}

namespace Vintagestory.API.Server
{
    public interface IServerWorldAccessor : Common.IWorldAccessor { }
}
