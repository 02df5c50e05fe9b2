/*
 * Manages profiles as a ManagerBase. On a server world it subscribes to the server's
 * ResumingServer event in OnStart and removes that subscription in OnStop. LoadAntiCheat is a
 * virtual async hook that derived classes can override. Fast access follows the same token and
 * level scheme, deferring to ManagerBase.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public abstract class ProfileManagerComponentBase : ManagerBase, IFastAccess
	{
		public override void OnStart()
		{
			base.OnStart();

			// The check is repeated in OnStop, so the handler is removed under the same condition
			// as it was added.
			if (this.World.IsServer())
			{
				this.World.Server.ResumingServer += Server_ResumingServer;
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			if (this.World.IsServer())
			{
				this.World.Server.ResumingServer -= Server_ResumingServer;
			}
		}

		private void Server_ResumingServer(object sender, Connection e)
		{
		}

		protected virtual async Task LoadAntiCheat(CancellationToken ct, Credential fedId, Session session, GameObject go)
		{
		}

		#region IFastAccess

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// Level 0 is this class; any other level goes to the base with level - 1.
			switch (level)
			{
				case 0:
					int instanceToken = token & 0xFFFFFF;
					break;
				default:
					base.FastAccess.SetFastValue(token, level - 1, value);
					break;
			}
		}

		object IFastAccess.GetFastValue(int token, int level)
		{
			object value = null;
			switch (level)
			{
				case 0:
					int instanceToken = token & 0xFFFFFF;
					break;
				default:
					return base.FastAccess.GetFastValue(token, level - 1);
			}

			return value;
		}

		/// <summary>
		/// Locking the type serializes the lazy creation of the dictionary and the lookup in it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected static int FastTokenAccess(FastTokenKey fastTokenKey, int level)
		{
			if (_fastTokens == null)
			{
				_fastTokens = new System.Collections.Generic.Dictionary<FastTokenKey, int>();
			}

			if (!_fastTokens.TryGetValue(fastTokenKey, out var fastToken))
			{
				// An unknown key is resolved by ManagerBase one level further up.
				fastToken = ManagerBase.FastTokenAccess(fastTokenKey, level + 1);
			}
			else
			{
				// A found token gets the level in the bits from 24 up, above the 24-bit instance
				// token.
				fastToken |= level << 24;
			}

			return fastToken;
		}

		#endregion

		private static System.Collections.Generic.Dictionary<FastTokenKey, int> _fastTokens;
	}
}
