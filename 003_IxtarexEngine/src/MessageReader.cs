using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Frames of a TCP socket. Each frame is a 5-byte header, the frame type then the payload
    /// length as a little-endian int32, followed by the payload. Bytes of a frame not fully
    /// received yet are kept until the rest arrives.
    /// </summary>
    public class MessageReader
    {
        public enum FormattedMessageType : byte
        {
            Default,
            Control,
            Anubis
        }

        public struct Message
        {
            public FormattedMessageType MessageType;
            public ArraySegment<byte> Data;
        }

        public const int HeaderSize = 5;

        readonly ITcpSocket socket;
        byte[] buffer = new byte[4096];
        int count;

        public MessageReader(ITcpSocket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// Receives what the socket holds and gives every frame now complete, each payload in its
        /// own array.
        /// </summary>
        public IEnumerable<Message> Messages
        {
            get
            {
                int received;
                do
                {
                    if (count == buffer.Length)
                    {
                        Array.Resize(ref buffer, buffer.Length * 2);
                    }
                    received = socket.Receive(buffer, count, buffer.Length - count);
                    count += received;
                }
                while (received > 0);

                var messages = new List<Message>();
                int offset = 0;
                while (count - offset >= HeaderSize)
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 1, 4));
                    if (count - offset - HeaderSize < length)
                    {
                        break;
                    }
                    var data = new byte[length];
                    Buffer.BlockCopy(buffer, offset + HeaderSize, data, 0, length);
                    messages.Add(new Message { MessageType = (FormattedMessageType)buffer[offset], Data = new ArraySegment<byte>(data) });
                    offset += HeaderSize + length;
                }
                Buffer.BlockCopy(buffer, offset, buffer, 0, count - offset);
                count -= offset;
                return messages;
            }
        }

        public byte[] CreateMessageHeader(int length, FormattedMessageType type)
        {
            var header = new byte[HeaderSize];
            header[0] = (byte)type;
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(header, 1, 4), length);
            return header;
        }

        /// <summary>
        /// A whole Anubis frame: header and the message as UTF-8 JSON.
        /// </summary>
        public byte[] CreateAnubisMessage(JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            var frame = CreateMessageHeader(body.Length, FormattedMessageType.Anubis);
            Array.Resize(ref frame, HeaderSize + body.Length);
            Buffer.BlockCopy(body, 0, frame, HeaderSize, body.Length);
            return frame;
        }
    }
}
