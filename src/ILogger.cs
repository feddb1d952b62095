/*
 * Calls for four levels of detail; TraceCall's memberName defaults, via CallerMemberName, to the
 * calling member's name.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORTEFEN
{
    interface ILogger
    {
        void Trace(string message);
        void TraceCall(string message = "", [CallerMemberName] string memberName = "");
        void Debug(string message);
        void Info(string message);
        void Error(string message, Exception exception = null);
    }
}
