using Ixtarex.Aspects;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Component that will start the <see cref="NotificationReceiver"/>.
    /// </summary>
    [Component("Device/Notification")]
    public class NotificationStarterComponent : Component
    {
        public override void OnStart()
        {
            base.OnStart();
            // The receiver is started when this component starts, so the receiver is listening
            // before token fetches or launch notifications are read.
            NotificationReceiver.Instance.Start();
        }
    }
}
