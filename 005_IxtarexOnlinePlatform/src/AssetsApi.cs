/*
 * Builds requests to the asset service for an asset's content, its metadata, its URL and a coupon
 * redemption. Every path is keyed by a client id. The id comes from the session's federation,
 * except in the first overload, which takes it directly and needs no session.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Ixtarex.Util;
using Ixtarex.Logs;
 
namespace Ixtarex.OnlinePlatform
{
    public static class AssetsApi
    {
        public static FedRequestMessage GetGetAssetRequest(string clientId, string assetName)
        {
            var serviceSubject = $"assets/{clientId}/{assetName}";
            return new FedRequestMessage(OnlineService.Asset, serviceSubject, "", clientId);
        }
 
        public static FedRequestMessage GetGetAssetRequest(Session session, string assetName)
        {
            var serviceSubject = $"assets/{session.Federation.ClientId}/{assetName}";
            return new FedRequestMessage(OnlineService.Asset, serviceSubject, session);
        }
 
        public static FedRequestMessage GetGetAssetMetadataRequest(Session session, string assetName, string attribute = null)
        {
            // For asset "hero" with attribute "size", the path becomes
            // assets/{clientId}/hero/metadata/size. A null or empty attribute stops the path at
            // /metadata.
            var serviceSubject = $"assets/{session.Federation.ClientId}/{assetName}/metadata";
            if (!string.IsNullOrEmpty(attribute))
            {
                serviceSubject = $"{serviceSubject}/{attribute}";
            }
            return new FedRequestMessage(OnlineService.Asset, serviceSubject, session);
        }
 
        public static FedRequestMessage GetGetAssetUrlRequest(Session session, string assetName)
        {
            var serviceSubject = $"assets/{session.Federation.ClientId}/{assetName}/url";
            return new FedRequestMessage(OnlineService.Asset, serviceSubject, session);
        }
 
        public static FedRequestMessage GetRedeemCouponRequest(Session session, string couponCode)
        {
            // Coupons go through the same asset service, under coupons/ instead of assets/.
            var serviceSubject = $"coupons/{session.Federation.ClientId}/{couponCode}";
            return new FedRequestMessage(OnlineService.Asset, serviceSubject, session);
        }
    }
}
