/*
 * Logging to standard output filtered by level. Each public method tags its message with a fixed
 * level and hands it to Write, which prints only when that level is at or above the shared static
 * Level. Output goes through Console.WriteLine, so redirecting Console.Out captures every line, as
 * the tests do.
 */
using System;

namespace Shared.Debug {
    /// <summary>
    /// Log levels, most verbose first
    /// </summary>
    public enum LogLevel {
        /// <summary>
        /// Declaration order gives Dump the value 0 and Fatal the value 6, and Write compares these
        /// values.
        /// </summary>
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// Writes time-stamped, level-tagged lines to standard output
    /// </summary>
    public static class Log {
        /// <summary>
        /// Least level that is written
        /// </summary>
        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static void Dump(string message) {
            Write(LogLevel.Dump, message);
        }

        public static void Trace(string message) {
            Write(LogLevel.Trace, message);
        }

        public static void Debug(string message) {
            Write(LogLevel.Debug, message);
        }

        public static void Info(string message) {
            Write(LogLevel.Info, message);
        }

        public static void Warn(string message) {
            Write(LogLevel.Warn, message);
        }

        public static void Error(string message) {
            Write(LogLevel.Error, message);
        }

        public static void Fatal(string message) {
            Write(LogLevel.Fatal, message);
        }

        private static void Write(LogLevel level, string message) {
            // With Level = Warn, the levels Warn, Error and Fatal print, and Dump through Info are
            // dropped. Level is read on each call, so changing it takes effect at once.
            if(level >= Level) {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }
}
