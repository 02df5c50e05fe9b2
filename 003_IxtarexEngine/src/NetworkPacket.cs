/*
 * Wraps a bit stream with a packet-type header. A writing stream has the type written at the
 * start; a reading stream has it consumed. The position after the header is remembered, so IsEmpty
 * reports whether any payload was written or read beyond it.
 */
using System;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class NetworkPacket
    {
        public static NetworkPacket CreatePacket(BitStream stream)
        {
            // Seeking to 0 and peeking reads the type without advancing the stream. The
            // constructor then consumes the header with ReadInt.
            stream.Seek(0);
            NetworkPacketType type = (NetworkPacketType) stream.PeekInt(networkTypeBitCount);
            return CreatePacket(stream, type);
        }

        public static NetworkPacket CreatePacket(World world, NetworkPacketType type)
        {
            return CreatePacket(new BitStream(world.SceneSerializersSettings, BitStream.AccessMode.Write), type);
        }

        public static NetworkPacket CreatePacket(BitStream stream, NetworkPacketType type)
        {
            return new NetworkPacket(stream, type);
        }

        /// <summary>
        /// Bits needed to hold the enum's name count, ceil(log2 n). For example, 5 names give log 5
        /// / log 2 ≈ 2.32, so 3 bits.
        /// </summary>
        static int networkTypeBitCount = (int)Math.Ceiling(Math.Log(Enum.GetNames(typeof(NetworkPacketType)).Length) / Math.Log(2));

        int initialPosition;

        private NetworkPacket(BitStream bitStream, NetworkPacketType type)
        {
            PacketType = type;
            if (bitStream.IsWriting)
            {
                bitStream.WriteInt((int) PacketType, networkTypeBitCount);
            }
            else
            {
                bitStream.ReadInt(networkTypeBitCount);
            }
            BitStream = bitStream;
            // Position just past the header, used as the baseline for IsEmpty.
            initialPosition = bitStream.Tell();
        }

        public NetworkPacketType PacketType { get; }

        public BitStream BitStream { get; protected set; }

        public bool IsEmpty => BitStream.Tell() == initialPosition;
    }
}
