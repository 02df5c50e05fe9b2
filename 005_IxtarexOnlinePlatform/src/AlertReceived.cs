/*
 * Holds a long streaming request open against the alert service and turns each "data:" line of the
 * response into a typed alert raised through AlertReceived. StartListening starts a background
 * loop that calls Listen. Listen opens the stream through StartListen and pulls one alert at a
 * time through Read and CreateAlertObject. When the stream ends, Listen reconnects; when another
 * error escapes, the outer loop waits with a doubling delay. All loops share one token source
 * linked to the session's token, so cancelling the session or calling StopListening ends them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
 
namespace Ixtarex.OnlinePlatform
{
    public class Alert
    {
        [JsonProperty("type")]
        public AlertType Type { get; private set; }
 
        /// <summary>
        /// The "type" string becomes an AlertType through its implicit operator. A payload without
        /// "type" throws here, because the JObject indexer returns null for a missing key.
        /// </summary>
        public Alert(JObject obj) { Type = (AlertType) obj["type"].ToString(); }
    }
 
    public class MessageAlert : Alert
    {
        public string Transport { get; private set; }
 
        public MessageAlert(JObject obj) : base(obj)
        {
            Transport = obj["transport"].ToString();
        }
    }
 
    public class ConnectionRequestAlert : Alert
    {
        public string ConnectionType { get; private set; }
 
        public ConnectionRequestAlert(JObject obj) : base(obj)
        {
            ConnectionType = obj["connection_type"].ToString();
        }
    }
 
    public class InvitationAlert : Alert
    {
        public string Room { get; private set; }
        public Credential Credential { get; private set; }
 
        public InvitationAlert(JObject obj) : base(obj)
        {
            Room = obj["room"].ToString();
            Credential = (Credential) obj["credential"].ToString();
        }
    }
 
    public class AlertListener
    {
        private Session session;
        private CancellationTokenSource cancellationSource;
        /// <summary>
        /// The source is created on first read and linked to the session's token, so cancelling the
        /// session also stops listening. StopListening cancels this source.
        /// </summary>
        private CancellationToken cancellationToken => (cancellationSource ?? (cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(session.CancellationToken))).Token;
        private Task listenTask;
 
        public event EventHandler<Alert> AlertReceived;
 
        public AlertListener(Session session) { this.session = session; }
 
        public void StartListening() { StartListening(Enumerable.Empty<Credential>()); }
        public void StartListening(IEnumerable<AlertType> alertType) { StartListening(Enumerable.Empty<Credential>(), alertType); }
        /// <summary>
        /// Targets given with no type list subscribe to every type in AlertType.All. The
        /// no-argument overload also lands here, with no targets.
        /// </summary>
        public void StartListening(IEnumerable<Credential> targets) { StartListening(targets, AlertType.All); }
 
        public void StartListening(IEnumerable<Credential> targets, IEnumerable<AlertType> types)
        {
            // The loop is not awaited here; the task is kept so StopListening can wait for it.
            listenTask = StartListening(targets, types, cancellationToken);
        }
 
        public async Task StopListening(CancellationToken ct)
        {
            Log.Info($"{GetType().Name}.{MoreReflection.GetCaller(nameof(StopListening))}", GetType().Name);
            if (cancellationSource != null) { MoreAsync.CancelAndDispose(ref cancellationSource); }
            if (listenTask != null)
            {
                await MoreAsync.WithCancellation(listenTask, false, ct);
                listenTask = null;
            }
        }
 
        private async Task StartListening(IEnumerable<Credential> targets, IEnumerable<AlertType> types, CancellationToken ct)
        {
            var delay = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Listen(targets, types, ct);
                    delay = 0;
                }
                catch (Exception e)
                {
                    // The wait doubles after each failure and is kept between 1 and 300 seconds.
                    // Starting from 0 it runs 1, 2, 4 … 256, and then 512 is clamped to 300. A
                    // Listen that returns normally resets it to 0.
                    delay = Clamp(delay * 2, 1, 300);
                    Log.Warning($"Kairos listen failed with error : {e.Message}. Retry in {delay} seconds.", null, null, e);
                }
                if (!ct.IsCancellationRequested) { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
            }
        }
 
        private async Task Listen(IEnumerable<Credential> targets, IEnumerable<AlertType> types, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each pass of the outer loop opens a fresh request, so an ended stream
                    // reconnects here; only cancellation leaves the loop.
                    using var response = await StartListen(targets, types, ct);
                    using var listeningStreamReader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
                    while (!ct.IsCancellationRequested)
                    {
                        var alert = await Read(listeningStreamReader, ct);
                        if (ct.IsCancellationRequested) { return; }
                        // A null alert means the stream ended without another data line. The
                        // response is disposed and a new one is opened.
                        if (alert == null) { break; }
                        OnAlertReceived(alert);
                    }
                }
                catch (TaskCanceledException) { }
            }
        }
 
        protected virtual void OnAlertReceived(Alert alert) { AlertReceived?.Invoke(this, alert); }
 
        private async Task<HttpResponseMessage> StartListen(IEnumerable<Credential> targets, IEnumerable<AlertType> types, CancellationToken ct)
        {
            using (var request = AlertsApi.ListenRequest(session, types, targets))
            {
                // The response stays open as long as alerts flow, so the timeout is lifted.
                // Completing at the headers lets the body be read as it arrives.
                request.Timeout = (AsyncTimeout) System.Threading.Timeout.Infinite;
                return await session.Federation.SendRequest(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
        }
 
        private static Alert CreateAlertObject(JObject jObject)
        {
            // Known types get a subclass that reads their extra fields, and any other type string
            // yields a plain Alert.
            switch (jObject["type"].ToString())
            {
                case "message": return new MessageAlert(jObject);
                case "connection_request": return new ConnectionRequestAlert(jObject);
                case "invitation": return new InvitationAlert(jObject);
                default: return new Alert(jObject);
            }
        }
 
        private async Task<Alert> Read(StreamReader streamReader, CancellationToken ct)
        {
            Alert alert = null;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Lines are read in event-stream form. Lines without the "data:" prefix, such
                    // as blank separators, are skipped, and each data line is parsed alone as one
                    // JSON object.
                    var line = await streamReader.ReadLineAsync(ct);
                    if (line == null) { break; }
                    if (line.StartsWith("data:"))
                    {
                        var jObject = Json.LoadObject(line.Substring("data:".Length));
                        alert = CreateAlertObject(jObject);
                        break;
                    }
                }
                catch (TaskCanceledException) { break; }
            }
            return alert;
        }
 
        public static int Clamp(int f, int min, int max)
        {
            return Math.Min(max, Math.Max(min, f));
        }
    }
}
