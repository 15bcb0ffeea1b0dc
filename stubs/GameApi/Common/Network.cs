// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }
}

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel : Common.INetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public interface IServerNetworkAPI : Common.INetworkAPI
    {
        void BroadcastBlockEntityPacket(MathTools.BlockPos pos, int packetId, byte[] data = null);
        void SendEntityPacket(IServerPlayer player, long entityId, int packetId, byte[] data = null);
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : Common.INetworkChannel
    {
        bool Connected { get; }
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : Common.INetworkAPI
    {
        void SendBlockEntityPacket(MathTools.BlockPos pos, int packetId, byte[] data = null);
        void SendEntityPacket(long entityId, int packetId, byte[] data = null);
        void SendBlockEntityPacketWithOffset(int x, int y, int z, int idOffset, object packet);
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }
}
