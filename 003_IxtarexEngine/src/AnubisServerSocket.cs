/*
 * Wraps an existing socket and answers the Anubis handshake itself, so a client can reach a local
 * game without a lobby server. The constructor sends a greeting at once. A "login" message stores
 * the credential and fed id and gets a success reply. A "connect game" message gets a slot reply,
 * marks the client connected and raises Connected. Every other Anubis message is raised unchanged
 * to this object's subscribers. Most other members delegate straight to the wrapped socket or
 * re-raise its events with this object as sender.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    public class AnubisServerSocket : ITcpSocket
    {
        /// <summary>
        /// Set only in the "connect game" branch and never cleared, so IsConnected reports
        /// handshake progress, not the transport state.
        /// </summary>
        bool ConnectedToClient;
        ITcpSocket socket;
        public Credential Credential { get; protected set; }
        public string FedId { get; protected set; }

        public int Available { get { return socket.Available; } }

        public int BytesToSend { get { return socket.BytesToSend; } }

        public bool IsConnected { get { return ConnectedToClient; } }
        public bool PollWrite(int microseconds)
        {
            return socket.PollWrite(microseconds);
        }

        public TransportProtocol TransportProtocol { get { return socket.TransportProtocol; } }

        public System.Net.EndPoint LocalEndPoint { get { return socket.LocalEndPoint; } }

        public System.Net.EndPoint RemoteEndPoint { get { return socket.RemoteEndPoint; } }

        public event ItemEventHandler<ArraySegment<byte>> DataReceived;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler DisconnectionDetected;
        public event EventHandler SendBufferEmpty;
        public event ItemEventHandler<ArraySegment<byte>> ControlMessageReceived;
        public event ItemEventHandler<ArraySegment<byte>> AnubisMessageReceived;

        readonly ConcurrentQueue<TaskCompletionSource<byte[]>> asyncReceive = new ConcurrentQueue<TaskCompletionSource<byte[]>>();

        /// <summary>
        /// Hooks the forwarding handlers before sending the greeting. Its nonce "FakeNonce" is what
        /// makes AnubisClientSocket skip the access token and send test credentials in its login.
        /// </summary>
        public AnubisServerSocket(ITcpSocket socket)
        {
            this.socket = socket;

            socket.DataReceived += Socket_DataReceived;
            socket.ControlMessageReceived += Socket_ControlMessageReceived;
            socket.AnubisMessageReceived += Socket_AnubisMessageReceived;
            socket.Disconnected += Socket_Disconnected;
            socket.DisconnectionDetected += Socket_DisconnectionDetected;
            socket.SendBufferEmpty += Socket_SendBufferEmpty;

            // This will send the handshake
            SendAnubisMessage(new JObject
            {
                   { "action", "create connection" },
                   { "success", true },
                   { "nonce", "FakeNonce" }
            });


        }
        ~AnubisServerSocket()
        {
            if (socket != null)
            {

                socket.DataReceived -= Socket_DataReceived;
                socket.ControlMessageReceived -= Socket_ControlMessageReceived;
                socket.AnubisMessageReceived -= Socket_AnubisMessageReceived;
                socket.Disconnected -= Socket_Disconnected;
                socket.DisconnectionDetected -= Socket_DisconnectionDetected;
                socket.SendBufferEmpty -= Socket_SendBufferEmpty;

            }
        }
        public async Task CloseAsync(CancellationToken ct)
        {
            await socket.CloseAsync(ct);
        }

        public void Close()
        {
            socket.Close();
        }
        void Socket_Disconnected(object sender, EventArgs e)
        {
            if (Disconnected != null)
                Disconnected(this, e);
        }
        void Socket_DisconnectionDetected(object sender, EventArgs e)
        {
            if (DisconnectionDetected != null)
                DisconnectionDetected(this, e);
        }
        void Socket_SendBufferEmpty(object sender, EventArgs e)
        {
            if (SendBufferEmpty != null)
                SendBufferEmpty(this, e);
        }
        void Socket_DataReceived(object sender, ItemEventArgs<ArraySegment<byte>> e)
        {
            if (DataReceived != null)
                DataReceived(this, e);
        }

        void Socket_ControlMessageReceived(object sender, ItemEventArgs<ArraySegment<byte>> e)
        {
            if (ControlMessageReceived != null)
                ControlMessageReceived(this, e);
        }

        void Socket_AnubisMessageReceived(object sender, ItemEventArgs<ArraySegment<byte>> e)
        {
            ProcessAnubisMessage(e.Item);
        }

        // Processes the anubis message then calls public handler if this class doesn't process it
        void ProcessAnubisMessage(ArraySegment<byte> data)
        {
            // Assumes UTF-8 JSON with an "action" field. Without one, the indexer returns null and
            // ToString throws before any branch runs.
            string msgRaw = new String(System.Text.Encoding.UTF8.GetChars(data.Array, data.Offset, data.Count));

            JObject message = Json.LoadObject(msgRaw);
            Json.ToLogFriendlyString(message);

            JObject response = null;

            string action = message["action"].ToString();

            switch (action)
            {
                case "login":
                    {
                        // Missing fields fall back to empty strings, cast to Credential for the
                        // credential.
                        Credential = (Credential)message.SafeGetString("credential", "");
                        FedId = message.SafeGetString("fed_id", "");

                        response = new JObject
                        {
                            { "action", "login" },
                            { "success", true }
                        };

                        SendAnubisMessage(response);

                        break;
                    }
                case "connect game":
                    {
                        response = new JObject
                        {
                            { "action", "connect game" },
                            { "success", true },
                            { "slot", "0000" }
                        };

                        SendAnubisMessage(response);

                        // The flag is set after the reply is queued but before Connected is
                        // raised. Handlers, including the one in WaitForClientConnection,
                        // therefore already see IsConnected as true.
                        ConnectedToClient = true;

                        if (Connected != null)
                            Connected(this, null);

                        break;
                    }

                default:
                    // Passes the original segment, not a copy, on to subscribers.
                    if (AnubisMessageReceived != null)
                        AnubisMessageReceived(this, new ItemEventArgs<ArraySegment<byte>>(data));
                    break;
            }

        }

        public int Send(ArraySegment<byte> segment)
        {
            return ((ISocket)socket).Send(segment);
        }

        public virtual int Send(System.Collections.Generic.List<ArraySegment<byte>> segments)
        {
            return ((ISocket)socket).Send(segments);
        }

        public void Update() { socket.Update(); }

        public int Receive(byte[] buffer, int offset, int size) { return socket.Receive(buffer, offset, size); }


        public int SendAnubisMessage(JObject message)
        {
            return socket.SendAnubisMessage(message);
        }

        public int SendControlMessage(byte[] buffer)
        {
            return socket.SendControlMessage(buffer);
        }

        /// <summary>
        /// Once the field is null, the finalizer's null check skips unsubscribing, and every
        /// delegating member would throw NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            var d = socket as IDisposable;
            if (d != null) d.Dispose();

            socket = null;
        }


        /// <summary>
        /// Returns at once if the handshake already finished. Otherwise it polls, calling Update on
        /// the wrapped socket every 10 ms until Connected fires or the token is cancelled. The
        /// result is the flag, not the completion source's value.
        /// </summary>
        public async Task<bool> WaitForClientConnection(CancellationToken ct)
        {
            if (!ConnectedToClient)
            {
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                EventHandler connected = (sender, e) => tcs.SetResult(true);
                try
                {
                    Connected += connected;

                    // Cancellation sets the source to false. The pending Task.Delay shares the
                    // token, though, so cancellation can surface as an OperationCanceledException
                    // instead of a false return. In either case the finally block removes the
                    // handler.
                    using (ct.Register(() => tcs.SetResult(false)))
                        while (!tcs.Task.IsCompleted)
                        {
                            Update();
                            await Task.Delay(10, ct);
                        }
                }
                finally
                {
                    Connected -= connected;
                }
            }

            return ConnectedToClient;
        }
    }
}
