using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// A JSON answer read into T with the federation's serializer settings.
    /// </summary>
    public class ObjectResponse<T>
    {
        public T Value { get; private set; }
        public EntityTagHeaderValue Etag { get; private set; }

        public ObjectResponse(JsonResponse response)
        {
            Etag = response.ETag;
            if (response.Token != null)
                Value = response.Token.ToObject<T>(JsonSerializer.Create(new FederationJsonSerializerSettings()));
        }

        public ObjectResponse(T value)
        {
            Value = value;
        }
    }
}
