using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The world's network synchronization: every remote call, remote request and [Sync] member
    /// goes through it. A server world sends to all its connections, a client world to its server.
    /// Objects holding an UnsynchronizableComponent are left out.
    /// Game objects are found by path; the server gives a network id to each object whose reliable
    /// members it sends, and the client learns the ids from those packets.
    /// </summary>
    [Component("Network/Synchronization", true)]
    [KeepInHeadlessMode(true)]
    public class SynchronizationComponent : Component
    {
        public class RPCInfo
        {
            public MethodInfo MethodInfo { get; set; }
            public ParameterInfo[] Parameters { get; set; }
            public RemoteAttribute RemoteAttribute { get; set; }
        }

        static readonly ConcurrentDictionary<(int, Type), RPCInfo> rpcs = new ConcurrentDictionary<(int, Type), RPCInfo>();
        static readonly ConcurrentDictionary<Type, (FieldOrPropertyInfo Member, SyncAttribute Attribute)[]> syncMembers = new ConcurrentDictionary<Type, (FieldOrPropertyInfo, SyncAttribute)[]>();

        readonly Dictionary<int, GameObject> objectsByNetworkId = new Dictionary<int, GameObject>();
        readonly Dictionary<GameObject, int> networkIds = new Dictionary<GameObject, int>();
        int nextNetworkId;

        readonly Dictionary<uint, RemoteRequestContext> requests = new Dictionary<uint, RemoteRequestContext>();
        uint nextRequestId;

        readonly List<(RPC Rpc, RemoteSource Source)> queuedRPCs = new List<(RPC, RemoteSource)>();
        readonly Dictionary<object, NetworkPacket> pendingPackets = new Dictionary<object, NetworkPacket>();

        readonly Dictionary<(Component, string), byte[]> sentValues = new Dictionary<(Component, string), byte[]>();
        readonly HashSet<(Component, string)> dirtyValues = new HashSet<(Component, string)>();
        readonly HashSet<Component> watchedComponents = new HashSet<Component>();
        bool synchronizationRequested;
        DateTime lastSynchronization;
        bool isSynchronizationPaused;
        ServerComponent server;
        ClientComponent client;
        CommanderComponent commander;

        /// <summary>
        /// Server data by ServerData.ID: kept on the server when a server command answers, and on
        /// the client when the answer arrives.
        /// </summary>
        public Dictionary<int, object> CachedServerData { get; } = new Dictionary<int, object>();

        /// <summary>
        /// The first frame the commander executed; a replay starts with it.
        /// </summary>
        public CommanderComponent.Frame InitFrame { get; private set; }

        public bool IsExecutingRPC { get; set; }

        /// <summary>
        /// When true, the RPCs of one update go out together in one packet per target.
        /// </summary>
        public bool SendRPCOncePerUpdate { get; set; }

        /// <summary>
        /// Changed [Sync] members are sent when synchronization is requested, and at this interval
        /// otherwise.
        /// </summary>
        public int SynchronizationIntervalMS { get; set; } = 100;

        public bool IsServer => World.IsServer == true;
        public bool IsClient => !IsServer;

        /// <summary>
        /// A client world whose state comes from a server, remote or embedded.
        /// </summary>
        public bool IsServerSlave => IsClient && (World.Client?.CurrentClientMode ?? ClientComponent.ClientMode.Offline) != ClientComponent.ClientMode.Offline;

        public bool IsConnected => IsServer ? World.Server?.IsConnected ?? false : World.Client?.ActiveConnectionCount > 0;

        /// <summary>
        /// The client world owns the command flow: its commands go into the commander's frames,
        /// and its server commands are asked of the server.
        /// </summary>
        public bool ControlsCommandFlow => IsClient;

        /// <summary>
        /// True while a client has paused the server; nothing is synchronized meanwhile.
        /// </summary>
        public bool IsSynchronizationPaused
        {
            get => isSynchronizationPaused;
            private set => NotifySet(ref isSynchronizationPaused, value);
        }

        #region Remote methods

        public RPCInfo GetRPC(int methodId, Type type)
        {
            return rpcs.GetOrAdd((methodId, type), key => FindRPC(key.Item1, key.Item2));
        }

        public ParameterInfo[] GetRPCMethodParameters(int methodId, Type type)
        {
            return GetRPC(methodId, type).Parameters;
        }

        public RemoteAttribute GetRPCAttribute(int methodId, Type type)
        {
            return GetRPC(methodId, type).RemoteAttribute;
        }

        /// <summary>
        /// The method whose name hashes to the id, the most derived first; among overloads the one
        /// marked [Remote].
        /// </summary>
        static RPCInfo FindRPC(int methodId, Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => HashSum.ComputeHash(m.Name).Value == methodId)
                    .OrderByDescending(m => m.IsDefined(typeof(RemoteAttribute), true))
                    .FirstOrDefault();
                if (method != null)
                {
                    return new RPCInfo { MethodInfo = method, Parameters = method.GetParameters(), RemoteAttribute = method.GetCustomAttribute<RemoteAttribute>(true) };
                }
            }
            throw new MissingMethodException($"{type} has no remote method with id {methodId}");
        }

        /// <summary>
        /// A call that arrived from the other side must be a [Remote] method that side may call.
        /// </summary>
        void CheckRemoteCaller(RPC rpc)
        {
            var rpcInfo = GetRPC(rpc.MethodId, rpc.ComponentType);
            if (rpcInfo.RemoteAttribute == null)
            {
                throw new RemoteAttributeMissingException(rpcInfo.MethodInfo.Name);
            }
            var caller = IsServer ? RemoteAttribute.Permission.Client : RemoteAttribute.Permission.Server;
            if (!rpcInfo.RemoteAttribute.Caller.HasFlag(caller))
            {
                throw new UnauthorizedRemoteCallerException($"Caller {caller} is not authorized for remote method {rpcInfo.MethodInfo.Name}", rpcInfo.MethodInfo.Name);
            }
        }

        public uint AddRequest(RemoteRequestContext request)
        {
            var id = ++nextRequestId;
            requests[id] = request;
            return id;
        }

        /// <summary>
        /// Runs a remote request of the other side and sends its response back to it.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public async Task SendRequest(RPC rpc, uint requestId, RemoteSource source = null)
        {
            RemoteRequestContext.Response response;
            try
            {
                CheckRemoteCaller(rpc);
                response = new RemoteRequestContext.Response(RemoteRequestContext.Response.ResponseCode.Success, await rpc.ExecuteAsync(), requestId);
            }
            catch (OperationCanceledException)
            {
                response = new RemoteRequestContext.Response(RemoteRequestContext.Response.ResponseCode.Cancelled, null, requestId);
            }
            catch (Exception e)
            {
                response = new RemoteRequestContext.Response(RemoteRequestContext.Response.ResponseCode.Failed, e.Message, requestId);
            }
            new RemoteCallContext(this, false, nameof(SendResponse)).InvokeFor(source?.Channel, response);
        }

        [Remote(RemoteAttribute.Permission.Any, RemoteAttribute.Permission.Any, true)]
        public void SendResponse(RemoteRequestContext.Response response)
        {
            if (requests.Remove(response.Id, out var request))
            {
                request.SetResponse(response);
            }
        }

        public void RequestServerCommand(RPC command)
        {
            new RemoteCallContext(this, true, nameof(ExecuteServerCommand)).Invoke(command);
        }

        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public void ExecuteServerCommand(RPC command, RemoteSource source = null)
        {
            CheckRemoteCaller(command);
            command.Execute(source?.Channel);
        }

        /// <summary>
        /// The server's answer to a server command: the data each ServerData argument stands for is
        /// cached, and the command joins the commander's next frame.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
        public void ServerCommandResponse(RPC command, object[] data)
        {
            var args = command.UnresolvedArguments;
            for (int i = 0; i < args.Count && i < data.Length; i++)
            {
                if (args[i] is ServerData serverData)
                {
                    CachedServerData[serverData.ID] = data[i];
                }
            }
            World.Commander.AddCommand(command);
        }

        /// <summary>
        /// Whether deterministic state (the commander's random) is used where it stays the same on
        /// every side: inside a command frame, or with no command flow at all.
        /// </summary>
        public bool EnsureDeterministic()
        {
            return World.Commander == null || !World.Commander.Enabled || World.Commander.IsExecutingFrame;
        }

        #endregion

        #region Game objects

        public GameObject GetGameObjectByNetworkId(int id)
        {
            return objectsByNetworkId.TryGetValue(id, out var gameObject) ? gameObject : null;
        }

        public int GetGameObjectNetworkId(GameObject gameObject)
        {
            return gameObject != null && networkIds.TryGetValue(gameObject, out var id) ? id : -1;
        }

        void SetNetworkId(GameObject gameObject, int id)
        {
            networkIds[gameObject] = id;
            objectsByNetworkId[id] = gameObject;
        }

        #endregion

        #region Packets

        public NetworkPacket GetRPCNetworkPacket(RPC rpc, IChannel channel)
        {
            return SendRPCOncePerUpdate ? GetPendingPacket(Target(rpc, channel)) : NetworkPacket.CreatePacket(World, NetworkPacketType.RPC);
        }

        /// <summary>
        /// Queued calls leave at the next update, to the source's channel or else to the other side.
        /// </summary>
        public void QueueRPC(RPC rpc, RemoteSource source)
        {
            queuedRPCs.Add((rpc, source));
        }

        static object Target(RPC rpc, IChannel channel)
        {
            return (object)channel ?? (rpc.Reliable ? TransportProtocol.Reliable : TransportProtocol.Unreliable);
        }

        NetworkPacket GetPendingPacket(object target)
        {
            if (!pendingPackets.TryGetValue(target, out var packet))
            {
                pendingPackets[target] = packet = NetworkPacket.CreatePacket(World, NetworkPacketType.RPC);
            }
            return packet;
        }

        /// <summary>
        /// Without a channel the packet goes to the other side reliably.
        /// </summary>
        public void SendPacket(NetworkPacket packet, IChannel channel)
        {
            if (channel == null)
            {
                SendPacket(packet, TransportProtocol.Reliable);
            }
            else
            {
                channel.Send(packet.BitStream.Pack());
            }
        }

        public void SendPacket(NetworkPacket packet, TransportProtocol transportProtocol)
        {
            var data = packet.BitStream.Pack();
            if (IsServer)
            {
                foreach (var connection in World.Server?.Connections.ToArray() ?? new Connection[0])
                {
                    if (connection.IsConnected)
                    {
                        World.Server.Send(data, transportProtocol, connection);
                    }
                }
            }
            else if (World.Client?.ActiveConnectionCount > 0)
            {
                World.Client.Send(data, transportProtocol);
            }
        }

        void SendPacket(NetworkPacket packet, object target)
        {
            if (target is IChannel channel)
            {
                SendPacket(packet, channel);
            }
            else
            {
                SendPacket(packet, (TransportProtocol)target);
            }
        }

        void FlushRPCs()
        {
            var queued = queuedRPCs.ToArray();
            queuedRPCs.Clear();
            foreach (var (rpc, source) in queued)
            {
                GetPendingPacket(Target(rpc, source?.Channel)).BitStream.Write(rpc);
            }
            var packets = pendingPackets.ToArray();
            pendingPackets.Clear();
            foreach (var pair in packets)
            {
                if (!pair.Value.IsEmpty)
                {
                    SendPacket(pair.Value, pair.Key);
                }
            }
        }

        void OnDataReceived(object sender, Connection.DataReceivedEventArgs e)
        {
            var stream = new BitStream(e.Data, World.SceneSerializersSettings);
            var packet = NetworkPacket.CreatePacket(stream);
            if (packet.PacketType == NetworkPacketType.Synchronization)
            {
                ReadSynchronization(stream);
                return;
            }
            // The last byte may hold up to 7 padding bits; any call is longer than that.
            while (stream.Length - stream.Position >= 8)
            {
                var rpc = stream.Read<RPC>();
                CheckRemoteCaller(rpc);
                rpc.Execute(e.Channel);
            }
        }

        #endregion

        #region [Sync] members

        public void RequestSynchronization()
        {
            synchronizationRequested = true;
        }

        /// <summary>
        /// Marks a member as changed (or not) for members whose dirty mode is Manual or NotifySet.
        /// </summary>
        public void SetComponentPropertyDirtyValue(Component component, string name, bool dirty)
        {
            if (dirty)
            {
                dirtyValues.Add((component, name));
            }
            else
            {
                dirtyValues.Remove((component, name));
            }
        }

        static (FieldOrPropertyInfo Member, SyncAttribute Attribute)[] GetSyncMembers(Type type)
        {
            return syncMembers.GetOrAdd(type, t => t.GetFieldsOrProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (m, m.GetCustomAttribute<SyncAttribute>()))
                .Where(x => x.Item2 != null)
                .OrderBy(x => x.m.Name, StringComparer.Ordinal)
                .ToArray());
        }

        /// <summary>
        /// Sends the members this side owns that changed since they were last sent: the server
        /// sends the others, a client those marked ClientOwner. Reliable members go in one packet
        /// over the reliable transport, the rest in another.
        /// </summary>
        void Synchronize()
        {
            if (!IsConnected || IsSynchronizationPaused)
            {
                return;
            }
            var packets = new Dictionary<bool, NetworkPacket>();
            foreach (var component in World.Root.AllComponents.ToArray())
            {
                if (component.GameObject.GetComponent<UnsynchronizableComponent>() != null)
                {
                    continue;
                }
                var members = GetSyncMembers(component.GetType());
                for (int i = 0; i < members.Length; i++)
                {
                    var (member, attribute) = members[i];
                    if (attribute.ClientOwner == IsServer)
                    {
                        continue;
                    }
                    var value = member.GetValue(component);
                    if (!IsDirty(component, member.Name, attribute, value))
                    {
                        continue;
                    }
                    if (!packets.TryGetValue(attribute.Reliable, out var packet))
                    {
                        packets[attribute.Reliable] = packet = NetworkPacket.CreatePacket(World, NetworkPacketType.Synchronization);
                    }
                    var gameObject = component.GameObject;
                    if (IsServer && attribute.Reliable && GetGameObjectNetworkId(gameObject) == -1)
                    {
                        SetNetworkId(gameObject, nextNetworkId++);
                    }
                    var stream = packet.BitStream;
                    stream.WriteBool(true);
                    stream.WriteInt(GetGameObjectNetworkId(gameObject));
                    stream.Write(gameObject.Path, typeof(string));
                    stream.Write(component.GetType(), typeof(Type));
                    stream.WriteInt(gameObject.GetComponentInstanceIndex(component));
                    stream.WriteInt(i);
                    stream.Write(value, typeof(object), attribute.Bits);
                }
            }
            foreach (var pair in packets)
            {
                pair.Value.BitStream.WriteBool(false);
                SendPacket(pair.Value, pair.Key ? TransportProtocol.Reliable : TransportProtocol.Unreliable);
            }
        }

        /// <summary>
        /// StreamCompare members are dirty when their serialized value differs from the one last
        /// sent; Manual and NotifySet members when marked so. Every member is sent once at first.
        /// </summary>
        bool IsDirty(Component component, string name, SyncAttribute attribute, object value)
        {
            var key = (component, name);
            byte[] bytes = null;
            if (attribute.UseStreamCompare)
            {
                var stream = new BitStream(World.SceneSerializersSettings, BitStream.AccessMode.Write);
                stream.Write(value, typeof(object), attribute.Bits);
                bytes = stream.Pack().ToArray();
                if (sentValues.TryGetValue(key, out var sent) && sent != null && sent.AsSpan().SequenceEqual(bytes))
                {
                    return false;
                }
            }
            else
            {
                if (attribute.DirtyMode == SyncAttribute.DirtyAttributeMode.NotifySet && watchedComponents.Add(component))
                {
                    component.PropertyChanged += (sender, propertyName) => dirtyValues.Add((sender, propertyName));
                }
                if (!dirtyValues.Remove(key) && sentValues.ContainsKey(key))
                {
                    return false;
                }
            }
            sentValues[key] = bytes;
            return true;
        }

        void ReadSynchronization(BitStream stream)
        {
            while (stream.ReadBool())
            {
                var id = stream.ReadInt();
                var path = stream.Read<string>();
                var type = stream.Read<Type>();
                var index = stream.ReadInt();
                var memberIndex = stream.ReadInt();
                var (member, attribute) = GetSyncMembers(type)[memberIndex];
                var value = stream.Read(typeof(object), attribute.Bits);

                var gameObject = GetGameObjectByNetworkId(id) ?? new BitStream.UnresolvedGameObject(World, path).Resolve() as GameObject;
                // A user object that a manager made on the server is made here by the same manager.
                if (gameObject == null && IsServerSlave && !attribute.ClientOwner &&
                    World.Root.AllComponents.OfType<ManagerBase>().ToArray().Any(m => m.CreateSyncedUserObject(path) != null))
                {
                    gameObject = new BitStream.UnresolvedGameObject(World, path).Resolve() as GameObject;
                }
                // Only the owning side's values are taken; a member whose object or component is
                // not here is skipped.
                if (gameObject == null || attribute.ClientOwner != IsServer)
                {
                    continue;
                }
                if (id != -1)
                {
                    SetNetworkId(gameObject, id);
                }
                var component = gameObject.GetComponentInstanceAt(type, index);
                if (component != null)
                {
                    member.SetValue(component, value);
                }
            }
        }

        #endregion

        public override void OnStart()
        {
            base.OnStart();
            server = World.Server;
            client = World.Client;
            commander = World.Commander;
            if (server != null)
            {
                server.DataReceived += OnDataReceived;
                server.ConnectionOpened += Server_ConnectionOpened;
                server.PausingServer += Server_PausingServer;
                server.ResumingServer += Server_ResumingServer;
            }
            if (client != null)
            {
                client.DataReceived += OnDataReceived;
                client.LinkReady += Client_LinkReady;
            }
            if (commander != null)
            {
                commander.FrameExecuted += Commander_FrameExecuted;
            }
        }

        public override void OnStop()
        {
            if (server != null)
            {
                server.DataReceived -= OnDataReceived;
                server.ConnectionOpened -= Server_ConnectionOpened;
                server.PausingServer -= Server_PausingServer;
                server.ResumingServer -= Server_ResumingServer;
            }
            if (client != null)
            {
                client.DataReceived -= OnDataReceived;
                client.LinkReady -= Client_LinkReady;
            }
            if (commander != null)
            {
                commander.FrameExecuted -= Commander_FrameExecuted;
            }
            server = null;
            client = null;
            commander = null;
            base.OnStop();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            FlushRPCs();
            if (synchronizationRequested || (DateTime.UtcNow - lastSynchronization).TotalMilliseconds >= SynchronizationIntervalMS)
            {
                synchronizationRequested = false;
                lastSynchronization = DateTime.UtcNow;
                Synchronize();
            }
        }

        /// <summary>
        /// A new client has none of the state: everything is sent again.
        /// </summary>
        void Server_ConnectionOpened(object sender, Connection connection)
        {
            sentValues.Clear();
            RequestSynchronization();
        }

        /// <summary>
        /// The client takes game data only once its link is ready, so what the server sent on the
        /// connection's opening is asked for again.
        /// </summary>
        void Client_LinkReady(object sender, ClientLink link)
        {
            new RemoteCallContext(this, true, nameof(ResendState)).Invoke();
        }

        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public void ResendState()
        {
            Server_ConnectionOpened(this, null);
        }

        void Server_PausingServer(object sender, Connection connection)
        {
            IsSynchronizationPaused = true;
        }

        void Server_ResumingServer(object sender, Connection connection)
        {
            IsSynchronizationPaused = false;
        }

        void Commander_FrameExecuted(object sender, CommanderComponent.Frame frame)
        {
            if (InitFrame == null)
            {
                InitFrame = frame;
            }
            if (ControlsCommandFlow && IsConnected)
            {
                new RemoteCallContext(this, true, nameof(RunCommandFrame)).Invoke(frame);
            }
        }

        /// <summary>
        /// A frame the client ran runs on the server at the same frame id: the server's commander
        /// counts no frames of its own and catches up to each frame that arrives.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public void RunCommandFrame(CommanderComponent.Frame frame)
        {
            World.Commander.AddFrame(frame);
            World.Commander.Seek(frame.FrameId);
        }
    }
}
