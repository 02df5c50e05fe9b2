/*
 * Holds the session and credential for CRM access and owns one StandardCrm section. The section is
 * fetched from the server only on the first request or when a reload is asked for, and every call
 * returns the same instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
	public class Crm
	{
		StandardCrm	standardConfiguration;

		public Session Session { get; private set; }
		public Credential Credential { get; private set; }

		internal Crm(Session session, Credential credential)
		{
			Session = session;
			Credential = credential;
			standardConfiguration = new StandardCrm(this);
		}

		public async Task<StandardCrm> GetStandardConfiguration(CancellationToken ct)
		{
			await GetStandardConfiguration(false, ct);
			return standardConfiguration;
		}

		public async Task<StandardCrm> GetStandardConfiguration(bool reload, CancellationToken ct)
		{
			if(!standardConfiguration.IsLoaded || reload)
			{ await standardConfiguration.Load(ct); }

			return standardConfiguration;
		}
	}
}
