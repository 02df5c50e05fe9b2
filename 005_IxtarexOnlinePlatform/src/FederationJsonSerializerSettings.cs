/*
 * Newtonsoft settings for federation JSON: deserialization replaces existing objects and
 * collections instead of merging, with credential and custom-properties converters registered.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class FederationJsonSerializerSettings : JsonSerializerSettings
    {
        public FederationJsonSerializerSettings()
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace;
            Converters.Add(new CredentialConverter());
            Converters.Add(new ICustomPropertiesConverter());
        }
    }
}
