using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Signifies a request to the online platform failed with a non-success status code (not between 200 and 299).
    /// </summary>
    /// <remarks>
    /// <para>Catch <see cref="OnlineRequestFailedException"/> for all online request exceptions including this one.</para>
    /// </remarks>
    public class OnlineRequestFailedException : Exception, IOnlineRequestException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineRequestFailedException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponse">The response received with a non-success status code that triggered this exception.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public OnlineRequestFailedException(string message, HttpResponseMessage failedRequestResponse = null, FedRequestMessage request = null, Exception innerException = null)
            : this(message, new List<HttpResponseMessage> { failedRequestResponse }, request, innerException)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineRequestFailedException"/> class with a specified error message.
        /// Use this constructor if you retried a request multiple times and you'd like to pass every reponse that indicated failure.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponses">List of responses received that indicated failure for a retried request. <see cref="LogonSequence.UpdateMuddleUri(string, Session, double)"/> as such requests get retried multiple times.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public OnlineRequestFailedException(string message, List<HttpResponseMessage> failedRequestResponses, FedRequestMessage request = null, Exception innerException = null)
            : base(message, innerException)
        {
            // The single-response constructor wraps its argument in a one-item list, so this may
            // be a list holding a null entry.
            Responses = failedRequestResponses;
            FedRequest = request;

            // With no usable response the code shows as 0. The enum is formatted by name, so a 404
            // reads "Failed with code NotFound" and a missing response reads "Failed with code 0".
            Reason = $"Failed with code {Response?.StatusCode ?? (HttpStatusCode)0}";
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
