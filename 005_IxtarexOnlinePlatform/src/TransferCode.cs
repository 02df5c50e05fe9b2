using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace GL.Online.Base.Data
{
    /// <summary>
    /// A code that lets another device sign in to this account (users/me/transfer_code).
    /// </summary>
    public class TransferCode
    {
        public string Code { get; private set; }

        public TransferCode(JObject data)
        {
            Code = data.SafeGetString("code", null);
        }
    }
}
