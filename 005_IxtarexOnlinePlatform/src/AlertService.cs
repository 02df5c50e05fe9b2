namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Abstraction of the AlertService.
    /// </summary>
    public class AlertService : Service
    {      
        /// <summary>
        /// Each call creates a new listener bound to this service's session.
        /// </summary>
        public AlertListener GetAlert()
        {
            return new AlertListener(this.Session);
        }
    }
}
