/*
 * Supplies a credential by converting the settable Credential string with an explicit cast.
 */
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{ 
	public class StringCredentialRetriever : ICredentialRetriever
	{
		public string Credential { get; set; }
        
		public Credential GetCredential()
        {
            return (Credential)Credential;
        }
	}
}
