/*
 * Base for reliable stream sockets that frame outgoing data with MessageReader headers and queue
 * it in a shared list. Each send appends the header and payload under a lock on that list, then
 * immediately tries to flush it through the subclass's _Send. Bytes the socket does not accept
 * stay queued, and Update retries them. Update also dispatches messages decoded by messageReader
 * to the control, Anubis or data events, and raises DisconnectionDetected when the write poll
 * fails. messageReader is never assigned here, so subclasses provide it along with the actual
 * socket I/O.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Ixtarex.Util;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using static Ixtarex.Engine.MessageReader;

namespace Ixtarex.Engine
{
    public abstract class TcpSocketBase : ITcpSocket
    {
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler SendBufferEmpty;
        public event EventHandler DisconnectionDetected;
        public event ItemEventHandler<ArraySegment<byte>> DataReceived;
        public event ItemEventHandler<ArraySegment<byte>> ControlMessageReceived;
        public event ItemEventHandler<ArraySegment<byte>> AnubisMessageReceived;
        public TransportProtocol TransportProtocol
        {
            get { return TransportProtocol.Reliable; }
        }
        public MessageReader MessageReader
        {
            get { return messageReader; }
        }
        public int BytesToSend
        {
            // Monitor locks are reentrant, so SendBuffers can read this while it already holds the
            // same lock.
            get { lock (buffers) { return buffers.AggregateCount(); } }
        }
        public abstract int Available { get; }
        public abstract EndPoint LocalEndPoint { get; }
        public abstract EndPoint RemoteEndPoint { get; }
        /// <summary>
        /// Wait passed to PollWrite on each Update, in microseconds: 1000 is one millisecond.
        /// </summary>
        public int PollMicroseconds = 1000;
        /// <summary>
        /// Outgoing segments in send order. The list is also the lock object for every send path
        /// and for Update.
        /// </summary>
        protected List<ArraySegment<byte>> buffers = new List<ArraySegment<byte>>();
        protected MessageReader messageReader;
        public abstract bool PollWrite(int microseconds);
        public abstract bool HasSocket { get; }
        public abstract bool IsConnected { get; }
        public virtual void Close()
        {
            // Discards any bytes still queued, so data not flushed before closing is never sent.
            buffers.Clear();
        }
        public abstract int Receive(byte[] buffer, int offset, int size);
        public virtual void Update()
        {
            // While not connected, Update does nothing, and queued data waits.
            if (IsConnected)
            {
                lock (buffers)
                {
                    try
                    {
                        // Retries leftovers from earlier partial sends before reading incoming
                        // messages.
                        if (buffers.Count > 0)
                        {
                            SendBuffers();
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                foreach (var message in messageReader.Messages)
                {
                    OnDataReceived(message);
                }
                // A socket that is not writable within the poll time is reported through
                // DisconnectionDetected. The socket itself is not closed here.
                if (!PollWrite(PollMicroseconds))
                {
                    OnDisconnectionDetected();
                }
            }
        }
        public virtual int Send(ArraySegment<byte> segment)
        {

            // The header declares the payload length and the Default type. The returned count
            // covers the payload only, not the header.
            var header = messageReader.CreateMessageHeader(segment.Count, FormattedMessageType.Default);
            return Send(segment, header);
        }
        public virtual int Send(List<ArraySegment<byte>> segments)
        {
            var header = messageReader.CreateMessageHeader(segments.AggregateCount(), FormattedMessageType.Default);
            return Send(segments, header);
        }
        public virtual int SendControlMessage(byte[] buffer)
        {
            var header = messageReader.CreateMessageHeader(buffer.Length, FormattedMessageType.Control);
            return Send(new ArraySegment<byte>(buffer), header);
        }
        protected int Send(ArraySegment<byte> segment, byte[] header)
        {
            lock (buffers)
            {
                buffers.Add(new ArraySegment<byte>(header));
                buffers.Add(segment);
                SendBuffers();
            }
            // Returns the payload size, not the bytes actually written, because part of the
            // payload may still be queued.
            return segment.Count;
        }
        protected int Send(List<ArraySegment<byte>> segments, byte[] header)
        {
            lock (buffers)
            {
                buffers.Add(new ArraySegment<byte>(header));
                buffers.AddRange(segments);
                SendBuffers();
            }
            return segments.AggregateCount();
        }
        public virtual int SendAnubisMessage(Newtonsoft.Json.Linq.JObject message)
        {
            // CreateAnubisMessage returns a fully framed message, so no separate header segment is
            // added. The returned length includes that framing.
            var msg = messageReader.CreateAnubisMessage(message);
            try
            {
                lock (buffers)
                {
                    buffers.Add(new ArraySegment<byte>(msg));
                    SendBuffers();
                }
            }
            catch (SocketException ex)
            {
                // Logs the message as compact JSON, then rethrows so the caller still sees the
                // socket error.
                Log.ErrorWhen(ex != null, $"Failed to send anubis message {Ixtarex.Util.Json.ToCompactString(message)}", exception: ex);
                throw;
            }
            return msg.Length;
        }
        private int SendBuffers()
        {
            lock (buffers)
            {
                // _Send is given the whole queue and returns how many bytes it accepted, which may
                // be fewer than are queued.
                var bytesSent = _Send(buffers);
                if (bytesSent > 0)
                {
                    if (bytesSent == BytesToSend)
                    {
                        buffers.Clear();
                    }
                    else
                    {
                        // On a partial send, consumed bytes are trimmed from the front. Example: a
                        // 4-byte header and a 10-byte payload with 7 bytes sent remove the header
                        // (7-4=3 left), then narrow the payload to offset+3 with 7 bytes
                        // remaining.
                        int cur = bytesSent;
                        while (cur > 0 && buffers.Count > 0)
                        {
                            var b = buffers[0];
                            if (b.Count <= cur)
                            {
                                cur -= b.Count;
                                buffers.RemoveAt(0);
                            }
                            else
                            {
                                buffers[0] = new ArraySegment<byte>(b.Array, b.Offset + cur, b.Count - cur);
                                cur = 0;
                                for (int i = 0; i < buffers.Count; i++)
                                {
                                    // Copies every remaining segment into a new array, so later
                                    // changes to a caller's array cannot alter bytes still queued.
                                    buffers[i] = new ArraySegment<byte>(buffers[i].ToArray());
                                }
                            }
                        }
                    }
                }
                // Raised while the buffers lock is still held, so SendBufferEmpty handlers run
                // under that lock.
                if (buffers.Count == 0)
                {
                    OnSendBufferEmpty();
                }
                return bytesSent;
            }
        }
        protected abstract int _Send(List<ArraySegment<byte>> buffers);
        public abstract Task CloseAsync(CancellationToken ct);
        protected virtual void OnDisconnected()
        {
            Disconnected?.Invoke(this, null);
        }
        protected virtual void OnDisconnectionDetected()
        {
            DisconnectionDetected?.Invoke(this, null);
        }
        protected virtual void OnConnected()
        {
            Connected?.Invoke(this, null);
        }
        protected virtual void OnSendBufferEmpty()
        {
            SendBufferEmpty?.Invoke(this, null);
        }
        /// <summary>
        /// Routes by message type. Control and Anubis messages get their own events, and every
        /// other type, including Default, goes to DataReceived.
        /// </summary>
        protected virtual void OnDataReceived(MessageReader.Message message)
        {
            if (message.MessageType == FormattedMessageType.Control)
            {
                ControlMessageReceived?.Invoke(this, new ItemEventArgs<ArraySegment<byte>>(message.Data));
            }
            else if (message.MessageType == FormattedMessageType.Anubis)
            {
                AnubisMessageReceived?.Invoke(this, new ItemEventArgs<ArraySegment<byte>>(message.Data));
            }
            else
            {
                DataReceived?.Invoke(this, new ItemEventArgs<ArraySegment<byte>>(message.Data));
            }
        }
    }
}
