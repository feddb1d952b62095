// Stand-in for the host's access-control plug-in API: the host's built-in icon keys and type
// categories that src names.
namespace VideoOS.Platform.AccessControl
{
    public static class ACBuiltInIconKeys
    {
        public const string AccessPoint = "AccessPoint";
        public const string Command = "Command";
        public const string Door = "Door";
        public const string DoorClosed = "DoorClosed";
        public const string DoorClosedLocked = "DoorClosedLocked";
        public const string DoorClosedUnlocked = "DoorClosedUnlocked";
        public const string DoorError = "DoorError";
        public const string DoorOpen = "DoorOpen";
        public const string DoorOpenLocked = "DoorOpenLocked";
        public const string DoorOpenUnlocked = "DoorOpenUnlocked";
        public const string DoorUnknown = "DoorUnknown";
        public const string Server = "Server";
        public const string ServerConnected = "ServerConnected";
        public const string ServerDisconnected = "ServerDisconnected";
    }
}

namespace VideoOS.Platform.AccessControl.TypeCategories
{
    public static class ACBuiltInUnitTypeCategories
    {
        public const string AccessPoint = "AccessPoint";
        public const string Door = "Door";
    }

    public static class ACBuiltInStateTypeCategories
    {
        public const string DoorStateClosed = "DoorStateClosed";
        public const string DoorStateLocked = "DoorStateLocked";
        public const string DoorStateOpen = "DoorStateOpen";
        public const string DoorStateUnlocked = "DoorStateUnlocked";
        public const string ServerStatusConnectionConnected = "ServerStatusConnectionConnected";
        public const string ServerStatusConnectionNotConnected = "ServerStatusConnectionNotConnected";
    }

    public static class ACBuiltInEventTypeCategories
    {
        public const string CredentialHolderAccessDenied = "CredentialHolderAccessDenied";
        public const string CredentialHolderAccessGranted = "CredentialHolderAccessGranted";
    }

    public static class ACBuiltInCommandTypeCategories
    {
        public const string AccessRequest = "AccessRequest";
        public const string GrantAccess = "GrantAccess";
    }
}
