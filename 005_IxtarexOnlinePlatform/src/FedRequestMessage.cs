using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Ixtarex.Logs;
using System;
using System.Text;
using System.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Represents the HTTP request message that will be sent to the service.
    ///
    /// This class acts as a proxy to HttpRequestMessage and contains extra data like OnlineService
    /// IStorage Token etc...
    /// </summary>
    public class FedRequestMessage : HttpRequestMessage
    {
        /// <summary>
        /// Default request timeout.<para/>
        /// Default value: 100000
        /// </summary>
        public AsyncTimeout Timeout { get; set; } = 100000;

#pragma warning disable RECS0108
        /// <param name="path">The consumed API endpoint.</param>
        /// <param name="session">The user session or null if necessery tu use anonymous session.</param>
        public FedRequestMessage(string path, Session session)
            : this(default(OnlineService), path, session, new List<string>())
        {
        }

        /// <param name="path">The consumed API endpoint.</param>
        /// <param name="session">The user session or null if necessery tu use anonymous session.</param>
        /// <param name="scope">Space separated scopes of the requested service (can be null). </param>
        public FedRequestMessage(string path, Session session, string scope)
            : this(default(OnlineService), path, session, new List<string>(scope?.Split(' ') ?? new string[0]))
        {
        }

        /// <summary>
        /// Builds an anonymous request: there is no session, so the user agent is made from the
        /// given datacenter and client id, and no access token is ever added.
        /// </summary>
        public FedRequestMessage(OnlineService service, string path, string datacenter, string clientId)
            : this(service, path, null, new List<string>(), datacenter, clientId)
        {
        }

        /// <param name="service">The OnlineService to which the request will be sent.</param>
        /// <param name="path">The consumed API endpoint.</param>
        /// <param name="session">The user session.</param>
        public FedRequestMessage(OnlineService service, string path, Session session)
            : this(service, path, session, new List<string>())
        {
        }

        /// <param name="service">The OnlineService to which the request will be sent.</param>
        /// <param name="path">The consumed API endpoint.</param>
        /// <param name="session">The user session.</param>
        /// <param name="scope">Space separated scopes of the requested service (can be null).</param>
        public FedRequestMessage(OnlineService service, string path, Session session, string scope)
            : this(service, path, session, new List<string>(scope?.Split(' ') ?? new string[0]))
        {
        }

        /// <param name="service">The OnlineService to which the request will be sent.</param>
        /// <param name="path">The consumed API endpoint.</param>
        /// <param name="session">The user session.</param>
        /// <param name="scopes">The requested service scopes (can be null).</param>
        public FedRequestMessage(OnlineService service, string path, Session session, List<string> scopes)
            : this(service, path, session, scopes, session?.Federation.DatacenterName, session?.ClientId)
        {
        }
        /// <summary>
        /// All public constructors end here.
        /// </summary>
        private FedRequestMessage(OnlineService service, string path, Session session,
             List<string> scopes, string datacenter, string clientId) : base()
        {
            this.Method = HttpMethod.Get;
            this.Service = service;
            this.Session = session;
            this.Path = path;
            this.Scopes = scopes;
            this.Protocol = Federation.Protocol.Unspecified;
            // The header is added once here, so the same request object keeps it across every
            // retry.
            this.Headers.Add("Cache-Control", "NO-CACHE");

            var userAgent = "";

            // With a session, the client id and datacenter come from the session's federation, and
            // the constructor arguments are ignored.
            if (this.Session != null)
            {
                userAgent = $"{this.Session.UserAgent} ({ this.Session.Federation.ClientId}; { this.Session.Federation.DatacenterName})";
            }
            else
            {
                userAgent = $"({ clientId}; { datacenter})";
            }

            // The header parser rejects malformed product tokens, for example a client id holding
            // characters that are not allowed in a user agent. The error is rethrown with the
            // offending text so it can be traced.
            try
            {
                //FormatException
                this.Headers.UserAgent.ParseAdd(userAgent);
            }
            catch (FormatException e)
            {
                throw new FormatException($"FedRequestMessage : Invalid request argument format : '{userAgent}' .", e);
            }

            // Placeholder address until PrepareToSend sets the real one. UnencodedRequestUri
            // checks for this exact value to tell that the request has not been resolved yet.
            this.RequestUri = new System.Uri("http://localhost");
        }

        /// <summary>
        /// Sets RequestUri and, for POST, Content from the current Parameters, so parameters must
        /// be complete before this runs. A null Scopes is treated as having no scope.
        /// </summary>
        protected virtual async Task<Uri> PrepareToSend(Uri baseUri, string path, CancellationToken ct)
        {
            // A token is fetched only when there is a session, at least one scope, and no query
            // already present on the base address.
            if (this.Session != null && this.Scopes?.Count > 0 && string.IsNullOrEmpty(baseUri.Query))
            {
                // Include the access_token params if not already present in the URL
                string accessToken = await this.Session.GetAccessToken(this.Scopes, true, null, ct);
                // The indexer overwrites any existing access_token, so resolving the same request
                // twice does not throw a duplicate-key error.
                this.Parameters["access_token"] = accessToken;
                ct.ThrowIfCancellationRequested();
            }

            if (this.Method == HttpMethod.Post)
            {
                this.RequestUri = new System.Uri(baseUri, path);
                this.Content = this.Parameters.Content;

                // The parameters hold the access token, so they stay out of the log; SendRequest
                // logged them before the token was added.
                Log.Info($"[{this.Session?.FedId}] Send POST request {this.RequestUri}");
            }
            else
            {
                // For example, path "/api/users" with parameters a=1 gives "/api/users?a=1". With
                // no parameters no "?" is added. The query is built with the current FormatType,
                // which for Json would place JSON text in the URL.
                var strQuest = this.Parameters.Count > 0 ? "?" : ""; // Because uri need "?query" when non empty.
                // Relative resolution applies: a path starting with "/" replaces the whole path of
                // the base address.
                this.RequestUri = new System.Uri(baseUri, $"{path}{strQuest}{this.Parameters}");

                // The query holds the access token, so only the address is logged.
                Log.Info($"[{this.Session?.FedId}] Send {this.Method} request {this.RequestUri.GetLeftPart(UriPartial.Path)}");
            }

            return this.RequestUri;
        }

        /// <summary>
        /// Build the request Uri accordingly to the <see cref="Service"/> or <see cref="Path"/> field.
        /// </summary>
        /// <param name="fed">The federation to use to resolve the request.</param>        
        public async Task<Uri> ResolveUri(Federation fed, CancellationToken ct)
        {
            // With no service, Path is treated as an absolute URL and is used as the base, with an
            // empty relative part.
            if (this.Service == default(OnlineService))
            {
                return await this.PrepareToSend(new Uri(this.Path), "", ct);
            }
            else
            {
                var addr = await fed.LocateService(this.Service, this.Protocol, ct);

                ct.ThrowIfCancellationRequested();

                return await this.PrepareToSend(new Uri(addr), this.Path, ct);
            }
        }
        private async Task<string> ResolveService(Federation fed, CancellationToken ct)
        {
            var addr = await fed.LocateService(this.Service, this.Protocol, ct);

            Log.Debug($"Address of [{this.Service.ToString()}]: [{addr}]");

            // Check if the baseUri is present
            if (string.IsNullOrEmpty(addr))
            {
                throw new OnlineRequestFailedException($"Failed to locate service {this.Service}", (HttpResponseMessage)null, null, null);
            }

            return addr;
        }


        public override string ToString()
        {
            StringBuilder req = new StringBuilder();
            req.Append("Credential: "); req.Append(this.Session?.Credential ?? "");
            req.Append(", Method: "); req.Append(this.Method);
            req.Append(", RequestUri: '"); req.Append(UnencodedRequestUri);
            req.Append(", Content: "); req.Append(Content);
            req.Append(", Service: "); req.Append(this.Service.ToString());
            req.Append(", Scopes: "); req.Append(String.Join(",", this.Scopes ?? new List<string>()));
            return req.ToString();
        }

        /// <summary>
        /// Before the request is resolved, this shows service, path and unencoded parameters. After
        /// that, it shows the real address with escapes removed, for logging only.
        /// </summary>
        public string UnencodedRequestUri =>
            RequestUri?.ToString() == "http://localhost/" ?
                $"{Service}/{Path}?{Parameters.ToUnencodedString()}" :
                Uri.UnescapeDataString(RequestUri?.ToString() ?? "");

        /// <summary>
        /// User session (or null if invalid anonymous session).
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// The OnlineService the request is sent to.<para/>
        /// Note: includes unregistered by federation services.
        /// </summary>
        public OnlineService Service { get; private set; }

        /// <summary>
        /// The path to the resource (from the base URI of the service).
        /// For example: /api/users/self/token.
        /// Trailing slash is not authorized.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Space separated scopes of the requested service (can be null).<para/>
        /// Example: "Credential:Read Credential:Write".<para/>
        /// Note : This value should match one and only Session contains this one.
        /// </summary>
        public List<string> Scopes { get; private set; }

        /// <summary>
        /// The Federation Protocol of the request service.<para/>
        /// Default: Unspecified<para/>
        /// Note : This value should match one and only Session contains this one.
        /// </summary>
        public Federation.Protocol Protocol { get; set; }

        /// <summary>
        /// The basic auth credentials.<para/>Is null if not using.
        /// </summary>
        public AuthenticationHeaderValue BasicAuthCredential { get; set; }

        /// <summary>
        /// The collection is created once and is read-only, so callers change its entries and never
        /// replace it.
        /// </summary>
        private readonly RequestParameters parameters = new RequestParameters();
        /// <summary>
        /// Data contained in HTTP request.
        /// </summary>
        public RequestParameters Parameters => parameters;
    }
}
