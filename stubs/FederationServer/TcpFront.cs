// Part of the federation stand-in (a stand-in for the online platform's servers): a service of raw
// TCP connections on its own free port of 127.0.0.1, each connection served as it is accepted.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FederationServer
{
    public abstract class TcpFront
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            Task.Run(Loop);
        }

        public void Stop() => listener.Stop();

        async Task Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        protected abstract Task Serve(TcpClient client);
    }
}
