/*
 * Base class for CRM configuration sections, each fetched by its selector through the session's
 * federation. Load sends the last stored ETag, so an unchanged config answers Not Modified and the
 * current one is kept. Otherwise the body is parsed into JsonConfig and the new ETag is stored
 * through SetConfig. GetCrmConfig is a one-off fetch that neither sends nor keeps an ETag.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
	public abstract class CrmSection
	{
		internal Crm Config;
		public string Selector { get; private set; }
		public Session Session { get => Config.Session; }
		public bool IsLoaded { get; protected set; }

		public JObject JsonConfig { get; protected set; }
		protected EntityTagHeaderValue Etag { get; private set; }

		protected CrmSection(Crm crm, string selector)
		{
			Config		= crm;
			Selector	= selector;
			IsLoaded	= false;
		}

		/// <summary>
		/// Subclasses may override this to change how the raw response text becomes JsonConfig, and
		/// SetConfig always goes through it.
		/// </summary>
		protected virtual string ConfigString
		{
			get { return Json.ToCompactString(JsonConfig);  }
			set { JsonConfig = Json.LoadObject(value);  }
		}

		public virtual async Task Load(CancellationToken ct)
		{
			using(var request = CrmApi.GetConfigRequest(Session, Selector, Etag))
			{
				HttpResponseMessage response;
				try
				{
					response		= await Session.Federation.SendRequest(request, ct);
				}
				catch (OnlineRequestFailedException e) when (e.Response?.StatusCode == HttpStatusCode.NotModified)
				{
					// Not modified since the stored ETag: the stored config stays.
					return;
				}
				ct.ThrowIfCancellationRequested();

				string responseText	= await response.Content.ReadAsStringAsync();
				// An empty body is treated as a failed request rather than parsed.
				if(string.IsNullOrEmpty(responseText))
				{
					throw new OnlineRequestFailedException(string.Format("[{0}] SendRequest failed: [{1}]/{2} with parameters {3}",
						request?.Session?.Credential, request?.Service, request?.Path, request?.Parameters?.ToString()), (HttpResponseMessage)null, request, null);
				}
				// The response ETag is stored so the next Load can send it as a condition.
				SetConfig(responseText, response.Headers.ETag);
			}

			IsLoaded = true;
		}

		protected void SetConfig(string config, EntityTagHeaderValue etag)
		{
			ConfigString	= config;
			Etag			= etag;
			IsLoaded		= true;
		}

		public static async Task<JToken> GetCrmConfig(Session session, string selector, CancellationToken ct)
		{
			using(var request = CrmApi.GetConfigRequest(session, selector, null))
			{
				var response		= await session.Federation.SendRequest(request, ct);
				ct.ThrowIfCancellationRequested();

				string responseText = await response.Content.ReadAsStringAsync();
				if(string.IsNullOrEmpty(responseText))
				{
					throw new OnlineRequestFailedException(string.Format("[{0}] SendRequest failed: [{1}]/{2} with parameters {3}",
						request?.Session?.Credential, request?.Service, request?.Path, request?.Parameters?.ToString()), (HttpResponseMessage)null, request, null);
				}
				// The parsed token goes back to the caller and is not cached on any section.
				var configuration	= Json.Load(responseText);
				return configuration;
			}
		}
	}
}
