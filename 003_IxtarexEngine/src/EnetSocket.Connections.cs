/*
 * Wraps a native networking host so managed code can run it as a server or as a client, and turns
 * the native callbacks into .NET events. The constructor registers the instance in a static id map
 * and gives native code that id plus three static callbacks. When native code calls back, the
 * static methods look the socket up by id and forward to the instance handlers. Those handlers
 * update State and raise Connected, Disconnected or PacketReceived. Received bytes land in a
 * reused per-peer, per-channel buffer, and the async helpers wait on the same events to report
 * when a connect or close finishes.
 */
using System;
using System.Collections.Generic;
using MonoTouch;
using Ixtarex.Util;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;


namespace Ixtarex.Engine
{
public partial class EnetSocket 
{
    /// <summary>
    /// Ids only grow; an id freed by UnassignInstanceId is never handed out again.
    /// </summary>
    private static int nextInstanceId = 0;
    /// <summary>
    /// Maps the id given to native code back to its socket, because the static callbacks receive
    /// only that id. An entry lives from the constructor until the Disposing handler removes it.
    /// </summary>
    private static Dictionary<int, EnetSocket> instancesIdMap = new Dictionary<int, EnetSocket>();
    /// <summary>
    /// Receive buffers keyed by peer and channel and shared by every instance; see GetPacketBuffer.
    /// </summary>
    private static Dictionary<long, byte[]> packetBuffers = new Dictionary<long, byte[]>();

    /// <summary>
    /// Held in static fields so the delegates passed to native code stay reachable for the life of
    /// the process and are not collected while native code may still call them.
    /// </summary>
    private static OnConnectionFunction OnConnectedDelegate = OnConnected;
    private static OnConnectionFunction OnDisconnectedDelegate = OnDisconnected;
    private static OnPacketReceivedFunction OnPacketReceivedDelegate = OnPacketReceived;

    public enum StateType
    {
        NotStarted,

        Server,

        ClientConnecting,

        ClientConnected,
    }
    public StateType State { get; private set; }
    public bool IsClient
    {
        get
        {
            return State == StateType.ClientConnecting || 
                State == StateType.ClientConnected;
        }
    }
    public bool IsServer { get { return State == StateType.Server; } }
    public bool IsConnected
    {
        get
        {
            // A server counts as connected only while at least one peer is attached; a client
            // counts only after OnConnected has moved it past ClientConnecting.
            return (State == StateType.Server && ConnectedPeers != 0) || 
                State == StateType.ClientConnected;
        }
    }


    public EnetSocket()
    {
        // The id is registered before the native object exists, so a callback that arrives during
        // construction already finds this instance in the map.
        instanceId = AssignInstanceId(this);
        ConstructNative(instanceId, OnConnectedDelegate,
            OnDisconnectedDelegate, OnPacketReceivedDelegate);
        // Dispose2 raises Disposing before it closes the native handle, so the cleanup below still
        // has a valid handle.
        Disposing += EnetSocket_Disposing;
    }


    public delegate void DataReceivedFunction(object sender, int peerId, UInt32 channelId, ArraySegment<Byte> data, int roundTripTime);
    public event EventHandler<int> Connected;
    public event EventHandler<int> Disconnected;
    public event DataReceivedFunction PacketReceived;
    public event Action SocketDisposing;


    private void EnetSocket_Disposing()
    {
        if (SocketDisposing != null)
            SocketDisposing();

        // Does Disconnect and Shutdown
        Close();
        // Must run here, inside Disposing, because CloseHandle zeroes the handle right after and
        // Shutdown would then throw ObjectDisposedException.
        Shutdown();
        UnassignInstanceId(instanceId);
    }


    public async Task<bool> CloseAsync(CancellationToken ct)
    {
        Disconnect();
        // While still connected, it waits for the first Disconnected event from any peer.
        // Cancellation cancels the task, so the await throws rather than returning false.
        if (IsConnected)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (ct.Register(() => tcs.TrySetCanceled()))
            {
                EventHandler<int> disconnected = (x, y) => tcs.TrySetResult(true);
                Disconnected += disconnected;
                try
                {
                    await tcs.Task;
                }
                finally
                {
                    Disconnected -= disconnected;
                }
                // Only reached when the event fired, so this is always true.
                return tcs.Task.Result;
            }
        }
        else
        {
            // With nothing to wait for, the host is shut down at once.
            Shutdown();
            return true;
        }
    }

    public void Close()
    {
        Disconnect();
    }


    public bool StartServer(uint connections, int listenPort, 
        uint channelLimit)
    {
        bool success = StartServer_private(connections, listenPort, channelLimit);
        if (success)
            State = StateType.Server;
        return success;
    }

    public async Task<bool> StartClientAsync(string ip, int port, 
        uint channelCount, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>();

        // IsConnected is read inside the handler, so the result is true only when OnConnected has
        // already moved a client to ClientConnected.
        EventHandler<int> handler = (object sender, int peerId) =>
        {
            // A connect that lands after cancellation is dropped.
            tcs.TrySetResult(IsConnected);
        };

        // Cancellation completes the task with false instead of cancelling it, so the await below
        // does not throw.
        using (ct.Register(() => tcs.TrySetResult(false)))
        {
            try
            {
                // Subscribed before StartClient so that a Connected raised during the start call
                // is not missed.
                Connected += handler;
                if (!StartClient(ip, port, channelCount))
                {
                    Connected -= handler;
                    return false;
                }
                await tcs.Task;
            }
            finally { Connected -= handler; }
        }
        // Cancellation wins even when a connect completed first.
        if (ct.IsCancellationRequested)
            return false;
        return tcs.Task.Result;
    }

