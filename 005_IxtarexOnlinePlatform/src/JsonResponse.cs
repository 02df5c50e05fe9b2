using System;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// A parsed JSON answer with the response's Date and ETag headers. Token is null for an empty body.
    /// </summary>
    public class JsonResponse
    {
        public JToken Token { get; private set; }
        public DateTimeOffset Date { get; private set; }
        public EntityTagHeaderValue ETag { get; private set; }

        public JsonResponse(JToken token, DateTimeOffset date, EntityTagHeaderValue etag)
        {
            Token = token;
            Date = date;
            ETag = etag;
        }
    }
}
