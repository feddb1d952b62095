/*
 * Filters and dispatches log calls: Log drops any message whose level compares greater than the
 * global Level, and otherwise hands it to LoggerHandler.Handler, doing nothing when no handler is
 * set.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORTEFEN
{
    static class Logger
    {
        public static LogLevel Level;

        public static ILogger GetLogger(string name)
        {
            return new NamedLogger(name);
        }

        public static ILogger GetLogger<T>()
        {
            return GetLogger(typeof(T).FullName);
        }

        public static void Log(LogLevel level, string logger, string message, Exception exception = null)
        {
            if (level > Level)
                return;
            LoggerHandler.Handler?.Invoke(level, logger, message, exception);
        }
    }
}
