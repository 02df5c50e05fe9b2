using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Hands out a credential on request (StringCredentialRetriever parses one from a setting).
    /// </summary>
    public interface ICredentialRetriever
    {
        Credential GetCredential();
    }
}
