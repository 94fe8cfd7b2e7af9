using System;

namespace IXVEVO.Omen.Core.Common.Extensions
{
    /// <summary>
    /// Writes each message as one line on standard output, with the time and the level.
    /// </summary>
    public static class LoggingExtensions
    {
        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public static void LogWarn(string message)
        {
            Write("WARN", message);
        }

        public static void LogError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
