namespace Ixtarex.Engine
{
    /// <summary>
    /// Origin of a notification; an int on the native side.
    /// </summary>
    public enum NotificationType
    {
        Remote,
        Local
    }
}
