using System.Collections.Generic;
using System.Linq;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The server's client connections, found by the fed id or credential they were opened with.
    /// </summary>
    public class Connections : List<Connection>
    {
        public int OpenedConnectionCount => this.Count(c => c.State == Connection.ConnectionState.Opened);

        public bool Empty() => Count == 0;

        public Connection ByFedId(Credential fedId) => this.FirstOrDefault(c => (string)c.FedId == (string)fedId);

        public Connection ByCredential(Credential credential) => this.FirstOrDefault(c => (string)c.Credential == (string)credential);
    }
}
