/*
 * Runs a local HttpListener on a free loopback port and tests MoreWebClient GET, form POST and
 * file download against it. xUnit creates one instance per test, so each test starts its own
 * listener and background Serve loop. Dispose stops the listener, and the pending GetContextAsync
 * then fails and the catch ends the loop. Each response is sent in two writes with a pause between
 * them, the first write cut at 1024 bytes, so the client must join a body that arrives in parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class WebClientTests : IDisposable
    {
        /// <summary>
        /// Builds "a" plus 700 pairs. In UTF-8 é takes 2 bytes and € takes 3, so the body is 1 +
        /// 700*5 = 3501 bytes. Byte 1023 starts the € that ends at byte 1025, so a cut at 1024
        /// splits that character.
        /// </summary>
        static readonly string Text = "a" + string.Concat(Enumerable.Repeat("é€", 700));
        readonly HttpListener listener = new HttpListener();
        readonly string root;

        public WebClientTests()
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so
            // HttpListener can use the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                byte[] body;
                if (context.Request.HttpMethod == "POST")
                    body = Encoding.UTF8.GetBytes(new StreamReader(context.Request.InputStream).ReadToEnd());
                else
                    body = Encoding.UTF8.GetBytes(Text);
                context.Response.ContentLength64 = body.Length;
                // The first write ends in the middle of a character, so the client reads it split.
                context.Response.OutputStream.Write(body, 0, 1024);
                context.Response.OutputStream.Flush();
                await Task.Delay(100);
                context.Response.OutputStream.Write(body, 1024, body.Length - 1024);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        [Fact]
        public void GetKeepsTextSplitAcrossReadsWhole()
        {
            Assert.Equal(Text, new MoreWebClient().GetRequest(root + "text"));
        }

        [Fact]
        public void PostSendsValuesWithReservedCharactersIntact()
        {
            var parameters = new MoreWebClient.Parameters { { "q", "a&b=c" }, { "pad", new string('x', 1100) } };
            var echoed = new MoreWebClient().PostRequest(root + "form", new POSTRequestHandler(parameters));
            var fields = System.Web.HttpUtility.ParseQueryString(echoed);
            Assert.Equal("a&b=c", fields["q"]);
            // A count of 2 shows that the & and = inside q were encoded rather than splitting the
            // form into extra fields.
            Assert.Equal(2, fields.Count);
        }

        [Fact]
        public void DownloadWritesTheFileAndReportsProgress()
        {
            string local = Path.GetTempFileName();
            var handler = new FileRequestHandler();
            handler.Init(root + "file", local, "file");
            int started = 0, ended = 0;
            handler.DownloadStarted += (s, e) => started++;
            handler.DownloadEnded += (s, e) => ended++;
            new MoreWebClient().DownloadFile(handler);
            Assert.Equal(Text, File.ReadAllText(local));
            // Every byte counted in the total must have arrived, and each progress event fires
            // exactly once.
            Assert.Equal(handler.TotalSize, handler.DownloadedSize);
            Assert.Equal(1, started);
            Assert.Equal(1, ended);
            File.Delete(local);
        }
    }
}
