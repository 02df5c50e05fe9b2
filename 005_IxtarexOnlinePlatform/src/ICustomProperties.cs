/*
 * Exposes a CustomProperties object that Newtonsoft.Json leaves out when serializing the
 * implementing type.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public interface ICustomProperties
    {
        [JsonIgnore]
        CustomProperties CustomProperties { get; }
    }
}
