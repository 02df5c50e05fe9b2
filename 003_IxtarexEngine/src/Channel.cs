/*
 * Wraps a socket as a numbered channel tied to a connection, forwarding sends to the socket and
 * re-raising its data and disconnect events with the channel as sender. The constructor subscribes
 * to the socket's events and the finalizer unsubscribes them. A null socket is accepted: the
 * channel then raises no socket events and both Send overloads return 0.
 */
using Ixtarex.Util;
using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    public class Channel : IChannel
    {
        public uint Id { get; private set; }

        public TransportProtocol TransportProtocol
        {
            get { return Socket.TransportProtocol; }
        }

        public ISocket Socket { get; private set; }

        public Connection Connection { get; protected set; }

        public event ItemEventHandler<ArraySegment<byte>> DataReceived;
        public event EventHandler Disconnected;

        public Channel(uint id, ISocket socket, Connection connection)
        {
            this.Id = id;
            this.Socket = socket;
            if (this.Socket != null)
            {
                socket.DataReceived += Socket_DataReceived;
                socket.Disconnected += Socket_Disconnected;
            }
            this.Connection = connection;
        }

        ~Channel()
        {
            if (this.Socket != null)
            {
                Socket.DataReceived -= Socket_DataReceived;
                Socket.Disconnected -= Socket_Disconnected;
            }
        }


        private void Socket_Disconnected(object sender, EventArgs e)
        {
            // Handlers receive this channel as sender instead of the socket, and the original
            // event arguments pass through unchanged; the null-conditional call skips raising when
            // nothing is subscribed.
            Disconnected?.Invoke(this, e);
        }

        private void Socket_DataReceived(object sender, ItemEventArgs<ArraySegment<byte>> e)
        {
            DataReceived?.Invoke(this, e);
        }

        public virtual int Send(ArraySegment<byte> segment)
        {
            // Without a socket the channel reports 0 bytes sent instead of throwing.
            if(this.Socket == null)
            {
                return 0;
            }
            return this.Socket.Send(segment);
        }

        public virtual int Send(List<ArraySegment<byte>> segments)
        {
            if (this.Socket == null)
            {
                return 0;
            }
            return this.Socket.Send(segments);
        }
    }
}
