/*
 * Builds the two requests of the alert service. ListenRequest opens the streaming subscription
 * that AlertListener reads, and PostAlert sends one alert to a receiver.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
 
namespace Ixtarex.OnlinePlatform
{
    public static class AlertsApi
    {
        public static FedRequestMessage ListenRequest
        (
            Session session,
            IEnumerable<AlertType> alertTypes,
            IEnumerable<Credential> targets
        )
        {
            var serviceSubject = "alerts/me";
            var request = new FedRequestMessage(OnlineService.Alert, serviceSubject, session, "alert")
            {
                Parameters = { FormatType = RequestParametersSerializationFormat.FormUrlEncodedCustom },
                Method = HttpMethod.Get
            };
            request.Parameters["push_method"] = (RequestValue) "streaming";
            // string.Join calls ToString on each AlertType, so Message and Invitation give
            // "message,invitation".
            request.Parameters["alert_types"] = (RequestValue) string.Join(",", alertTypes);
            request.Parameters["content_type"] = (RequestValue) "event-stream";
            // Targets are joined with spaces, not commas.
            request.Parameters.TryAdd("targets", string.Join(" ", targets), null, null);
            return request;
        }
 
        public static FedRequestMessage PostAlert(Session session, Credential receiver, Alert alert)
        {
            // The receiver's ToString forms the last path segment.
            var serviceSubject = $"/alerts/{receiver}";
            return new FedRequestMessage(OnlineService.Alert, serviceSubject, session, "alert_send")
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    ["alert"] = (RequestValue) JsonConvert.SerializeObject(alert)
                }
            };
        }
    }
}
