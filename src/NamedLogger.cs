/*
 * An ILogger that tags every message with the name it was built with and passes it to Logger.Log,
 * where the global level filter decides whether it is kept.
 */
namespace DORTEFEN
{
    class NamedLogger : ILogger
    {
        private readonly string _name;

        public NamedLogger(string name)
        {
            _name = name;
        }

        public void Trace(string message)
        {
            Logger.Log(LogLevel.Trace, _name, message);
        }

        public void TraceCall(string message = "", [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            // Tested before the string is built, so the interpolation is skipped when trace is
            // filtered out; CallerMemberName fills memberName, e.g. "Enter method 'Init' ".
            if (LogLevel.Trace <= Logger.Level)
                Logger.Log(LogLevel.Trace, _name, $"Enter method '{memberName}' {message}");
        }

        public void Debug(string message)
        {
            Logger.Log(LogLevel.Debug, _name, message);
        }

        public void Info(string message)
        {
            Logger.Log(LogLevel.Info, _name, message);
        }

        public void Error(string message, System.Exception exception = null)
        {
            Logger.Log(LogLevel.Error, _name, message, exception);
        }
    }
}
