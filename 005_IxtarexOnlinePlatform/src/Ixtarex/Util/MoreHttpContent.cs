/*
 * Adds token-taking overloads, used by AlertListener, for reading a response body as a stream and
 * for reading one line. Each wraps the call that takes no token in MoreAsync.WithCancellation.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
 
namespace Ixtarex.Util
{
    public static class MoreHttpContent
    {
        public static async Task<Stream> ReadAsStreamAsync(this HttpContent httpContent, CancellationToken ct)
        {
            return await MoreAsync.WithCancellation(httpContent.ReadAsStreamAsync(), false, ct);
        }
    }
 
    public static class MoreStreamReader
    {
        public static async Task<string> ReadLineAsync(this StreamReader reader, CancellationToken ct)
        {
            return await MoreAsync.WithCancellation(reader.ReadLineAsync(), false, ct);
        }
    }
}
