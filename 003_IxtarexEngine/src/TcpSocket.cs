using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Ixtarex.Engine
{
    public class TcpSocket : TcpSocketBase, IDisposable
    {
        public TcpSocket(Socket socket = null)
        {
            Socket = socket;
            messageReader = new MessageReader(this);
        }

        public override EndPoint LocalEndPoint { get { return Socket?.LocalEndPoint; } }
        public override EndPoint RemoteEndPoint { get { return Socket?.RemoteEndPoint; } }
        public override bool HasSocket { get { return Socket != null; } }
        public override bool IsConnected { get { return Socket?.Connected ?? false; } }

        public override async Task CloseAsync(CancellationToken ct)
        {
            if(Socket != null)
            {
                try
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch(Exception)
                {
                }

                try
                {
                    await DisconnectAsyncImpl(ct);
                }
                catch(Exception)
                {
                }

                Socket = null;
                OnDisconnected();
            }
        }

       
        private async Task DisconnectAsyncImpl(CancellationToken ct)
        {
            TaskCompletionSource<ResultWithException> tcs = new TaskCompletionSource<ResultWithException>();

            IAsyncResult iar = null;
            iar = Socket?.BeginDisconnect(true, c =>
            {
                try
                {
                    Socket?.EndDisconnect(c);
                    tcs.TrySetResult(true);
                }
                catch(Exception exp)
                {
                    tcs.TrySetResult(exp);
                }
            }, null);


            using(ct.Register(() => Socket?.Close()))
            {
                var res = await tcs.Task;

                if(!res)
                    throw res.Exception;
            }
        }



        public override void Close()
        {
            base.Close();
            if(Socket != null)
            {
                try
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch(Exception)
                {
                }

                try
                {
                    Socket.Close(1);
                }
                catch(Exception)
                {
                }

                
                Socket = null;
                OnDisconnected();
            }
        }

        private async Task ConnectAsyncImpl(IPAddress host, int port, CancellationToken ct)
        {
            TaskCompletionSource<ResultWithException> tcs = new TaskCompletionSource<ResultWithException>();

            IAsyncResult iar = null;
            iar = Socket?.BeginConnect(host, port, c =>
            {
                try
                {
                    Socket?.EndConnect(c);
                    tcs.TrySetResult(true);
                }
                catch(Exception exp)
                {
                    tcs.TrySetResult(exp);
                }
            }, null);

            using(ct.Register(() => Socket?.Close()))
            {
                var res = await tcs.Task;
                if(!res)
                    throw res.Exception;
            }
        }


        public virtual async Task ConnectAsync(string host, int port, CancellationToken ct)
        {
            var addr = await Dns.GetHostAddressesAsync(host);

            var ip = addr.First();

            ct.ThrowIfCancellationRequested();

            Socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            await ConnectAsyncImpl(ip, port, ct);

            ct.ThrowIfCancellationRequested();

            OnConnected();
        }

        public override void Update()
        {
            // A failed send clears Socket.Connected and the base then skips its update, so a
            // socket that was connected at the last update and no longer is, is closed here.
            if(wasConnected && Socket != null && !Socket.Connected)
                Close();
            wasConnected = IsConnected;
            base.Update();
        }

        public override int Available
        {
            get
            {
                try
                {
                    return Socket?.Available ?? 0;
                }
                catch(SocketException)
                {
                    return 0;
                }
            }
        }

        public override bool PollWrite(int microseconds)
        {
            try
            {
                return Socket?.Poll(microseconds, SelectMode.SelectWrite) ?? false;
            }
            catch(SocketException)
            {
                return false;
            }
        }

        public override int Receive(byte[] buffer, int offset, int bufferSize)
        {
            if(Socket == null )
                return 0;
            if(!Socket.Connected)
            {
                Close();
                return 0;
            }            

            if(Socket.Available == 0)
            {
                // Readable with still nothing to read: the peer closed the connection.
                if(Socket.Poll(0, SelectMode.SelectRead) && Socket.Available == 0)
                    Close();
                return 0;
            }

            try
            {
                return Socket?.Receive(buffer, offset, bufferSize, SocketFlags.None) ?? 0;
            }
            catch(SocketException)
            {
                return 0;
            }
        }

        bool ProcessReceiveException(SocketException e)
        {
            if (e.SocketErrorCode == SocketError.WouldBlock)
            {
                // временная ошибка.нужно повторить.
                return true;
            }
            else if (e.SocketErrorCode == SocketError.TryAgain ||
                e.SocketErrorCode == SocketError.IOPending ||
                e.SocketErrorCode == SocketError.NoBufferSpaceAvailable ||
                e.SocketErrorCode == SocketError.TimedOut)
            {
                return true;
            }

            return false;
        }

        protected override Int32 _Send(List<ArraySegment<byte>> buffers)
        {
            Int32 result = 0;
            try
            {
                if ( buffers.AggregateCount() > 0 && Socket != null)
                {
                    result = Socket.Send(buffers);
                }
            }
            catch (SocketException)
            {
            }
#if DEBUG
            System.Diagnostics.Trace.Assert( result <= buffers.AggregateCount() , "result  "+ result.ToString() + " " + buffers.AggregateCount().ToString());
#endif

            return result;
        }

        bool processSendException(SocketException e)
        {

            if (e.SocketErrorCode == SocketError.TryAgain ||
            e.SocketErrorCode == SocketError.IOPending ||
            e.SocketErrorCode == SocketError.NoBufferSpaceAvailable ||
            e.SocketErrorCode == SocketError.TimedOut)
            {
                // повторить
                return true;
            }

            if (e.SocketErrorCode == SocketError.WouldBlock)
            {
                return true;
            }

            return false;
        }

        protected Socket Socket
        {
            get { return socket; }
            set
            {
                socket = value;
                if (socket != null)
                {
                    socket.Blocking = false;
                    socket.SendBufferSize = 128 * 1024;
                    socket.ReceiveBufferSize = 128 * 1024;
                }
            }
        }


        private Socket socket = null;
        private bool wasConnected;
        

        public void Dispose()
        {
            Socket?.Dispose();
            Socket = null;
        }
    }
}
