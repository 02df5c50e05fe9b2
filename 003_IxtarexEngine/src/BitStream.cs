/*
 * Packs typed values into a growable byte buffer at bit granularity and reads them back in the
 * same order, for data exchanged over the network or stored for later. A Write call picks a
 * serializer for the value's type (primitives, enums, strings, collections, types, time values,
 * vectors, engine objects, remote calls), which appends bits through WriteBits; the matching Read
 * call walks the same bits from Position, decoding small values through a per-stream WorkBuffer.
 * Serializers are found through a cache keyed by type, which checks custom entries, then a static
 * table, then enum, generic-definition and base-type fallbacks. GameObject and Component values
 * travel as unresolved references (network id, path, component index) and are turned back into
 * live objects on read. The stream only appends, so the writer and the reader must use the same
 * sequence of types and bit widths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;
using Ixtarex;
using Ixtarex.Util;
using Ixtarex.Collections;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Position and Length are both counted in bits. Writes are allowed only at the end, where
    /// Position equals Length. Reads move Position forward toward Length.
    /// </summary>
    public class BitStream
    {
        /// <summary>
        /// Refers to a GameObject by network id, by a path of child names from the world root, or
        /// by an instance captured at construction, so the object can be looked up again later or
        /// in another world. An id of -1 with no path stands for a null reference.
        /// </summary>
        public struct UnresolvedGameObject : IUnresolvedReference
        {
            private World World;
            private int id;
            private GameObject GameObject;
            /// <summary>
            /// Set from the object only when it had no network id (-1) at capture time, or passed
            /// in explicitly. Null means there is no path fallback, while an empty string resolves
            /// to World.Root in _resolve.
            /// </summary>
            internal string Path { get; private set; }

            /// <summary>
            /// Fills in the network id lazily from the held GameObject when it was -1 at
            /// construction, so an object that receives an id later is still found by id. Because
            /// this is a struct, the cached id stays in whichever copy the getter ran on.
            /// </summary>
            internal int Id
            {
                get
                {
                    if (id == -1 && GameObject != null)
                    {
                        id = GameObject.GetNetworkId();
                    }
                    return id;
                }
            }

            /// <summary>
            /// Captures a live object: its world and its network id. The path is kept only when the
            /// id is -1, so networked objects are found by id and other objects by path. A null
            /// object gives the empty reference: id -1, no world, no path.
            /// </summary>
            public UnresolvedGameObject(GameObject go)
            {
                if (go == null)
                {
                    GameObject = null;
                    World = null;
                    Path = null;
                    id = -1;
                    return;
                }
                World = go.World;
                id = go.GetNetworkId();
                Path = id != -1 ? null : go.Path;
                GameObject = go;
            }

            /// <summary>
            /// Builds a reference from a path and resolves it at once with FindGameObject_Quick,
            /// keeping the found object (or null) as the fallback for Resolve. The lookup starts at
            /// world.Root, so world must not be null here.
            /// </summary>
            public UnresolvedGameObject(World world, string path)
            {
                id = -1;
                World = world;
                Path = path;
                GameObject = FindGameObject_Quick(World, Path);
            }

            /// <summary>
            /// Stores only the id and an optional path. Nothing is looked up until Resolve, so the
            /// object may appear in the world after this reference is built.
            /// </summary>
            public UnresolvedGameObject(World world, int id, string path = null)
            {
                this.id = id;
                World = world;
                Path = path;
                GameObject = null;
            }

            /// <summary>
            /// Prefers a fresh lookup (network id, then path) and falls back to the instance
            /// captured at construction. That fallback covers objects that are neither registered
            /// with synchronization nor reachable by path.
            /// </summary>
            public object Resolve()
            {
                return _resolve() ?? GameObject;
            }

            /// <summary>
            /// Asks the world's Synchronization for the id first. If that gives null and a path is
            /// present, an empty path means the world root and any other path is walked from the
            /// root.
            /// </summary>
            private object _resolve()
            {
                object obj = World?.Synchronization?.GetGameObjectByNetworkId(Id) ?? null;
                if (obj == null && Path != null)
                {
                    obj = !string.IsNullOrEmpty(Path) ? FindGameObject_Quick(World, Path) : (World?.Root);
                }
                return obj;
            }

            /// <summary>
            /// True only when a fresh lookup succeeds. Unlike Resolve, it ignores the captured
            /// instance.
            /// </summary>
            public bool CanResolve => _resolve() != null;

            /// <summary>
            /// Both backslash and forward slash split path segments.
            /// </summary>
            private static readonly char[] seps = { '\\', '/' };
            /// <summary>
            /// Walks the path from the world root one child name at a time and skips empty
            /// segments, so "/Level/Player", "Level//Player" and "Level\Player" all reach the same
            /// child. Returns null as soon as a segment has no matching child. A null or empty path
            /// also gives null, because _resolve maps an empty path to the root before calling
            /// this.
            /// </summary>
            private static GameObject FindGameObject_Quick(World world, string path)
            {
                GameObject result = world.Root;
                if (!String.IsNullOrEmpty(path))
                {
                    var parts = path.Split(seps);
                    GameObject go = result;

                    for (int index = 0, count = parts.Length; index < count; ++index)
                    {
                        if (!String.IsNullOrEmpty(parts[index]))
                        {
                            go = go.GetChildByName(parts[index]);
                            if (go == null)
                                return null;
                        }
                    }

                    return go;
                }
                return null;
            }

            /// <summary>
            /// The empty reference (id -1 and no path) counts as valid because it stands for null.
            /// Any other reference is valid only while Resolve finds something, and that includes
            /// the captured instance.
            /// </summary>
            public bool Valid => (Id == -1 && Path == null) || Resolve() != null;
        }

        /// <summary>
        /// Refers to a component through its owner's unresolved reference, its concrete type and an
        /// Id that Resolve passes to GetComponentInstanceAt together with that type.
        /// </summary>
        public struct UnresolvedComponent : IUnresolvedReference
        {
            public int Id;
            public UnresolvedGameObject Owner;
            public Type ComponentType;

            /// <summary>
            /// A null component gives an empty owner, type Component and Id -1, which Valid treats
            /// as a valid null reference. Otherwise it records the owner, the runtime type (so a
            /// derived component keeps its own type) and the component's network id as Id.
            /// </summary>
            public UnresolvedComponent(Component component)
            {
                if (component == null)
                {
                    Owner = new UnresolvedGameObject(null);
                    ComponentType = typeof(Component);
                    Id = -1;
                }
                else
                {
                    Owner = new UnresolvedGameObject(component.GameObject);
                    ComponentType = component.GetType();
                    Id = component.GetNetworkId();
                }
            }

            public UnresolvedComponent(UnresolvedGameObject owner, Type componentType, int id)
            {
                Owner = owner;
                ComponentType = componentType;
                Id = id;
            }

            /// <summary>
            /// Resolves the owner first and returns null if the owner is gone. Otherwise it looks
            /// up the instance of ComponentType at Id on that owner.
            /// </summary>
            public object Resolve()
            {
                var gameObject = Owner.Resolve() as GameObject;
                if (gameObject == null)
                    return null;
                return gameObject.GetComponentInstanceAt(ComponentType, Id);
            }

            /// <summary>
            /// Valid when the owner is valid and either Id is -1 or the component resolves. For a
            /// null component the owner is the empty reference, so the whole reference is valid.
            /// </summary>
            public bool Valid => Owner.Valid && (Id == -1 || Resolve() != null);
        }

        /// <summary>
        /// Per-stream scratch space reused by every primitive read and every base-serializer read,
        /// so reading a number allocates nothing. WorkArray holds 8 bytes, enough for the widest
        /// primitive (long, ulong, double). Its contents are overwritten by the next read, so a
        /// result must be converted before reading again.
        /// </summary>
        public class WorkBuffer
        {
            public BitSegment WorkSegment { get; private set; } = new BitSegment();
            public byte[] WorkArray { get; private set; } = new byte[8];
        }

        /// <summary>
        /// Lets several streams share one table of custom serializers and one resolved-type cache.
        /// The stream constructors that take settings copy both references rather than the
        /// dictionaries.
        /// </summary>
        public class SerializerSettings
        {
            public Dictionary<Type, BitStream.Serializer> CustomSerializers { get;  set; }
            public Dictionary<Type, BitStream.Serializer> ResolvedSerializersCache { get;  set; }
        }

        /// <summary>
        /// Describes a run of bits inside another array without copying it. Bits is the stream's
        /// own buffer, ByteIndex and BitIndex give the start (bit 0 is the least significant bit of
        /// a byte), and BitLength gives the count.
        /// </summary>
        public class BitSegment
        {
            public byte[] Bits { get; set; }
            public int ByteIndex { get; set; }
            public int BitIndex { get; set; }
            public int BitLength { get; set; }

            /// <summary>
            /// Zeroes the first bytesToClear bytes of the target, then copies the segment's bits
            /// into it starting at bit 0, so any bits past BitLength read as zero. Example: a
            /// 12-bit segment copied into 4 cleared bytes fills byte 0 and the low 4 bits of byte
            /// 1, and bytes 2 and 3 stay zero. The target must hold at least BitLength bits.
            /// </summary>
            public void FillArray(ref byte[] byteArray, int bytesToClear)
            {
                for (int i = 0; i < bytesToClear; ++i)
                {
                    byteArray[i] = 0;
                }

                CopyBits(Bits, ByteIndex, BitIndex, BitLength, ref byteArray, 0, 0);
            }
        }

        /// <summary>
        /// Base for all per-type encoders. DefaultBitSize is the width used when a caller passes
        /// DefaultBitSize (0), and MaxBitSize sizes the buffer for byte-array reads. A subclass
        /// either implements ToByteArray and FromBitSegment and keeps the base Write and Read, or
        /// overrides Write and Read directly.
        /// </summary>
        public abstract class Serializer
        {
            protected int DefaultBitSize;
            public int MaxBitSize;
            protected abstract byte[] ToByteArray(object value);
            protected abstract object FromBitSegment(byte[] byteCache, BitSegment segment);
            public Serializer(int defaultBitSize, int maxBitSize)
            {
                DefaultBitSize = defaultBitSize;
                MaxBitSize = maxBitSize;
            }

            /// <summary>
            /// Converts the value to bytes and appends the first `bits` bits of that array,
            /// starting at bit 0 of byte 0. The array must hold at least that many bits.
            /// </summary>
            public virtual void Write(BitStream stream, object value, int bits)
            {
                var buffer = ToByteArray(value);
                stream.WriteBits(buffer, bits);
            }

            /// <summary>
            /// Without an override, a delta is simply the full value, so the matching ReadDelta
            /// must also read a full value.
            /// </summary>
            public virtual void WriteDelta(BitStream stream, object value, object previousValue, int bits)
            {
                Write(stream, value, bits);
            }

            /// <summary>
            /// Points the shared segment at the next `bits` bits, moves Position past them, and
            /// lets FromBitSegment decode from the segment into the work array.
            /// </summary>
            public virtual object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                stream.ReadBits(bits, MaxBitSize, workBuffer.WorkSegment);
                return FromBitSegment(workBuffer.WorkArray, workBuffer.WorkSegment);
            }
            public virtual object ReadDelta(BitStream stream, Type type, object previousValue, int bits, WorkBuffer workBuffer)
            {
                return Read(stream, type, bits, workBuffer);
            }

            /// <summary>
            /// Works like Read but leaves Position unchanged, because PeekBits only fills the
            /// segment.
            /// </summary>
            public virtual object Peek(BitStream stream, System.Type type, int bits, WorkBuffer workBuffer)
            {
                stream.PeekBits(bits, MaxBitSize, workBuffer.WorkSegment);
                return FromBitSegment(workBuffer.WorkArray, workBuffer.WorkSegment);
            }

            /// <summary>
            /// Returns the same width for every type by default. PrimitiveSerializer overrides this
            /// per primitive type.
            /// </summary>
            public virtual int GetDefaultBitSize(Type type)
            {
                return DefaultBitSize;
            }
        }

        /// <summary>
        /// Encodes bool, char and the integer and floating types as their BitConverter bytes, cut
        /// to the requested width on write and zero-filled on read. Example: WriteInt(300, 8)
        /// stores the first byte 0x2C on a little-endian host, and ReadInt(8) returns 44. No sign
        /// extension is done, so -1 written in 8 bits reads back as 255.
        /// </summary>
        private class PrimitiveSerializer : Serializer
        {
            public PrimitiveSerializer() : base(1, 8) { }
            public PrimitiveSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// Default widths in bits, used when a caller passes 0. A bool costs a single bit.
            /// Primitive types not listed here fall back to the base default of 1 bit.
            /// </summary>
            private static Dictionary<Type, int> primitiveBitSize = new Dictionary<Type, int>
            {
                {typeof(bool),  1},
                {typeof(char),  16},
                {typeof(byte),  8},
                {typeof(ushort),16},
                {typeof(uint),  32},
                {typeof(ulong), 64},
                {typeof(short), 16},
                {typeof(int),   32},
                {typeof(long),  64},
                {typeof(float), 32},
                {typeof(double),64}
            };

            public override int GetDefaultBitSize(Type type)
            {
                int bits;
                return primitiveBitSize.TryGetValue(type, out bits) ? bits : base.GetDefaultBitSize(type);
            }

            /// <summary>
            /// Dispatches on the requested type's code to the typed reader. The default branch goes
            /// to the base Read.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                switch (type.GetTypeCode())
                {
                    case TypeCode.Boolean: return ReadBool(stream, bits, workBuffer);
                    case TypeCode.Char:    return ReadChar(stream, bits, workBuffer);
                    case TypeCode.Byte:    return ReadByte(stream, bits, workBuffer);
                    case TypeCode.UInt16:  return ReadUShort(stream, bits, workBuffer);
                    case TypeCode.UInt32:  return ReadUInt(stream, bits, workBuffer);
                    case TypeCode.UInt64:  return ReadULong(stream, bits, workBuffer);
                    case TypeCode.Int16:   return ReadShort(stream, bits, workBuffer);
                    case TypeCode.Int32:   return ReadInt(stream, bits, workBuffer);
                    case TypeCode.Int64:   return ReadLong(stream, bits, workBuffer);
                    case TypeCode.Single:  return ReadFloat(stream, bits, workBuffer);
                    case TypeCode.Double:  return ReadDouble(stream, bits, workBuffer);
                    default:               return base.Read(stream, type, bits, workBuffer);
                }
            }

            /// <summary>
            /// Peek counterpart of Read, with the same dispatch by type code.
            /// </summary>
            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                switch (type.GetTypeCode())
                {
                    case TypeCode.Boolean: return PeekBool(stream, bits, workBuffer);
                    case TypeCode.Char:    return PeekChar(stream, bits, workBuffer);
                    case TypeCode.Byte:    return PeekByte(stream, bits, workBuffer);
                    case TypeCode.UInt16:  return PeekUShort(stream, bits, workBuffer);
                    case TypeCode.UInt32:  return PeekUInt(stream, bits, workBuffer);
                    case TypeCode.UInt64:  return PeekULong(stream, bits, workBuffer);
                    case TypeCode.Int16:   return PeekShort(stream, bits, workBuffer);
                    case TypeCode.Int32:   return PeekInt(stream, bits, workBuffer);
                    case TypeCode.Int64:   return PeekLong(stream, bits, workBuffer);
                    case TypeCode.Single:  return PeekFloat(stream, bits, workBuffer);
                    case TypeCode.Double:  return PeekDouble(stream, bits, workBuffer);
                    default:               return base.Peek(stream, type, bits, workBuffer);
                }
            }

            /// <summary>
            /// Dispatches on the value's runtime type code, not on a declared type, so a boxed int
            /// is always written by WriteInt.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                switch (value.GetType().GetTypeCode())
                {
                    case TypeCode.Boolean: WriteBool(stream, (bool)value, bits); break;
                    case TypeCode.Char:    WriteChar(stream, (char)value, bits); break;
                    case TypeCode.Byte:    WriteByte(stream, (byte)value, bits); break;
                    case TypeCode.UInt16:  WriteUShort(stream, (ushort)value, bits); break;
                    case TypeCode.UInt32:  WriteUInt(stream, (uint)value, bits); break;
                    case TypeCode.UInt64:  WriteULong(stream, (ulong)value, bits); break;
                    case TypeCode.Int16:   WriteShort(stream, (short)value, bits); break;
                    case TypeCode.Int32:   WriteInt(stream, (int)value, bits); break;
                    case TypeCode.Int64:   WriteLong(stream, (long)value, bits); break;
                    case TypeCode.Single:  WriteFloat(stream, (float)value, bits); break;
                    case TypeCode.Double: WriteDouble(stream, (double)value, bits); break;
                    default: base.Write(stream, value, bits); break;
                }
            }

            /// <summary>
            /// Moves the shared segment over the next `bits` bits and copies them into the zeroed
            /// first primitiveSize bytes of the work array. The work array itself is returned, not
            /// a copy. `bits` must not exceed 64, the size of the work array.
            /// </summary>
            private byte[] ReadPrimitive(BitStream stream, int bits, int primitiveSize, WorkBuffer workBuffer)
            {
                var segment = workBuffer.WorkSegment;
                var byteArray = workBuffer.WorkArray;
                stream.ReadBits(bits, primitiveSize * 8, segment);
                segment.FillArray(ref byteArray, primitiveSize);
                return byteArray;
            }

            /// <summary>
            /// Same copy as ReadPrimitive, but Position is left untouched.
            /// </summary>
            private byte[] PeekPrimitive(BitStream stream, int bits, int primitiveSize, WorkBuffer workBuffer)
            {
                var segment = workBuffer.WorkSegment;
                var byteArray = workBuffer.WorkArray;
                stream.PeekBits(bits, primitiveSize * 8, segment);
                segment.FillArray(ref byteArray, primitiveSize);
                return byteArray;
            }

            /// <summary>
            /// Bits are taken from the start of the byte array, so on a little-endian host a
            /// narrower width keeps the low-order part of the value.
            /// </summary>
            private void WritePrimitive(BitStream stream, byte[] value, int bits)
            {
                stream.WriteBits(value, bits);
            }

            /// <summary>
            /// One byte is cleared and the bits are copied into it. ToBoolean is true for any
            /// non-zero byte, so at the default width of 1 the single bit decides.
            /// </summary>
            public virtual bool ReadBool(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToBoolean(ReadPrimitive(stream, bits, /* bool */1, workBuffer), 0);
            }
            public virtual bool PeekBool(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToBoolean(PeekPrimitive(stream, bits, /* bool */1, workBuffer), 0);
            }
            /// <summary>
            /// GetBytes(bool) yields one byte, either 1 or 0. At width 1 only that low bit goes
            /// into the stream.
            /// </summary>
            public virtual void WriteBool(BitStream stream, bool value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            /// <summary>
            /// Chars are UTF-16 code units and take 16 bits by default.
            /// </summary>
            public virtual char ReadChar(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToChar(ReadPrimitive(stream, bits, /* char */2, workBuffer), 0);
            }
            public virtual char PeekChar(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToChar(PeekPrimitive(stream, bits, /* char */2, workBuffer), 0);
            }
            public virtual void WriteChar(BitStream stream, char value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            /// <summary>
            /// The byte is returned straight from the work array, with no conversion.
            /// </summary>
            public virtual byte ReadByte(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return ReadPrimitive(stream, bits, /* byte */1, workBuffer)[0];
            }
            public virtual byte PeekByte(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return PeekPrimitive(stream, bits, /* byte */1, workBuffer)[0];
            }
            /// <summary>
            /// A one-element array holds exactly one byte, whereas GetBytes would choose a wider
            /// overload for a byte argument.
            /// </summary>
            public virtual void WriteByte(BitStream stream, byte value, int bits)
            {
                WritePrimitive(stream, new byte[1] { value }, bits);
            }

            public virtual ushort ReadUShort(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt16(ReadPrimitive(stream, bits, /* ushort */2, workBuffer), 0);
            }
            public virtual ushort PeekUShort(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt16(PeekPrimitive(stream, bits, /* ushort */2, workBuffer), 0);
            }
            public virtual void WriteUShort(BitStream stream, ushort value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual uint ReadUInt(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt32(ReadPrimitive(stream, bits, /* uint */4, workBuffer), 0);
            }
            public virtual uint PeekUInt(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt32(PeekPrimitive(stream, bits, /* uint */4, workBuffer), 0);
            }
            public virtual void WriteUInt(BitStream stream, uint value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual ulong ReadULong(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt64(ReadPrimitive(stream, bits, /* ulong */8, workBuffer), 0);
            }
            public virtual ulong PeekULong(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToUInt64(PeekPrimitive(stream, bits, /* ulong */8, workBuffer), 0);
            }
            public virtual void WriteULong(BitStream stream, ulong value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual short ReadShort(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt16(ReadPrimitive(stream, bits, /* short */2, workBuffer), 0);
            }
            public virtual short PeekShort(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt16(PeekPrimitive(stream, bits, /* short */2, workBuffer), 0);
            }
            public virtual void WriteShort(BitStream stream, short value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual int ReadInt(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt32(ReadPrimitive(stream, bits, /* int */4, workBuffer), 0);
            }
            public virtual int PeekInt(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt32(PeekPrimitive(stream, bits, /* int */4, workBuffer), 0);
            }
            public virtual void WriteInt(BitStream stream, int value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual long ReadLong(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt64(ReadPrimitive(stream, bits, /* long */8, workBuffer), 0);
            }
            public virtual long PeekLong(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToInt64(PeekPrimitive(stream, bits, /* long */8, workBuffer), 0);
            }
            public virtual void WriteLong(BitStream stream, long value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            /// <summary>
            /// With a width below 32, only the first bits of the IEEE 754 pattern come from the
            /// stream and the rest read as zero.
            /// </summary>
            public virtual float ReadFloat(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToSingle(ReadPrimitive(stream, bits, /* float */4, workBuffer), 0);
            }
            public virtual float PeekFloat(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToSingle(PeekPrimitive(stream, bits, /* float */4, workBuffer), 0);
            }
            public virtual void WriteFloat(BitStream stream, float value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }

            public virtual double ReadDouble(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToDouble(ReadPrimitive(stream, bits, /* double */8, workBuffer), 0);
            }
            public virtual double PeekDouble(BitStream stream, int bits, WorkBuffer workBuffer)
            {
                return BitConverter.ToDouble(PeekPrimitive(stream, bits, /* double */8, workBuffer), 0);
            }
            public virtual void WriteDouble(BitStream stream, double value, int bits)
            {
                WritePrimitive(stream, BitConverter.GetBytes(value), bits);
            }
        }

        /// <summary>
        /// Sends an enum as a 32-bit int obtained with ToInt, and rebuilds it with Enum.ToObject
        /// for the requested enum type.
        /// </summary>
        private class EnumSerializer : Serializer
        {
            public EnumSerializer() : base(32, 32) { }
            public EnumSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return BitConverter.GetBytes(((Enum)value).ToInt());
            }
            /// <summary>
            /// Clears 4 bytes of the work array, copies the segment into them and reads an Int32.
            /// Read then converts that int to the enum type.
            /// </summary>
            protected override object FromBitSegment(byte[] cacheArray, BitSegment segment)
            {
                segment.FillArray(ref cacheArray, 4);
                return BitConverter.ToInt32(cacheArray, 0);
            }
            /// <summary>
            /// The base Read returns the boxed int, and Enum.ToObject converts it to the enum type
            /// passed in.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return Enum.ToObject(type, base.Read(stream, type, bits, workBuffer));
            }
        }

        /// <summary>
        /// Writes a byte array as a 32-bit byte count followed by the raw bytes; the bits argument
        /// is ignored. A null array is written as count 0, so both null and empty read back as an
        /// empty array. Example: {0xAB, 0xCD} takes 32 + 16 = 48 bits.
        /// </summary>
        private class BinarySerializer : Serializer
        {
            public BinarySerializer() : base(8, 8) { }
            public BinarySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var buffer = (byte[])value;
                if (buffer == null)
                {
                    stream.WriteInt(0, 0);
                    return;
                }
                stream.WriteInt(buffer.Length, 0);
                stream.WriteBits(buffer, buffer.Length * 8);
            }

            /// <summary>
            /// ReadBits allocates a new array of exactly length bytes, so the result never shares
            /// the stream's buffer.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                int length = stream.ReadInt();
                if (length == 0)
                    return new byte[0];
                return stream.ReadBits(length*8, length*8);
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Same wire layout as BinarySerializer, written from the segment's Offset for Count bytes.
        /// The reader always gets a segment that covers a whole new array starting at offset 0.
        /// </summary>
        private class ArraySegmentSerializer : Serializer
        {
            public ArraySegmentSerializer() : base(8, 8) { }
            public ArraySegmentSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// Count goes first as 32 bits, then Count * 8 bits copied from byte Offset of the
            /// segment's array.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                var buffer = (ArraySegment<byte>)value;
                stream.WriteInt(buffer.Count, 0);
                stream.WriteBits(buffer.Array, buffer.Offset, (int)buffer.Count * 8);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                int length = stream.ReadInt();
                var buffer = (length == 0) ? new byte[0] : stream.ReadBits(length * 8, length * 8);
                return new ArraySegment<byte>(buffer);
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Handles single-dimension arrays of any element type. It writes a length, a type header,
        /// and then each element through the stream's own type dispatch.
        /// </summary>
        private class ArraySerializer : Serializer
        {
            public ArraySerializer() : base(8, 8) { }
            public ArraySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// Layout: a 32-bit length. If the array is not empty, a bit that is true when every
            /// element's runtime type equals the declared element type. If that bit is false, a
            /// second bit tells whether all elements share one runtime type, followed by that type
            /// if so. Then each element, prefixed by its own type when the types differ. Example:
            /// object[] {1, 2} writes 2, false, true, Type int, then two 32-bit ints.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                var array = (Array)value;
                if (array.Rank != 1)
                {
                    throw new NotSupportedException("Arrays of rank " + array.Rank + " can't be written");
                }
                stream.WriteInt(array.Length, 0);

                var sameElemtType = true;
                var sameDynamicType = true;
                var elementType = value.GetType().GetElementType();
                // An empty array stops after the length, with no header bits, which matches the
                // reader's length check.
                if (array.Length > 0)
                {
                    // The first element's runtime type becomes the candidate shared type. A null
                    // first element falls back to the declared type.
                    var objectType = array.GetValue(0)?.GetType() ?? elementType;
                    if (objectType != elementType)
                        sameElemtType = false;
                    elementType = objectType;

                    foreach (var obj in array)
                    {
                        var type = obj?.GetType() ?? elementType;
                        if (type != elementType)
                        {
                            sameDynamicType = false;
                            sameElemtType = false;
                            break;
                        }
                    }

                    stream.WriteBool(sameElemtType, 0);
                    if (sameElemtType == false)
                    {
                        stream.WriteBool(sameDynamicType, 0);
                        if (sameDynamicType)
                        {
                            stream.Write(elementType, 0);
                        }
                    }

                    // When element types differ, each element is preceded by its runtime type so
                    // the reader can pick a serializer per element. A null element uses the
                    // candidate type.
                    foreach (var child in array)
                    {
                        if (sameDynamicType == false)
                            stream.Write(child?.GetType() ?? elementType, 0);
                        stream.Write(child, (child?.GetType() ?? elementType), 0);
                    }
                }
            }

            /// <summary>
            /// Mirrors Write. The array is created with the declared element type. A false header
            /// bit means a second bit follows: true there replaces elementType with one Type read
            /// from the stream, and false means a Type precedes every element.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var length = stream.ReadInt();
                var elementType = type.GetElementType();
                var array = Array.CreateInstance(elementType, length);

                var sameType = true;
                if (length != 0)
                {
                    if (stream.ReadBool() == false)
                    {
                        sameType = stream.ReadBool();
                        if (sameType)
                            elementType = stream.Read<Type>();
                    }

                    for (int i = 0; i < length; ++i)
                    {
                        if (sameType == false)
                            elementType = stream.Read<Type>();

                        array.SetValue(stream.Read(elementType), i);
                    }
                }

                return array;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a List&lt;T&gt; as a 32-bit count (-1 for null), then the same type header as
        /// ArraySerializer. Here a null element never counts as matching, which forces a type
        /// before every element.
        /// </summary>
        private class ListSerializer : Serializer
        {
            public ListSerializer() : base(8, 8) { }
            public ListSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var list = (IList)value;
                stream.WriteInt(list != null ? list.Count : -1, 0);
                if (list == null)
                {
                    return;
                }

                var sameElemtType = true;
                var sameDynamicType = true;
                var elementType = value.GetType().GetGenericArguments()[0];
                if (list.Count > 0)
                {
                    // A null first element, or one whose runtime type differs from T, clears the
                    // same-declared-type flag. The candidate shared type becomes the first
                    // element's type, or object when it is null.
                    if (list[0] == null || list[0].GetType() != elementType)
                        sameElemtType = false;
                    elementType = list[0] != null ? list[0].GetType() : typeof(object);

                    // Any null or differently typed element clears both flags, so a list that
                    // contains a null always has a type before every element.
                    foreach (var element in list)
                    {
                        if (element == null || element.GetType() != elementType)
                        {
                            sameDynamicType = false;
                            sameElemtType = false;
                            break;
                        }
                    }

                    stream.WriteBool(sameElemtType, 0);
                    if (sameElemtType == false)
                    {
                        stream.WriteBool(sameDynamicType, 0);
                        if (sameDynamicType)
                            stream.Write(elementType, 0);
                    }

                    foreach (var child in list)
                    {
                        if (child != null)
                        {
                            if (sameDynamicType == false)
                                stream.Write(child.GetType(), 0);
                            stream.Write(child, 0);
                        }
                        else
                        {
                            // Any null clears sameDynamicType, so this branch always sits where
                            // the reader expects a per-element type. It writes object as that
                            // type, and writing null with type object then adds another Type
                            // prefix, which the reader's Read(object) consumes.
                            stream.Write(typeof(object), 0);
                            stream.Write(child, typeof(object), 0);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns null for count -1. Otherwise it creates the list type with its parameterless
            /// constructor and appends elements read with the same header rules as ArraySerializer.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var length = stream.ReadInt();
                if (length == -1)
                    return null;
                var list = Activator.CreateInstance(type) as IList;
                var sameType = true;
                var elementType = type.GetGenericArguments()[0];
                if (length != 0)
                {
                    if (stream.ReadBool() == false)
                    {
                        sameType = stream.ReadBool();
                        if (sameType)
                            elementType = stream.Read<Type>();
                    }

                    for (int i = 0; i < length; ++i)
                    {
                        if (sameType == false)
                            elementType = stream.Read<Type>();
                        var element = stream.Read(elementType);

                        list.Add(element);
                    }
                }
                return list;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes Dictionary and SortedDictionary values in two forms. A full snapshot is a
        /// count, a value-type header and the key/value entries. A delta is computed against a
        /// previous snapshot kept in a BitStream.
        /// </summary>
        private class DictionarySerializer : Serializer
        {
            public DictionarySerializer() : base(8, 8) { }
            public DictionarySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// previousValue is expected to be a BitStream holding the last full write of this
            /// dictionary; it is rewound and read back to get the old contents, and a missing one
            /// counts as empty. The delta is the count (-1 for null), the value-type header, the
            /// list of old keys that are now absent, entries for keys that are only in the new
            /// dictionary, and entries for keys whose value changed according to object.Equals.
            /// </summary>
            public override void WriteDelta(BitStream stream, object value, object previousValue, int bits)
            {
                var newDictionary = value as IDictionary;
                (previousValue as BitStream)?.Seek(0);
                var oldDictionary = (previousValue as BitStream)?.Read(value.GetType()) as IDictionary;

                stream.WriteInt(newDictionary?.Count ?? -1);

                if (newDictionary == null) return;

                var oldDictionaryKeys = (oldDictionary?.Keys?.OfType<object>()) ?? Enumerable.Empty<object>();
                var dictionaryKeys = newDictionary.Keys.OfType<object>();

                // Example: old {a:1, b:2} and new {b:3, c:4} give intersectKeys {b}, keysToRemove
                // {c}, keysToAdd {a} and changedKeys {b}. The stream then carries the list [a],
                // one entry c:4 and one entry b:3. The reader removes a, then sets c and b.
                var intersectKeys = dictionaryKeys.Intersect(oldDictionaryKeys).ToList();
                var keysToRemove = dictionaryKeys.Except(oldDictionaryKeys).ToList();
                var keysToAdd = oldDictionaryKeys.Except(dictionaryKeys).ToList();
                // oldDictionary is non-null whenever intersectKeys has any key, because a missing
                // previous snapshot contributes no keys.
                var changedKeys = intersectKeys.Where(key => !Equals(newDictionary[key], oldDictionary[key])).ToList();

                // The header is written even for an empty dictionary, unlike in Write, because
                // ReadDelta always reads it.
                var sameElementType = WriteElementTypes(stream, value, newDictionary);

                stream.Write(keysToAdd);

                stream.WriteInt(keysToRemove.Count);
                foreach (var key in keysToRemove)
                {
                    WriteDictionaryElement(stream, newDictionary, sameElementType, key);
                }

                stream.WriteInt(changedKeys.Count);
                foreach (var key in changedKeys)
                {
                    WriteDictionaryElement(stream, newDictionary, sameElementType, key);
                }
            }

            /// <summary>
            /// The count comes first (-1 for null). An empty dictionary ends there with no header,
            /// and Read mirrors this by checking the length.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                var dictionary = value as IDictionary;
                stream.WriteInt(dictionary != null ? dictionary.Count : -1, 0);
                if (dictionary == null) return;

                if (dictionary.Count == 0) return;
                var sameElementType = WriteElementTypes(stream, value, dictionary);

                foreach (var key in dictionary.Keys)
                {
                    WriteDictionaryElement(stream, dictionary, sameElementType, key);
                }
            }

            /// <summary>
            /// Entry layout: the key, written with its runtime type and no type prefix; a bit
            /// telling whether the value is non-null; the value's runtime type when values differ
            /// in type; then the value. The reader reads the key with the dictionary's declared key
            /// type.
            /// </summary>
            private static void WriteDictionaryElement(BitStream stream, IDictionary dictionary, bool elementsSameType, object key)
            {
                stream.Write(key, 0);
                if (dictionary[key] == null)
                {
                    stream.WriteBool(false);
                    return;
                }
                stream.WriteBool(true);

                if (!elementsSameType)
                    stream.Write(dictionary[key].GetType());

                stream.Write(dictionary[key], 0);
            }

            /// <summary>
            /// Compares every value's type with the declared value type, where a null counts as
            /// matching. It writes one true bit when all values match. On the first mismatch both
            /// flags are cleared, and the returned false then makes each non-null value carry its
            /// own type.
            /// </summary>
            private static bool WriteElementTypes(BitStream stream, object value, IDictionary dictionary)
            {
                var sameElementType = true;
                var sameDynamicType = true;
                var valueType = value.GetType().GenericTypeArguments[1];

                foreach (var element in dictionary.Values)
                {
                    var type = element?.GetType() ?? valueType;

                    if (type != valueType)
                    {
                        sameDynamicType = false;
                        sameElementType = false;
                        break;
                    }
                }
                stream.WriteBool(sameElementType, 0);
                if (sameElementType == false)
                {
                    stream.WriteBool(sameDynamicType, 0);
                    if (sameDynamicType)
                    {
                        stream.Write(valueType, 0);
                    }
                }

                return sameDynamicType;
            }

            /// <summary>
            /// Starts from the previous snapshot, or a new empty instance, and removes the keys
            /// listed in the delta. It then applies two runs of entries through the indexer, so
            /// both new keys and changed keys are set. The leading count only matters as the -1
            /// null marker.
            /// </summary>
            public override object ReadDelta(BitStream stream, Type type, object previousValue, int bits, WorkBuffer workBuffer)
            {
                if (stream.ReadInt() == -1) return null;

                var oldDictionary = previousValue as BitStream;
                oldDictionary?.Seek(0);

                // Read(type) builds a new dictionary from the snapshot stream, so the stored
                // snapshot bits are not altered by applying the delta.
                var dictionary = ((oldDictionary?.Read(type) ?? Activator.CreateInstance(type)) as IDictionary);
                var keyType = type.GenericTypeArguments[0];
                var valueType = type.GenericTypeArguments[1];

                var sameElementType = ReadElementType(stream, ref valueType);

                stream.Read<List<object>>().ForEach(x=>dictionary.Remove(x));

                for (int i = 0, addLength = stream.ReadInt(); i < addLength; i++)
                {
                    object key;
                    object value;
                    valueType = ReadElement(stream, keyType, valueType, sameElementType, out key, out value);
                    dictionary[key] = value;
                }

                for (int i = 0, sendLength = stream.ReadInt(); i < sendLength; i++)
                {
                    object key;
                    object value;
                    valueType = ReadElement(stream, keyType, valueType, sameElementType, out key, out value);
                    dictionary[key] = value;
                }

                return dictionary;
            }

            /// <summary>
            /// Uses Add, so a key that appears twice in the stream throws, whereas ReadDelta uses
            /// the indexer and overwrites.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var length = stream.ReadInt();
                if (length == -1)
                    return null;

                var dictionary = Activator.CreateInstance(type) as IDictionary;
                var keyType = type.GetGenericArguments()[0];
                var valueType = type.GetGenericArguments()[1];
                
                if (length != 0)
                {
                    var sameElementType = ReadElementType(stream, ref valueType);

                    for (int i = 0; i < length; i++)
                    {
                        object key;
                        object value;
                        valueType = ReadElement(stream, keyType, valueType, sameElementType, out key, out value);

                        dictionary.Add(key, value);
                    }
                }

                return dictionary;
            }

            /// <summary>
            /// Reads the key with the declared key type, then the presence bit. A present value
            /// reads its own Type first when values differ in type, and a missing value leaves
            /// value null. The value type used is returned so the caller keeps it for the next
            /// entry.
            /// </summary>
            private static Type ReadElement(BitStream stream, Type keyType, Type valueType, bool elementsSameType, out object key, out object value)
            {
                key = stream.Read(keyType);
                var hasValue = stream.ReadBool();
                value = null;
                if (hasValue)
                {
                    if (!elementsSameType)
                        valueType = stream.Read<Type>();

                    value = stream.Read(valueType);
                }
                return valueType;
            }

            /// <summary>
            /// Reads the header that WriteElementTypes writes. A false first bit means a second bit
            /// follows, and a true second bit brings one shared value type.
            /// </summary>
            private static bool ReadElementType(BitStream stream, ref Type valueType)
            {
                var sameElementType = true;
                if (stream.ReadBool() == false)
                {
                    sameElementType = stream.ReadBool();
                    if (sameElementType)
                        valueType = stream.Read<Type>();
                }

                return sameElementType;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Handles the engine's HashSet and SortedSet by routing their elements through a
        /// List&lt;object&gt;, so the wire format is exactly a ListSerializer list of objects.
        /// Elements are added and removed through the ISet members AddItem and RemoveItem.
        /// </summary>
        private class SetSerializer : Serializer // ATM it's exactly as list
        {
            public SetSerializer() : base(8, 8) { }
            public SetSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }
            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                // Slow.. but faster then using reflection
                stream.Write((value as IEnumerable).OfType<object>().ToList());
            }

            /// <summary>
            /// Creates the set with its parameterless constructor and adds each element from the
            /// list read off the stream.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var hashset = Activator.CreateInstance(type);
                var iSet = hashset as ISet;
                stream.Read<List<object>>().ForEach(x => iSet.AddItem(x));
                return hashset;
            }

            /// <summary>
            /// Rebuilds the previous set from the snapshot BitStream, or uses an empty one when
            /// there is none. It then writes two lists: elements present now but not before, and
            /// elements gone since. Example: old {1, 2} and new {2, 3} write [3] and then [1].
            /// </summary>
            public override void WriteDelta(BitStream stream, object value, object previousValue, int bits)
            {
                previousValue  = previousValue as BitStream;
                (previousValue as BitStream)?.Seek(0);
                var currentValues = (value as IEnumerable).OfType<object>();
                var previousValues = (((previousValue as BitStream)?.Read(value.GetType()))  as IEnumerable)?.OfType<object>() ?? Enumerable.Empty<object>();
                var valuesToAdd = currentValues.Except(previousValues);
                var valuesToRemove = previousValues.Except(currentValues);

                stream.Write(valuesToAdd.ToList());
                stream.Write(valuesToRemove.ToList());
            }

            /// <summary>
            /// Applies the delta in order, additions first and then removals, on top of the rebuilt
            /// previous set or a new instance.
            /// </summary>
            public override object ReadDelta(BitStream stream, Type type, object previousValue, int bits, WorkBuffer workBuffer)
            {
                previousValue = previousValue as BitStream;
                (previousValue as BitStream)?.Seek(0);
                var value = (previousValue as BitStream)?.Read(type) ?? Activator.CreateInstance(type);
                var hashset = value as ISet;
                var add = stream.Read<List<object>>();
                var remove = stream.Read<List<object>>();
                add.ForEach(x => hashset.AddItem(x));
                remove.ForEach(x => hashset.RemoveItem(x));
                return value;
            }
        }

        /// <summary>
        /// Writes any generic enumerable that has a public Add method, using the same layout as
        /// ListSerializer. Elements are counted by enumeration because IEnumerable has no Count.
        /// Read calls Add through reflection for each element.
        /// </summary>
        private class HashSetSerializer : Serializer // ATM it's exactly as list
        {
            public HashSetSerializer() : base(8, 8) { }
            public HashSetSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// The collection is enumerated up to three times (to count, to compare types, to write
            /// elements), so its contents must not change between those passes.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                var list = (IEnumerable)value;
                object firstObject = null;
                int count = -1;
                if (value != null)
                {
                    count = 0;
                    foreach (var x in list)
                    {
                        if (count == 0)
                            firstObject = x;
                        count++;
                    }
                }
                stream.WriteInt(count, 0);
                if (list == null)
                {
                    return;
                }

                var sameElemtType = true;
                var sameDynamicType = true;
                var elementType = value.GetType().GetGenericArguments()[0];
                if (count > 0)
                {
                    if (firstObject == null || firstObject.GetType() != elementType)
                        sameElemtType = false;
                    elementType = firstObject != null ? firstObject.GetType() : typeof(object);

                    foreach (var element in list)
                    {
                        if (element == null || element.GetType() != elementType)
                        {
                            sameDynamicType = false;
                            sameElemtType = false;
                            break;
                        }
                    }

                    stream.WriteBool(sameElemtType, 0);
                    if (sameElemtType == false)
                    {
                        stream.WriteBool(sameDynamicType, 0);
                        if (sameDynamicType)
                            stream.Write(elementType, 0);
                    }

                    foreach (var child in list)
                    {
                        if (child != null)
                        {
                            if (sameDynamicType == false)
                                stream.Write(child.GetType(), 0);
                            stream.Write(child, 0);
                        }
                        else
                        {
                            stream.Write(typeof(object), 0);
                            stream.Write(child, typeof(object), 0);
                        }
                    }
                }
            }

            /// <summary>
            /// Looks up the public instance Add method once and invokes it for every element, after
            /// the same count and header checks as ListSerializer.Read.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var length = stream.ReadInt();
                if (length == -1)
                    return null;
                var list = Activator.CreateInstance(type);
                var addMethod = type.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public);
                var sameType = true;
                var elementType = type.GetGenericArguments()[0];
                if (length != 0)
                {
                    if (stream.ReadBool() == false)
                    {
                        sameType = stream.ReadBool();
                        if (sameType)
                            elementType = stream.Read<Type>();
                    }

                    for (int i = 0; i < length; ++i)
                    {
                        if (sameType == false)
                            elementType = stream.Read<Type>();
                        var element = stream.Read(elementType);

                        addMethod.Invoke(list, new object[] { element });
                    }
                }
                return list;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Encodes a Type as the engine's TypeID: a 32-bit value, plus, for constructed generics, a
        /// one-byte argument count and each argument encoded the same way. Types without an id fall
        /// back to a name string.
        /// </summary>
        private class TypeSerializer : Serializer
        {
            public TypeSerializer() : base(8, 8) { }
            public TypeSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// Example: a constructed generic with two arguments writes its own 32-bit value, the
            /// byte 2, then each argument's encoding in order. The argument count has to fit in one
            /// byte.
            /// </summary>
            private void Write(BitStream stream, TypeID typeID)
            {
                stream.WriteInt(typeID.Value);
                if (typeID.IsConstructedGenericType)
                {
                    var args = typeID.GetGenericArguments();
                    var length = (byte)args.Count;
                    stream.WriteByte(length);
                    for (int i = 0; i < length; ++i)
                    {
                        Write(stream, args[i]);
                    }
                }
            }

            /// <summary>
            /// Whether argument entries follow is decided by the generic flag of the TypeID for the
            /// value just read. The TypeID is then rebuilt with the collected arguments.
            /// </summary>
            private TypeID Read(BitStream stream)
            {
                var typeValue = stream.ReadInt();
                List<TypeID> args = null;
                if (TypeID.FromValue(typeValue).IsGenericType)
                {
                    var length = (int)stream.ReadByte();
                    args = new List<TypeID>(length);
                    for (int i = 0; i < length; ++i)
                    {
                        args.Add(Read(stream));
                    }
                }
                return TypeID.FromValue(typeValue, args);
            }

            /// <summary>
            /// When TypeID.FromType finds no id, the Null id is written, followed by the short
            /// assembly-qualified name, or by an empty string for a null type.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                var type = (Type)value;
                var typeID = TypeID.FromType(type, false);
                Write(stream, typeID);
                if (typeID == TypeID.Null)
                {
                    // No ID was found, so we will serialize the string.
                    var str = type != null ?  type.GetShortAssemblyQualifiedName() : null;
                    str = str ?? "";
                    stream.Write(str, 0);
                }
            }

            /// <summary>
            /// An empty name reads back as a null Type. Any other name is looked up with
            /// MoreReflection.GetType.
            /// </summary>
            public override object Read(BitStream stream, Type t, int bits, WorkBuffer workBuffer)
            {
                var typeID = Read(stream);
                if (typeID == TypeID.Null)
                {
                    var typeName = stream.Read<string>(0);
                    return string.IsNullOrEmpty(typeName) ? null : MoreReflection.GetType(typeName);
                }
                return TypeID.GetType(typeID);
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses DateTime.ToBinary, a 64-bit value that keeps the Kind along with the ticks, so
        /// FromBinary restores both. The bits argument is ignored.
        /// </summary>
        private class DateTimeSerializer : Serializer
        {
            public DateTimeSerializer() : base(64, 64) { }
            public DateTimeSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var dateTime = (DateTime)value;
                stream.WriteLong(dateTime.ToBinary());
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var value = stream.ReadLong();
                var result = DateTime.FromBinary(value);
                return result;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Ticks go as a 64-bit long. The bits argument is ignored.
        /// </summary>
        private class TimespanSerializer : Serializer
        {
            public TimespanSerializer() : base(64, 64) { }
            public TimespanSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var dateTime = (TimeSpan)value;
                stream.WriteLong(dateTime.Ticks);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var value = stream.ReadLong();
                var result = TimeSpan.FromTicks(value);
                return result;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the offset's clock time as a DateTime with unspecified Kind (through
        /// DateTimeSerializer) plus the offset's ticks, 128 bits in all. The
        /// DateTimeOffset(DateTime, TimeSpan) constructor accepts any offset for an unspecified
        /// Kind, which is why the ticks are wrapped this way.
        /// </summary>
        private class DateTimeOffsetSerializer : Serializer
        {
            public DateTimeOffsetSerializer() : base(80, 80) { }
            public DateTimeOffsetSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var dateTimeOffset = (DateTimeOffset)value;
                var dateTime = new DateTime(dateTimeOffset.Ticks);
                var offset = dateTimeOffset.Offset;
                stream.Write(dateTime);
                stream.WriteLong(offset.Ticks);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var dateTime = stream.Read<DateTime>();
                var offset = TimeSpan.FromTicks(stream.ReadLong());
                var result = new DateTimeOffset(dateTime, offset);
                return result;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the width evenly over X, Y and Z.
        /// </summary>
        private class Vector3Serializer : Serializer
        {
            public Vector3Serializer() : base(96, 96) { }
            public Vector3Serializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var vec = (Vector3)value;
                // The default of 96 gives 32 bits per component, and 48 would give 16. Any
                // remainder of bits / 3 is dropped.
                int account = bits / 3;
                stream.WriteFloat(vec.X, account);
                stream.WriteFloat(vec.Y, account);
                stream.WriteFloat(vec.Z, account);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var result = Vector3.Zero;
                int account = bits / 3;
                result.X = stream.ReadFloat(account);
                result.Y = stream.ReadFloat(account);
                result.Z = stream.ReadFloat(account);
                return result;
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// A string goes as a 32-bit UTF-16 byte count (-1 for null) followed by the bytes.
        /// Example: "Hi" is 4 bytes, so it costs 32 + 32 = 64 bits. An empty string writes count 0
        /// and nothing else.
        /// </summary>
        private class StringSerializer : Serializer
        {
            public StringSerializer() : base(16, 16) { }
            public StringSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var str = (string)value;
                if (str == null)
                {
                    stream.WriteInt(-1, 0);
                    return;
                }
                var bytes = System.Text.Encoding.Unicode.GetBytes(str);
                stream.WriteInt(bytes.Length, 0);
                stream.WriteBits(bytes, bytes.Length * 8);
            }

            /// <summary>
            /// Count 0 returns String.Empty without reading further. Otherwise exactly strLength
            /// bytes are read and decoded as UTF-16.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var strLength = stream.ReadInt();
                if (strLength == -1)
                    return null;

                if (strLength == 0)
                    return String.Empty;

                var bytes = stream.ReadBits(strLength * 8, strLength * 8);
                return new string(System.Text.Encoding.Unicode.GetChars(bytes));
            }

            public override object Peek(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the time as its Milliseconds float at the given width, 32 bits by default.
        /// </summary>
        private class TimeSerializer : Serializer
        {
            public TimeSerializer() : base(32, 32) { }
            public TimeSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var timeValue = (Time)value;
                stream.WriteFloat(timeValue.Milliseconds, bits);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return Time.FromMilliseconds(stream.ReadFloat(bits));
            }
        }

        /// <summary>
        /// Sends the angle as its Radians float at the given width, 32 bits by default.
        /// </summary>
        private class AngleSerializer : Serializer
        {
            public AngleSerializer() : base(32, 32) { }
            public AngleSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var timeValue = (Angle)value;
                stream.WriteFloat(timeValue.Radians, bits);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return Angle.FromRadians(stream.ReadFloat(bits));
            }
        }

        /// <summary>
        /// The order on the wire is W, X, Y, Z, each component getting a quarter of the width: 32
        /// bits at the default of 128.
        /// </summary>
        private class QuaternionSerializer : Serializer
        {
            public QuaternionSerializer() : base(128, 128) { }
            public QuaternionSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }
            protected override byte[] ToByteArray(object value)
            {
                return null;
            }
            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var rotation = (Quaternion)value;
                int account = bits / 4;
                stream.WriteFloat(rotation.W, account);
                stream.WriteFloat(rotation.X, account);
                stream.WriteFloat(rotation.Y, account);
                stream.WriteFloat(rotation.Z, account);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                // Starting from Identity has no effect on the result, because all four components
                // are overwritten.
                var result = Quaternion.Identity;
                int account = bits / 4;
                result.W = stream.ReadFloat(account);
                result.X = stream.ReadFloat(account);
                result.Y = stream.ReadFloat(account);
                result.Z = stream.ReadFloat(account);
                return result;
            }
        }

        /// <summary>
        /// Reflection-based serializer for class and struct types. It writes a null bit, then for
        /// each serializable field or property: a null bit; a bit that is true when the runtime
        /// type differs from the declared one, followed by that runtime type; and the value. Writer
        /// and reader both depend on GetSerializableProperties returning members in the same order
        /// for the same type.
        /// </summary>
        public class ObjectSerializer : Serializer
        {
            public class NoConstructorException : Exception
            {
                private Type Type;

                public NoConstructorException(string message = null, Type type = null, Exception innerException = null) : base(message, innerException)
                {
                    Type = type;
                }
            }

            private World world;

            public ObjectSerializer(World world) : base(1, 1)
            {
                this.world = world;
            }
            public ObjectSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            /// <summary>
            /// Shared by every ObjectSerializer and every stream. The member list for each type is
            /// computed once, on first use.
            /// </summary>
            private static Dictionary<Type, List<FieldOrPropertyInfo>> serializablePropertiesCache = new Dictionary<Type, List<FieldOrPropertyInfo>>();

            /// <summary>
            /// The leading bit is true for null. The instance is created even when its
            /// parameterless constructor is non-public (the true argument). A type without one
            /// raises NoConstructorException, which wraps the MissingMethodException.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var isNull = stream.ReadBool();
                if (isNull == false)
                {
                    object obj = null;
                    try
                    {
                        obj = Activator.CreateInstance(type, true);
                    }
                    catch (MissingMethodException ex)
                    {
                        throw new NoConstructorException($"Cannot synchronize a type  \"{type}\" with no parametless constructor.", type, ex);
                    }
                    foreach (var property in GetSerializableProperties(type))
                    {
                        // Per-member layout as in Write. A true null bit leaves the value null.
                        // For a non-null value, the flag named isSameType, when true, means an
                        // explicit Type follows and is used for reading.
                        var isValueNull = stream.ReadBool();
                        object value = null;
                        if (isValueNull == false)
                        {
                            var isSameType = stream.ReadBool();
                            var valueType = property.FieldOrPropertyType;
                            if (isSameType)
                            {
                                valueType = stream.Read<Type>();
                            }
                            value = stream.Read(valueType);
                        }
                        // Every member is set here, including those that read as null.
                        UnresolvedReference.ResolveAndSetValue(obj, value, property);
                    }
                    return obj;
                }
                return null;
            }

            /// <summary>
            /// The first bit is true for null, the opposite sense of the count-based markers used
            /// by the collection serializers.
            /// </summary>
            public override void Write(BitStream stream, object value, int bits)
            {
                stream.WriteBool(value == null);
                if (value == null)
                    return;
                foreach (var property in GetSerializableProperties(value.GetType()))
                {
                    object propertyValue = property.GetValue(value);
                    var isPropertyNull = propertyValue == null;
                    stream.WriteBool(isPropertyNull);
                    if (isPropertyNull == false)
                    {
                        Type currentTypeClass = property.FieldOrPropertyType;
                        // isSameType is true when the runtime type differs from the declared
                        // member type. The runtime type is then written and used for the value, so
                        // a derived instance keeps its own serializer.
                        var isSameType = property.FieldOrPropertyType != propertyValue.GetType();
                        stream.WriteBool(isSameType);
                        if (isSameType)
                        {
                            currentTypeClass = propertyValue.GetType();
                            stream.Write(currentTypeClass);
                        }
                        stream.Write(propertyValue, currentTypeClass);
                    }
                }
            }

            /// <summary>
            /// Returns the cached member list for the type, building it on first request from
            /// instance fields and properties, public and non-public, that pass
            /// IsPropertySerializable.
            /// </summary>
            private IEnumerable<FieldOrPropertyInfo> GetSerializableProperties(Type type)
            {
                List<FieldOrPropertyInfo> result;
                if (serializablePropertiesCache.TryGetValue(type, out result) == false)
                {
                    var bindingAttributes = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    result = type.GetFieldsOrProperties(bindingAttributes).Where(IsPropertySerializable).ToList();
                    serializablePropertiesCache[type] = result;
                }

                return result;
            }

            /// <summary>
            /// A member must be both readable and writable. An explicit SerializeAttribute's Ignore
            /// wins, then SerializeIgnoreAttribute's Ignore, then privacy. So public members are
            /// included by default, and private members are excluded unless an attribute sets
            /// Ignore to false.
            /// </summary>
            private bool IsPropertySerializable(FieldOrPropertyInfo property)
            {
                if (!property.Gettable || !property.Settable)
                    return false;
                bool serialize = (property.GetCustomAttribute<SerializeAttribute>()?.Ignore
                    ?? property.GetCustomAttribute<SerializeIgnoreAttribute>()?.Ignore
                    ?? property.IsPrivate) == false;
                return serialize;
            }
        }

        /// <summary>
        /// Sends a GameObject as its network id, using the given width, and on read returns
        /// whatever the world's Synchronization finds for that id.
        /// </summary>
        public class GameObjectSerializer : Serializer
        {
            private World World;
            public GameObjectSerializer(World world) : base(32, 32) { this.World = world; }
            public GameObjectSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                stream.WriteInt(((GameObject)value).GetNetworkId(), bits);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var id = stream.ReadInt(bits);
                return World.Synchronization.GetGameObjectByNetworkId(id);
            }
        }

        /// <summary>
        /// Writes a GameObject reference as its id followed by a path string. It accepts either the
        /// reference struct or a raw GameObject.
        /// </summary>
        public class UnresolvedGameObjectSerializer : Serializer
        {
            private World World;
            public UnresolvedGameObjectSerializer(World world) : base(32, 32) { World = world; }
            public UnresolvedGameObjectSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                // A raw GameObject, or null, is wrapped first, so null becomes id -1 with a null
                // path string.
                var target = value is UnresolvedGameObject ? (UnresolvedGameObject)value : new UnresolvedGameObject((GameObject)value);
                stream.WriteInt(target.Id, bits);
                // The path goes with the network id, so a world that never synchronized (a
                // replay's) finds the object by it.
                stream.Write(target.Path ?? (target.Resolve() as GameObject)?.Path, typeof(string), 0);
            }

            /// <summary>
            /// A known id gives a lazy reference that looks up by id and falls back to the path. Id
            /// -1 resolves by path at once, against this serializer's world.
            /// </summary>
            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var id = stream.ReadInt(bits);
                var path = stream.Read<string>();
                if (id != -1) return new UnresolvedGameObject(World, id, path);
                return new UnresolvedGameObject(World, path);
            }
        }

        /// <summary>
        /// Writes the owning GameObject, the component's runtime type and the component's index
        /// among that owner's instances. Read reverses this with GetComponentInstanceAt.
        /// </summary>
        public class ComponentSerializer : Serializer
        {
            public ComponentSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var component = (Component)value;
                var owner = component.GameObject;
                // Writing the owner through the stream turns it into an UnresolvedGameObject, and
                // Read<GameObject> resolves it back.
                stream.Write(owner);
                stream.Write(component.GetType()); // write the actual type in case this is a derived type and not just Component
                stream.WriteInt(owner.GetComponentInstanceIndex(component));
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var owner = stream.Read<GameObject>();
                var componentType = stream.Read<Type>();
                var instanceIndex = stream.ReadInt();
                return owner.GetComponentInstanceAt(componentType, instanceIndex);
            }
        }

        /// <summary>
        /// Writes the owner reference, the component type and the 32-bit Id in that order. Read
        /// returns the reference still unresolved.
        /// </summary>
        public class UnresolvedComponentSerializer : Serializer
        {
            public UnresolvedComponentSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var target = (UnresolvedComponent)value;
                stream.Write(target.Owner);
                stream.Write(target.ComponentType);
                stream.WriteInt(target.Id);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var owner = stream.Read<UnresolvedGameObject>();
                var componentType = stream.Read<Type>();
                var id = stream.ReadInt();
                return new UnresolvedComponent(owner, componentType, id);
            }
        }

        /// <summary>
        /// Encodes a remote call as the method id, the target component reference and its
        /// arguments. Each argument carries a null bit, a bit telling whether its runtime type
        /// differs from the method's parameter type, that type if so, and the value. Both ends get
        /// the parameter types from the world's Synchronization.
        /// </summary>
        public class RPCSerializer : Serializer
        {
            private World World;
            public RPCSerializer(World world) : base(32, 32) { World = world; }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var rpc = (RPC)value;
                stream.Write(rpc.MethodId);
                stream.Write(rpc.UnresolvedComponent);
                var args = rpc.UnresolvedArguments;
                // Parameters are looked up with the resolved component's runtime type, so the
                // target component must resolve at write time.
                var methodParameters = World.Synchronization.GetRPCMethodParameters(rpc.MethodId, rpc.Component.GetType());
                for (int i = 0; i < args.Count; ++i)
                {
                    var arg = args[i];
                    stream.WriteBool(arg == null);
                    if (arg != null)
                    {
                        var differentType = methodParameters[i]?.ParameterType != arg.GetType();
                        stream.WriteBool(differentType);
                        if (differentType)
                        {
                            stream.Write(arg.GetType());
                        }
                        stream.Write(arg);
                    }
                }
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var methodId = stream.Read<int>();
                var comp = stream.Read<UnresolvedComponent>();
                var parameters = World.Synchronization.GetRPCMethodParameters(methodId, comp.ComponentType);

                var args = new List<object>();
                foreach (var p in parameters)
                {
                    // Parameters of type RemoteSource have no bits in the stream and are skipped,
                    // so the argument list holds only the parameters that were sent.
                    if (p.ParameterType == typeof(RemoteSource)) continue;

                    var isNull = stream.ReadBool();
                    if (isNull)
                    {
                        args.Add(null);
                        continue;
                    }
                    var isDifferentType = stream.ReadBool();
                    Type argType = p.ParameterType;
                    if (isDifferentType)
                    {
                        argType = stream.Read<Type>();
                    }
                    // GameObject and Component parameters are read as their reference structs, and
                    // enums as plain 32-bit ints. So the resulting argument array holds references
                    // and ints, not live objects or enum values.
                    var t = BitStream.GetUnresolvedReferenceType(argType) ?? argType;
                    if (t.IsEnum)
                    {
                        t = typeof(int);
                    }
                    // CanRead checks the type's default width before reading. A call that carries
                    // fewer arguments than the method has parameters fails with this message
                    // instead of reading past Length.
                    if (!stream.CanRead(t))
                    {
                        throw new ArgumentException($"Argument {p.Name} is missing for Remote. Did you forget to add the argument in invoke method ?");
                    }
                    args.Add(stream.Read(t));
                }
                return new RPC(methodId, comp, args.ToArray());
            }
        }

        /// <summary>
        /// Writes the result code, the value with a type prefix (it is written as object), and the
        /// id. If the value is an unresolved reference that no longer resolves, the result is
        /// changed to Cancelled before writing.
        /// </summary>
        public class RemoteRequestResponseSerializer : Serializer
        {
            public RemoteRequestResponseSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var response = (RemoteRequestContext.Response)value;
                var unresolvedResult = response.Value as BitStream.IUnresolvedReference;
                var result = response.Result;
                if (unresolvedResult != null && unresolvedResult.Valid == false)
                    result = RemoteRequestContext.Response.ResponseCode.Cancelled;
                stream.Write(result);
                stream.Write(response.Value, typeof(object));
                stream.Write(response.Id);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var result = stream.Read<RemoteRequestContext.Response.ResponseCode>();
                var value = stream.Read<object>();
                // The id is read as a 32-bit unsigned int, so it must have been written with that
                // width.
                var id = stream.ReadUInt();
                return new RemoteRequestContext.Response(result, value, id);
            }
        }

        /// <summary>
        /// Writes the frame id, the command count and each command. Read passes the first int to
        /// the Frame constructor and queues the commands in stream order.
        /// </summary>
        public class FrameSerializer : Serializer
        {
            public FrameSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                var frame = (CommanderComponent.Frame)value;
                stream.WriteInt(frame.FrameId);
                stream.WriteInt(frame.Commands.Count);
                foreach (var cmd in frame.Commands)
                {
                    stream.Write(cmd);
                }
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var size = stream.ReadInt();
                var result = new CommanderComponent.Frame(size);
                for (int count = stream.ReadInt(); count > 0; --count)
                    result.Commands.Enqueue(stream.Read<RPC>());
                return result;
            }
        }

        /// <summary>
        /// Only the ID travels. The reader builds a new ServerData bound to this serializer's
        /// world.
        /// </summary>
        public class ServerDataSerializer : Serializer
        {
            private World World;
            public ServerDataSerializer(World world) : base(32, 32) { World = world; }
            public ServerDataSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                stream.WriteInt(((ServerData)value).ID, bits);
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                var id = stream.ReadInt(bits);
                return new ServerData(World, id);
            }
        }

        /// <summary>
        /// Writes no bits, and the reader substitutes the local world's token. ResolveSerializer
        /// rejects CancellationToken only when no custom serializer is registered for it, because
        /// custom entries are checked first.
        /// </summary>
        public class CancellationTokenSerializer : Serializer
        {
            private World World;
            public CancellationTokenSerializer(World world) : base(0, 0) { World = world; }
            public CancellationTokenSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return World.CancellationToken;
            }
        }

        /// <summary>
        /// Sends the credential as its ToString text and rebuilds it from that string.
        /// </summary>
        public class CredentialSerializer : Serializer
        {
            private World World;
            public CredentialSerializer() : base(16, 16) { }
            public CredentialSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value)
            {
                return null;
            }

            protected override object FromBitSegment(byte[] byteCache, BitSegment segment)
            {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits)
            {
                stream.Write(value.ToString(), typeof(string));
            }

            public override object Read(BitStream stream, Type type, int bits, WorkBuffer workBuffer)
            {
                return new Credential(stream.Read<string>());
            }
        }

        public class BitStreamException : Exception
        {
            public BitStreamException(string message = null, Exception innerException = null) : base(message, innerException)
            {
            }
        }
        public class AnonymousTypeException : Exception
        {
            public AnonymousTypeException(string message = null, Exception innerException = null) : base(message, innerException)
            {
            }
        }
        public class NotSerializableException : Exception
        {
            public NotSerializableException(string message = null, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Flags, so Read | Write (3) marks a stream used both ways. IsReading and IsWriting test
        /// the bits.
        /// </summary>
        [Flags]
        public enum AccessMode
        {
            Read = 1,
            Write = 2,
        }
        /// <summary>
        /// Read resolves any decoded value that implements this when the requested type was mapped
        /// to a reference struct.
        /// </summary>
        public interface IUnresolvedReference
        {
            bool Valid { get; }
            object Resolve();
        }


        /// <summary>
        /// Shared stateless instances used for every primitive type and every enum type.
        /// </summary>
        private static PrimitiveSerializer PrimitivesSerializer = new PrimitiveSerializer();
        private static EnumSerializer EnumsSerializer = new EnumSerializer();
        /// <summary>
        /// Exact-type table consulted after CustomSerializers. The open generic definitions
        /// (List&lt;&gt;, Dictionary&lt;,&gt; and so on) match constructed types through the
        /// generic fallback in ResolveSerializer, and typeof(Array) matches arrays through the
        /// base-type fallback.
        /// </summary>
        private static Dictionary<Type, Serializer> TypeSerializers = new Dictionary<Type, Serializer>
        {
            {typeof(string),        new StringSerializer()},
            {typeof(Time),          new TimeSerializer()},
            {typeof(Angle),         new AngleSerializer()},
            {typeof(Vector3),       new Vector3Serializer()},
            {typeof(Quaternion),    new QuaternionSerializer()},
            {typeof(byte[]),        new BinarySerializer()},
            {typeof(ArraySegment<byte>),        new ArraySegmentSerializer()},
            {typeof(Array),         new ArraySerializer()},
            {typeof(List<>),        new ListSerializer()},
            {typeof(Dictionary<,>), new DictionarySerializer()},
            {typeof(SortedDictionary<,>), new DictionarySerializer()},
            {typeof(Ixtarex.Collections.HashSet<>), new SetSerializer()},
            {typeof(Ixtarex.Collections.SortedSet<>), new SetSerializer()},
            {typeof(DateTime), new DateTimeSerializer()},
            {typeof(TimeSpan), new TimespanSerializer()},
            {typeof(Credential), new CredentialSerializer()},
            {typeof(DateTimeOffset), new DateTimeOffsetSerializer()},
            {typeof(Type), new TypeSerializer()},
        };

        /// <summary>
        /// Bit n of the stream is bit n % 8 (least significant first) of byte n / 8. The array only
        /// grows, and Capacity is its length times 8.
        /// </summary>
        private byte[] streamBuffer;

        /// <summary>
        /// Checked before the built-in table, so an entry here replaces the built-in serializer for
        /// that exact type.
        /// </summary>
        public Dictionary<Type, Serializer> CustomSerializers { get; private set; }
        /// <summary>
        /// Holds the resolved serializer per type, including results reached through base types and
        /// generic definitions. It may be shared with other streams.
        /// </summary>
        public Dictionary<Type, Serializer> ResolvedSerializersCache { get; private set; }

        /// <summary>
        /// Bit offset of the next read or write.
        /// </summary>
        public int Position {  get; private set; }
        /// <summary>
        /// Number of bits that hold data. Writes only append at Length.
        /// </summary>
        public int Length {  get; private set; }

        public AccessMode Mode { get; private set; }

        /// <summary>
        /// Passing 0 as a width means the serializer's default width is used.
        /// </summary>
        public const int DefaultBitSize = 0;

        /// <summary>
        /// Behaves like Array.Resize but logs the old and new sizes and the current GC memory
        /// before rethrowing an OutOfMemoryException.
        /// </summary>
        private static void ArrayResize<T>(ref T[] array, int newSize)
        {
            /*
             We have an OutOfMemoryException inside Array.Resize on some quite old devices.
             This is the same as `Array.Resize`, except we check for failure and log the exception.
             */
            int oldSize = array.Length;

            try
            {
                Array.Resize(ref array, newSize);
            }
            catch (OutOfMemoryException e)
            {
                Log.ErrorWhen(true, $"Array.Resize from {oldSize} to {newSize} FAILED!!!. GC.TotalMemory={GC.GetTotalMemory(false)}", null, null, e);
                throw;
            }
        }

        public bool EnableProfiling { get; set; }

        public bool IsWriting => Mode.HasFlag(AccessMode.Write);
        public bool IsReading => Mode.HasFlag(AccessMode.Read);
        /// <summary>
        /// Tests Position, not Length, so a stream read to its end is not empty, while one rewound
        /// with Seek(0) is.
        /// </summary>
        public bool IsEmpty => Position == 0;

        public int Capacity => streamBuffer.Length * 8;

        /// <summary>
        /// Reused by every primitive read on this stream.
        /// </summary>
        private WorkBuffer workBuffer = new WorkBuffer();

        /// <summary>
        /// A new stream is in Write mode, with a one-byte buffer and its own serializer cache.
        /// </summary>
        public BitStream()
        {
            ResolvedSerializersCache = new Dictionary<Type, Serializer>();
            OpenStream(AccessMode.Write);
        }

        /// <summary>
        /// Resets only the positions. Buffer capacity and old bytes remain, and later writes copy
        /// over them.
        /// </summary>
        public void Clear()
        {
            Position = 0;
            Length = 0;
            // keep same stream buffer
        }
        
        /// <summary>
        /// Equality is by content, through the == operator.
        /// </summary>
        public override bool Equals(object obj)
        {
            var bitstream = obj as BitStream;
            return Equals(bitstream);
        }
        public bool Equals(BitStream bitstream)
        {
            return bitstream != null && bitstream == this;
        }

        /// <summary>
        /// Two streams are equal when they have the same Position and Length and the same bytes up
        /// to ceil(Length / 8). Example: Length 13 compares 2 bytes and passes 3 as the number of
        /// unused bits in the last byte.
        /// </summary>
        public static bool operator ==(BitStream a, BitStream b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (((object)a == null) || ((object)b == null))
                return false;

            if (a.Position != b.Position)
                return false;

            if (a.Length != b.Length)
                return false;

            var bytes = (a.Length + 7) / 8;
            var bits = a.Length % 8;

            var diffBits = bits == 0 ? 0 : 8 - bits;
            return ByteArrayExtentions.UnsafeCompare(a.streamBuffer, b.streamBuffer, bytes, diffBits);
        }

        public static bool operator !=(BitStream a, BitStream b)
        {
            return (a == b) == false;
        }

        /// <summary>
        /// Mixes the buffer array's hash, which for arrays is based on identity, with Position,
        /// Mode and Length.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + streamBuffer.GetHashCode();
            hash = hash * 23 + Position.GetHashCode();
            hash = hash * 23 + Mode.GetHashCode();
            hash = hash * 23 + Length.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Uses the settings' dictionaries when given, and a missing cache gets a fresh one. The
        /// mode defaults to Write.
        /// </summary>
        public BitStream(SerializerSettings serializerSettings, AccessMode mode = AccessMode.Write)
        {
            CustomSerializers = serializerSettings?.CustomSerializers;
            ResolvedSerializersCache = serializerSettings?.ResolvedSerializersCache ?? new Dictionary<Type, Serializer>();
            OpenStream(mode);
        }

        /// <summary>
        /// Copies the other stream's data bytes into a new buffer and shares its serializer tables.
        /// Example: Length 13 copies 2 bytes with padding (8 - 5) % 8 = 3, which gives Length 13
        /// again; Length 16 gives padding 0. Position starts at 0, not at the source's position.
        /// </summary>
        public BitStream(BitStream bitstream, AccessMode mode = AccessMode.Read)
        {
            CustomSerializers = bitstream.CustomSerializers;
            ResolvedSerializersCache = bitstream.ResolvedSerializersCache;
            OpenStream(bitstream.streamBuffer, (bitstream.Length + 7) / 8, (8 - bitstream.Length % 8) % 8, mode);
        }

        /// <summary>
        /// Reads a copy of the whole array, and every bit counts as data.
        /// </summary>
        public BitStream(byte[] buffer)
        {
            ResolvedSerializersCache = new Dictionary<Type, Serializer>();
            OpenStream(buffer, 0, AccessMode.Read);
        }

        /// <summary>
        /// paddingBits unused bits at the end of the last byte are left out of Length.
        /// </summary>
        public BitStream(byte[] buffer, int paddingBits)
        {
            ResolvedSerializersCache = new Dictionary<Type, Serializer>();
            OpenStream(buffer, paddingBits, AccessMode.Read);
        }

        /// <summary>
        /// Shares the settings' tables as given.
        /// </summary>
        public BitStream(byte[] buffer, SerializerSettings serializersSettings)
        {
            CustomSerializers = serializersSettings.CustomSerializers;
            ResolvedSerializersCache = serializersSettings.ResolvedSerializersCache;
            OpenStream(buffer, 0, AccessMode.Read);
        }

        public BitStream(ArraySegment<byte> buffer, int paddingBits)
        {
            ResolvedSerializersCache = new Dictionary<Type, Serializer>();
            OpenStream(buffer, paddingBits, AccessMode.Read);
        }

        public BitStream(ArraySegment<byte> buffer, SerializerSettings serializersSettings)
        {
            CustomSerializers = serializersSettings.CustomSerializers;
            ResolvedSerializersCache = serializersSettings.ResolvedSerializersCache;
            OpenStream(buffer, 0, AccessMode.Read);
        }

        public void OpenStream(byte[] buffer, int paddingBits = 0, AccessMode mode = AccessMode.Read) // unsigned int byte aligned buffer
        {
            OpenStream(buffer, buffer.Length, paddingBits, mode);
        }

        /// <summary>
        /// Always copies the first length bytes into a new buffer, so the caller may reuse its
        /// array afterwards. Example: length 3 and paddingBits 5 give Length 19.
        /// </summary>
        public void OpenStream(byte[] buffer, int length, int paddingBits = 0, AccessMode mode = AccessMode.Read) // unsigned int byte aligned buffer
        {
            Mode = mode;
            streamBuffer = new byte[length];
            Buffer.BlockCopy(buffer, 0, streamBuffer, 0, length);

            Length = (length * 8) - paddingBits;
            Position = 0;
        }

        /// <summary>
        /// Copies Count bytes starting at Offset. Length is Count * 8 minus the padding.
        /// </summary>
        public void OpenStream(ArraySegment<byte> buffer, int paddingBits = 0, AccessMode mode = AccessMode.Read) // unsigned int byte aligned buffer
        {
            Mode = mode;
            streamBuffer = new byte[buffer.Count];
            Buffer.BlockCopy(buffer.Array, buffer.Offset, streamBuffer, 0, buffer.Count);

            Length = (buffer.Count * 8) - paddingBits;
            Position = 0;
        }

        /// <summary>
        /// Starts empty with a one-byte (8-bit) buffer, which WriteBits grows as needed.
        /// </summary>
        public void OpenStream(AccessMode mode = AccessMode.Write)
        {
            Mode = mode;
            streamBuffer = new byte[1];
            Length = 0;
            Position = 0;
        }

        /// <summary>
        /// Example: bits 12 stays 12, while bits 0 for an int gives 32 from the serializer's
        /// default.
        /// </summary>
        private static int CalculateBitSize(int bits, Serializer serializer, Type type)
        {
            return (bits != BitStream.DefaultBitSize) ? bits : serializer.GetDefaultBitSize(type);
        }

        /// <summary>
        /// Returns the used bytes, ceil(Length / 8), as a view over the internal buffer, not a
        /// copy. Example: 13 bits pack into 2 bytes, and the receiver must pass 3 padding bits to
        /// get Length 13 back.
        /// </summary>
        public ArraySegment<byte> Pack()
        {
            return new ArraySegment<byte>(streamBuffer, 0, (((Length + 7) / 8)));
        }

        /// <summary>
        /// Prepares like Write (type prefix for object, reference mapping), then lets the
        /// serializer write a delta against previousValue. The dictionary and set serializers
        /// expect previousValue to be a BitStream holding the previous full write.
        /// </summary>
        public void WriteDelta(object value, Type type, object previousValue, int bits = DefaultBitSize)
        {
            Serializer serializer; int b; PrepareWrite(ref value, ref type, bits, out serializer, out b);
            serializer.WriteDelta(this, value, previousValue, b);
        }

        /// <summary>
        /// Appends all Length bits of the other stream starting at its bit 0, whatever that
        /// stream's Position is.
        /// </summary>
        public void Write(BitStream stream)
        {
            WriteBits(stream.streamBuffer, stream.Length);
        }

        /// <summary>
        /// The type decides the serializer. Passing typeof(object) makes the stream write the
        /// runtime type first, so Read(typeof(object)) can pick the same serializer.
        /// </summary>
        public void Write(object value, Type type, int bits = DefaultBitSize)
        {
            Serializer serializer; int b; PrepareWrite(ref value, ref type, bits, out serializer, out b);
            serializer.Write(this, value, b);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are left out of builds that
        /// do not define ENGINE_EDITABLE.
        /// </summary>
        [Conditional("ENGINE_EDITABLE")]
        private void AddBitsSent(int bits)
		{
            if(EnableProfiling)
            { }
        }

        /// <summary>
        /// The order mirrors Read. The type prefix for object comes first; then a Component or
        /// GameObject value is replaced by its reference struct; then the serializer and width are
        /// chosen for the final type. Example: Write(player, typeof(object)) writes player's
        /// runtime type, then an UnresolvedGameObject id and path.
        /// </summary>
        private void PrepareWrite(ref object value, ref Type type, int bits, out Serializer serializer, out int b)
        {
            if (type == typeof(object))
            {
                // A null value is announced as object, so it goes to whatever serializer is
                // registered for object.
                type = (value?.GetType()) ?? typeof(object);
                Write(type, 0); // always write the bit type explicitly, don't specify any size
            }
            var unresolvedReferenceType = GetUnresolvedReferenceType(type);
            if (unresolvedReferenceType != type)
            {
                type = unresolvedReferenceType;
                value = CreateUnresolvedReference(type, value);
            }
            serializer = GetSerializer(type);
            b = CalculateBitSize(bits, serializer, type);
        }

        /// <summary>
        /// Needs a non-null value, because the type comes from value.GetType(). Use the overload
        /// that takes a type to write null.
        /// </summary>
        public void Write(object value, int bits = DefaultBitSize)
        {
            Write(value, value.GetType(), bits);
        }

        /// <summary>
        /// Typed writes skip the serializer lookup and go straight to the shared primitive
        /// serializer. Width 0 picks the table width, which is 1 bit for bool.
        /// </summary>
        public void WriteBool(bool value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(bool));
            PrimitivesSerializer.WriteBool(this, value, bitsWidth);
        }

        public void WriteByte(byte value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(byte));
            PrimitivesSerializer.WriteByte(this, value, bitsWidth);
        }

        public void WriteUShort(ushort value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(ushort));
            PrimitivesSerializer.WriteUShort(this, value, bitsWidth);
        }

        public void WriteUInt(uint value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(uint));
            PrimitivesSerializer.WriteUInt(this, value, bitsWidth);
        }

        public void WriteULong(ulong value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(ulong));
            PrimitivesSerializer.WriteULong(this, value, bitsWidth);
        }

        public void WriteShort(short value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(short));
            PrimitivesSerializer.WriteShort(this, value, bitsWidth);
        }

        /// <summary>
        /// Example: WriteInt(5) costs 32 bits, while WriteInt(5, 3) costs 3 bits and reads back
        /// correctly only with ReadInt(3).
        /// </summary>
        public void WriteInt(int value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(int));
            PrimitivesSerializer.WriteInt(this, value, bitsWidth);
        }

        public void WriteLong(long value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(long));
            PrimitivesSerializer.WriteLong(this, value, bitsWidth);
        }

        public void WriteFloat(float value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(float));
            PrimitivesSerializer.WriteFloat(this, value, bitsWidth);
        }

        public void WriteDouble(double value, int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(double));
            PrimitivesSerializer.WriteDouble(this, value, bitsWidth);
        }

        /// <summary>
        /// Mirror of PrepareWrite. It reads a Type first when asked for object, maps Component and
        /// GameObject types to their reference structs, and resolves the decoded reference to a
        /// live object or null.
        /// </summary>
        public object Read(Type type, int bits = DefaultBitSize)
        {
            var needsResolving = false;
            if (type == typeof(object))
            {
                type = Read<Type>(); // always read the bit type explicitly, don't specify any size
            }
            var unresolvedReferenceType = GetUnresolvedReferenceType(type);
            if (unresolvedReferenceType != type)
            {
                type = unresolvedReferenceType;
                needsResolving = true;
            }
            var serializer = GetSerializer(type);
            var b = CalculateBitSize(bits, serializer, type);
            var obj = serializer.Read(this, type, b, workBuffer);
            // needsResolving is false when the caller asked for UnresolvedGameObject or
            // UnresolvedComponent itself, so that struct comes back unresolved.
            if (needsResolving && obj is IUnresolvedReference)
            {
                obj = (obj as IUnresolvedReference).Resolve();
            }
            return obj;
        }

        /// <summary>
        /// Goes straight to the serializer, with no object type prefix and no reference mapping,
        /// unlike Read.
        /// </summary>
        public object ReadDelta(Type type, object previousValue, int bits = DefaultBitSize)
        {
            var serializer = GetSerializer(type);
            var b = CalculateBitSize(bits, serializer, type);
            return serializer.ReadDelta(this, type, previousValue, b, workBuffer);
        }

        /// <summary>
        /// Decodes without moving Position. Only primitive types and enums (as their int value)
        /// decode here; the other serializers return null.
        /// </summary>
        public object Peek(Type type, int bits = DefaultBitSize)
        {
            var serializer = GetSerializer(type);
            var b = CalculateBitSize(bits, serializer, type);
            return serializer.Peek(this, type, b, workBuffer);
        }

        /// <summary>
        /// The result is cast, so a null result with a value type T throws.
        /// </summary>
        public T Read<T>(int bits = DefaultBitSize)
        {
            return (T)this.Read(typeof(T), bits);
        }

        public bool ReadBool(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(bool));
            return PrimitivesSerializer.ReadBool(this, b, workBuffer);
        }

        public byte ReadByte(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(byte));
            return PrimitivesSerializer.ReadByte(this, b, workBuffer);
        }

        public ushort ReadUShort(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(ushort));
            return PrimitivesSerializer.ReadUShort(this, b, workBuffer);
        }

        public uint ReadUInt(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(uint));
            return PrimitivesSerializer.ReadUInt(this, b, workBuffer);
        }

        public ulong ReadULong(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(ulong));
            return PrimitivesSerializer.ReadULong(this, b, workBuffer);
        }

        public short ReadShort(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(short));
            return PrimitivesSerializer.ReadShort(this, b, workBuffer);
        }

        /// <summary>
        /// Must use the width the value was written with. The default of 32 matches WriteInt's
        /// default.
        /// </summary>
        public int ReadInt(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(int));
            return PrimitivesSerializer.ReadInt(this, b, workBuffer);
        }

        public long ReadLong(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(long));
            return PrimitivesSerializer.ReadLong(this, b, workBuffer);
        }

        public float ReadFloat(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(float));
            return PrimitivesSerializer.ReadFloat(this, b, workBuffer);
        }

        public double ReadDouble(int bits = DefaultBitSize)
        {
            var bitsWidth = CalculateBitSize(bits, PrimitivesSerializer, typeof(double));
            return PrimitivesSerializer.ReadDouble(this, bitsWidth, workBuffer);
        }

        public T Peek<T>(int bits = DefaultBitSize)
        {
            return (T)this.Peek(typeof(T), bits);
        }

        public bool PeekBool(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(bool));
            return PrimitivesSerializer.PeekBool(this, b, workBuffer);
        }

        public byte PeekByte(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(byte));
            return PrimitivesSerializer.PeekByte(this, b, workBuffer);
        }

        public ushort PeekUShort(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(ushort));
            return PrimitivesSerializer.PeekUShort(this, b, workBuffer);
        }

        public uint PeekUInt(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(uint));
            return PrimitivesSerializer.PeekUInt(this, b, workBuffer);
        }

        public ulong PeekULong(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(ulong));
            return PrimitivesSerializer.PeekULong(this, b, workBuffer);
        }

        public short PeekShort(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(short));
            return PrimitivesSerializer.PeekShort(this, b, workBuffer);
        }

        public int PeekInt(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(int));
            return PrimitivesSerializer.PeekInt(this, b, workBuffer);
        }

        public long PeekLong(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(long));
            return PrimitivesSerializer.PeekLong(this, b, workBuffer);
        }

        public float PeekFloat(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(float));
            return PrimitivesSerializer.PeekFloat(this, b, workBuffer);
        }

        public double PeekDouble(int bits = DefaultBitSize)
        {
            var b = CalculateBitSize(bits, PrimitivesSerializer, typeof(double));
            return PrimitivesSerializer.PeekDouble(this, b, workBuffer);
        }

		/// <summary>
		/// Current bit offset, for use with Seek.
		/// </summary>
		internal int Tell()
        {
            return Position;
        }

		/// <summary>
		/// Moves the bit position without a range check. A later write requires Position to be back
		/// at Length, otherwise WriteBits throws.
		/// </summary>
		internal void Seek(int pos = 0)
        {
            Position = pos;
        }

        /// <summary>
        /// Builds a mask of `lenght` one bits starting at bit `begin`. Example: GetMask(2, 3) =
        /// (0xff &gt;&gt; 5) &lt;&lt; 2 = 0x07 &lt;&lt; 2 = 0x1C. A length of 0 gives 0.
        /// </summary>
        private static int GetMask(int begin, int lenght)
        {
            return (((0xff >> (8 - lenght)) & 0xff) << begin);
        }

        /// <summary>
        /// Copies srcLen bits between arbitrary bit offsets, where bit 0 is the least significant
        /// bit of a byte. Each pass moves as many bits as fit before either side reaches a byte
        /// boundary, keeps the destination bits outside the copied range, and then carries the
        /// offsets into the next byte. dst is passed by ref but never reassigned.
        /// </summary>
        private static void CopyBits(byte[] src, int srcIndex, int srcBegin, int srcLen, ref byte[] dst, int dstIndex, int dstBegin)
        {
            while (srcLen != 0)
            {
                // Example: srcBegin 3, dstBegin 6, srcLen 5. The first pass copies min(5, 2, 5) =
                // 2 bits into dst bits 6 and 7, and the destination moves to the next byte at bit
                // 0. The second pass copies the remaining 3 bits from source bits 5 to 7.
                var minBegin = Math.Min(8 - srcBegin, 8 - dstBegin);
                var copyLen = Math.Min(minBegin, srcLen);

                var dstEnd = dstBegin + copyLen;
                // The left term clears dst bits dstBegin to dstEnd - 1 by keeping GetMask(0,
                // dstBegin) below and GetMask(dstEnd, 8 - dstEnd) above. The right term isolates
                // the source run, shifts it down to bit 0 and then up to dstBegin.
                dst[dstIndex] = (byte)((dst[dstIndex] & (GetMask(0, dstBegin) | GetMask(dstEnd, 8 - dstEnd)))
                                     | (((GetMask(srcBegin, copyLen) & src[srcIndex]) >> srcBegin) << dstBegin));

                srcLen -= copyLen;
                srcBegin += copyLen;
                // srcBegin >> 3 is 1 exactly when this pass reached the end of the source byte,
                // and & 7 then wraps the offset back to 0.
                srcIndex += (srcBegin >> 3);
                srcBegin &= 0x7;

                dstBegin += copyLen;
                dstIndex += (dstBegin >> 3);
                dstBegin &= 0x7;
            }
        }

        private void WriteBits(byte[] buffer, int length)
        {
            WriteBits(buffer, 0, length);
        }

        /// <summary>
        /// Appends `length` bits taken from `buffer` starting at byte `offset`, then sets Length to
        /// the new Position.
        /// </summary>
        private void WriteBits(byte[] buffer, int offset, int length)
        {
            // Writing anywhere but the end is refused, so seeking back and then writing throws
            // NotImplementedException.
            if (Position != Length)
            {
                throw new NotImplementedException("Bitstream only suport appending. To support wrinting in the middle of a strem, the rest of the stream should be cleared.");
            }
            if (Position + length > Capacity)
            {
                // The buffer grows to (current bytes + ceil(length / 8)) * 2, which is enough
                // because Position never exceeds the current capacity. Example: a new 1-byte
                // stream writing 32 bits grows to (1 + 4) * 2 = 10 bytes.
                var extraBitsRequired = (length + 7) / 8;
                ArrayResize(ref streamBuffer, (streamBuffer.Length + extraBitsRequired) * 2);
            }
            CopyBits(buffer, offset, 0, length, ref streamBuffer, Position / 8, Position % 8);
            Position += length;
            Length = Position;
        }

        /// <summary>
        /// Reads at Position without checking Length and then moves past the bits. bufferSize must
        /// be at least length, because it sizes the returned array.
        /// </summary>
        private byte[] ReadBits(int length, int bufferSize)
        {
            var buffer = PeekBits(length, bufferSize);
            Position += length;
            return buffer;
        }

        private void ReadBits(int length, int bufferSize, BitSegment segment)
        {
            PeekBits(length, bufferSize, segment);
            Position += length;
        }

        /// <summary>
        /// Allocates a new array of ceil(bufferSize / 8) bytes and copies the bits into it from bit
        /// 0, so the result never shares the stream buffer.
        /// </summary>
        private byte[] PeekBits(int length, int bufferSize)
        {
            var buffer = new byte[((bufferSize + 7) / 8)];
            CopyBits(streamBuffer, (Position / 8), (Position % 8), length, ref buffer, 0, 0);
            return buffer;
        }

        /// <summary>
        /// Only records where the bits are. The segment refers to the live stream buffer rather
        /// than a copy, and no bounds are checked.
        /// </summary>
        private void PeekBits(int length, int bufferSize, BitSegment segment)
        {
            segment.Bits = streamBuffer;
            segment.BitLength = length;
            segment.ByteIndex = (Position / 8);
            segment.BitIndex = (Position % 8);
        }

        /// <summary>
        /// Example: with Position 40 and Length 64, 24 more bits remain, so CanRead(32) is false.
        /// </summary>
        private bool CanRead(int length)
        {
            return ((Position + length) <= Length);
        }

        /// <summary>
        /// Checks only the serializer's default width, for example 32 bits for int or 16 for
        /// string. For values of variable length that is a lower bound, not the full size.
        /// </summary>
        public bool CanRead<T>()
        {
            return CanRead(GetSerializer(typeof(T)).GetDefaultBitSize(typeof(T)));
        }
        public bool CanRead(Type type)
        {
            return CanRead(GetSerializer(type).GetDefaultBitSize(type));
        }

        /// <summary>
        /// Memoizes ResolveSerializer per type. A cached entry stays even if CustomSerializers
        /// changes later.
        /// </summary>
        private Serializer GetSerializer(Type type)
        {
            Serializer serializer;
            if (ResolvedSerializersCache.TryGetValue(type, out serializer) == false)
                ResolvedSerializersCache[type] = serializer = ResolveSerializer(type);
            return serializer;
        }

        /// <summary>
        /// Lookup order: primitives; an exact CustomSerializers entry; an exact built-in entry;
        /// then CancellationToken and types without a namespace are rejected; enums use
        /// EnumsSerializer; a constructed generic uses its generic definition's serializer
        /// (List&lt;int&gt; finds List&lt;&gt;); any other type whose base class is not object
        /// tries that base class recursively (int[] reaches Array); anything else tries
        /// CustomSerializers[object]. If nothing is found, NotSerializableException is thrown.
        /// </summary>
        private Serializer ResolveSerializer(Type type)
        {
            if (type.IsPrimitive)
                return PrimitivesSerializer;

            Serializer serializer;
            if (CustomSerializers == null || CustomSerializers.TryGetValue(type, out serializer) == false)
                if (TypeSerializers.TryGetValue(type, out serializer) == false)
                {
                    if (type == typeof(CancellationToken)) throw new NotSerializableException("CancellationToken is not serializable");
                    if (type.Namespace == null) throw new AnonymousTypeException($"Serialization of anonymous type is not supported ({type})");
                    
                    if (type.IsEnum)
                    {
                        serializer = EnumsSerializer;
                    }
                    else
                    {
                        var baseType = type.BaseType;
                        if (type.IsGenericType)
                        {
                            var generic = type.GetGenericTypeDefinition();
                            // A generic definition looked up as itself gets nothing on this path.
                            // So a constructed generic whose definition has no entry ends in
                            // NotSerializableException, and the object fallback is not tried for
                            // it.
                            if (generic != type)
                            {
                                serializer = GetSerializer(generic);
                            }
                        }
                        else if (baseType != null && baseType != typeof(object))
                        {
                            // Each type on the way up the base chain gets its own cache entry
                            // through GetSerializer.
                            serializer = GetSerializer(baseType);
                        }
                        else
                        {
                            CustomSerializers?.TryGetValue(typeof(object), out serializer);
                        }
                    }
                }
            if (serializer != null)
                return serializer;
            throw new NotSerializableException($"There is no serializer available for type {type}");
        }

        /// <summary>
        /// Wraps a Component or GameObject in its reference struct when targetType asks for one.
        /// Any other value passes through unchanged.
        /// </summary>
        static public object CreateUnresolvedReference(Type targetType, object value)
        {
            if (targetType == typeof(UnresolvedComponent))
            {
                return new UnresolvedComponent((Component)value);
            }
            else if (targetType == typeof(UnresolvedGameObject))
            {
                return new UnresolvedGameObject((GameObject)value);
            }
            return value;
        }

        /// <summary>
        /// Component is tested first. Any Component or GameObject type, including subclasses, maps
        /// to its reference struct, and every other type, including the structs themselves, maps to
        /// itself.
        /// </summary>
        static public Type GetUnresolvedReferenceType(Type type)
        {
            if (typeof(Component).IsAssignableFrom(type))
            {
                return typeof(UnresolvedComponent);
            }
            else if (typeof(GameObject).IsAssignableFrom(type))
            {
                return typeof(UnresolvedGameObject);
            }
            return type;
        }

        public static Type GetUnresolvedReferenceType<T>()
        {
            return GetUnresolvedReferenceType(typeof(T));
        }
    }
}
