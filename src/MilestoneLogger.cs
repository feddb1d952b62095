/*
 * Thin wrappers over ACUtil.Log. Exceptions and errors pass true as its first argument and info
 * passes false; an exception is written as its full ToString text, stack trace included.
 */
using VideoOS.Platform.AccessControl.Plugin;

namespace DORTEFEN
{
    static class MilestoneLogger
    {
        public static void LogException(string logLocation, System.Exception ex)
        {
            ACUtil.Log(true, logLocation, ex.ToString());
        }

        public static void LogInfo(string logLocation, string message)
        {
            ACUtil.Log(false, logLocation, message);
        }

        public static void LogError(string logLocation, string message)
        {
            ACUtil.Log(true, logLocation, message);
        }
    }
}
