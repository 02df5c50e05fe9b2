/*
 * Failure raised for a banned user, carrying the BannedFrom details next to the usual request
 * failure data. The overloads funnel into the list-based constructor, except the message-only one,
 * which passes no response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
	public class UserBannedException : OnlineRequestFailedException
	{
		public BannedFrom BanInfo { get; protected set; }

		public UserBannedException(BannedFrom bannedFrom, string message)
			: base(message, (HttpResponseMessage) null, null, null)
		{
			BanInfo = bannedFrom;
		}

		public UserBannedException(BannedFrom bannedFrom, OnlineRequestFailedException e)
			: this(bannedFrom, e.Message, e.Responses, e.FedRequest, e.InnerException)
		{
		}

		/// <summary>
		/// A single response, even a null one, is wrapped in a one-item list.
		/// </summary>
		public UserBannedException(BannedFrom bannedFrom, string message, HttpResponseMessage failedRequestResponse = null, FedRequestMessage request = null, Exception innerException = null)
			: this(bannedFrom, message, new List<HttpResponseMessage> { failedRequestResponse }, request, innerException)
		{
		}

		/// <summary>
		/// Sets the response data again after the base call and writes Reason from the status of
		/// Response; when Response is null the code part is left empty.
		/// </summary>
		public UserBannedException(BannedFrom bannedFrom, string message, List<HttpResponseMessage> failedRequestResponses, FedRequestMessage request = null, Exception innerException = null)
			: base(message, failedRequestResponses, request, innerException)
		{
			BanInfo = bannedFrom;
			Responses = failedRequestResponses;
			FedRequest = request;
			Reason = string.Format("Failed with code {0}", Response?.StatusCode);
		}
	}
}
