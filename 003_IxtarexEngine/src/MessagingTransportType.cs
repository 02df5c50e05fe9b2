namespace Ixtarex.Engine
{
    /// <summary>
    /// The messaging transports of a session. The names are sent as they are, hence lower case.
    /// </summary>
    public enum MessagingTransportType
    {
        secured,
        inbox,
        apns,
        mpns,
        gcm,
        wns
    }
}
