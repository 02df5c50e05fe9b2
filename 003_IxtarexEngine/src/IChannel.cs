using System;
using System.Collections.Generic;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A numbered channel of a connection over one socket.
    /// </summary>
    public interface IChannel
    {
        uint Id { get; }
        TransportProtocol TransportProtocol { get; }
        ISocket Socket { get; }
        Connection Connection { get; }

        event ItemEventHandler<ArraySegment<byte>> DataReceived;
        event EventHandler Disconnected;

        int Send(ArraySegment<byte> segment);
        int Send(List<ArraySegment<byte>> segments);
    }
}
