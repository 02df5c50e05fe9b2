using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// <see cref="HttpResponseMessage"/> and <see cref="HttpRequestMessage"/> extensions
    /// </summary>
    public static class FederationResponseExtensions
    {
        /// <summary>
        /// Transforms a raw <see cref="HttpContent"/> to a string
        /// </summary>
        /// <param name="content">The Http content raw byte array</param>
        /// <returns>The decoded string</returns>
        public static async Task<string> ToDebugString(this HttpContent content)
        {
            // Null content yields an empty string rather than throwing.
            if(content == null)
            {
                return "";
            }
            byte[] buff = await content.ReadAsByteArrayAsync();
            // The content is always decoded as UTF-8, whatever charset the response declares.
            return Encoding.UTF8.GetString(buff);

        }
    }
}
