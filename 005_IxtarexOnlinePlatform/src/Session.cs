/*
 * Manages one signed-in identity against an online federation: it holds the credential, password
 * and device id, gets and caches access tokens per scope set, and sends requests through the
 * Federation. Open (called by GetSession) fetches a token for the "auth" scope plus any initial
 * scopes, then looks up the fed id through the account-info request. JsonRequest and the token and
 * account-info tasks all link to one session cancellation source, so Close both drops the cached
 * tokens and account info and cancels that work. A 403 from authorize is parsed into a BannedFrom
 * entry; once a full ban is recorded, Authorize throws and GetAccountInfo returns null.
 */
using Ixtarex.Logs;
using Ixtarex.Util;
using GL.Online.Base.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    public class Session
    {
        /// <summary>
        /// Pairs a scope set with the task that yields its token, so concurrent callers needing the
        /// same scopes await one Authorize call. Equals is not overridden, so the HashSet compares
        /// records by reference and two records with identical scopes can both be stored.
        /// </summary>
        protected class AccessTokenRecord
        {
            public AccessTokenRecord(IEnumerable<string> scopes, Task<string> accessToken)
            {
                // ToHashSet builds a new set, so the subset checks in GetAccessToken run against
                // this copy and not against the caller's collection.
                Scopes = scopes.ToHashSet();
                AccessToken = accessToken;
            }

            public HashSet<string> Scopes { get; private set; }

            public Task<string> AccessToken { get; private set; }
        }




        public Credential Credential { get; private set; }
        public Credential FedId { get; private set; }
        public string Password { get; private set; }
        public string UserAgent { get; set; }
        public string DeviceId { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsGameServer { get { return Credential.IsGameServer; } }
        public Federation Federation { get; private set; }
        public string ClientId { get { return Federation.ClientId; } }
        /// <summary>
        /// Empty means no silo has been parsed yet; only a non-empty result is kept, so a miss is
        /// retried on the next read.
        /// </summary>
        string silo = "";
        public string Silo
        {
            get
            {
                if (!String.IsNullOrEmpty(silo))
                    return silo;

                // Only successfully completed, non-empty token tasks are looked at, so reading Silo never
                // waits on an Authorize call still in flight. The first match is kept in the field, and
                // later reads return it without scanning again.
                if (AccessTokens.Any())
                {
                    foreach (var record in AccessTokens)
                    {
                        if (record.AccessToken.Status == TaskStatus.RanToCompletion && !String.IsNullOrEmpty(record.AccessToken.Result))
                        {

                            // Worked example with a made-up token "a,b~c|d": the tilde is at index
                            // 3; the backward search from there finds the comma at 1; the first
                            // pipe after the tilde is at 5; Substring(2, 5 - 1 - 1) gives "b~c".
                            // The tilde itself stays inside the result.
                            var indexOfTilde = record.AccessToken.Result.IndexOf("~");
                            if (indexOfTilde != -1)
                            {
                                // LastIndexOf with a start index searches backward from that
                                // index, so this finds the nearest comma before the tilde.
                                var potentialCommaBeforeFirstPipe = record.AccessToken.Result.LastIndexOf(',', indexOfTilde);
                                var firstPipe = record.AccessToken.Result.IndexOf('|', indexOfTilde);
                                // Tokens with no tilde, no comma before it or no pipe after it are
                                // skipped, and the loop moves on to the next record.
                                if (potentialCommaBeforeFirstPipe != -1 && firstPipe != -1)
                                {
                                    silo = record.AccessToken.Result.Substring(potentialCommaBeforeFirstPipe + 1, firstPipe - potentialCommaBeforeFirstPipe - 1);
                                    break;
                                }
                            }
                        }
                    }
                }
                
                return silo;
                
            }
            }





        /// <summary>
        /// Cached token tasks. GetAccessToken reads and adds under a lock on this set; ResetToken
        /// (called by Close) empties it, and nothing else removes entries, so a faulted task stays
        /// cached until then.
        /// </summary>
        protected HashSet<AccessTokenRecord> AccessTokens { get; set; } = new HashSet<AccessTokenRecord>();

        public List<BannedFrom> BannedFroms { get; private set; } = new List<BannedFrom>();
        /// <summary>
        /// Only a ban whose From equals the authentication service name or "game" counts as a full
        /// ban; other entries in BannedFroms do not block Authorize or GetAccountInfo.
        /// </summary>
        BannedFrom FullyBannedFrom
        {
            get
            {
                return BannedFroms.FirstOrDefault(x => x.From == OnlineService.Authentication.ToString() || x.From == "game");
            }
        }
        public bool IsFullyBanned { get { return FullyBannedFrom != null; } }


        /// <summary>
        /// Shared by JsonRequest, Authorize, GetAccountInfoTask and LinkCredential through
        /// CancellationToken; Close cancels it, which ends all of that work at once.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        
        internal CancellationToken CancellationToken { get { return cancellationTokenSource.Token; } }

        /// <summary>
        /// Raised with the same exception object right before Authorize or ParseForbidden throws
        /// it, so handlers see the ban even when the caller only catches a general failure.
        /// </summary>
        public event EventHandler<UserBannedException> UserBanned;

        /// <summary>
        /// Used as the timeout for GetTransferCode, AuthorizeTransferCode, CreateAlias and
        /// LookupAlias; SetDeviceInfo uses the separate value below.
        /// </summary>
        public int TransferCodeTimeoutMS { get; set; } = 30000;
        public int SetDeviceInfoTimeoutMS { get; set; } = 30000;

        /// <summary>
        /// The same Me and validity checks are repeated in GetSession; constructing a session sends
        /// nothing, it only stores the inputs until Open runs.
        /// </summary>
        protected Session(Federation fed, Credential credential, string password, string deviceId)
        {
            if (credential.IsMe)
            {
                throw new ArgumentException("Credential cannot be 'Me'");
            }
            if (credential.IsValid == false)
            {
                throw new ArgumentException("Credential invalid'");
            }
            Federation = fed;
            Credential = credential;
            Password = password;
            DeviceId = deviceId;
            // A fed_id credential already is the fed id, so Open skips the account-info lookup for
            // it.
            if (credential.CredentialType == CredentialType.fed_id)
            {
                FedId = Credential;
            }

        }
        /// <summary>
        /// Only used to build log text; a null scope list becomes an empty string instead of
        /// throwing.
        /// </summary>
        protected static String FormatScopes(IEnumerable<String> scopes)
        {
            return scopes == null ? "" : String.Join(", ", scopes.ToArray());
        }

        /// <summary>
        /// initialScopes may be null; authScopes may not. Calling Open on a session that is already
        /// open does nothing, and deviceArgs only reach the server if a new Authorize call is
        /// started.
        /// </summary>
        public async Task Open(List<string> authScopes, List<string> initialScopes, IReadOnlyDictionary<string, object> deviceArgs, CancellationToken ct)
        {
            if (authScopes == null)
            {
                throw new ArgumentNullException("authScopes");
            }
            // Union drops duplicates, so ["auth"] with ["auth","x"] gives ["auth","x"] and one
            // token covers both lists.
            var allScopes = initialScopes == null ? authScopes : authScopes.Union(initialScopes).ToList();

            Log.Debug(String.Format("[{0}] Open session with auth scopes [{1}] and initial scopes[{2}]", Credential, FormatScopes(authScopes), FormatScopes(initialScopes)), "Online");
            

            // 1) Get an access token to be able to run any request
            //  Note : the session is considered open if it has an access token, even if it's fed_id is not yet known.


            if (!IsOpen)
            {
                string authorization = await GetAccessToken(allScopes, true, deviceArgs, ct);
                ct.ThrowIfCancellationRequested();
                // The session counts as open as soon as a non-empty token arrives, even before the
                // fed id lookup below finishes.
                IsOpen = !String.IsNullOrEmpty(authorization);

                // 2) (Unnecessary for server tokens) Now that we are connected, we can find out our fed/uid
                if (Credential.CredentialType != CredentialType.fed_id)
                {
                    // This runs whether or not a token was obtained; if account info comes back
                    // null, GetFedId yields an empty fed id rather than throwing.
                    FedId = await GetFedId(ct);
                    Log.Debug(String.Format("[{0}] Fed Id = [{1}]", Credential, FedId), "Online");
                }
            }
        }

        /// <summary>
        /// Posts device arguments to the device endpoint with its own timeout; null and empty
        /// dictionaries are rejected before any request is built.
        /// </summary>
        public async Task SetDeviceInfo(IReadOnlyDictionary<string, object> deviceArgs, CancellationToken ct)
        {
            if (deviceArgs == null)
            {
                throw new ArgumentNullException("deviceArgs is mandatory for SetDeviceInfo");
            }

            if (!deviceArgs.Any())
            {
                throw new InvalidOperationException("Why would you want to call SetDeviceInfo with no argument ?");
            }

            using (var request = GetSetDeviceInfoRequest(deviceArgs))
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source fires on either the caller's token or the timeout, so the
                    // catch below tells the two apart by checking the caller's token.
                    cts.CancelAfter(new AsyncTimeout(SetDeviceInfoTimeoutMS));

                    try
                    {
                        await JsonRequest(request, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel from the caller is rethrown as is; any other cancel here came
                        // from the timer and becomes OnlineRequestTimeout.
                        if (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        throw new OnlineRequestTimeout("CreateAlias timeout", (HttpResponseMessage)null, request, null);
                    }
                }
            }
        }

        /// <summary>
        /// Same as JsonRequest, with the parsed JSON wrapped in ObjectResponse&lt;T&gt;; the
        /// caller-info attributes are passed through so Federation.SendRequest sees the original
        /// call site.
        /// </summary>
        public async Task<ObjectResponse<T>> ObjectRequest<T>(FedRequestMessage request, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            JsonResponse jsonResponse = await JsonRequest(request, ct, file, member, line);
            return new ObjectResponse<T>(jsonResponse);
        }

        public async Task<JsonResponse> JsonRequest(FedRequestMessage request, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // A default token (CancellationToken.None) cannot fire, so the session token is used
            // alone and no linked source is created.
            if (ct != default(CancellationToken))
            {
                if (ct.IsCancellationRequested)
                {
                    // An already-cancelled caller token fails fast with
                    // OnlineRequestCanceledException, with no request sent.
                    throw new OnlineRequestCanceledException("Already canceled, can't proceed with the request", (HttpResponseMessage)null, null, null);
                }
                // Linking means either the caller's cancel or Close on this session stops the
                // request.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, ct))
                {
                    return await _JsonRequest(request, cts.Token, file, member, line);
                }
            }
            else
            {
                return await _JsonRequest(request, CancellationToken, file, member, line);
            }
        }

        /// <summary>
        /// Does the send, read and parse; cancellation is checked after each await so a cancel that
        /// lands mid-read is not reported as success.
        /// </summary>
        async Task<JsonResponse> _JsonRequest(FedRequestMessage request, CancellationToken ct, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                var response = await Federation.SendRequest(request, ct, file, member, line);

                ct.ThrowIfCancellationRequested();

                var message = await response.GetMessage();

                ct.ThrowIfCancellationRequested();

                Log.Debug(string.Format("[{0}] Received json: {1} for request {2}", Credential, message, request.RequestUri), "Online");
                // An empty body gives a JsonResponse with a null token, so callers casting Token
                // must handle null.
                var token = string.IsNullOrEmpty(message) ? null : Json.Load(message);
                // A missing Date header is reported as DateTime.MinValue.
                return new JsonResponse(token, response.Headers.Date.HasValue ? response.Headers.Date.Value : DateTime.MinValue, response.Headers.ETag);

            }
            catch (OnlineRequestFailedException e)
            {
                // 401 and other failed requests are both rethrown unchanged; only the log text
                // differs.
                if (e.Response?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log.Error(string.Format("[{0}] Send request [{1}] unauthorized.", Credential, request.RequestUri), "Online");
                    throw;
                }

                Log.Error(string.Format("[{0}] Send request [{1}] failed: {2}", Credential, request.RequestUri, e.Message), "Online");
                throw;
            }
            catch (TimeoutException e)
            {
                Log.Error(string.Format("[{0}] Send request [{1}] failed.", Credential, request.RequestUri), "Online");
                // Timeouts and HTTP transport errors are wrapped as OnlineRequestFailedException
                // with no response, so callers deal with one failure type; cancellation exceptions
                // are not caught here and pass through unlogged.
                throw new OnlineRequestFailedException("JsonRequest request failed", (HttpResponseMessage)null, null, e);
            }
            catch (HttpRequestException e)
            {
                Log.Error(string.Format("[{0}] Send request [{1}] failed: {2}", Credential, request.RequestUri, e.Message), "Online");
                throw new OnlineRequestFailedException(string.Format("JsonRequest request failed: {0}", e.Message), (HttpResponseMessage)null, null, e);
            }
        }
        /// <summary>
        /// Waits until the Federation reports no pending requests for this session, then returns
        /// true; it leaves IsOpen, tokens and the cancellation source untouched.
        /// </summary>
        public async Task<bool> CloseAsync(CancellationToken ct)
        {
            if(this.Federation.PendingRequestCountForSession(this)>0)
            {
                var tcs = new TaskCompletionSource<bool>();
                // Cancelling ct cancels the completion source, so the await below throws
                // TaskCanceledException instead of returning.
                using (var callback = ct.Register(() => tcs.TrySetCanceled()))
                {
                    
                    EventHandler<FedRequestMessage> requestEnded = (sender, x) =>
                    {
                        if (Federation.PendingRequestCountForSession(this)==0)
                        {
                            tcs.TrySetResult(true);
                        }
                    };
                    
                    Federation.RequestEnded += requestEnded;
                    // Checked again after subscribing, because the last request may have ended
                    // between the first count check and the subscription, in which case no later
                    // RequestEnded event would complete the wait.
                    if (Federation.PendingRequestCountForSession(this)==0)
                    {
                        tcs.TrySetResult(true);
                    }
                    try
                    {
                        await tcs.Task;
                    }
                    finally
                    {
                        // Unsubscribing in finally keeps the Federation from holding this handler,
                        // and the session it captures, after the wait ends or is cancelled.
                        Federation.RequestEnded -= requestEnded;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing on a session that is not open; otherwise drops cached tokens and account
        /// info, then cancels in-flight work.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                ResetToken();
                accountInfoCache.Clear();
                Log.Debug(String.Format("Closing session {0}", FedId));
                // The source is passed by reference, so the call can replace the field;
                // CancellationToken is read from the field each time, so requests started later
                // use whatever source the field then holds.
                MoreAsync.CancelAndRenew(ref cancellationTokenSource);
                IsOpen = false;
            }
        }

        /// <summary>
        /// Returns a cached token task whose scopes are a superset of the requested ones, or starts
        /// Authorize and caches it. A failed authorization yields an empty string only if Authorize
        /// returns one; exceptions from the task propagate to the caller.
        /// </summary>
        public async Task<string> GetAccessToken(IEnumerable<string> scopes, bool useCache = true, IReadOnlyDictionary<string, object> deviceArgs = null, CancellationToken ct = default(CancellationToken))
        {

            Log.Debug(String.Format("[{0}] GetAccessToken for scopes [{1}]", Credential, FormatScopes(scopes)), "Online");

            Task<string> accessTokenTask = null;
            string result = "";
            lock (AccessTokens)
            {
                // Example: a cached record for {auth, x} satisfies a request for {auth}, but a
                // request for {auth, y} starts a new Authorize. With useCache false a new call is
                // always made and added alongside older records.
                if (useCache
                && AccessTokens.Where(a => scopes.ToHashSet().IsSubsetOf(a.Scopes)) is IEnumerable<AccessTokenRecord> records
                && records.Any())
                {
                    accessTokenTask = records.First().AccessToken;
                }

                if (accessTokenTask == null)
                {
                    // Authorize gets the session token, not ct, because its task is shared by
                    // later callers; one caller giving up must not cancel it for the others. It is
                    // started inside the lock so two callers cannot both start one for the same
                    // scopes.
                    accessTokenTask = Authorize(scopes, deviceArgs, CancellationToken);
                    var record = new AccessTokenRecord(scopes, accessTokenTask);
                    AccessTokens.Add(record);
                }
            }
            // Awaited outside the lock so other callers can reach the cache meanwhile; the
            // caller's ct is applied only here, via WithCancellation.
            result = await accessTokenTask.WithCancellation(true, ct);

            if (String.IsNullOrEmpty(result))
            {
                Log.Error(String.Format("[{0}] Get access token for scopes [{1}] failed", Credential, FormatScopes(scopes)), "Online");
            }
            else
            {
                Log.Debug(String.Format("[{0}] Get access token for scopes [{1}] succeeded: {2}", Credential, FormatScopes(scopes), result), "Online");
            }


            return result;
        }

        /// <summary>
        /// Sends the nonce to the encrypt_token endpoint under the given scope and returns the raw
        /// response text. It calls Federation.SendRequest directly, so it neither links to the
        /// session token nor gets JsonRequest's error wrapping and logging.
        /// </summary>
        public async Task<string> EncryptedAccessToken(string nonce, string scope, CancellationToken ct)
        {
            using (FedRequestMessage request = new FedRequestMessage(OnlineService.Authentication, "encrypt_token", this, scope))
            {
                request.Parameters["nonce"] = nonce;
                using (HttpResponseMessage response = await Federation.SendRequest(request, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    return await response.GetMessage();
                }
            }
        }

        /// <summary>
        /// One service instance per type, created on first request; there is no lock around the
        /// dictionary.
        /// </summary>
        Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        /// <summary>
        /// Creates T through SuperActivator with no arguments and sets its Session to this session
        /// before caching it, so later calls return the same object.
        /// </summary>
        public T GetService<T>() where T : Service
        {
            Type type = typeof(T);
            if (!services.ContainsKey(type))
            {
                Service service = SuperActivator.CreateInstance(type, new object[] { }) as Service;
                service.Session = this;
                services[type] = service;
            }

            return services[type] as T;
        }

        /// <summary>
        /// Requests a token from the authorize endpoint and returns the access_token field. A
        /// recorded full ban stops it before any request is sent.
        /// </summary>
        protected virtual async Task<string> Authorize(IEnumerable<string> scopes, IReadOnlyDictionary<string, object> deviceArgs, CancellationToken ct)
        {
            if (IsFullyBanned)
            {
                var bannedException = new UserBannedException(FullyBannedFrom, "You are banned!");
                UserBanned?.Invoke(this, bannedException);
                throw bannedException;
            }

            Log.Debug(String.Format("[{0}] Authorize for scopes [{1}]", Credential, FormatScopes(scopes)), "Online");

            // Linked so Close cancels the authorize call even though GetAccessToken passes the
            // session token in as ct.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, ct))
            {
                using (var request = GetAuthorizeRequest(scopes.ToList(), deviceArgs))
                {
                    try
                    {
                        HttpResponseMessage response;
                        try
                        {
                            response = await Federation.SendRequest(request, cts.Token);
                            cts.Token.ThrowIfCancellationRequested();
                        }
                        catch (OnlineRequestFailedException e)
                        {
                            // Only 403 is examined for ban details; every other failure is
                            // rethrown unchanged.
                            if (e.Response?.StatusCode != HttpStatusCode.Forbidden)
                            {
                                throw;
                            }

                            Log.Info(String.Format("[{0}] Authorize for scopes [{1}] forbidden", Credential, FormatScopes(scopes)), "Online");
                            // ParseForbidden throws UserBannedException when it manages to build a
                            // ban; if it returns normally, the original 403 exception is rethrown.
                            await ParseForbidden(e, cts.Token);
                            throw;
                        }

                        Log.Debug(String.Format("[{0}] Receive authorize response: {1}", Credential, response.ToString()), "Online");

                        string message = await response.Content.ReadAsStringAsync();

                        cts.Token.ThrowIfCancellationRequested();

                        Log.Debug(String.Format("[{0}] Authorize for scopes [{1}] response content: {2}", Credential, FormatScopes(scopes), message), "Online");
                        JObject body = Json.LoadObject(message);
                        // A body without access_token throws here, and that exception leaves the
                        // task faulted in the token cache.
                        string accessToken = body["access_token"].ToString();
                        // The server's space-separated scope must equal the requested set;
                        // GetAuthorizeRequest joins with spaces to match this split.
                        Log.Assert(body["scope"].ToString().Split(' ').ToHashSet().SetEquals(scopes));
                        return accessToken;
                    }
                    catch (Exception e) when (Log.InfoWhen(e is IOnlineRequestException, String.Format("[{0}] Authorize for scopes [{1}]. {2}", Credential, FormatScopes(scopes), (e as IOnlineRequestException)?.Reason), "Online"))
                    {
                        // The filter runs the log call during the first pass, before unwinding,
                        // and only for online request exceptions; whatever it returns, the
                        // exception still propagates, either through this rethrow or past the
                        // catch.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a BannedFrom from the 403 body, loads its assets, records it and throws
        /// UserBannedException; if the body cannot be turned into a ban it returns normally.
        /// </summary>
        private async Task ParseForbidden(OnlineRequestFailedException e, CancellationToken ct)
        {
            // Only called for a 403, so Response is set there; with a null Response, awaiting the
            // null task would throw NullReferenceException.
            string message = await e.Response?.GetMessage();

            ct.ThrowIfCancellationRequested();

            BannedFrom ban = null;
            try
            {
                // The body is HTML-decoded before parsing as JSON. Any exception inside this try,
                // including the cancellation check, is swallowed.
                ban = BannedFrom.FromForbiddenHttpRequest(Json.Load(WebUtility.HtmlDecode(message)) as JObject);
                await ban.LoadBanAssetsFromFederation(ct, this);
                ct.ThrowIfCancellationRequested();
                BannedFroms.Add(ban);
            }
            catch (Exception)
            {
            }

            // If parsing succeeded but loading assets failed, ban is set but was never added to
            // BannedFroms, so the user is reported banned this time while IsFullyBanned stays
            // unaffected.
            if (ban != null)
            {
                var bannedException = new UserBannedException(ban, e);
                UserBanned?.Invoke(this, bannedException);
                throw bannedException;
            }
        }

        /// <summary>
        /// Caches account-info tasks per credential so repeated lookups share one request; Close
        /// clears it, and failed tasks stay cached until then or until forceRequest.
        /// </summary>
        Dictionary<Credential, Task<AccountInfo>> accountInfoCache = new Dictionary<Credential, Task<AccountInfo>>();

        public async Task<AccountInfo> GetAccountInfo(CancellationToken ct)
        {
            return await GetAccountInfo(Credential.Me, ct);
        }
        /// <summary>
        /// Returns null without a request when a full ban is recorded; forceRequest replaces the
        /// cached task for that credential.
        /// </summary>
        public async Task<AccountInfo> GetAccountInfo(Credential credential, CancellationToken ct, bool forceRequest = false)
        {
            if (IsFullyBanned)
            {
                return null;
            }

            if (forceRequest || !accountInfoCache.TryGetValue(credential, out Task<AccountInfo> get))
            {
                // Started with the session token so a shared cached task survives one caller
                // cancelling; ct only applies to this caller's wait below.
                get = GetAccountInfoTask(credential, CancellationToken);
                accountInfoCache[credential] = get;
            }

            Log.Debug(String.Format("[{0}] GetAccountInfo", Credential), "Online");

            return await get.WithCancellation(true, ct);
        }

        /// <summary>
        /// Fetches a user record and maps its credentials and account into AccountInfo; returns
        /// null when the body is not a JSON object.
        /// </summary>
        private async Task<AccountInfo> GetAccountInfoTask(Credential credential, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, ct))
            {
                using (var request = GetAccountInfoRequest(credential))
                {
                    try
                    {
                        HttpResponseMessage response = await Federation.SendRequest(request, cts.Token);

                        cts.Token.ThrowIfCancellationRequested();

                        Log.Debug(String.Format("[{0}] Receive get account info response: {1}", Credential, response.ToString()), "Online");

                        Log.Debug($"Authorize full URI : {request.RequestUri.AbsoluteUri}");

                        // A non-success status throws HttpRequestException here, which the catch
                        // logs only when it is an online request exception, then rethrows.
                        response.EnsureSuccessStatusCode();

                        // { "credentials": ["fed_id:00000000-0000-0000-0000-000000000000"], "account": "fed_id:00000000-0000-0000-0000-000000000000" }
                        string message = await response.Content.ReadAsStringAsync();

                        cts.Token.ThrowIfCancellationRequested();

                        Log.Debug(String.Format("[{0}] get account info response content: {1}", Credential, message), "Online");
                        JObject body = Json.LoadObject(message);
                        if (body != null)
                        {
                            // The prefix is always added, so account is never empty and the check
                            // below passes; a missing "account" field gives just "fed_id:".
                            var account = "fed_id:" + body.SafeGetString("account", "");
                            if (!String.IsNullOrEmpty(account))
                            {
                                // A missing credentials array becomes an empty credential list
                                // rather than null.
                                return new AccountInfo((body.SafeGetArray<string>("credentials", null) ?? new string[0]).Select(x => new Credential(x)).ToArray(), account);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.InfoWhen(e is IOnlineRequestException, string.Format("[{0}] get account info {1}", Credential, (e as IOnlineRequestException)?.Reason), "Online");
                        throw;
                    }

                    return null;
                }
            }
        }

        public async Task<IReadOnlyList<Credential>> GetCredentialList(CancellationToken ct)
        {
            return await GetCredentialList(Credential.Me, ct);
        }
        /// <summary>
        /// A null AccountInfo, from a full ban or an unusable body, becomes an empty list.
        /// </summary>
        public async Task<IReadOnlyList<Credential>> GetCredentialList(Credential credential, CancellationToken ct)
        {
            return (await GetAccountInfo(credential, ct))?.Credentials ?? new List<Credential>();
        }

        /// <summary>
        /// Looks up the session's own account (Credential.Me); a null result becomes an empty fed
        /// id.
        /// </summary>
        public async Task<Credential> GetFedId(CancellationToken ct)
        {
            return (await GetAccountInfo(ct))?.FedId ?? "";
        }

        #region Link Credentials
        /// <summary>
        /// Posts the credential and secret to the user's credential list with the chosen if_exists
        /// action; the response is ignored, so only exceptions from SendRequest signal failure.
        /// </summary>
        public async Task LinkCredential(Credential credential, string secret, LinkAction ifExists, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, ct))
            {
                using (FedRequestMessage request = GetLinkCredentialRequest(credential, secret, ifExists))
                {
                    HttpResponseMessage response = await Federation.SendRequest(request, cts.Token);
                }
            }
        }
        #endregion

        #region Transfer code
        /// <summary>
        /// Creates a transfer code under the "auth" scope, with TransferCodeTimeoutMS turning a
        /// slow reply into OnlineRequestTimeout while caller cancels are rethrown as is.
        /// </summary>
        public async Task<TransferCode> GetTransferCode(CancellationToken ct)
        {
            using (var request = GetCreateTransferCodeRequest())
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(new AsyncTimeout(TransferCodeTimeoutMS));
                    try
                    {
                        var response = await JsonRequest(request, cts.Token);
                        cts.Token.ThrowIfCancellationRequested();
                        return new TransferCode((response.Token as JObject));
                    }
                    catch (OperationCanceledException)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        throw new OnlineRequestTimeout("AuthorizeTransferCode timeout", (HttpResponseMessage)null, request, null);
                    }
                }
            }
        }


        /// <summary>
        /// Exchanges a transfer code for a token through the authorize endpoint and returns its
        /// access_token, or an empty string when the field is missing.
        /// </summary>
        public async Task<string> AuthorizeTransferCode(string transferCode, CancellationToken ct)
        {
            using (var request = GetAuthorizeTransferCodeRequest(transferCode))
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(new AsyncTimeout(TransferCodeTimeoutMS));
                    try
                    {
                        JsonResponse response = await JsonRequest(request, cts.Token);

                        cts.Token.ThrowIfCancellationRequested();

                        return (response.Token as JObject).SafeGetString("access_token", "");
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // The when filter lets a caller cancel pass through untouched; only a
                        // timer cancel becomes OnlineRequestTimeout.
                        throw new OnlineRequestTimeout("AuthorizeTransferCode timeout", (HttpResponseMessage)null, request, null);
                    }
                }
            }
        }
        #endregion

        #region Alias
        /// <summary>
        /// Asks the server for a new alias for this game and returns it, or an empty string when
        /// the field is missing.
        /// </summary>
        public async Task<string> CreateAlias(CancellationToken ct)
        {
            using (var request = GetCreateAliasRequest())
            {

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(new AsyncTimeout(TransferCodeTimeoutMS));
                    try
                    {
                        JsonResponse response = await JsonRequest(request, cts.Token);

                        cts.Token.ThrowIfCancellationRequested();

                        return (response.Token as JObject).SafeGetString("alias", "");
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrows as a cancel when the caller cancelled; otherwise the timer
                        // fired and a timeout is thrown.
                        ct.ThrowIfCancellationRequested();
                        throw new OnlineRequestTimeout("CreateAlias timeout", (HttpResponseMessage)null, request, null);
                    }
                }
            }
        }
        /// <summary>
        /// Resolves an alias to the credential string in the response; the alias is placed into the
        /// URL path as given, without escaping here.
        /// </summary>
        public async Task<Credential> LookupAlias(string alias, CancellationToken ct)
        {
            using (var request = GetLookupAliasRequest(alias))
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(new AsyncTimeout(TransferCodeTimeoutMS));
                    try
                    {
                        JsonResponse response = await JsonRequest(request, cts.Token);

                        cts.Token.ThrowIfCancellationRequested();

                        return (response.Token as JObject).SafeGetString("credential", "");
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new OnlineRequestTimeout("CreateAlias timeout", (HttpResponseMessage)null, request, null);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// The only public way to build a session: validates the inputs, constructs it and opens it
        /// with the "auth" scope plus any initial scopes.
        /// </summary>
        public static async Task<Session> GetSession(Federation fed, Credential credential, string password, string deviceId, IReadOnlyDictionary<string, object> deviceArgs = null, List<string> initialScopes = null, CancellationToken ct = default(CancellationToken))
        {
            Log.Debug(String.Format("[{0}] GetSession for credential {1}, deviceId: {2}, initial scopes[{3}]", credential, credential.ToString(), deviceId, FormatScopes(initialScopes)), "Online");



            if (password == null)
            {
                throw new ArgumentNullException("Password");
            }

            if (deviceId == null)
            {
                throw new ArgumentNullException("DeviceId");
            }
            if (credential.IsMe)
            {
                throw new ArgumentException("credential cannot be \"Me\"");
            }
            if (credential.IsValid == false)
            {
                throw new ArgumentException("credential invalid");
            }

            var session = new Session(fed, credential, password, deviceId);
            // "auth" is always requested, so every session's first token can serve the
            // "auth"-scoped requests in this class from the cache.
            await session.Open(new List<string> { "auth" }, initialScopes, deviceArgs, ct);
            ct.ThrowIfCancellationRequested();
            return session;
        }

        /// <summary>
        /// Empties the token cache so the next GetAccessToken starts a new Authorize; the silo
        /// already parsed stays cached in its field.
        /// </summary>
        internal void ResetToken()
        {
            AccessTokens.Clear();
        }

        /// <summary>
        /// Builds the password-based authorize request; scopes are joined with single spaces, which
        /// Authorize later splits to verify the granted scopes.
        /// </summary>
        protected virtual FedRequestMessage GetAuthorizeRequest(List<string> scopes, IReadOnlyDictionary<string, object> deviceArgs)
        {
            FedRequestMessage message = new FedRequestMessage(OnlineService.Authentication, "authorize", this);
            message.Parameters["username"] = Credential.Username;
            message.Parameters["credential_type"] = Credential.CredentialType.ToString();
            message.Parameters["password"] = Password;
            message.Parameters["device_id"] = DeviceId;
            message.Parameters["client_id"] = Federation.ClientId;
            message.Parameters["scope"] = String.Join(" ", scopes);
            if (deviceArgs != null)
            {
                foreach (var kv in deviceArgs)
                {
                    // Device arguments are sent with a "device_" prefix, so a key "model" is sent
                    // as "device_model".
                    message.Parameters.Add("device_" + kv.Key, new RequestValue(kv.Value));
                }
            }


            return message;
        }

        /// <summary>
        /// Authorizes by transfer code instead of username and password, always for the "auth"
        /// scope only.
        /// </summary>
        private FedRequestMessage GetAuthorizeTransferCodeRequest(string transferCode)
        {
            return new FedRequestMessage(OnlineService.Authentication, "authorize", this)
            {
                Parameters = {
                            ["grant_type"] = "transfer_code",
                            ["scope"] = "auth",
                            ["client_id"] = Federation.ClientId,
                            ["transfer_code"] = transferCode
                        }
            };
        }

        /// <summary>
        /// Each argument becomes a top-level parameter of the POST to the caller's own device
        /// record, without the "device_" prefix used during authorize.
        /// </summary>
        private FedRequestMessage GetSetDeviceInfoRequest(IReadOnlyDictionary<string, object> args)
        {
            string url = $"devices/mydevice";
            FedRequestMessage getDeviceMessage = new FedRequestMessage(OnlineService.Authentication, url, this, "auth")
            {
                Method = HttpMethod.Post
            };

            foreach (var keyValue in args)
            {
                getDeviceMessage.Parameters[keyValue.Key] = new RequestValue(keyValue.Value);
            }

            return getDeviceMessage;
        }

        private FedRequestMessage GetCreateAliasRequest()
        {
            string url = "games/mygame/alias";
            return new FedRequestMessage(OnlineService.Authentication, url, this, "auth")
            {
                Method = HttpMethod.Post
            };
        }
        private FedRequestMessage GetLookupAliasRequest(string alias)
        {
            string url = $"games/mygame/alias/{alias}";
            return new FedRequestMessage(OnlineService.Authentication, url, this, "auth");

        }
        private FedRequestMessage GetCreateTransferCodeRequest()
        {
            string url = $"users/me/transfer_code";
            return new FedRequestMessage(OnlineService.Authentication, url, this,"auth")
            {
                Method = HttpMethod.Post
            };
        }


        /// <summary>
        /// Looking up the session's own account needs "auth"; looking up any other credential needs
        /// the read-only admin scope.
        /// </summary>
        protected virtual FedRequestMessage GetAccountInfoRequest(Credential credential)
        {
            string scope = credential.IsMe ? "auth" : "auth_admin_ro";
            string url = $"users/{credential.ToUrlEncodedString()}";

            return new FedRequestMessage(OnlineService.Authentication, url, this, $"{scope}");
        }

        /// <summary>
        /// The if_exists action is sent by its enum name alongside the credential and its secret.
        /// </summary>
        protected FedRequestMessage GetLinkCredentialRequest(Credential credential, String secret, LinkAction action)
        {
            string url = $"users/me/credentials";
            return new FedRequestMessage(OnlineService.Authentication, url, this, "auth")
            {
                Method = HttpMethod.Post,
                Parameters =
                    {
                        ["if_exists"] = action.ToString(),
                        ["credential"] = credential,
                        ["password"] = secret
                    }
            };
        }

        // Fat end point to retrieve user banned infos out of StandardProfile
        public async Task UpdateUserBannedFrom(CancellationToken ct)
        {
            // Once a full ban is recorded there is nothing more to learn, so the profile is not
            // fetched.
            if (IsFullyBanned)
            {
                return;
            }

            // Cancellation here ends the method quietly instead of throwing; the same holds for
            // the checks inside the loop, which can leave some bans added and others not.
            var stdProf = await GetService<StorageService>().GetProfile().GetStandardProfile(ct) as StandardProfile;
            if (ct.IsCancellationRequested) { return; }

            // clear every federation ban that are in the standard profile
            if (!stdProf.BannedFrom.IsNullOrEmpty())
            {
                // Each property of the profile's ban object is a ban source keyed by name; only
                // entries that carry a "message" child produce a BannedFrom.
                foreach (JProperty bannedFrom in stdProf.BannedFrom.Properties())
                {
                    var msgKeyVal = ((JObject)bannedFrom.Value).Properties().FirstOrDefault(x => x.Name == "message");
                    if (!msgKeyVal.IsNullOrEmpty())
                    {
                        var msgBannedFrom = (JObject)msgKeyVal.Value;

                        msgBannedFrom.TryGetValue("asset_name", out JToken assetPathValue);
                        msgBannedFrom.TryGetValue("text_id", out JToken textIdValue);

                        // If asset_name or text_id is missing, TryGetValue leaves the token null
                        // and ToString throws, which ends the method with an exception.
                        var assetPath = assetPathValue.ToString();
                        var textId = textIdValue.ToString();

                        BannedFrom ban = new BannedFrom(bannedFrom.Name, assetPath, textId, "");
                        await ban.LoadBanAssetsFromFederation(ct, this);
                        if (ct.IsCancellationRequested) { return; }

                        // Adds to the same list that IsFullyBanned reads, so a ban named after the
                        // authentication service or "game" blocks later Authorize and
                        // GetAccountInfo calls.
                        lock (BannedFroms)
                        {
                            BannedFroms.Add(ban);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks whether the credential has a record for the given client id; the client id is
        /// escaped first because it goes into the URL path.
        /// </summary>
        public async Task<bool> CheckIfUserExists(CancellationToken ct, Credential cred, string clientId)
        {
            bool found = false;
            string credUrlEncoded = cred.ToUrlEncodedString();
            clientId = MoreUri.EscapeLongDataString(clientId);
            string url = $"/users/{credUrlEncoded}/games/{clientId}";

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {

                using (FedRequestMessage request = new FedRequestMessage(OnlineService.Authentication, url, this, "auth_admin_ro"))
                {
                    try
                    {
                        HttpResponseMessage response = await Federation.SendRequest(request, cts.Token);
                        // Only an exact 200 counts as found; any other status or thrown error
                        // yields false.
                        found = response?.StatusCode == HttpStatusCode.OK;
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and swallowed, so callers cannot tell a missing user
                        // from a failed request.
                        Log.Error(e.Message, null, null, e);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Queries users by device id under the read-only admin scope, optionally across all games
        /// when allGames is given.
        /// </summary>
        public async Task<bool> FindAccountsByDeviceIdIfExists(CancellationToken ct, string deviceId, bool? allGames = null)
        {
            string url = $"users";
            using (var request = new FedRequestMessage(OnlineService.Authentication, url, this, "auth_admin_ro"))
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    request.Method = HttpMethod.Get;
                    request.Parameters["device_id"] = deviceId;
                    if (allGames.HasValue)
                    {
                        request.Parameters["all_games"] = allGames.Value;
                    }

                    try
                    {
                        JsonResponse response = await JsonRequest(request, cts.Token);
                        // True only when the body is a JSON array with at least one entry; a null
                        // or non-array body gives false.
                        return (response.Token as JArray)?.Count > 0;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, null, null, e);
                    }
                }
            }

            // Reached after a logged failure, so an error and an empty result both return false.
            return false;
        }
    }
}
