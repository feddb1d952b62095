/*
 * Exception carrying the minimal required version and the version found; its Message stays the
 * base default text, so callers need the two properties for details.
 */
using System;

namespace DORTEFEN
{
    class VersionMismatchException : Exception
    {
        public VersionMismatchException(Version minimalVersion, Version currentVersion)
        {
            MinimalVersion = minimalVersion;
            CurrentVersion = currentVersion;
        }

        public Version MinimalVersion { get; }
        public Version CurrentVersion { get; }
    }
}
