using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Ixtarex.OnlinePlatform;



namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Signifies request timed out
    /// </summary>
    /// <remarks>
    /// <para>Catch <see cref="OnlineRequestFailedException"/> for all online request exceptions including this one.</para>
    /// </remarks>
    public class OnlineRequestTimeout : TimeoutException, IOnlineRequestException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineRequestTimeout"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponse">The response received with a non-success status code that triggered this exception.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public OnlineRequestTimeout(string message, HttpResponseMessage failedRequestResponse = null, FedRequestMessage request = null, Exception innerException = null) 
            : this(message, new List<HttpResponseMessage> { failedRequestResponse }, request, innerException)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="OnlineRequestTimeout"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="failedRequestResponses">Usually Empty as timeouts are not usually retried. Else list of responses.</param>
        /// <param name="request">Request Object that triggered this exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public OnlineRequestTimeout(string message, List<HttpResponseMessage> failedRequestResponses, FedRequestMessage request = null, Exception innerException = null)
            : base(message, innerException)
        {
            // The timeout handler passes a null response, so this list usually holds a single null
            // entry, and Response is then null.
            Responses = failedRequestResponses;
            FedRequest = request;
        }
        /// <inheritdoc/>
        public List<HttpResponseMessage> Responses { get; private set; }
        /// <inheritdoc/>
        public FedRequestMessage FedRequest { get; private set; }
        /// <inheritdoc/>
        public HttpResponseMessage Response => Responses?.LastOrDefault();
        /// <inheritdoc/>
        public string Reason => "Timeout";
    }
}
