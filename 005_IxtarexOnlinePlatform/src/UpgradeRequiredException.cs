using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Signifies a request failed with a reponse indicating the client app version is out of date and needs to be upgraded.
    /// </summary>
    /// <remarks>
    /// <para>Catch <see cref="OnlineRequestFailedException"/> for all online request exceptions including this one.</para>
    /// </remarks>
    public class UpgradeRequiredException : Exception, IOnlineRequestException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeRequiredException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponse">The response received with a non-success status code that triggered this exception.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public UpgradeRequiredException(string message, HttpResponseMessage failedRequestResponse = null, FedRequestMessage request = null, Exception innerException = null)
            : this(message, new List<HttpResponseMessage> { failedRequestResponse }, request, innerException)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeRequiredException"/> class with a specified error message.
        /// Use this constructor if you retried a request multiple times and you'd like to pass every reponse that indicated failure.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponses">List of responses received that indicated failure for a retried request. <see cref="LogonSequence.UpdateMuddleUri(string, Session, double)"/> as such requests get retried multiple times.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public UpgradeRequiredException(string message, List<HttpResponseMessage> failedRequestResponses, FedRequestMessage request = null, Exception innerException = null)
            : base(message, innerException)
        {
            // The single-response constructor wraps its argument in a one-item list, so the list
            // may hold a null entry, and Response then returns null.
            Responses = failedRequestResponses;
            FedRequest = request;
            // The reason is fixed text and does not depend on the response.
            Reason = "Upgrade Required";
        }
        /// <inheritdoc/>
        public List<HttpResponseMessage> Responses { get; protected set; }
        /// <inheritdoc/>
        public FedRequestMessage FedRequest { get; protected set; }
        /// <inheritdoc/>
        public HttpResponseMessage Response => (Responses?.Count ?? 0) > 0 ? Responses[Responses.Count - 1] : null;
        /// <inheritdoc/>
        public string Reason { get; protected set; }
    }
}
