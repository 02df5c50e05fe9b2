using System;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Writes each entry to the console: time, level, category and message, then the exception.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void EntryAdded(LogEntry entry)
        {
            string category = string.IsNullOrEmpty(entry.Category) ? "" : "[" + entry.Category + "] ";
            Console.WriteLine("{0:HH:mm:ss.fff} {1}: {2}{3}", entry.Time, entry.Level, category, entry.Message);
            if (entry.Exception != null)
                Console.WriteLine(entry.Exception);
        }
    }
}
