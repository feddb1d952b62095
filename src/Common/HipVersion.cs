/*
 * Reads the first two dotted numbers into a Version; later parts are never read, so "2.31.x"
 * parses as 2.31.
 */
using System;

namespace DORTEFEN.Common
{
    /// <summary>
    /// Intercom firmware versions such as "2.31.0.40.5", of which major.minor counts.
    /// </summary>
    static class HipVersion
    {
        public static bool TryParse(string text, out Version version)
        {
            version = null;
            var parts = text?.Split('.');
            // Null, no dot, a non-number or a negative part fails and leaves version null.
            if (parts == null || parts.Length < 2 || !int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor)
                || major < 0 || minor < 0)
                return false;
            version = new Version(major, minor);
            return true;
        }
    }
}
