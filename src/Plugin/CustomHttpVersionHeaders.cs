/*
 * Holds two custom HTTP header names as writable static strings.
 */
namespace DORTEFEN.Plugin
{
    static class CustomHttpVersionHeaders
    {
        public static string MilestoneVersion = "X-BRILEVIO-Milestone";
        public static string PluginVersion = "X-BRILEVIO-Milestone-Plugin";
    }
}
