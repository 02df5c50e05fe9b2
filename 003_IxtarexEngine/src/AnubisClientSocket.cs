/*
 * Runs the client side of an Anubis session over TCP: connect, read the server's greeting, then
 * log in. Replies are paired with callers only by arrival order. Each waiting call queues a
 * TaskCompletionSource, and each incoming Anubis message goes to the oldest one queued. A message
 * that arrives with nothing queued is dropped, so callers queue their waiter before they connect
 * or send.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.OnlinePlatform.Lobby;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    public class AnubisClientSocket : TcpSocket
    {
        Session Session { get; set; }

        protected readonly ConcurrentQueue<TaskCompletionSource<ArraySegment<byte>>> AnubisMessageQueue = new ConcurrentQueue<TaskCompletionSource<ArraySegment<byte>>>();

        public AnubisClientSocket(Session session)
            : base(null)
        {
            this.Session = session;
            AnubisMessageReceived += OnAnubisMessageReceived;
        }
        ~AnubisClientSocket()
        {

            AnubisMessageReceived -= OnAnubisMessageReceived;

        }



        /// <summary>
        /// Validates the inputs, connects and awaits the greeting, then logs in with the greeting's
        /// "nonce". A greeting without "nonce" makes the indexer return null and ToString throw.
        /// </summary>
        public async Task<JObject> Login(string host, int port, RoomUser user, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(host))
                throw new AnubisRequestFailedException("Invalid host.");

            if (user == null)
                throw new AnubisRequestFailedException("Invalid room user.");

            var connectionInfo = await ConnectToAnubis(host, port, ct);
            ct.ThrowIfCancellationRequested();

            var response = await Login(connectionInfo["nonce"].ToString(), user, ct);
            ct.ThrowIfCancellationRequested();

            return response;
        }

        /// <summary>
        /// Throws AnubisRequestFailedException, carrying both reply and request, when "success" is
        /// absent or not true.
        /// </summary>
        public async Task<JObject> SendAnubisRequest(JObject request, CancellationToken ct)
        {
            // Wait for an answer before sending to prevent a race
            Task<JObject> asyncReceive = AsyncAnubisMessageReceive(ct);

            SendAnubisMessage(request);
            JObject response = await asyncReceive;

            if (!response.SafeGetBool("success", false))
                throw new AnubisRequestFailedException("Received error from Anubis.", response, request);

            ct.ThrowIfCancellationRequested();
            return response;
        }

        protected async Task<JObject> ConnectToAnubis(string host, int port, CancellationToken ct)
        {
            // The server speaks first, so the waiter is queued before connecting. Otherwise a
            // greeting arriving during ConnectAsync would find an empty queue and be discarded.
            Task<JObject> asyncReceive = AsyncAnubisMessageReceive(ct);

            await ConnectAsync(host, port, ct);
            ct.ThrowIfCancellationRequested();

            var response = await asyncReceive;
            ct.ThrowIfCancellationRequested();

            return response;
        }

        protected async Task<JObject> Login(string nonce, RoomUser user, CancellationToken ct)
        {
            // With nonce "FakeNonce" no token is fetched, and the request carries the session's
            // credential and fed id instead. Otherwise, if there is a session, the token comes
            // from EncryptedAccessToken, using "lobby_admin" on a game server and "lobby"
            // elsewhere. Without a session the token stays empty.
            string token = "";

            if (nonce != "FakeNonce" && Session != null)
            {
                token = await Session.EncryptedAccessToken(nonce, Session.IsGameServer ? "lobby_admin" : "lobby", ct);
                ct.ThrowIfCancellationRequested();
            }

            var request = LobbyApi.Login(token, user);
            if (nonce == "FakeNonce") //Test mode
            {
                request["credential"] = Session?.Credential.ToString();
                request["fed_id"] = Session?.FedId.Username;
            }
            var response = await SendAnubisRequest(request, ct);

            return response;
        }

        /// <summary>
        /// The enqueue runs synchronously before the first await, so call order fixes queue
        /// position. On cancellation an empty segment only wakes the await, and the next check
        /// throws before parsing. Bad JSON becomes AnubisRequestFailedException.
        /// </summary>
        protected async Task<JObject> AsyncAnubisMessageReceive(CancellationToken ct)
        {
            TaskCompletionSource<ArraySegment<byte>> tcs = new TaskCompletionSource<ArraySegment<byte>>();
            AnubisMessageQueue.Enqueue(tcs);

            using (ct.Register(() => tcs.TrySetResult(default(ArraySegment<byte>))))
            {
                await tcs.Task;
                ct.ThrowIfCancellationRequested();
                var msg = tcs.Task.Result;
                var msgRaw = new String(System.Text.Encoding.UTF8.GetChars(msg.Array, msg.Offset, msg.Count));

                try
                {
                    return Json.LoadObject(msgRaw);
                }
                catch (JsonReaderException)
                {
                    throw new AnubisRequestFailedException("Failed to parse message from Anubis");
                }
            }
        }

        protected void OnAnubisMessageReceived(object sender, ItemEventArgs<ArraySegment<byte>> e)
        {
            TaskCompletionSource<ArraySegment<byte>> tcs;
            if (AnubisMessageQueue.TryDequeue(out tcs))
            {
                // Copies the bytes, so the waiter later parses its own array instead of the
                // event's segment.
                ArraySegment<byte> arraySegment = new ArraySegment<byte>(e.Item.ToArray());

                tcs.TrySetResult(arraySegment);
            }
        }
    }
}
