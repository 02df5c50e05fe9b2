// Stand-in for the online platform's servers: the HTTP loop, the request shape and the accounts
// that every service shares. Each service is one file that registers the first path segments it
// answers; every service is reached at the root of this one address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Account
    {
        public string FedId;
        public Dictionary<string, string> Passwords = new Dictionary<string, string>();
        public List<string> Credentials = new List<string>();
        public HashSet<string> Devices = new HashSet<string>();
        public JObject DeviceInfo = new JObject();
        public JObject Ban;
        public string Alias;
    }

    /// <summary>One request: its method, path segments, parameters (query, form or JSON body) and the caller's account.</summary>
    public class Call
    {
        public string Method;
        public string[] Path;
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Host;
        public Account Account;
        public string ClientId;
        public int Status = 200;
        public byte[] Body = new byte[0];
        public string ContentType = "application/json";
        public Dictionary<string, string> ReplyHeaders = new Dictionary<string, string>();
        /// <summary>Set by a service that answers with a stream: the lines it gives are sent as they come, until it ends.</summary>
        public IEnumerable<string> Lines;

        public string Param(string name, string defaultValue = null) => Params.TryGetValue(name, out var v) ? v : defaultValue;

        public void Reply(int status, string text, string contentType = "application/json")
        {
            Status = status;
            Body = Encoding.UTF8.GetBytes(text ?? "");
            ContentType = contentType;
        }

        public void Json(JToken token, int status = 200) => Reply(status, token.ToString(Formatting.None));

        public void Error(int status, string message) => Json(new JObject { ["error"] = message }, status);

        /// <summary>A parameter as JSON: custom fields come as "_json_:" followed by JSON, other values as plain text.</summary>
        public static JToken Value(string text) => text != null && text.StartsWith("_json_:") ? JToken.Parse(text.Substring(7)) : text;

        /// <summary>The custom fields sent (parameters starting with "_"), read as JSON.</summary>
        public JObject CustomFields()
        {
            var fields = new JObject();
            foreach (var param in Params.Where(p => p.Key.StartsWith("_")))
                fields[param.Key] = Value(param.Value);
            return fields;
        }
    }

    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Action<Call>> routes = new Dictionary<string, Action<Call>>();
        readonly Random random = new Random();
        readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public int Port { get; }
        public string Url => $"http://127.0.0.1:{Port}/";

        public Dictionary<string, Account> AccountsByCredential = new Dictionary<string, Account>();
        public Dictionary<string, Account> AccountsByToken = new Dictionary<string, Account>();

        public Config Config { get; }
        public Auth Auth { get; }
        public Storage Storage { get; }
        public Leaderboards Leaderboards { get; }
        public Assets Assets { get; }
        public Groups Groups { get; }
        public Chat Chat { get; }
        public Social Social { get; }
        public Messages Messages { get; }
        public Configs Configs { get; }
        public Rooms Rooms { get; }
        public GamePortal GamePortal { get; }
        public GameStats GameStats { get; }
        public BanTool BanTool { get; }
        public Lobby Lobby { get; }
        public Tracking Tracking { get; }

        /// <summary>Ends when the server stops; streams end with it.</summary>
        public CancellationToken Stopping => stopping.Token;

        /// <summary>Called with every request once it is answered.</summary>
        public event Action<Call> Answered;

        public Server(int port)
        {
            Port = port;
            Config = new Config(this);
            Auth = new Auth(this);
            Storage = new Storage(this);
            Leaderboards = new Leaderboards(this);
            Assets = new Assets(this);
            Groups = new Groups(this);
            Chat = new Chat(this);
            Social = new Social(this);
            Messages = new Messages(this);
            Configs = new Configs(this);
            Rooms = new Rooms(this);
            GamePortal = new GamePortal(this);
            GameStats = new GameStats(this);
            BanTool = new BanTool(this);
            Lobby = new Lobby(this);
            Tracking = new Tracking(this);
        }

        /// <summary>Reads the operator's data from a JSON file: {"events": {ID: event}, "operators": {NAME: PASSWORD},
        /// "reasons": [REASON], "status": STATUS}, each part optional (Social.Events, BanTool.Operators and Reasons, Config.Status).</summary>
        public void LoadOperatorData(string file)
        {
            var data = JObject.Parse(File.ReadAllText(file));
            foreach (var item in (data["events"] as JObject ?? new JObject()).Properties())
                Social.Events[item.Name] = (JObject)item.Value;
            foreach (var item in (data["operators"] as JObject ?? new JObject()).Properties())
                BanTool.Operators[item.Name] = (string)item.Value;
            BanTool.Reasons.AddRange(data["reasons"]?.Values<string>() ?? Enumerable.Empty<string>());
            Config.Status = (string)data["status"] ?? Config.Status;
        }

        /// <summary>Sends every request whose first path segment is one of the given names to the handler.</summary>
        public void Route(Action<Call> handler, params string[] firstSegments)
        {
            foreach (var segment in firstSegments)
                routes[segment] = handler;
        }

        public string NewId(int length = 16)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>The account a credential in a path names: "me" is the caller, "fed_id:X" the account X.</summary>
        public Account FindAccount(Call call, string credential)
        {
            if (credential == "me")
                return call.Account;
            if (credential.StartsWith("fed_id:"))
                return AccountsByCredential.Values.FirstOrDefault(a => a.FedId == credential.Substring(7));
            return AccountsByCredential.TryGetValue(credential, out var account) ? account : null;
        }

        public void Start()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Lobby.Start();
            Tracking.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            stopping.Cancel();
            listener.Close();
            Lobby.Stop();
            Tracking.Stop();
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var call = new Call { Method = request.HttpMethod, Host = request.Url.Authority };
            try
            {
                call.Path = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                foreach (string key in request.Headers.AllKeys)
                    call.Headers[key] = request.Headers[key];
                ReadParams(call, HttpUtility.ParseQueryString(request.Url.Query));
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                if ((request.ContentType ?? "").StartsWith("application/json") && body.Length > 0)
                {
                    foreach (var property in JObject.Parse(body).Properties())
                        call.Params[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
                }
                else if (body.Length > 0)
                    ReadParams(call, HttpUtility.ParseQueryString(body));
                call.ClientId = call.Param("client_id");

                lock (this)
                {
                    string token = call.Param("access_token");
                    if (token != null && !AccountsByToken.TryGetValue(token, out call.Account))
                        call.Error(401, "invalid access token");
                    else if (call.Path.Length == 0 || !routes.TryGetValue(call.Path[0], out var handler))
                        call.Error(404, "no such service");
                    else
                        handler(call);
                }
            }
            catch (Exception e)
            {
                call.Error(500, e.Message);
            }
            Answered?.Invoke(call);
            var response = context.Response;
            response.StatusCode = call.Status;
            response.ContentType = call.ContentType;
            foreach (var header in call.ReplyHeaders)
                response.Headers[header.Key] = header.Value;
            try
            {
                if (call.Lines != null && call.Status == 200)
                {
                    response.SendChunked = true;
                    foreach (var line in call.Lines)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        response.OutputStream.Flush();
                    }
                }
                else
                {
                    response.ContentLength64 = call.Body.Length;
                    response.OutputStream.Write(call.Body, 0, call.Body.Length);
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        static void ReadParams(Call call, System.Collections.Specialized.NameValueCollection values)
        {
            foreach (string key in values.AllKeys)
                if (key != null)
                    call.Params[key] = values[key];
        }
    }
}
