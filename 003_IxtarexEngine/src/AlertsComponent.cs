/*
 * Forwards alerts for the listed Targets to subscribers of NewAlert, with this component as the
 * sender. Listening starts when the component's own Initialized event fires while Enabled: an
 * alert listener is taken from the session's AlertService and its AlertReceived is routed through
 * OnAlertReceived and RaiseNewAlert. OnStop and Reload tear that listener down through the shared
 * alerts field, and Reload then starts a new one with the current Targets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Purpose: A component that starts listening for alerts of its targets once initialized.
	/// </summary>
	[Component("Online Platform/Alerts", false)]
	public class AlertsComponent : MessagingBaseComponent
	{
		#region Delegates + Events

		public List<Credential> Targets { get; set; } = new List<Credential>();

		public event EventHandler<Alert> NewAlert;

		#endregion

		#region Fields + Properties

		AlertListener alerts;

		#endregion

		#region Constructors

		public AlertsComponent()
		{
			Initialized += AlertsComponent_Initialized;
		}

		#endregion

		#region Event Handlers

		protected override void OnDestroy()
		{
			Initialized -= AlertsComponent_Initialized;

			base.OnDestroy();
		}

		void AlertsComponent_Initialized(object sender, EventArgs e)
		{
			if (Enabled)
			{
				StartListening(Targets);
			}
		}
		#endregion

		#region Managing

		public override void OnStop()
		{
			base.OnStop();

			// The stop task is not awaited here and gets no cancellation token, so OnStop returns
			// before the listener has stopped.
			StopListening(CancellationToken.None).FireAndForgetTask();
		}

		public async Task Reload(CancellationToken ct)
		{
			await StopListening(ct);

			// StopListening swallows OperationCanceledException, so this check is what reports a
			// cancelled reload to the caller and keeps listening from restarting.
			ct.ThrowIfCancellationRequested();

			StartListening(Targets);
		}

		private void StartListening(IEnumerable<Credential> targets)
		{
			// The field is replaced on every start; if GetAlert returns null, nothing is
			// subscribed and NewAlert never fires.
			alerts = Session.GetService<AlertService>().GetAlert();

			if (alerts != null)
			{
				alerts.AlertReceived += OnAlertReceived;

				alerts.StartListening(targets);
			}
		}

		public async Task StopListening(CancellationToken ct)
		{
			try
			{
				if (alerts != null)
				{
					// The handler is removed before awaiting the stop, so this listener forwards
					// nothing while it shuts down.
					alerts.AlertReceived -= OnAlertReceived;

					await alerts.StopListening(ct);
				}
			}
			catch(OperationCanceledException)
			{
			}
		}

		#endregion

		#region Event handling

		private void OnAlertReceived(object sender, Alert alertInfo)
		{
			RaiseNewAlert(alertInfo);
		}

		#endregion

		#region On New Alert

		private void RaiseNewAlert(Alert alertInfo)
		{
			NewAlert?.Invoke(this, alertInfo);
		}

		#endregion
	}
}
