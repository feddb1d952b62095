using System;

namespace DORTEFEN
{
    /// <summary>
    /// Where Logger.Log sends the entries it keeps; with no handler they are dropped.
    /// </summary>
    static class LoggerHandler
    {
        public static Action<LogLevel, string, string, Exception> Handler { get; set; }
    }
}
