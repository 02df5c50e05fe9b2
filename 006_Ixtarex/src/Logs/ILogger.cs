namespace Ixtarex.Logs
{
    /// <summary>
    /// Receives the entries written through <see cref="Log"/> once registered with Log.Settings.AddLogger.
    /// </summary>
    public interface ILogger
    {
        void EntryAdded(LogEntry entry);
    }
}
