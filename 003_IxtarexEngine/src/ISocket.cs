using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A connection-oriented socket that a channel sends through: TCP (TcpSocketBase,
    /// AnubisServerSocket) or one peer of the UDP EnetSocket (UdpSocket).
    /// </summary>
    public interface ISocket
    {
        event ItemEventHandler<ArraySegment<byte>> DataReceived;
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler DisconnectionDetected;

        TransportProtocol TransportProtocol { get; }
        bool IsConnected { get; }
        bool PollWrite(int microseconds);
        void Update();
        void Close();
        Task CloseAsync(CancellationToken ct);
        int Send(ArraySegment<byte> segment);
        int Send(List<ArraySegment<byte>> segments);
    }

    /// <summary>
    /// A framed TCP socket: besides data it carries control (JSON) and Anubis (lobby) frames.
    /// </summary>
    public interface ITcpSocket : ISocket
    {
        event EventHandler SendBufferEmpty;
        event ItemEventHandler<ArraySegment<byte>> ControlMessageReceived;
        event ItemEventHandler<ArraySegment<byte>> AnubisMessageReceived;

        int Available { get; }
        int BytesToSend { get; }
        EndPoint LocalEndPoint { get; }
        EndPoint RemoteEndPoint { get; }
        int Receive(byte[] buffer, int offset, int size);
        int SendAnubisMessage(JObject message);
        int SendControlMessage(byte[] buffer);
    }
}
