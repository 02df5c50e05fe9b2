using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A local notification to schedule: Type names it for cancelling, Delay is from now.
    /// </summary>
    public class NotificationSettings
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public TimeSpan Delay { get; set; }
        public string Action { get; set; }
        public int IconBadgeNumber { get; set; }
        public string SoundName { get; set; }
        public string UserData { get; set; }
    }
}
