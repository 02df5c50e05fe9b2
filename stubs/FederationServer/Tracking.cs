// Stand-in for the tracking service ("etsv2"), which its clients reach over HTTPS only: a TLS
// front on its own free port of 127.0.0.1, with a self-signed certificate made at start for
// 127.0.0.1 (trusted by whoever adds Certificate to their trusted roots), passes each connection
// on to this server's HTTP address. "ets/events" keeps each package of events it is sent, under
// its entity type, and answers Answer: 200, or a code the tracking server uses for a ban or a
// rejection (990-999).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FederationServer
{
    public class Tracking : TcpFront
    {
        readonly Server server;
        readonly X509Certificate2 certificate;

        /// <summary>The packages received, in order: the entity type and the events (each {id, data}).</summary>
        public List<(string EntityType, JArray Events)> Packages = new List<(string, JArray)>();

        /// <summary>The status every package is answered with.</summary>
        public int Answer = 200;

        /// <summary>The certificate of the HTTPS front, without its key.</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>Where the tracking service is located.</summary>
        public string Url => $"https://127.0.0.1:{Port}/ets/";

        public Tracking(Server server)
        {
            this.server = server;
            server.Route(Handle, "ets");
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            Certificate = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
        }

        /// <summary>Ends the TLS of one connection and passes its bytes both ways to the HTTP address.</summary>
        protected override async Task Serve(TcpClient client)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            using (var http = new TcpClient())
            {
                try
                {
                    await tls.AuthenticateAsServerAsync(certificate);
                    await http.ConnectAsync(IPAddress.Loopback, server.Port);
                    var plain = http.GetStream();
                    await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls));
                }
                catch (Exception)
                {
                }
            }
        }

        void Handle(Call call)
        {
            if (call.Path.Length != 2 || call.Path[1] != "events" || call.Method != "POST")
            {
                call.Error(404, "unknown tracking path");
                return;
            }
            Packages.Add((call.Param("entity_type"), JArray.Parse(call.Param("events", "[]"))));
            call.Reply(Answer, "");
        }
    }
}
