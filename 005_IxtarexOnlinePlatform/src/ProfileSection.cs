/*
 * Loads and saves one section of a user's online JSON profile, picked by Selector and optionally
 * narrowed to IncludeFields, through the session's federation. A load sends a get request, keeps
 * the returned JSON and its ETag, and copies the text to SavedProfileString; IsModified compares
 * that copy with the live JsonProfile. A save skips unchanged sections, sends either the whole
 * object (Set) or only writable include fields (Merge), then records the sent string and new ETag.
 * Loads run through loadTask and saves through saveTask. The static LoadSections and SaveSections
 * batch sections that share one session and credential into a single request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using Ixtarex.Logs;

namespace Ixtarex.OnlinePlatform
{
	public abstract class ProfileSection
	{

		public Session Session
		{
			get { return Profile.Session; }
		}

		public Credential Credential
		{
			get { return Profile.Credential; }
		}

		private Profile Profile { get; set; }

		public bool IsModified
		{
			// True when the current JSON and the string last loaded or saved differ after both
			// pass through Json.NormalizeJsonString; SetProfile, LoadImplementation and successful
			// saves reset the saved side.
			get { return Json.NormalizeJsonString(SavedProfileString) != Json.NormalizeJsonString(ProfileString); }
		}

		public bool IsLoaded { get; protected set; }
		public virtual bool IsReadOnly { get { return false; } }
		public virtual string Scope { get { return "storage_ro storage_restricted"; } }
		public virtual StorageApi.Visibility? Visibility { get { return StorageApi.Visibility.Restricted; } }
		public virtual JObject JsonProfile { get; protected set; }
		public string Selector { get; private set; }
		/// <summary>
		/// Field names requested from the server; when empty, the whole object at Selector is
		/// loaded and saved. ReadOnly fields are loaded but never written by Merge saves or
		/// SaveSections.
		/// </summary>
		protected List<Field> includeFields = new List<Field>();

		protected virtual EntityTagHeaderValue Etag
		{
			get { return etag; }
			private set
			{
				if (etag != value)
					Log.Info($"Setting etag from {etag} to {value}");
				etag = value;
			}
		}
		private EntityTagHeaderValue etag;
		protected virtual string SavedProfileString { get; private set; }
		protected virtual string ProfileString
		{
			// Null until a profile is set; the setter parses into JsonProfile, so edits made to
			// JsonProfile later show up here and in IsModified.
			get { return JsonProfile?.ToCompactString(); }
			set { JsonProfile = value.LoadObject(); }
		}

		private SharedTask loadTask = new SharedTask();
		private NonConcurrentTask saveTask = new NonConcurrentTask();

		internal IReadOnlyList<Field> IncludeFields
		{
			get { return includeFields.AsReadOnly(); }
		}

		public struct Field
		{
			public string FieldName { get; }
			public bool ReadOnly { get; }

			public Field(string fieldName, bool readOnly = false)
			{
				FieldName = fieldName;
				ReadOnly = readOnly;
			}
		}

		protected ProfileSection(Profile profile, string selector)
		{
			Profile = profile;
			Selector = selector;
			IsLoaded = false;
		}

		~ProfileSection()
		{
			if (JsonProfile != null) JsonProfile = null;
		}

		public Task Load(CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			return Load(Scope, ct, file, member, line);
		}

		public Task Load(string scope, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			// Every Load overload ends here; LoadSections also runs its per-section work through
			// the same loadTask.
			return loadTask.RunTask(() =>	LoadImplementation(scope, ct, file, member, line));
		}

		protected virtual async Task LoadImplementation(string scope, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			Log.Debug($"LoadImplementation {Credential}");
			using (var request = StorageApi.GetProfileRequest(Session, Credential, scope, Selector, includeFields.Select(x => x.FieldName).ToList()))
			{
				try
				{
					var response = await Session.Federation.SendRequest(request, ct, file, member, line);
					var profile = await response.Content.ReadAsStringAsync();

					SetProfile(profile, response.Headers.ETag);
				}
				catch (OnlineRequestFailedException exception)
				{
					// A 404 or 403 means there is no profile yet, so one is created by saving the
					// current JsonProfile; any other failure propagates.
					if (!ShouldCreateProfile(exception.Response))
						throw;

					await CreateProfile(ct);
				}
			}
			// Runs after both paths, so a freshly created profile counts as unmodified.
			SavedProfileString = ProfileString;
			IsLoaded = true;
		}

		protected virtual bool ShouldCreateProfile(HttpResponseMessage response)
		{
			// A null response yields false, so the caller rethrows.
			return response?.StatusCode == HttpStatusCode.NotFound || response?.StatusCode == HttpStatusCode.Forbidden;
		}

		public virtual Task Save(CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			return Save(true, ct, file, member, line);
		}

		public virtual Task Save(bool useEtag, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			return Save(StorageApi.Operation.Set, useEtag, ct, file, member, line);
		}

		public virtual Task Save(StorageApi.Operation operation, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			return Save(operation, true, ct, file, member, line);
		}

		public virtual Task Save(StorageApi.Operation operation, bool useEtag, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			return saveTask.RunTask(() => SaveImplementation(operation, useEtag, ct, file, member, line), ct);
		}

		protected virtual async Task SaveImplementation(StorageApi.Operation operation, bool useEtag, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			Log.Debug($"SaveImplementation {Credential}");
			// An unchanged section sends nothing and keeps its Etag and saved string.
			if (!IsModified)
			{
				Log.Debug($"Profile section {Selector} did not changed, skip save for {Credential}");
				return;
			}

			var profileString = ProfileString;
			// Merge sends only writable include fields: with a writable and b read-only,
			// JsonProfile {a:1,b:2,c:3} is sent as {"a":1}.
			if (operation == StorageApi.Operation.Merge)
			{
				var result = new JObject();
				foreach (var fieldName in IncludeFields.Where(x => !x.ReadOnly).Select(x => x.FieldName))
					result[fieldName] = JsonProfile[fieldName];
				profileString = result.ToCompactString();
			}

			// With useEtag false no entity tag is attached to the request.
			using (var request = StorageApi.SetProfileRequest(Session, Credential, Scope, profileString, Selector, Visibility, operation, useEtag ? Etag : null))
			{
				try
				{
					var response = await Session.Federation.SendRequest(request, ct, file, member, line);
					// Any status other than 200, including other 2xx codes, is raised as
					// OnlineRequestFailedException carrying the response and request.
					if (response.StatusCode != HttpStatusCode.OK)
						throw new OnlineRequestFailedException($"[{request.Session?.FedId}] Request failed with code {response.StatusCode} failed when trying to saving profile section {Selector}", response, request);
					response.EnsureSuccessStatusCode();
					// The new tag is kept for the next save that uses an etag.
					Etag = response.Headers.ETag;
					SavedProfileString = profileString;
				}
				catch (OperationCanceledException)
				{
					// Cancellation is swallowed: the task completes normally, the saved string
					// stays old, and IsModified stays true.
					Log.Debug("Save profile canceled");
				}
			}
		}

		public virtual async Task CreateProfile(CancellationToken ct)
		{
			// Saves with Set and the current Etag; if JsonProfile matches the saved string,
			// SaveImplementation sends nothing.
			await Save(ct);
		}

		protected void SetProfile(string profile, EntityTagHeaderValue etag)
		{
			// ProfileString is parsed first, so a parse failure leaves the saved string, Etag and
			// IsLoaded untouched.
			ProfileString = profile;
			SavedProfileString = profile;
			Etag = etag;
			IsLoaded = true;
		}

		private static Session ExtractSession(List<ProfileSection> sections)
		{
			// Single throws when the list is empty or its sections use more than one distinct
			// session.
			return sections.Select(x => x.Session).Distinct().Single();
		}

		private static Credential ExtractCredential(List<ProfileSection> sections)
		{
			return sections.Select(x => x.Credential).Distinct().Single();
		}

		private static string ExtractScopes(List<ProfileSection> sections)
		{
			var scopes = new List<string>();
			// Scopes are merged in first-seen order without duplicates: "storage_ro
			// storage_restricted" and "storage_ro x" give "storage_ro storage_restricted x".
			sections.ForEach(section => scopes = scopes.Union(section.Scope.Split(' ')).ToList());
			return string.Join(" ", scopes);
		}

		public static async Task LoadSections(List<ProfileSection> sections, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			var session = ExtractSession(sections);
			var credential = ExtractCredential(sections);
			var scope = ExtractScopes(sections);

			var includeFields = new HashSet<string>();
			foreach (var section in sections)
			{
				var selector = section.Selector;
				// A whole section requests its selector itself; otherwise each field becomes a
				// path, e.g. selector "settings" and field "theme" give "settings.theme", an empty
				// selector gives "theme".
				if ((section.IncludeFields?.Count ?? 0) == 0)
				{
					// Include full document
					includeFields.Add(selector);
				}
				else
				{
					section.IncludeFields
						.ForEach(x => includeFields.Add($"{selector}{(!string.IsNullOrEmpty(selector) ? "." : "" )}{x.FieldName}"));
				}
			}

			Log.Debug($"Load Sections {credential}");
			// One request over the root document, with an empty selector and every collected path.
			using (var request = StorageApi.GetProfileRequest(session, credential, scope, "", includeFields.ToList()))
			{
				// The request is started once, outside the per-section tasks, and each section
				// awaits the same task and its result.
				Task<JObject> requestTask = SendRequest(ct, file, member, line, session, request);
				await Task.WhenAll(sections.Select(section => section.loadTask.RunTask(async () =>
				{
					var selector = section.Selector;
					JObject rootObject = null;
					try
					{
						rootObject = await requestTask;
						ct.ThrowIfCancellationRequested();
					}
					catch (OnlineRequestFailedException exception)
					{
						// On a 404 or 403 rootObject stays null, which leads to CreateProfile
						// below.
						if (!section.ShouldCreateProfile(exception.Response))
							throw;
					}

					string output = null;
					if ((section.IncludeFields?.Count ?? 0) == 0)
					{
						output = rootObject?.SelectToken(selector)?.ToCompactString();
					}
					else if (rootObject != null)
					{
						var result = new JObject();
						foreach (var field in section.IncludeFields)
						{
							var fieldSelector = $"{selector}{(!string.IsNullOrEmpty(selector) ? "." : "")}{field.FieldName}";
							var token = rootObject.SelectToken(fieldSelector);
							// Missing fields are left out; the result may be {}, which is not null
							// and so does not trigger creation.
							if (token != null) result[field.FieldName] = token;
						}
						output = result.ToCompactString();
					}

					if (output != null)
					{
						// The batch response carries no per-section tag, so the etag is cleared
						// and later etag saves send none.
						section.SetProfile(output, null);
					}
					else
					{
						await section.CreateProfile(ct);
						// Set even if the create save was canceled or skipped, so the section
						// counts as loaded and unmodified.
						section.SavedProfileString = section.ProfileString;
						section.IsLoaded = true;
					}
				})).ToList());
			}
		}

		public static async Task SaveSections(List<ProfileSection> sections, CancellationToken ct,
				[CallerFilePath] string file = "",
				[CallerMemberName] string member = "",
				[CallerLineNumber] int line = 0)
		{
			var session = ExtractSession(sections);
			var credential = ExtractCredential(sections);
			var scope = ExtractScopes(sections);

			// The sections and the strings sent are taken once, so a section edited during the
			// request is counted as saved by the string sent and keeps its later edits unsaved.
			var sectionsToSave = sections
				.Where(section => section.IsModified)
				.Select(section => (section, sent: section.ProfileString))
				.ToList();

			// New data object to send
			var data = new JObject();
			foreach (var (section, _) in sectionsToSave)
			{
				// The selector is walked into nested objects: "a.b" makes data {"a":{"b":{}}} and
				// leaves node at the inner object.
				var node = data;
				var selector = section.Selector;
				if (!string.IsNullOrEmpty(selector))
				{
					var splitSelector = selector.Split('.');
					foreach (var current in splitSelector)
					{
						JToken child;
						if (!node.TryGetValue(current, out child))
						{
							child = new JObject();
							node[current] = child;
						}
						node = child as JObject;
					}
					// A section without include fields is saved whole: Replace swaps the
					// placeholder JObject for the section's own object. Otherwise only its
					// writable fields are written below, into the placeholder.
					if (section.IncludeFields.Count == 0)
						node.Replace(section.JsonProfile);
				}
				// For whole sections this list is empty, so only the Replace above writes data.
				var includedFields = section.IncludeFields
					.Where(x => !x.ReadOnly)
					.Select(x => x.FieldName);

				foreach (var field in includedFields)
				{
					node[field] = section.JsonProfile[field];
				}
			}

			var profileString = data.ToCompactString();
			// A single Merge at the root, with no selector, visibility or entity tag.
			using (var request = StorageApi.SetProfileRequest(session, credential, scope, profileString, null, null, StorageApi.Operation.Merge, null))
			{
				try
				{
					var response = await session.Federation.SendRequest(request, ct, file, member, line);
					// As in SaveImplementation, every status but 200 becomes
					// OnlineRequestFailedException.
					if (response.StatusCode != HttpStatusCode.OK)
						throw new OnlineRequestFailedException($"[{credential}] Request failed with code {response.StatusCode} failed when trying to saving profile section", response, request);
					response.EnsureSuccessStatusCode();

					// Update saved objects
					foreach (var (section, sent) in sectionsToSave)
					{
						section.SavedProfileString = sent;
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation is swallowed and no saved string is updated, so every section
					// stays modified.
					Log.Debug("Save profile canceled");
				}
			}
		}

		private static async Task<JObject> SendRequest(CancellationToken ct, string file, string member, int line, Session session, FedRequestMessage request)
		{
			var response = await session.Federation.SendRequest(request, ct, file, member, line);
			var profile = await response.Content.ReadAsStringAsync();
			// Parse failures surface in every section awaiting this task.
			return profile.LoadObject();
		}
	}
}
