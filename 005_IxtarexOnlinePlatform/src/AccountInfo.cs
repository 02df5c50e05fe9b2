/*
 * Holds an account's list of credentials together with one separate federation credential, both
 * set once through the constructor; the parameterless constructor leaves them at their default
 * values.
 */
using System.Collections.Generic;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public class AccountInfo
    {
        public IReadOnlyList<Credential> Credentials { get; private set; }
        public Credential FedId { get; private set; }

        public AccountInfo()
        {
        }

        public AccountInfo(IReadOnlyList<Credential> credentials, Credential fedId)
        {
            Credentials = credentials;
            FedId = fedId;
        }
    }
}
