/*
 * Works out which switch features a device supports from its product name and version string.
 */
using DORTEFEN.Common;
using DORTEFEN.Plugin;
using System;
using System.Linq;

namespace DORTEFEN.Units
{
    internal class Features
    {
        public static readonly Version LegacySwitchVersion = new Version("2.31");

        public Version Version { get; private set; }

        public bool LegacySwitchApi { get; }
        public bool DoorLockdown { get; }
        public bool DoorHold { get; }

        public Features(string productName, string versionString)
        {
            HipVersion.TryParse(versionString, out var version);
            Version = version;
            // If parsing fails, Version stays null and the legacy API is assumed. Version 2.31
            // itself still counts as the legacy API.
            LegacySwitchApi = Version == null || Version <= LegacySwitchVersion;

            // Product names listed in VariantsWithoutAp get neither lockdown nor hold, whatever
            // their version.
            if (HIPProductName.VariantsWithoutAp.Contains(productName))
            {
                DoorLockdown = false;
                DoorHold = false;
            }
            else
            {
                DoorLockdown = true;
                // Hold also needs the newer API: version 2.31 gives false, while 2.32 gives true.
                DoorHold = !LegacySwitchApi;
            }
        }
    }
}
