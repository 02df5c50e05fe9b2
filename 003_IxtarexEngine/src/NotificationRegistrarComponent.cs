/*
 * A server-side component that listens to control messages on the connection for its FedId and
 * handles RegisterPNTransport requests. Handling adds the named transport to the user's standard
 * profile, saves it, then asks the messaging session component to register the given endpoint with
 * that transport. The work runs detached from the message callback, and cancellation at any await
 * ends it quietly. The IFastAccess members expose DefaultTimeout by numeric token and pass other
 * tokens down to the base class.
 */
using System;
using System.Collections.Generic;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Newtonsoft.Json.Linq;
using Ixtarex.Util;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Aspect = Ixtarex.Aspects.Aspect;
using Component = Ixtarex.Engine.ComponentAttribute;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	[Component("Device/Notification", false)]
	public class NotificationRegistrarComponent : MessagingBaseComponent, IFastAccess
	{
		/// <summary>
		/// Built lazily in GetFastToken; maps this class's member keys to tokens.
		/// </summary>
		private static Dictionary<Aspects.FastTokenKey, int> fastTokenMap;

		/// <summary>
		/// Bounds the wait for the messaging session component in RegisterPNTransport.
		/// </summary>
		public TimeSpan DefaultTimeout { get; private set; } = TimeSpan.FromSeconds(120.0);

		protected override async Task InitAsync(CancellationToken ct)
		{
			try
			{
				// OnStart subscribes to the connection's control messages, as OnStop unsubscribes.
				await base.InitAsync(ct);
			}
			catch (OperationCanceledException)
			{
				// Cancellation during base initialisation ends InitAsync without rethrowing.
				return;
			}
		}

		public override void OnStart()
		{
			base.OnStart();
			// Only a server has Connections to subscribe to.
			if (World.IsServer())
			{
				Connection connection = World.Server.Connections.ByFedId(FedId);

				if (connection != null)
				{
					connection.ControlMessageReceived += NotificationComponent_ControlMessageReceived;
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			// Detaches from the same connection OnStart subscribed to; a missing connection is
			// skipped.
			if (IsInitialized)
			{
				Connection connection = World.Server.Connections.ByFedId(FedId);

				if (connection != null)
				{
					connection.ControlMessageReceived -= NotificationComponent_ControlMessageReceived;
				}
			}
		}

		private void NotificationComponent_ControlMessageReceived(object sender, JObject e)
		{
			// Other actions are ignored; the comparison is against the enum member's name.
			if ((e.SafeGetString("action")) == (Connection.RequestName.RegisterPNTransport.ToString()))
			{
				// Not awaited, so the handler returns at once; the work is tied to the level's
				// cancellation token.
				RegisterPNTransport(e, World.LevelCancellationToken).FireAndForgetTask();
			}
		}

		private async Task RegisterPNTransport(JObject e, CancellationToken ct)
		{
			MessagingSessionComponent component = null;
			CancellationTokenSource linkedTokenSource = null;

			try
			{
				// The transport must be an enum member name, otherwise Enum.Parse throws, which
				// the OperationCanceledException handler below does not catch.
				MessagingTransportType type = (MessagingTransportType)Enum.Parse(typeof(MessagingTransportType),e.SafeGetString("transport"));
				string pnEndpoint = e.SafeGetString("endpoint");
				StandardProfile standardProfile = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
				ct.ThrowIfCancellationRequested();

				// The profile is saved before device registration, so the transport is recorded
				// even when no messaging component is found.
				standardProfile.AddTransport(type.ToString());
				await standardProfile.Save(ct);
				ct.ThrowIfCancellationRequested();
				
				if (World.Messaging != null)
				{
					using (linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct))
					{
						// The lookup ends after DefaultTimeout (120 s unless set) or when ct
						// fires, whichever is first; either surfaces as OperationCanceledException
						// and ends the method.
						linkedTokenSource.CancelAfter(DefaultTimeout);
						component = await World.Messaging.GetUserComponentAsync<MessagingSessionComponent>(FedId, linkedTokenSource.Token);
						linkedTokenSource.Token.ThrowIfCancellationRequested();
					}
					// Cleared because the using block has already disposed it.
					linkedTokenSource = null;

					if (component != null)
					{
						try
						{
							// Registration uses ct directly, not the timed token.
							bool result = await component.GetTransport(type).RegisterDevice(pnEndpoint, ct);
							ct.ThrowIfCancellationRequested();
						}
						catch (OnlineRequestFailedException error)
						{
							// A failed online request is caught here so it does not leave the
							// method; its response content is only read.
							try
							{
								string val = await error.Response?.Content?.ToDebugString();
							}
							catch { }
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				return;
			}
		}

		#region -------------------------------- IFastAccess --------------------------------

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// Level 0 addresses this class's own members; each higher level steps one class up the
			// hierarchy.
			if (level == 0)
			{
				switch (token)
				{
					// The cast throws InvalidCastException if value is not a TimeSpan.
					case 1: DefaultTimeout = (TimeSpan)value; break;

					default:
						throw new Aspects.FastAccessException(token);
				}
			}
			else
			{
				base.SetBaseFastValue(token, level - 1, value);
			}
		}

		object IFastAccess.GetFastValue(int token, int level)
		{
			if (level == 0)
			{
				switch (token)
				{
					case 1: return DefaultTimeout;

					default:
						throw new Aspects.FastAccessException(token);
				}
			}

			return base.GetBaseFastValue(token, level - 1);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected static new int GetFastToken(Aspects.FastTokenKey fastTokenKey, int level)
		{
			if (fastTokenMap == null)
			{
				fastTokenMap = new Dictionary<Aspects.FastTokenKey, int>(1);
				fastTokenMap[new Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.NotificationRegistrarComponent", "DefaultTimeout")] = 1;
			}
			if (!fastTokenMap.TryGetValue(fastTokenKey, out int fastToken))
			{
				// Keys this class does not declare are resolved by the base class one level
				// further up.
				return MessagingBaseComponent.GetFastToken(fastTokenKey, level + 1);
			}
			else
			{
				// Packs the level into bits 24 and up, e.g. token 1 at level 2 gives 1 | 2<<24 =
				// 33554433.
				fastToken |= level << 24;
				return fastToken;
			}
		}
		#endregion
	}

}
