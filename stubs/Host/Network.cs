/*
 * Stand-in for the game's network API (Vintagestory.API.Common/.Server/.Client): named channels
 * whose message types are registered in order on both sides. Here server and client live in one
 * process: a packet is serialized with protobuf-net, carried to the other side, read back as the
 * type registered there under the same index and handed to that side's handler at once. The
 * game's own client packet for a click on an inventory slot is carried too.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public partial interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public partial interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }
}

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public partial interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
        /// <summary>Sends raw data to the block entity at pos on every client.</summary>
        void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
    }

    public partial interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public partial interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
        /// <summary>Sends one of the game's own client packets (here the inventory click) to the server.</summary>
        void SendPacketClient(object packetClient);
    }

    public partial interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }
}

namespace Vintagestory.StandIn
{
    /// <summary>One side's channel: its message types by index and a handler per type.</summary>
    public abstract class HostChannel
    {
        public string ChannelName { get; }
        protected readonly List<Type> types = new();
        protected readonly Dictionary<Type, Delegate> handlers = new();

        protected HostChannel(string name) { ChannelName = name; }

        protected void AddType(Type t) { if (!types.Contains(t)) types.Add(t); }

        /// <summary>The registered index of the message's type and its protobuf bytes.</summary>
        protected (int, byte[]) Pack<T>(T message)
        {
            int index = types.IndexOf(typeof(T));
            if (index < 0) throw new InvalidOperationException($"Message type {typeof(T).Name} is not registered on channel {ChannelName}");
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, message);
            return (index, ms.ToArray());
        }

        /// <summary>Reads the bytes as this side's type under that index; null when the type has no handler here.</summary>
        protected (Delegate, object) Unpack(int index, byte[] data)
        {
            if (index >= types.Count) throw new InvalidOperationException($"Channel {ChannelName} has no message type #{index}");
            var type = types[index];
            if (!handlers.TryGetValue(type, out var handler)) return (null, null);
            using var ms = new MemoryStream(data);
            return (handler, ProtoBuf.Serializer.Deserialize(type, ms));
        }

        /// <summary>Calls the handler; its own exception comes out as thrown, not wrapped.</summary>
        protected static void Invoke(Delegate handler, params object[] args)
        {
            try { handler.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    /// <summary>The server's network: its channels, and the clients connected to it.</summary>
    public class ServerNetwork : IServerNetworkAPI
    {
        readonly ServerApi api;
        readonly Dictionary<string, ServerChannel> channels = new();
        public readonly List<ClientNetwork> Clients = new();

        public ServerNetwork(ServerApi api) { this.api = api; }

        public IServerNetworkChannel RegisterChannel(string channelName)
        {
            if (!channels.TryGetValue(channelName, out var ch)) channels[channelName] = ch = new ServerChannel(this, channelName);
            return ch;
        }

        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);

        public IServerNetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);

        public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
            => api.HostWorld.Log.Add($"blockentity packet {packetId} ({data?.Length ?? 0} bytes) to all at {pos}");

        /// <summary>A client's packet arrives: the server channel of that name handles it as from the client's player.</summary>
        internal void Receive(ClientNetwork from, string channelName, int index, byte[] data)
        {
            if (!channels.TryGetValue(channelName, out var ch)) return;
            ch.Receive(from.Player, index, data);
        }

        /// <summary>
        /// A client's click on an inventory slot: the player's open inventory of that id applies it
        /// with the player's mouse slot, under its own rules. The player's inventory list is shared
        /// with the client here, so an inventory only the client opened is not found.
        /// </summary>
        internal void Receive(ClientNetwork from, object packet)
        {
            if (packet is not ActivateSlotPacket p) return;
            var player = from.Player;
            if (player.InventoryManager.GetInventory(p.InventoryId) is not InventoryBase inv || inv.Api?.Side == EnumAppSide.Client) return;
            var op = new ItemStackMoveOperation(api.World, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge) { ActingPlayer = player };
            inv.ActivateSlot(p.SlotId, player.InventoryManager.MouseItemSlot, ref op);
        }
    }

    /// <summary>The game's client packet for a click on an inventory slot.</summary>
    public class ActivateSlotPacket
    {
        public string InventoryId;
        public int SlotId;
    }

    public class ServerChannel : HostChannel, IServerNetworkChannel
    {
        readonly ServerNetwork network;

        public ServerChannel(ServerNetwork network, string name) : base(name) { this.network = network; }

        public IServerNetworkChannel RegisterMessageType<T>() { AddType(typeof(T)); return this; }

        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[typeof(T)] = handler;
            return this;
        }

        /// <summary>Carries the packet to the client of each named player, or of every player when none is named.</summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            var (index, data) = Pack(message);
            foreach (var client in network.Clients.ToList())
                if (players == null || players.Length == 0 || players.Any(p => p?.PlayerUID == client.Player.PlayerUID))
                    client.Receive(ChannelName, index, data);
        }

        internal void Receive(IServerPlayer from, int index, byte[] data)
        {
            var (handler, message) = Unpack(index, data);
            if (handler != null) Invoke(handler, from, message);
        }
    }

    /// <summary>A client's network, connected to the server's as one player.</summary>
    public class ClientNetwork : IClientNetworkAPI
    {
        readonly ServerNetwork server;
        readonly Dictionary<string, ClientChannel> channels = new();
        public readonly IServerPlayer Player;

        /// <summary>Connects to the server's network as the player.</summary>
        public ClientNetwork(ServerNetwork server, IServerPlayer player)
        {
            this.server = server;
            Player = player;
            server.Clients.Add(this);
        }

        public IClientNetworkChannel RegisterChannel(string channelName)
        {
            if (!channels.TryGetValue(channelName, out var ch)) channels[channelName] = ch = new ClientChannel(this, channelName);
            return ch;
        }

        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);

        public IClientNetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);

        internal void Send(string channelName, int index, byte[] data) => server.Receive(this, channelName, index, data);

        public void SendPacketClient(object packetClient) => server.Receive(this, packetClient);

        internal void Receive(string channelName, int index, byte[] data)
        {
            if (channels.TryGetValue(channelName, out var ch)) ch.Receive(index, data);
        }
    }

    public class ClientChannel : HostChannel, IClientNetworkChannel
    {
        readonly ClientNetwork network;

        public ClientChannel(ClientNetwork network, string name) : base(name) { this.network = network; }

        public IClientNetworkChannel RegisterMessageType<T>() { AddType(typeof(T)); return this; }

        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = handler;
            return this;
        }

        public void SendPacket<T>(T message)
        {
            var (index, data) = Pack(message);
            network.Send(ChannelName, index, data);
        }

        internal void Receive(int index, byte[] data)
        {
            var (handler, message) = Unpack(index, data);
            if (handler != null) Invoke(handler, message);
        }
    }
}
