using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Ixtarex.Logs;
using System.Text;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// <see cref="HttpResponseMessage"/> extensions
    /// </summary>
    public static class HttpResponseMessageExtension
    {
        /// <summary>
        /// Overridden <see cref="HttpResponseMessage.EnsureSuccessStatusCode"/> with exception overload mimics <see cref="WebException"/>
        /// that is normally thrown on failure but with additional <see cref="Exception.Data"/> with the contents of the http response
        /// if any and the http status code that triggered this exception.
        /// </summary>
        /// <param name="response">Response Object</param>
        /// <param name="request">Request Object</param>
        /// <param name="file">If logging is enabled, we inject were the request is happening.</param>
        /// <param name="member">If logging is enabled, we inject were the request is happening.</param>
        /// <param name="line">If logging is enabled, we inject were the request is happening.</param>
        /// <returns>The original response if successful</returns>
        public static HttpResponseMessage EnsureSuccessStatusCode(this HttpResponseMessage response, FedRequestMessage request, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // A 302 Found is accepted as success alongside the 2xx codes.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Found)
                return response;
            // Only a 403 from the environment switcher service is read as an outdated client. A
            // 403 from any other service falls through as a normal failure.
            if ((string)request.Service == (string)OnlineService.EnvironmentSwitcher && response.StatusCode == HttpStatusCode.Forbidden)
            {
                Log.Error("Upgrade Required", "Online", null, null, file, member, line);
                throw new UpgradeRequiredException("Upgrade Required", response, request);
            }

            // This blocks on the async read, so the caller's thread waits until the body has been
            // read.
            string resString = GetMessage(response).Result;
            Log.Error($"[{request.Session?.FedId}] Request {request.RequestUri} failed with code {response.StatusCode} {resString}", "Online", null, null, file, member, line);
            throw new OnlineRequestFailedException($"Request {request.RequestUri} failed with code {response.StatusCode} {resString}", response, request);
        }

        /// <summary>
        /// A helping to getting message.
        /// </summary>
        /// <param name="response">The response to read.</param>
        /// <returns>The response content as a string, or an empty string.</returns>
        public static async Task<string> GetMessage(this HttpResponseMessage response)
        {
            try
            {
                if (response?.Content != null)
                {
                    byte[] msg = await response.Content.ReadAsByteArrayAsync();
                    if(msg != null)
                    {
                        // The body is decoded as UTF-8 for the log and exception text.
                        return Encoding.UTF8.GetString(msg,0,msg.Length);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Error("HttpResponseMessage GetMessage failed.", "Online", null, e);
            }
            // Null content or a failed read gives an empty string, so building the error message
            // never throws here.
            return "";
        }
    }
}
