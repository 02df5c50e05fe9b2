/*
 * Fetches named assets from a remote asset API as parsed JSON, raw bytes, a URL string, metadata
 * text or a coupon-redemption body. Each request is built by AssetsApi, given the shared timeout,
 * sent through a Federation, and followed by a cancellation check before the body is read. The
 * static GetJsonAsset builds its own Federation from a client ID and environment URL, so it needs
 * no session. The instance methods use the inherited Session and Federation. The instance
 * GetJsonAsset decodes GetAsset's bytes as UTF-8 JSON.
 */
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Provides methods for using GetJsonAsset API to retrieve assets.
    /// </summary>
    public class AssetsService : Service
    {
		/// <summary>
		/// This one value sets the timeout of every request in this class, so changing it affects
		/// all the asset calls at once.
		/// </summary>
		private const int AssetRequestTimeoutMilliseconds = 40000;

        /// <summary>
        /// Retrieve asset as JSON
        /// </summary>
        /// <param name="clientId">Client ID</param>
        /// <param name="EnvironmentSwitcherUrl">Custom Environment Switcher URL</param>
        /// <param name="assetName">Name of asset to get</param>
        /// <param name="ct">Cancellation Token</param>
        /// <returns>JSON data</returns>
        public static async Task<JToken> GetJsonAsset(string clientId, string EnvironmentSwitcherUrl, string assetName, CancellationToken ct)
        {
            using (var request = AssetsApi.GetGetAssetRequest(clientId, assetName))
            {
                // A fresh Federation is created per call from the caller's values, since this
                // static method has no Session or inherited Federation to use.
                var federation = new Federation(clientId, EnvironmentSwitcherUrl);
                request.Timeout = (AsyncTimeout)AssetRequestTimeoutMilliseconds;
                var response = await federation.SendRequest(request, ct);
                // Checking after each await stops work when the token was cancelled while the
                // response was in flight, before reading or parsing begins.
                ct.ThrowIfCancellationRequested();
                var responseString = await response.GetMessage();
                ct.ThrowIfCancellationRequested();

                // Returns a JToken, so either an object or an array is accepted; JToken.Parse
                // throws a JsonReaderException on text that is not valid JSON.
                return JToken.Parse(responseString);
            }
        }

		public async Task<JObject> GetJsonAsset(string assetName, CancellationToken ct)
		{
			// Passing null as the range requests the whole asset rather than a byte slice.
			var asset = await (Session.GetService<AssetsService>() as AssetsService).GetAsset(assetName, null, ct);
			ct.ThrowIfCancellationRequested();

			// JObject.Parse throws when the top level is not an object, so an asset whose text is
			// "[1,2]" fails here even though it is valid JSON.
			return JObject.Parse(Encoding.UTF8.GetString(asset, 0, asset.Length));
		}

        public async Task<byte[]> GetAsset(string assetName, RangeHeaderValue range = null, CancellationToken ct = default(CancellationToken))
        {
            using (var request = AssetsApi.GetGetAssetRequest(Session, assetName))
            {
				request.Timeout = (AsyncTimeout)AssetRequestTimeoutMilliseconds;
                // A null range leaves the Range header unset; new RangeHeaderValue(0, 99) would
                // send "bytes=0-99", asking for the first 100 bytes.
                request.Headers.Range = range;
                var response = await Federation.SendRequest(request, ct);
                ct.ThrowIfCancellationRequested();

				return await response.Content.ReadAsByteArrayAsync();
            }
        }

        public async Task<string> GetAssetUrl(string assetName, CancellationToken ct)
        {
            using (var request = AssetsApi.GetGetAssetUrlRequest(Session, assetName))
            {
				request.Timeout = (AsyncTimeout)AssetRequestTimeoutMilliseconds;
                var response = await Federation.SendRequest(request, ct);
                ct.ThrowIfCancellationRequested();
                return await response.Content.ReadAsStringAsync();
            }
        }
        
        public async Task<string> GetAssetMetadata(string assetName, string attribute = null, CancellationToken ct = default(CancellationToken))
        {
            using (var request = AssetsApi.GetGetAssetMetadataRequest(Session, assetName, attribute))
            {
				request.Timeout = (AsyncTimeout)AssetRequestTimeoutMilliseconds;
                var response = await Federation.SendRequest(request, ct);
                ct.ThrowIfCancellationRequested();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public async Task<byte[]> RedeemCoupon(string couponCode, CancellationToken ct)
        {
            using (var request = AssetsApi.GetRedeemCouponRequest(Session, couponCode))
            {
				request.Timeout = (AsyncTimeout)AssetRequestTimeoutMilliseconds;
                var response = await Federation.SendRequest(request, ct);
                ct.ThrowIfCancellationRequested();
                // The body is returned as raw bytes without any parsing, leaving interpretation to
                // the caller.
                var responseBytes = await response.Content.ReadAsByteArrayAsync();
                return responseBytes;
            }
        }
    }
}
