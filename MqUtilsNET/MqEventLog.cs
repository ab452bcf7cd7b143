using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// MqEventLog: the product's event log. Every entry goes to the console and to the plain text file
    /// MqEventLog.log in the folder of the running program (LogFile).
    /// </summary>
    public static class MqEventLog
    {
        // Every level spelled by the product's files (the levels differ only in the label written)
        public enum EventLogLevel
        {
            General, Info, Informational, Warning, ERROR, Critical, Acknowledge, STANDARD, normal,
            Verbose, verbose, maximum, Debug, DEBUG, DeveloperDebug, DispatchError, Forwarding,
            LowPriorityInfo, RawData, ApiTrace, elAuditOK, VNIntegration, SCCM
        }

        private static readonly object _lock = new object();

        /// <summary>
        /// A public field: a new path takes effect from the next entry on. The default is the
        /// program's base folder.
        /// </summary>
        public static string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqEventLog.log");

        public static void LogInformation(string message)
        {
            // The overloads without a level use General for information and Warning for warnings.
            Write("Information", EventLogLevel.General, message);
        }

        public static void LogInformation(string message, EventLogLevel level)
        {
            Write("Information", level, message);
        }

        public static void LogWarning(string message)
        {
            Write("Warning", EventLogLevel.Warning, message);
        }

        public static void LogWarning(string message, EventLogLevel level)
        {
            Write("Warning", level, message);
        }

        public static void LogWarning(Exception ex)
        {
            Write("Warning", EventLogLevel.Warning, ex.ToString());
        }

        /// <summary>Logs the exception and returns it, so that callers can write throw MqEventLog.LogError(ex)</summary>
        public static Exception LogError(Exception ex)
        {
            return LogError(ex, EventLogLevel.ERROR);
        }

        public static Exception LogError(Exception ex, EventLogLevel level)
        {
            // A null exception writes an entry with an empty message, and null is returned.
            Write("Error", level, ex == null ? "" : ex.ToString());
            return ex;
        }

        public static string LogError(string message)
        {
            return LogError(message, EventLogLevel.ERROR);
        }

        public static string LogError(string message, EventLogLevel level)
        {
            Write("Error", level, message);
            return message;
        }

        private static void Write(string type, EventLogLevel level, string message)
        {
            // Local time to the millisecond, then type and level, e.g. "[Error/ERROR] message".
            // The level is written as the member's name.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + type + "/" + level + "] " + message;
            // One lock for console and file, so entries from different threads neither interleave
            // nor open the file twice in this process.
            lock (_lock)
            {
                Console.WriteLine(line);
                try
                {
                    // Shared for reading and writing, so that a reader of the log in this process doesn't make the entry fail
                    using (StreamWriter writer = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                        writer.WriteLine(line);
                }
                catch (Exception)
                {
                    // The console keeps the entry when the file can't be written
                }
            }
        }
    }
}
