/*
 * Holds push-notification settings on the server. At startup it reads a table from a per-user
 * database, registers each entry's id and optional regex in a key set, opens a ready gate and
 * raises OnReady. A lookup resolves a key through that set to an entry id, then fetches the entry
 * from the table, which is looked up again on every access. GetEntry can be called remotely: a
 * client forwards the key to the server, and the server answers from its table or with
 * DefaultEntry. The fast-access methods give numbered access to members and hand deeper levels to
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Online Platform/Social/Notification")]
	public class NotificationAuthorityComponent : MessagingBaseComponent, IFastAccess
	{
		public event OnReadyDelegate OnReady;
		public delegate void OnReadyDelegate(NotificationAuthorityComponent sender);

		public string TableName { get; set; } = "PushNotifications";
		/// <summary>
		/// GetEntry returns this entry when the key cannot be resolved to a table row.
		/// </summary>
		public NotificationTableEntry DefaultEntry { get; protected set; } = new NotificationTableEntry();

		/// <summary>
		/// Filled only by InitTable; it maps a lookup key to an entry id, using each entry's Id and
		/// its optional regex pattern.
		/// </summary>
		private NotificationKeySet Keys = new NotificationKeySet();
		/// <summary>
		/// InitTable sets Locked to false only after every key is registered; ReadyEventCheckPoint
		/// exposes this gate.
		/// </summary>
		private ExecutionGate ReadyGate = new ExecutionGate(true);

		/// <summary>
		/// The base initialization is awaited first, so the base component is set up before the
		/// table is read.
		/// </summary>
		protected override async Task InitAsync(CancellationToken ct)
		{
			await base.InitAsync(ct);

			await InitTable(ct);
		}

		private async Task InitTable(CancellationToken ct)
		{
			// On clients the method stops here, so Keys stays empty, the gate is never unlocked
			// and OnReady never fires.
			if(!World.IsServer())
				return;

			if(string.IsNullOrEmpty(DatabasePath))
				throw new ArgumentException("A database path was not specified.");

			// If the database or table cannot be found, the method also returns without unlocking
			// the gate or raising OnReady, and no error is reported.
			if(Table != null)
			{
				foreach(var entry in Table)
				{
					var id = entry.Id;
					// An empty Regex is turned into null, so Keys.Add never receives an empty
					// pattern.
					var pattern = string.IsNullOrEmpty(entry.Regex) ? null : entry.Regex;

					Keys.Add(id, pattern);
				}

				// The gate is unlocked before OnReady is raised, so handlers already see the ready
				// state.
				ReadyGate.Locked = false;

				OnReady?.Invoke(this);
			}
		}

		#region Networking
		[Remote(RemoteAttribute.Permission.Server, RemoteAttribute.Permission.Client, true)]
		private async Task<NotificationTableEntry> GetEntry(string key)
		{
			var request = this.RemoteRequest();

			// When the call has to be forwarded, the key goes to the remote side and the reply is
			// cast back to an entry. Otherwise the lookup is answered locally.
			if(request.ShouldInvoke)
			{
				return (NotificationTableEntry) await request.InvokeAsync(key);
			}
			else
			{
				if(TryGetConfig(key, out NotificationTableEntry result))
					return result;
				else
					return DefaultEntry;
			}
		}
		#endregion

		private bool TryGetConfig(string key, out NotificationTableEntry entry)
		{
			if(Keys.TryFind(key, out string found))
			{
				// A matched key with a null id counts as not found. The table is fetched again
				// here, so the entry comes from the current database lookup.
				entry = found == null ? null : Table[found];
				return entry != null;
			}
			else
			{
				entry = null;
				return false;
			}
		}

		/// <summary>
		/// Returns false both for keys that do not resolve and for entries whose Enabled flag is
		/// off.
		/// </summary>
		public bool IsEnabled(string key)
		{
			return (TryGetConfig(key, out NotificationTableEntry config) && config.Enabled);
		}

		public string GetLocalizationID(string key)
		{
			if(TryGetConfig(key, out NotificationTableEntry config))
			{
				// With no LocalizationId set, the id is built from the entry Id; for example, Id
				// "invite" gives "PN.invite". An unresolved key returns null.
				if(string.IsNullOrEmpty(config.LocalizationId))
					return string.Format("PN.{0}", config.Id);
				else
					return config.LocalizationId;
			}
			else
				return null;
		}

		private NotificationsTable Table
		{
			get
			{
				// The database is looked up by DatabasePath and FedId on every read. The
				// null-conditional operator returns null when no database is found.
				return PerUserDatabase.GetDatabase(DatabasePath, FedId)?.GetTable<NotificationsTable>(TableName);
			}
		}

		public string DatabasePath { get; set; }

		public ExecutionGate.ICheckpoint ReadyEventCheckPoint
		{
			get
			{
				return ReadyGate.CheckPoint;
			}
		}

		/// <exclude />
		public new void SetFastValue(int token, int level, object value)
		{
			// Level 0 addresses this class's own members by the numbers assigned in
			// InitializeTokens. Tokens 4 (Table) and 8 (ReadyEventCheckPoint) are read-only, so
			// setting them does nothing, and an unknown token throws.
			if(level == 0)
			{
				switch(token)
				{
					case 1: OnReady = (OnReadyDelegate) value; break;
					case 2: Keys = (NotificationKeySet) value; break;
					case 3: ReadyGate = (ExecutionGate) value; break;
					case 4: break;
					case 5: DatabasePath = (String) value; break;
					case 6: TableName = (String) value; break;
					case 7: DefaultEntry = (NotificationTableEntry) value; break;
					case 8: break;
					default: throw new FastAccessException(token);
				}
			}
			else
			{
				// Higher levels go to the base class with the level reduced by one, one step for
				// each class up the hierarchy.
				base.SetBaseFastValue(token, level - 1, value);
			}
		}

		/// <exclude />
		public new object GetFastValue(int token, int level)
		{
			if(level == 0)
			{
				switch(token)
				{
					case 1: return OnReady;
					case 2: return Keys;
					case 3: return ReadyGate;
					case 4: return Table;
					case 5: return DatabasePath;
					case 6: return TableName;
					case 7: return DefaultEntry;
					case 8: return ReadyEventCheckPoint;
					default: throw new FastAccessException(token);
				}
			}
			else
			{
				return base.GetBaseFastValue(token, level - 1);
			}
		}

		/// <summary>
		/// Built lazily on the first GetFastToken call, and shared by all instances.
		/// </summary>
		static Dictionary<FastTokenKey, int> __tokenDictionary;

		/// <exclude />
		protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
		{
			if(__tokenDictionary == null)
				InitializeTokens();

			int token;
			if(__tokenDictionary.TryGetValue(fastTokenKey, out token))
			{
				// The level is packed into bits 24 and up above the member number; for example,
				// level 1 and "Keys" give (1 << 24) | 2 = 16777218.
				token = (level << 24) | token;
			}
			else
			{
				// Names not declared here are resolved by the base class, with the level raised by
				// one.
				token = MessagingBaseComponent.__BaseNameToNumChildren(fastTokenKey, level + 1);
			}
			return token;
		}

		/// <summary>
		/// Synchronized locks on the type for this static method. Together with the null check
		/// inside, concurrent first calls build the dictionary only once.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private static new void InitializeTokens()
		{
			if(__tokenDictionary == null)
			{
				__tokenDictionary = new Dictionary<FastTokenKey, int>(8)
				{
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "OnReady"), 1},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "Keys"), 2},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "ReadyGate"), 3},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "Table"), 4},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "DatabasePath"), 5},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "TableName"), 6},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "DefaultEntry"), 7},
					{new FastTokenKey(@"[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationAuthorityComponent", "ReadyEventCheckPoint"), 8},
				};
			}
		}		
	}
}