    public bool StartClient(string ip, int port, 
        UInt32 channelCount)
    {
        bool success = StartClient_private(ip, port, channelCount);
        if (success)
            State = StateType.ClientConnecting;
        return success;
    }

    private void OnConnected(int peerId)
    {
        // Default values do not work on network so we set it high.
        SetTimeoutMinimum(peerId, (int)new AsyncTimeout(-1));
        SetTimeoutMaximum(peerId, (int)new AsyncTimeout(-1));
        SetTimeoutLimit(peerId, (int)new AsyncTimeout(-1));
        // State changes before Connected is raised, so handlers, and StartClientAsync through
        // IsConnected, already see a connected client.
        if (State == StateType.ClientConnecting)
            State = StateType.ClientConnected;
        if (Connected != null)
            Connected(this, peerId);
    }

    private void OnDisconnected(int peerId)
    {
        // Only client states fall back, to NotStarted once no peer is left (a client joins each
        // server on a peer of its own). A server stays in Server after any peer leaves.
        if (State == StateType.ClientConnecting)
        {
            State = ConnectedPeers == 0 ? StateType.NotStarted : StateType.ClientConnected;
        }
        else if (State == StateType.ClientConnected)
        {
            State = ConnectedPeers == 0 ? StateType.NotStarted : StateType.ClientConnected;
        }
        // The host is shut down as soon as the last peer leaves, for a client only, and
        // before Disconnected is raised.
        if (ConnectedPeers == 0 && State != StateType.Server)
        {
            Shutdown();
        }
        if (Disconnected != null)
            Disconnected(this, peerId);
    }

    private void OnPacketReceived(int peerId, UInt32 channelId,
        ArraySegment<Byte> data, int roundTripTime)
    {

        // data points into a shared buffer that the next packet on the same peer and channel
        // overwrites, so handlers must copy any bytes they keep.
        if (PacketReceived != null)
            PacketReceived(this, peerId, channelId, data, roundTripTime);
    }

    public bool SendPacket(ArraySegment<Byte> segment, int peerId, UInt32 channelId, PacketType type)
    {
        unsafe
        {
            // Pins the array for the native call and offsets the pointer to the segment start;
            // with Offset 4 and Count 10, bytes 4 to 13 are sent.
            fixed (Byte* ptr = segment.Array)
            {
                var dataPtr = (IntPtr)(ptr + segment.Offset);
                var dataLength = segment.Count;
                // Serializes native sends on this socket across threads.
                lock (this)
                {
                    return SendPacket(dataPtr, dataLength, peerId, channelId, type);
                }
            }
        }
    }

    public bool SendPacket(List<ArraySegment<Byte>> segments, int peerId, UInt32 channelId, PacketType type)
    {
        // Gathers the segments into one contiguous array so they go out as a single packet. For
        // example, segments of 3 and 5 bytes fill an 8-byte array, and the second segment starts
        // at offset 3.
        var data = new Byte[segments.AggregateCount()];
        int offset = 0;
        foreach (var segment in segments)
        {
            ((ICollection<Byte>)segment).CopyTo(data, offset);
            offset += segment.Count;
        }
        unsafe
        {
            fixed (Byte* ptr = data)
            {
                var dataPtr = (IntPtr)ptr;
                var dataLength = data.Length;
                lock (this)
                {
                    return SendPacket(dataPtr, dataLength, peerId, channelId, type);
                }
            }
        }
    }

    private static int AssignInstanceId(EnetSocket networkComponent)
    {
        int id = nextInstanceId;
        instancesIdMap[id] = networkComponent;
        ++nextInstanceId;
        return id;
    }

    private static void UnassignInstanceId(int instanceId)
    {
        instancesIdMap.Remove(instanceId);
    }

    /// <summary>
    /// Native code can only call these statics, marked for ahead-of-time platforms. Each finds the
    /// socket by instance id, and an id missing from the map throws KeyNotFoundException.
    /// </summary>
    [MonoPInvokeCallback(typeof(OnConnectionFunction))]
    private static void OnConnected(int instance, int peerId)
    {
        instancesIdMap[instance].OnConnected(peerId);
    }

    [MonoPInvokeCallback(typeof(OnConnectionFunction))]
    private static void OnDisconnected(int instance, int peerId)
    {
        instancesIdMap[instance].OnDisconnected(peerId);
    }

    [MonoPInvokeCallback(typeof(OnPacketReceivedFunction))]
    private static void OnPacketReceived(int instance, int peerId,
        UInt32 channelId, IntPtr data, int dataLength, int roundTripTime)
    {

        var buffer = GetPacketBuffer(peerId, channelId, dataLength);
        // Copies the native bytes into managed memory before the handler runs, so the handler
        // never touches the native pointer.
        Marshal.Copy(data, buffer.Array, 0, dataLength);
        instancesIdMap[instance].OnPacketReceived(peerId, channelId, buffer, roundTripTime);
    }

    private static ArraySegment<Byte> GetPacketBuffer(
        int peerId, UInt32 channelId, int dataLength)
    {
        // Combine 32-bit to make 64-bit key.
        // Higher 32-bits = peerId & the lower 32-bits = channelId.
        var key = ((long)peerId << 32) | channelId;
        byte[] buf;

        // With peerId 3 and channelId 1 the key is 0x0000000300000001. A buffer is replaced only
        // when it is too small, so a 100-byte packet followed by a 40-byte one reuses the same
        // array with Count 40.
        if (!packetBuffers.TryGetValue(key, out buf) || buf.Length < dataLength)
        {
            buf = new byte[dataLength];
            packetBuffers[key] = buf;
        }

        return new ArraySegment<byte>(buf, 0, dataLength);
    }
}
}
