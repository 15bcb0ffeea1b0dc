// Stand-in for the host game's engine: network channels carried in process, each message serialized with protobuf-net.
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameApi.Host
{
    public class NetworkChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        private readonly NetworkApi network;
        private readonly Dictionary<Type, Action<IServerPlayer, byte[]>> handlers = new();
        private readonly HashSet<Type> messageTypes = new();

        public string ChannelName { get; }
        public bool Connected => network.Peer?.GetChannel(ChannelName) != null;

        public NetworkChannel(NetworkApi network, string name)
        {
            this.network = network;
            ChannelName = name;
        }

        private NetworkChannel Register<T>() { messageTypes.Add(typeof(T)); return this; }
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => Register<T>();
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => Register<T>();
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => Register<T>();

        private NetworkChannel Handle<T>(Action<IServerPlayer, T> handler)
        {
            handlers[typeof(T)] = (player, bytes) => handler(player, Serializer.Deserialize<T>(new MemoryStream(bytes)));
            return this;
        }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) => Handle<T>((player, packet) => handler(player, packet));
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) => Handle<T>((player, packet) => handler(packet));

        /// <summary>Serializes the message and hands it to the same channel on the other side.</summary>
        private void Deliver<T>(T message, IServerPlayer fromPlayer)
        {
            if (!messageTypes.Contains(typeof(T))) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {ChannelName}");
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            NetworkChannel peer = network.Peer?.GetChannel(ChannelName) ?? throw new InvalidOperationException($"Channel {ChannelName} is not registered on the other side");
            // The handler runs at once, inside the send call. In the game the message travels over
            // the connection and is handled later.
            if (peer.handlers.TryGetValue(typeof(T), out var handler)) handler(fromPlayer, stream.ToArray());
        }

        /// <summary>
        /// The player list is ignored: every message reaches the single client channel, with a null
        /// sender. The game's server channel sends only to the listed players.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players) => Deliver(message, null);
        /// <summary>
        /// exceptPlayers is ignored, so excluded players still receive the message, unlike in the
        /// game.
        /// </summary>
        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers) => Deliver(message, null);
        public void SendPacket<T>(T message) => Deliver(message, network.Api.Host.Player);
    }

    public class NetworkApi : IServerNetworkAPI, IClientNetworkAPI
    {
        private readonly Dictionary<string, NetworkChannel> channels = new();
        public CoreApi Api { get; }

        public NetworkApi(CoreApi api) { Api = api; }

        /// <summary>The other side's network in this process.</summary>
        public NetworkApi Peer => (Api.Side == EnumAppSide.Server ? (CoreApi)Api.Host.Client : Api.Host.Server)?.Network;

        public NetworkChannel RegisterChannel(string channelName) => channels[channelName] = new NetworkChannel(this, channelName);
        public NetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);

        /// <summary>Client: the server's block entity at pos receives the packet from the player.</summary>
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) =>
            Api.Host.Server.World.BlockAccessor.GetBlockEntity(pos)?.OnReceivedClientPacket(Api.Host.Player, packetId, data);

        /// <summary>Client: an inventory packet for the block entity's inventory, at the given packet id offset.</summary>
        public void SendBlockEntityPacketWithOffset(int x, int y, int z, int idOffset, object packet) =>
            SendBlockEntityPacket(new BlockPos(x, y, z), idOffset, packet as byte[]);

        /// <summary>Client: the server's copy of the entity receives the packet from the player.</summary>
        public void SendEntityPacket(long entityId, int packetId, byte[] data = null)
        {
            if (!Api.Host.Server.World.LoadedEntities.TryGetValue(entityId, out var entity)) return;
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in entity.SidedBehaviors.ToArray()) behavior.OnReceivedClientPacket(Api.Host.Player, packetId, data, ref handling);
        }

        /// <summary>Server: the player's client copy of the entity receives the packet.</summary>
        public void SendEntityPacket(IServerPlayer player, long entityId, int packetId, byte[] data = null)
        {
            var world = Api.Host.Client?.World;
            if (world == null || !(world.LoadedEntities.TryGetValue(entityId, out var entity) || Api.Host.Server.World.LoadedEntities.TryGetValue(entityId, out entity))) return;
            var handling = EnumHandling.PassThrough;
            foreach (var behavior in entity.SidedBehaviors.ToArray()) behavior.OnReceivedServerPacket(packetId, data, ref handling);
        }

        /// <summary>Server: the client's block entity at pos receives the packet.</summary>
        public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) =>
            Api.Host.Client?.World.BlockAccessor.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data);
    }
}
