namespace Ixtarex.Engine
{
    /// <summary>
    /// Which online connection TrackingManager.TrackOnlineConnectivity reports on.
    /// </summary>
    public enum ConnectivityType
    {
        CHAT,
        LOGIN_TRACKER
    }

    public enum ConnectivityStatus
    {
        SUCCESS,
        FAIL
    }
}
