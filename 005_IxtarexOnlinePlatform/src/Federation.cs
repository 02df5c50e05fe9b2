/*
 * Federation is the client hub for one client id: it finds service addresses, loads configuration
 * per datacenter, and sends requests through one HttpClient it owns. LocateService keeps one
 * shared lookup per service in ServicesCache. Config-listed services are read from GetConfig,
 * whose shared load runs LoadConfig, which calls LoadDataCenter first when no datacenter is set.
 * Federated services are asked of the Discovery service. SendRequest tracks pending requests and
 * wraps failures in OnlineRequestFailedException, while the HttpClient's RetryHandler asks
 * Inspect, on this instance, whether to retry, drop a cached address or reset a session token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Passes itself as the response inspector of the HttpClient it builds, so retry decisions for
    /// its own requests come from Inspect below.
    /// </summary>
    public class Federation : IDisposable, IResponseInspector
    {
        /// <summary>
        /// Runs once before first use and changes process-wide state: every JsonConvert call
        /// without explicit settings and every ServicePointManager certificate check in the process
        /// are affected.
        /// </summary>
        static Federation()
        {
            JsonConvert.DefaultSettings = GetFederationJsonSerializerSettings;
            ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertificatesPlease;
        }

        /// <summary>
        /// Despite its name, it accepts a certificate only when SslPolicyErrors is None; any chain,
        /// name or missing-certificate error rejects it.
        /// </summary>
        public static bool AcceptAllCertificatesPlease(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Instance-wide token for the shared config load and for service lookups;
        /// CancellAllRequests replaces it, and tasks already started keep the old, cancelled token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private string datacenterName;
        private int requestRetryCount;
        private HttpClient httpClient;

        private static FederationJsonSerializerSettings federationJsonSerializerSettings;

        /// <summary>
        /// Keyed by the string form of OnlineService; concurrent LocateService calls for one
        /// service share the entry's task until DropCachedService removes it.
        /// </summary>
        private ConcurrentDictionary<string, SharedTask<string>> ServicesCache
        {
            get;
            set;
        } = new ConcurrentDictionary<string, SharedTask<string>>();

        public event Action<object, Configuration> ConfigurationReceived;

        protected virtual void OnConfigurationReceived(Configuration configuration)
        {
            ConfigurationReceived?.Invoke(this, configuration);
        }

        public event Action<object, Datacenters> DatacentersReceived;

        protected virtual void OnDatacentersReceived(Datacenters datacenters)
        {
            DatacentersReceived?.Invoke(this, datacenters);
        }


        public event Action<object, string> DatacenterChanged;

        protected virtual void OnDatacenterChanged(string newDatacenterName)
        {
            DatacenterChanged?.Invoke(this, newDatacenterName);
        }

        public string ClientId { get; set; }

        public bool UseDefaultDatacenter { get; set; } = true;

        /// <summary>
        /// The setter logs and raises DatacenterChanged only when the value differs, so the
        /// constructor's null assignment on a fresh instance raises nothing.
        /// </summary>
        public string DatacenterName
        {
            get
            {
                return datacenterName;
            }
            private set
            {
                if (datacenterName != value)
                {
                    datacenterName = value;
                    Log.Info($"Setting datacenter to :{datacenterName}", "Online");
                    OnDatacenterChanged(datacenterName);
                }
            }
        }

        public int DefaultTimeoutMS { get; set; }
        public string EnvironmentSwitcher { get; set; }

        public int RequestRetryCount
        {
            get
            {
                return requestRetryCount;
            }

            set
            {
                requestRetryCount = value;
            }
        }

        /// <summary>
        /// Used as a set of in-flight requests; only the keys matter.
        /// </summary>
        private ConcurrentDictionary<FedRequestMessage, bool> PendingRequest { get; set; } = new ConcurrentDictionary<FedRequestMessage, bool>();

        public event EventHandler<FedRequestMessage> RequestStarted;
        public event EventHandler<FedRequestMessage> RequestEnded;

        public int PendingRequestCount
        {
            get
            {
                return PendingRequest.Count;
            }
        }

        /// <summary>
        /// Counts requests whose Session compares equal with ==; requests without a session never
        /// match a non-null session.
        /// </summary>
        public int PendingRequestCountForSession(Session session)
        {
            return PendingRequest.Count(request => request.Key.Session == session);
        }

        /// <summary>
        /// Only work running on the instance-wide token is cancelled, that is the shared config
        /// load and service lookups; SendRequest itself listens only to the session's and the
        /// caller's tokens.
        /// </summary>
        public void CancellAllRequests()
        {
            Log.Debug("CancellAllRequests");
            MoreAsync.CancelAndRenew(ref cancellationTokenSource);
        }

        /// <summary>
        /// The one configuration load shared by all GetConfig callers.
        /// </summary>
        SharedTask<Configuration> loadConfig = new SharedTask<Configuration>(true);

        ConcurrentDictionary<Type, Service> services = new ConcurrentDictionary<Type, Service>();

        /// <summary>
        /// Empty strings are rejected like nulls; a null datacenter makes LoadDataCenter pick one
        /// later, and defaultTimeoutMS bounds each GetConfig wait (300000 ms is five minutes).
        /// </summary>
        public Federation(string clientId, string environmentSwitcher, string datacenter = null, int defaultTimeoutMS = 300000, int defaultRequestRetryCount = 3)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }

            if (string.IsNullOrEmpty(environmentSwitcher))
            {
                throw new ArgumentNullException(nameof(environmentSwitcher));
            }

            ClientId = clientId;
            DatacenterName = datacenter;
            RequestRetryCount = defaultRequestRetryCount;
            DefaultTimeoutMS = defaultTimeoutMS;
            EnvironmentSwitcher = environmentSwitcher;
            CreateHttpClient();
        }

        /// <summary>
        /// Cancels pending work on the instance-wide token before disposing the client.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Disposing federation");
            if (cancellationTokenSource != null)
            {
                MoreAsync.CancelAndDispose(ref cancellationTokenSource);
            }
            httpClient.Dispose();
        }

        /// <summary>
        /// Creates the settings once and returns that same instance on every later call, so all
        /// default Newtonsoft serialization shares it.
        /// </summary>
        private static FederationJsonSerializerSettings GetFederationJsonSerializerSettings()
        {
            if (federationJsonSerializerSettings == null)
            {
                federationJsonSerializerSettings = new FederationJsonSerializerSettings();
            }
            return federationJsonSerializerSettings;
        }

        public Task<Session> OpenSession(Credential credential, string password, string deviceId, IReadOnlyDictionary<string, object> deviceArgs = null,
            List<string> initialScopes = null, CancellationToken ct = default(CancellationToken))
        {
            return Session.GetSession(this, credential, password, deviceId, deviceArgs, initialScopes, ct);
        }

        public Task<SessionForUser> OpenSessionForUser(Credential credential, string password, Credential forUserCredential, string deviceId = null,
            IReadOnlyDictionary<string, object> deviceArgs = null, List<string> initialScopes = null, CancellationToken ct = default(CancellationToken))
        {
            return SessionForUser.GetSessionForUser(this, credential, password, forUserCredential, deviceId, deviceArgs, initialScopes, ct);
        }

        /// <summary>
        /// Reads the whole response body before returning.
        /// </summary>
        public async Task<HttpResponseMessage> SendRequest(FedRequestMessage requestMessage, CancellationToken ct,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            return await SendRequest(requestMessage, HttpCompletionOption.ResponseContentRead, ct, file, member, line);
        }

        /// <summary>
        /// Every call is registered as pending and, through the finally block, unregistered whether
        /// it returns or throws; the caller attributes only feed the log lines.
        /// </summary>
        public async Task<HttpResponseMessage> SendRequest(FedRequestMessage requestMessage, HttpCompletionOption option, CancellationToken ct,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                // Without a session only ct can cancel; with one, cancelling either token aborts
                // the send.
                var cancellationToken = requestMessage.Session?.CancellationToken ?? CancellationToken.None;

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ct))
                {
                    Log.Info($"[{requestMessage?.Session?.Credential}] Send http request: [{requestMessage?.Service}]/{requestMessage?.Path} with parameters {requestMessage?.Parameters}\n", "Online", file: file, member: member, line: line);

                    OnRequestStarted(requestMessage);

                    HttpResponseMessage response;

                    try
                    {
                        // The credential goes on this request only, not on the shared client.
                        if (requestMessage.BasicAuthCredential != null)
                        {
                            requestMessage.Headers.Authorization = requestMessage.BasicAuthCredential;
                        }

                        // The client has an infinite timeout, so only the linked tokens end this
                        // wait; retries happen inside the handler pipeline before a result reaches
                        // here.
                        response = await httpClient.SendAsync(requestMessage, option, cts.Token);
                    }
                    catch (OnlineRequestFailedException fe)
                    {
                        Log.Error($"[{requestMessage?.Session?.Credential}] SendRequest failed: [{requestMessage?.Service}]/{requestMessage?.Path} with parameters {requestMessage?.Parameters}", "Online", null, fe, file, member, line);
                        throw;
                    }
                    catch (Exception e)
                    {
                        // UpgradeRequiredException passes through unlogged and unwrapped; every
                        // other failure is logged and wrapped with a null response.
                        if (e is UpgradeRequiredException || e is UpgradeRequiredException)
                        {
                            throw;
                        }

                        Log.Error($"[{requestMessage?.Session?.Credential}] SendRequest failed: [{requestMessage?.Service}]/{requestMessage?.Path} with parameters {requestMessage?.Parameters}", "Online", null, e, file, member, line);
                        throw new OnlineRequestFailedException($"[{requestMessage?.Session?.Credential}] SendRequest failed: [{requestMessage?.Service}]/{requestMessage?.Path} with parameters {requestMessage?.Parameters}", (HttpResponseMessage)null, requestMessage, e);
                    }

                    // A response that completes after cancellation is not returned; this throws
                    // instead.
                    cts.Token.ThrowIfCancellationRequested(requestMessage);

                    Log.Info($"[{requestMessage.Session?.Credential}] Receive http response: {response}\n", "Online", file: file, member: member, line: line);
                    // The response is logged before its status is checked, so failed responses
                    // also show up in the log.
                    response.EnsureSuccessStatusCode(requestMessage, file: file, member: member, line: line);

                    return response;
                }
            }
            finally
            {
                OnRequestEnded(requestMessage);
            }
        }

        protected void OnRequestStarted(FedRequestMessage request)
        {
            // TryAdd ignores a request already present, so sending one message twice at once
            // counts once and the first end removes it.
            PendingRequest.TryAdd(request, true);
            RequestStarted?.Invoke(this, request);
        }

        protected void OnRequestEnded(FedRequestMessage request)
        {
            PendingRequest.TryRemove(request, out var _);
            RequestEnded?.Invoke(this, request);
        }

        /// <summary>
        /// Removing the entry makes the next LocateService for this service run a fresh lookup; the
        /// default OnlineService, compared by string form, is ignored.
        /// </summary>
        internal void DropCachedService(OnlineService service)
        {
            if ((string)service == (string)default(OnlineService))
            {
                return;
            }

            SharedTask<string> unused;
            ServicesCache.TryRemove((string)service, out unused);
        }

        /// <summary>
        /// Loads the configuration if needed and returns only its Status.
        /// </summary>
        public async Task<Configuration.ConfigStatus> GetEveStatus(CancellationToken ct)
        {
            var config = await GetConfig(ct);
            return config.Status;
        }

        public async Task<Configuration> GetConfig(CancellationToken ct)
        {
            using (var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // With the default 300000 ms, a caller waits at most five minutes before its wait
                // is cancelled.
                cancellationToken.CancelAfter(new AsyncTimeout(DefaultTimeoutMS));

                // Every caller shares one in-flight load, run on the instance-wide token; the
                // timeout and ct only end this caller's wait.
                var config = await loadConfig.RunTask(() => LoadConfig(cancellationTokenSource.Token)).WithCancellation(true, cancellationToken.Token);

                return config;
            }
        }

        /// <summary>
        /// If the direct load fails for any reason, including cancellation, waits for the next
        /// ConfigurationReceived instead; with ct already cancelled, Register runs at once and the
        /// returned task ends cancelled.
        /// </summary>
        public async Task<Configuration> WaitForConfig(CancellationToken ct)
        {
            try
            {
                return await GetConfig(ct);
            }
            catch
            {
            }

            var tcs = new TaskCompletionSource<Configuration>();
            Action<object, Configuration> handler = (sender, congiration) => { tcs.TrySetResult(congiration); };

            using (ct.Register(() => { tcs.TrySetCanceled(); }))
            {
                try
                {
                    ConfigurationReceived += handler;            
                    return await tcs.Task;
                }
                finally
                {
                    ConfigurationReceived -= handler;
                }
            }
        }

        /// <summary>
        /// Ensures a datacenter, then asks the EnvironmentSwitcher service for
        /// config/{ClientId}/datacenters/{DatacenterName}/urls; for client "abc" on "eu" that is
        /// config/abc/datacenters/eu/urls. ConfigurationReceived fires before the config is
        /// returned.
        /// </summary>
        internal async Task<Configuration> LoadConfig(CancellationToken ct)
        {
            try
            {
                await LoadDataCenter(ct);
                ct.ThrowIfCancellationRequested();

                Log.Debug($"LoadConfig for {ClientId} on {DatacenterName}", "Online");

                string path = $"config/{ClientId}/datacenters/{DatacenterName}/urls";

                using (var configRequest = new FedRequestMessage(OnlineService.EnvironmentSwitcher, path, DatacenterName, ClientId))
                {
                    try
                    {
                        var response = await SendRequest(configRequest, ct);
                        ct.ThrowIfCancellationRequested();

                        var configString = await response.Content.ReadAsStringAsync();
                        ct.ThrowIfCancellationRequested();

                        Log.Debug($"Received config: {configString}", "Online");

                        var config = new Configuration(configString);

                        OnConfigurationReceived(config);
                        return config;
                    }
                    catch (OnlineRequestFailedException fe) 
                    {
                        // A 404 gets a specific log line; the outer catch then also logs for any
                        // IOnlineRequestException before rethrowing.
                        Log.ErrorWhen(fe.Response?.StatusCode == HttpStatusCode.NotFound, $"Configuration not found for client id {ClientId} on datacenter {DatacenterName}. Check the datacenter name and try again.", "Online");
                        throw;
                    }
                }
            }
            catch (Exception e)
            {            
                Log.ErrorWhen(e is IOnlineRequestException, $"Failed to load configuration for client id {ClientId} on datacenter {DatacenterName}.. Check the datacenter name and try again.", "Online");
                throw;
            }
        }

        /// <summary>
        /// Does nothing when DatacenterName is already set; otherwise fetches the client's
        /// datacenter list.
        /// </summary>
        internal async Task LoadDataCenter(CancellationToken ct)
        {
            Log.Debug("LoadDataCenter", "Online");

            try
            {
                if (string.IsNullOrWhiteSpace(DatacenterName))
                {
                    var path = $"config/{ClientId}/datacenters";

                    using (var datacenterRequest = new FedRequestMessage(OnlineService.EnvironmentSwitcher, path, DatacenterName, ClientId))
                    {
                        HttpResponseMessage response;

                        try
                        {
                            response = await SendRequest(datacenterRequest, ct);
                        }
                        catch (OnlineRequestFailedException fe) 
                        {
                            Log.ErrorWhen(fe.Response?.StatusCode == HttpStatusCode.Forbidden, $"Datacenter not found for client id {ClientId}. Check your client id and try again.", "Online");
                            throw;
                        }

                        var datacentersString = await response.Content.ReadAsStringAsync();
                        ct.ThrowIfCancellationRequested(datacenterRequest);

                        Log.Debug($"Received datatenters: {datacentersString}", "Online");

                        var datacenters = new Datacenters(datacentersString);

                        // With UseDefaultDatacenter off, DatacenterName stays empty and only
                        // DatacentersReceived is raised.
                        if (UseDefaultDatacenter)
                        {
                            if (string.IsNullOrEmpty(datacenters.Prefered.Name))
                            {
                                throw new OnlineRequestFailedException($"Incorrect datacenter. Recveived {datacentersString}");
                            }

                            // Raises DatacenterChanged before DatacentersReceived, so those
                            // handlers already see the chosen name.
                            DatacenterName = datacenters.Prefered.Name;
                            Log.Debug($"Default datacenter is [{DatacenterName}]", "Online");
                        }

                        OnDatacentersReceived(datacenters);
                    }
                }
            }
            catch (Exception e)
            {                
                Log.ErrorWhen(e is IOnlineRequestException, $"Failed to load datacenter for client id {ClientId}. Check your client id and try again.", "Online");
                throw;
            }
        }

        /// <summary>
        /// Unspecified keeps an existing scheme and adds https when none is given; HTTP and HTTPS
        /// force that scheme.
        /// </summary>
        public enum Protocol
        {
            Unspecified,
            HTTP,
            HTTPS
        }

        /// <summary>
        /// Three cases: the EnvironmentSwitcher value is returned as is, with no config load or
        /// formatting; a non-federated service is read from the configuration; a federated one is
        /// asked of Discovery. Any failure drops the cache entry so the failed task is not reused.
        /// </summary>
        private async Task<string> LocateServiceTask(OnlineService service, Protocol protocol = Protocol.Unspecified, CancellationToken ct = default(CancellationToken))
        {
            try
            { 
                if ((string)service == (string)OnlineService.EnvironmentSwitcher)
                {
                    return EnvironmentSwitcher;
                }
                else if (!service.IsFedService)
                {
                    var config = await GetConfig(ct);
                    // A config without this service fails the lookup instead of returning an empty
                    // address.
                    if (!config.Services.ContainsKey(service))
                    {
                        throw new OnlineRequestFailedException($"Invalid online configuration. Config does not contain service [{service}]");
                    }

                    var address = FormatUri(config.Services[service].ToString(), protocol);

                    Log.Debug($"Service [{service}] located. Caching adress : {address}", "Online");
                    return address;
                }
                else
                {
                    using (var request = LocateRequest(service))
                    {
                        var response = await SendRequest(request, ct);
                        var address = await response.Content.ReadAsStringAsync();
                        address = FormatUri(address, protocol);

                        Log.Debug($"Service [{service}] located. Caching adress : {address}", "Online");
                        return address;
                    }
                }
            }
            catch (Exception e)
            {
                DropCachedService(service);
                Log.Error($"LocateService [{service}] failed", "Online", null, e);
                throw;
            }
        }

        /// <summary>
        /// A new SharedTask is built on every call, but GetOrAdd keeps the existing entry; the
        /// lookup runs on the instance-wide token, and ct only ends this caller's wait.
        /// </summary>
        public async Task<string> LocateService(OnlineService service, Protocol protocol = Protocol.Unspecified, CancellationToken ct = default(CancellationToken))
        {
            Log.Debug($"LocateService [{service}]", "Online");

            var task = ServicesCache.GetOrAdd(service, new SharedTask<string>(true)).RunTask(() => LocateServiceTask(service, protocol, cancellationTokenSource.Token));

            var result = await task.WithCancellation(true, ct);

            return result;
        }

        /// <summary>
        /// Asks Discovery for locate/{service} with client_id set as a parameter.
        /// </summary>
        FedRequestMessage LocateRequest(OnlineService service)
        {
            return new FedRequestMessage(OnlineService.Discovery, $"locate/{service}", DatacenterName, ClientId)
            {
                Parameters = { { "client_id", ClientId } }
            };
        }

        static string FormatUri(string uri, Protocol protocol = Protocol.Unspecified)
        {
            if (protocol == Protocol.Unspecified)
            {
                if (!uri.StartsWith("http"))
                {
                    uri = $"https://{uri}";
                }
                return uri;
            }

            var matches = Regex.Matches(uri, @"[\w]+://");
            if (matches.Count >= 1 && matches[0].Index == 0)
            {
                if (uri.StartsWith("https://") && protocol == Protocol.HTTP)
                {
                    uri = uri.Replace("https://", "http://");
                }
                if (uri.StartsWith("http://") && protocol == Protocol.HTTPS)
                {
                    uri = uri.Replace("http://", "https://");
                }
                return uri;
            }

            uri = $"{protocol.ToString().ToLowerInvariant()}://{uri}";

            return uri;
        }

        const int DEFAULT_FEDERATION_RETRIE_COUNT = 3;

        /// <summary>
        /// Pipeline order is RetryHandler, then FedRequestHandler, then the socket handler, with up
        /// to DEFAULT_FEDERATION_RETRIE_COUNT retries; RequestRetryCount is not passed here.
        /// </summary>
        void CreateHttpClient()
        {
            var retryHandler = new RetryHandler(new FedRequestHandler(new HttpClientHandler(), this), new IResponseInspector[] { this }, DEFAULT_FEDERATION_RETRIE_COUNT);
            httpClient = new HttpClient(retryHandler);
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Flags that limit the cache drop and the token reset in Inspect to once per state object.
        /// </summary>
        public class FedRetryInspectorState : ResponseInspectorState
        {
            internal bool ServiceRefreshed;
            internal bool TokenRefreshed;
        }

        /// <summary>
        /// Sends GET users/{encoded credential} to Authentication with client_id; true only for a
        /// 200 response, and any exception is logged and yields false.
        /// </summary>
        public async Task<bool> CheckIfUserExists(CancellationToken ct, Credential cred)
        {
            var found = false;
            var encodedCred = cred.ToUrlEncodedString();
            var path = $"users/{encodedCred}";

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                using (var request = new FedRequestMessage(OnlineService.Authentication, path, null))
                {
                    request.Parameters["client_id"] = ClientId;

                    try
                    {
                        var response = await SendRequest(request, cts.Token);
                        found = response?.StatusCode == HttpStatusCode.OK;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, null, null, e);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Each retry sequence starts from a new state with both flags cleared.
        /// </summary>
        public ResponseInspectorState GetInitialState()
        {
            return new FedRetryInspectorState();
        }

        /// <summary>
        /// Requests that are not FedRequestMessage always pass. Transport exceptions of the
        /// timeout, WebException or HttpRequestException kinds are retried, other exceptions are
        /// thrown, and a missing response is retried.
        /// </summary>
        public InspectionResult Inspect(ResponseInspectorState state, HttpRequestMessage request, HttpResponseMessage response, Exception exception)
        {
            if (!(request is FedRequestMessage fedRequest))
            {
                return InspectionResult.Ok;
            }

            if (exception != null)
            {
                if (!(exception is TimeoutException || exception is WebException || exception is HttpRequestException))
                {
                    return InspectionResult.ThrowException;
                }
                return InspectionResult.Retry;
            }

            if (response == null)
            {
                return InspectionResult.Retry;
            }

            var fedState = state as FedRetryInspectorState;

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                case HttpStatusCode.Found:
                    // Only 200, 201, 202 and 302 count as success; any status not listed below,
                    // such as 204 or 404, ends in Abort.
                    return InspectionResult.Ok;
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.RequestTimeout:
                    // Each of these statuses is retried, but the cached address is dropped only
                    // the first time: a 503 then another 503 drops once, then retries without
                    // dropping.
                    if (fedState.ServiceRefreshed != true)
                    {
                        // EnvironmentSwitcher and Discovery keep their cache entries.
                        if (((string)fedRequest.Service) != ((string)OnlineService.EnvironmentSwitcher)
                            && ((string)fedRequest.Service) != ((string)OnlineService.Discovery))
                        {
                            DropCachedService(fedRequest.Service);
                        }
                        fedState.ServiceRefreshed = true;
                    }
                    return InspectionResult.Retry;

                case HttpStatusCode.Unauthorized:
                    // A 401 on the authorize path is final, since resetting a token cannot help.
                    if (fedRequest.Path == "authorize")
                    {
                        return InspectionResult.Abort;
                    }

                    if (!fedRequest.Parameters.ContainsKey("access_token"))
                    {
                        throw new OnlineRequestFailedException("Unauthorize. Did you forget to supply an access token ? Make sure you set the session when creating the FedRequest", response, fedRequest, exception);
                    }

                    // The token is reset and retried only once per state; a second 401 falls
                    // through to Abort.
                    if (fedRequest.Session != null && fedState.TokenRefreshed != true)
                    {
                        fedRequest.Session.ResetToken();
                        fedState.TokenRefreshed = true;
                        return InspectionResult.Retry;
                    }

                    break;
            }

            return InspectionResult.Abort;
        }

        /// <summary>
        /// Creates one instance per type with an empty argument list on first request and returns
        /// the stored instance afterwards.
        /// </summary>
        public T GetService<T>() where T : Service
        {
            if (!services.ContainsKey(typeof(T)))
            {
                services[typeof(T)] = SuperActivator.CreateInstance(typeof(T), new object[] { }) as Service;
            }

            return (services[typeof(T)] as T);
        }
    }
}
