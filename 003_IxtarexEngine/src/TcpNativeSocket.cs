/*
 * Implements TcpSocketBase over a native socket object that the "nativeengine" library creates
 * from an OS socket handle. Every native operation goes through a public wrapper. The wrapper
 * reads the stored native pointer, throws ObjectDisposedException once that pointer is zero, and
 * lets native code fill a sequential-layout result struct on the stack. Receive and _Send turn
 * those results into byte counts: transient socket errors become zero and other errors become
 * SocketException. Connection state is derived lazily from a write poll and returns to
 * Disconnected only when a native close succeeds. Dispose destroys the native object unless a
 * subclass took over its lifetime through InitSelf.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Ixtarex.Util;
using Ixtarex.Templates;
namespace Ixtarex.Engine
{
    public class TcpNativeSocket : TcpSocketBase, IDisposable, INativeReference
    {
        /// <summary>
        /// Filled by native receive. A positive Size is the byte count at Data, zero means the peer
        /// closed, and a negative Size means LastError holds a SocketError code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct ReceiveDataInfo
        {
            public Int32 Size;
            public Int32 LastError;
            public IntPtr Data;
        };
        /// <summary>
        /// A negative Size marks a failed send, with LastError holding the SocketError code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SendDataInfo
        {
            public Int32 Size;
            public Int32 LastError;
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SocketAddress
        {
            public UInt32 IP;
            public UInt16 Port;
        };

        /// <summary>
        /// Disconnected is 0, so a new instance starts Disconnected by default.
        /// </summary>
        enum ConnectionState
        {
            Disconnected = 0,
            Connected = 1
        }

        /// <summary>
        /// All entry points use Cdecl, and the bool results are marshaled as a single byte (U1).
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void TcpNativeSocket_Destruct(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TcpNativeSocket_Construct(Int32 socket);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool TcpNativeSocket_CloseSocket(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TcpNativeSocket_SendData(IntPtr self, IntPtr data, Int32 offset, Int32 size, IntPtr ret);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TcpNativeSocket_ReceiveData(IntPtr self, Int32 size, IntPtr ret);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 TcpNativeSocket_GetAvailable(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool TcpNativeSocket_GetPollWrite(IntPtr self, Int32 microseconds);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool TcpNativeSocket_GetHasSocket(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TcpNativeSocket_GetLocalEndPoint(IntPtr self, IntPtr ret);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TcpNativeSocket_GetRemoteEndPoint(IntPtr self, IntPtr ret);

        /// <summary>
        /// Becomes Connected inside IsConnected and goes back to Disconnected in Close and
        /// CloseAsync.
        /// </summary>
        ConnectionState State;
        /// <summary>
        /// Holds the time of the first failure in the current run of failed receives and is reset
        /// by any successful receive.
        /// </summary>
        DateTime errorTime;

        public override bool IsConnected
        {
            get
            {
                // While a connect is still pending, the zero-timeout write poll returns false and
                // State stays Disconnected. Once the socket is writable, State becomes Connected,
                // and later reads return without polling.
                if (State == ConnectionState.Disconnected && PollWrite(0))
                {
                    State = ConnectionState.Connected;
                }
                return State == ConnectionState.Connected;
            }
        }

        public override EndPoint LocalEndPoint
        {
            get
            {
                var native = GetLocalEndPoint();
                // The UInt32 from native code is widened to the IPAddress(Int64) constructor, and
                // the port is used unchanged.
                var ip = new IPAddress(native.IP);
                return new IPEndPoint(ip, native.Port);
            }
        }

        public override EndPoint RemoteEndPoint
        {
            get
            {
                var native = GetRemoteEndPoint();
                var ip = new IPAddress(native.IP);
                return new IPEndPoint(ip, native.Port);
            }
        }

        public override int Available
        {
            get
            {
                return GetAvailable();
            }
        }

        public override bool PollWrite(int microseconds)
        {
            return GetPollWrite(microseconds);
        }

        public override bool HasSocket
        {
            get
            {
                return GetHasSocket();
            }
        }

        public int DisconnectErrorSocketAfterMs { get; set; } = 5000;

        private bool autoDestroy = true;

        /// <summary>
        /// The native object is created before the MessageReader, so the reader is built on a
        /// socket that already has a live native pointer.
        /// </summary>
        public TcpNativeSocket(int socket)
        {
            ConstructNative(socket);
            messageReader = new MessageReader(this);
        }
        public override int Receive(byte[] buffer, int offset, int bufferSize)
        {
            // Asks native code to read up to bufferSize bytes, which are then copied into buffer
            // starting at offset. The buffer must have bufferSize free bytes after offset.
            var result = ReceiveData(bufferSize);
            var size = result.Size;
            if(size > 0)
            {
                Marshal.Copy(result.Data, buffer, offset, result.Size);
                errorTime = default;
                return result.Size;
            }

            // Native code reports zero bytes when the peer has closed, so the socket is closed and
            // 0 is returned, the same value as "no data yet".
            if(size == 0)
            {
                Close();
                return 0;
            }

            var err = (SocketError)result.LastError;

            // Only the first failure of a run sets the time, and later failures keep it.
            if(errorTime == default)
                errorTime = DateTime.Now;

            // WouldBlock and the three transient codes all return 0 like an empty read. Any other
            // code is raised as a SocketException with that numeric code.
            switch(err)
            {
                case SocketError.WouldBlock:
                    return 0;

                case SocketError.IOPending:
                case SocketError.NoBufferSpaceAvailable:
                case SocketError.TryAgain:
                    return 0;

                default:
                    throw new SocketException(EnumExtensions.ToInt(err));
            }
        }

        public async override Task CloseAsync(CancellationToken ct)
        {
            // State changes and OnDisconnected runs only when native close reports success, so a
            // failed close raises no event.
            if(CloseSocket())
            {
                State = ConnectionState.Disconnected;
                OnDisconnected();
            }
        }

        public override void Close()
        {
            // The base class closes first, then the native socket.
            base.Close();
            if(CloseSocket())
            {
                State = ConnectionState.Disconnected;
                OnDisconnected();
            }
        }

        private Int32 _Send(byte[] bytes, int offset, int count)
        {
            // The array is pinned so native code sees a fixed address, and the pin is released as
            // soon as the native call returns. The offset is passed separately rather than added
            // to the pointer.
            GCHandle bytesH = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var p = bytesH.AddrOfPinnedObject();
            var sendResult = SendData(p, offset, count);
            bytesH.Free();
            // For IOPending, NoBufferSpaceAvailable and TryAgain, the switch breaks and the
            // negative Size is returned as is. The list overload stops on any count that is not
            // above zero.
            if(sendResult.Size < 0)
            {
                var err = (SocketError)sendResult.LastError;
                switch(err)
                {
                    case SocketError.IOPending:
                    case SocketError.NoBufferSpaceAvailable:
                    case SocketError.TryAgain:
                        break;
                    case SocketError.WouldBlock:
                        return 0;

                    default:
                        throw new SocketException(EnumExtensions.ToInt(err));
                }
            }

            return sendResult.Size;
        }

        /// <summary>
        /// Sends the segments in order and returns the bytes accepted before the first short or
        /// failed write. Example: with segments of 10, 20 and 30 bytes, a full first send and a
        /// 5-byte second send give 15, and the third segment is not tried.
        /// </summary>
        protected override Int32 _Send(List<ArraySegment<byte>> buffers)
        {
            var result = 0;
            foreach(var buffer in buffers)
            {
                var sentCount = _Send(buffer.Array, buffer.Offset, buffer.Count);
                if(sentCount <= 0)
                    break;
                else if(sentCount != buffer.Count)
                {
                    result += sentCount;
                    break;
                }
                else
                    result += sentCount;
            }

            return result;
        }

        /// <summary>
        /// The wrappers read the native pointer through this interface member.
        /// </summary>
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self { get { return self; } }

        /// <summary>
        /// IntPtr.Zero means there is no native object: it was never created or has been destroyed.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self = IntPtr.Zero;


        /// <summary>
        /// Lets Dispose2 run its work only once.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Raised only on explicit disposal, never from the finalizer path.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// используется для классов-наследников, которые хотят полностью контроллировать memory management
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            // With autoDestroy false, the subclass owns the native object. CloseHandle leaves it
            // alone, and the finalizer is suppressed at once.
            self = _self;
            this.autoDestroy = autoDestroy;
            if(!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }
        
        /// <summary>
        /// Destroys the native object only if one exists and this class owns it, then zeroes the
        /// pointer so every wrapper throws ObjectDisposedException afterwards.
        /// </summary>
        private void CloseHandle()
        {
            if(self != IntPtr.Zero && autoDestroy)
            {
                TcpNativeSocket_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Disposes, then suppresses the finalizer so its warning is not printed for a disposed
        /// object.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes the public call through the explicit IDisposable implementation, so both paths
        /// share one body.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Raises Disposing only when disposing is true, then releases the native handle. The
        /// disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if(!this.disposed)
            {
                if(disposing)
                {
                    Disposing?.Invoke();
                }

                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only writes a warning; the native object is released only through Dispose.
        /// </summary>
        ~TcpNativeSocket()
        {
            Console.WriteLine("WARNING: Object of type TcpNativeSocket was not disposed");
        }


        /// <summary>
        /// Virtual so subclasses can build the native object differently, for example by calling
        /// InitSelf with autoDestroy false.
        /// </summary>
        protected virtual void ConstructNative(int socket)
        {
            this.InitSelf(TcpNativeSocket_Construct(socket));
        }
        /// <summary>
        /// Returns:
        ///     True if the socket is closed successfully, False if an error occurred.
        /// </summary>
        public bool CloseSocket()
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_CloseSocket. TcpNativeSocket is disposed.");
            }

            return TcpNativeSocket_CloseSocket(p);
        }

        public TcpNativeSocket.SendDataInfo SendData(IntPtr data, Int32 offset, Int32 size)
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_SendData. TcpNativeSocket is disposed.");
            }

            SendDataInfo ret = default(SendDataInfo);
            unsafe
            {
                // ret is a local on the stack, so its address stays fixed for the call and needs
                // no pinning, and native code writes the result into it directly.
                IntPtr ret_impl = (System.IntPtr)(&ret);

                TcpNativeSocket_SendData(p, data, offset, size, ret_impl);
            }
            return ret;
        }

        public TcpNativeSocket.ReceiveDataInfo ReceiveData(Int32 size)
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_ReceiveData. TcpNativeSocket is disposed.");
            }

            ReceiveDataInfo ret = default(ReceiveDataInfo);
            unsafe
            {
                // ReceiveDataInfo.Data is copied out in Receive right after this returns.
                IntPtr ret_impl = (System.IntPtr)(&ret);

                TcpNativeSocket_ReceiveData(p, size, ret_impl);
            }
            return ret;
        }

        public Int32 GetAvailable()
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_GetAvailable. TcpNativeSocket is disposed.");
            }

            return TcpNativeSocket_GetAvailable(p);
        }

        public bool GetPollWrite(Int32 microseconds)
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_GetPollWrite. TcpNativeSocket is disposed.");
            }

            return TcpNativeSocket_GetPollWrite(p, microseconds);
        }

        /// <summary>
        /// Backs HasSocket and asks native code whether it still holds an OS socket.
        /// </summary>
        public bool GetHasSocket()
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_GetHasSocket. TcpNativeSocket is disposed.");
            }

            return TcpNativeSocket_GetHasSocket(p);
        }

        public TcpNativeSocket.SocketAddress GetLocalEndPoint()
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_GetLocalEndPoint. TcpNativeSocket is disposed.");
            }

            SocketAddress ret = default(SocketAddress);
            unsafe
            {
                IntPtr ret_impl = (System.IntPtr)(&ret);

                TcpNativeSocket_GetLocalEndPoint(p, ret_impl);
            }
            return ret;
        }

        public TcpNativeSocket.SocketAddress GetRemoteEndPoint()
        {
            IntPtr p = ((INativeReference)this).Self;
            if(p == IntPtr.Zero)
            {
                throw new ObjectDisposedException("TcpNativeSocket", "Failed to call TcpNativeSocket_GetRemoteEndPoint. TcpNativeSocket is disposed.");
            }

            SocketAddress ret = default(SocketAddress);
            unsafe
            {
                IntPtr ret_impl = (System.IntPtr)(&ret);

                TcpNativeSocket_GetRemoteEndPoint(p, ret_impl);
            }
            return ret;
        }


    };

}
