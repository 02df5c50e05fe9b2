namespace Ixtarex.Logs
{
    /// <summary>
    /// The severity of a log entry, most severe first, in the order of the syslog priorities.
    /// </summary>
    public enum LogLevel
    {
        Emerg,
        Alert,
        Crit,
        Error,
        Warn,
        Notice,
        Info,
        Debug
    }
}
