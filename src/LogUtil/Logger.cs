using System;

namespace VoipLiteUtilities.LogUtil
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    /// <summary>
    /// Writes one line per call (time, level, message) to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Write(LogLevel level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }

        /// <summary>
        /// The local-only variant; this library has no other sink, so it writes as Write does.
        /// </summary>
        public static void WriteLocal(LogLevel level, string message)
        {
            Write(level, message);
        }
    }
}
