/*
 * A plain mutable record that Log.Write fills once per call. Data and Exception may be null, and
 * File, Member and Line locate the call that wrote it.
 */
using System;

namespace Ixtarex.Logs
{
    /// <summary>
    /// One message handed to every registered logger.
    /// </summary>
    public class LogEntry
    {
        public LogLevel Level { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        public object Data { get; set; }
        public Exception Exception { get; set; }
        public string File { get; set; }
        public string Member { get; set; }
        public int Line { get; set; }
    }
}
