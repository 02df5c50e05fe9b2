/*
 * Presents one peer and channel of a shared EnetSocket as an ISocket. Each instance subscribes to
 * the shared socket's packet, disconnect and disposing events. An instance created without a peer
 * id counts as not connected until it receives its own identification message: a fixed magic
 * prefix followed by the socket id bytes. It then adopts the sender's peer id and raises
 * Connected. After that, packets from that peer on its channel are passed on as DataReceived.
 * Close detaches the handlers and disconnects the peer, and CloseAsync also closes the shared
 * socket once no peers remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class UdpSocket : ISocket
    {
        /// <summary>
        /// The four bytes of this constant as BitConverter lays them out on this machine.
        /// </summary>
        private static byte[] MagicNumber = BitConverter.GetBytes(0xCAFEEFAC);
        /// <summary>
        /// The 4 magic bytes followed by the 16 bytes of SocketId, 20 bytes in all, built once in
        /// the constructor.
        /// </summary>
        private byte[] IdentificationMessage;

        public event ItemEventHandler<ArraySegment<byte>> DataReceived;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler DisconnectionDetected;

        /// <summary>
        /// Reliable only when PacketType is Reliable; every other packet type maps to Unreliable.
        /// </summary>
        public TransportProtocol TransportProtocol => PacketType == EnetSocket.PacketType.Reliable? TransportProtocol.Reliable : TransportProtocol.Unreliable;
        public uint EnetChannelId { get; private set; }
        protected EnetSocket.PacketType PacketType;
        protected EnetSocket Socket { get; private set; }
        public const int InvalidPeerId = -1;
        public int Port => Socket?.Port ?? 0;
        /// <summary>
        /// The timeout is ignored, and the result is simply the current connection status.
        /// </summary>
        public bool PollWrite(int microseconds)
        {
            return IsConnected;
        }
        /// <summary>
        /// False while no peer is assigned or once Socket is cleared; otherwise it defers to the
        /// shared socket.
        /// </summary>
        public bool IsConnected => EnetPeerId == InvalidPeerId ? false : Socket?.IsConnected ?? false;
        public int EnetPeerId { get; private set; } = InvalidPeerId;
        public int RoundTripTime { get; private set; }
        public Guid SocketId = Guid.Empty;
        /// <summary>
        /// The default peerId leaves the instance waiting for an identification message before it
        /// counts as connected.
        /// </summary>
        public UdpSocket(EnetSocket socket, TransportProtocol type, UInt32 channelId, int peerId = InvalidPeerId, Guid socketId = default(Guid))
        {
            SocketId = socketId;
            IdentificationMessage = MagicNumber.Concat(SocketId.ToByteArray()).ToArray();
            Socket = socket;
            Socket.SocketDisposing += Socket_SocketDisposing;
            // Maps the transport type to the ENet packet type used for every Send.
            PacketType = type == TransportProtocol.Reliable ? EnetSocket.PacketType.Reliable : EnetSocket.PacketType.Unreliable;
            EnetPeerId = peerId;
            EnetChannelId = channelId;
            Socket.PacketReceived += PacketReceived;
            Socket.Disconnected += Socket_Disconnected;
        }

        private void Socket_SocketDisposing()
        {
            Close();
        }

        /// <summary>
        /// Detaches this instance from the shared socket even when it was never closed explicitly.
        /// </summary>
        ~UdpSocket()
        {
            Close();
        }

        public void Update()
        {
        
        }

        public async System.Threading.Tasks.Task CloseAsync(System.Threading.CancellationToken ct)
        {
            // Close clears Socket, so the shared socket is kept here for the check below.
            var socket = Socket;
            if(EnetPeerId != InvalidPeerId)
            {
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // Attached before Close so the Disconnected event that Close raises completes the
                // task.
                Disconnected += (sender, e) => tcs.TrySetResult(true);
                Close();
                using(ct.Register(() => tcs.TrySetCanceled()))
                {
                    await tcs.Task;
                }
                ct.ThrowIfCancellationRequested();
                // The shared socket is closed only when this was its last connected peer.
                if ( socket != null && socket.ConnectedPeers == 0 )
                {
                    await socket.CloseAsync(ct);
                }
            }
            else
            {
                Close();
            }
        }

        public void Close()
        {
            // Events are detached before Disconnect so this instance does not react to its own
            // disconnection; an instance not yet identified only lets go of the socket, and Close
            // is a no-op once the socket is gone.
            if(Socket != null)
            {
                Socket.PacketReceived -= PacketReceived;
                Socket.Disconnected -= Socket_Disconnected;
                Socket.SocketDisposing -= Socket_SocketDisposing;
                if(EnetPeerId != InvalidPeerId)
                {
                    // Runs before OnDisconnected, which resets EnetPeerId to InvalidPeerId.
                    Socket.Disconnect(EnetPeerId);
                    OnDisconnected();
                }
                Socket = null;
            }
        }

        protected void OnDisconnected()
        {
            // The peer id is reset before handlers run, so IsConnected is already false inside
            // Disconnected handlers.
            EnetPeerId = InvalidPeerId;
            Disconnected?.Invoke(this, null);
        }

        public bool SendIdentificationMessage()
        {
            // Always sent reliably on this instance's channel to the current peer id, and needs
            // Socket to still be set.
            return Socket.SendPacket(new ArraySegment<Byte>(IdentificationMessage), EnetPeerId, EnetChannelId, EnetSocket.PacketType.Reliable);
        }
        
        /// <summary>
        /// Returns either the whole segment length or 0, never a partial count.
        /// </summary>
        public virtual int Send(ArraySegment<byte> segment)
        {
            if (!IsConnected)
                return 0;
                
            if(!Socket.SendPacket(segment, EnetPeerId, EnetChannelId, PacketType))
                return 0;
            
            return segment.Count;
        }

        public virtual int Send(List<ArraySegment<byte>> segments)
        {
            if (!IsConnected)
                return 0;

            // On success, the summed length of all segments is reported as sent.
            if (!Socket.SendPacket(segments, EnetPeerId, EnetChannelId, PacketType))
                return 0;

            return segments.AggregateCount();
        }
        
        /// <summary>
        /// The shared socket raises this for every peer, so only a disconnect of this instance's
        /// own peer closes it.
        /// </summary>
        private void Socket_Disconnected(object sender, int peerId)
        {
            if(peerId == EnetPeerId)
            {
                Close();
            }
        }

        private void PacketReceived(object sender, int peerId, uint channelId, ArraySegment<byte> data, int roundTripTime)
        {
            // Identification is accepted only while not connected, on exact length and byte
            // equality, and from any channel. The sender's peer id is adopted, and the packet is
            // not passed on as data.
            if(!IsConnected && data.Count == IdentificationMessage.Length && MoreLinq.SequenceEqual(data, IdentificationMessage, data.Count))
            {
                EnetPeerId = peerId;
                Connected?.Invoke(this, null);
                return;
            }

            // Data counts only when both the peer and the channel match. The packet's round-trip
            // time is stored before DataReceived is raised.
            if(peerId == EnetPeerId && channelId == EnetChannelId)
            {
                RoundTripTime = roundTripTime;
                DataReceived?.Invoke(this, new ItemEventArgs<ArraySegment<byte>>(data));
            }
        }
    }
}
