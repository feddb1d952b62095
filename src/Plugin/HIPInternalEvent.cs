namespace DORTEFEN.Plugin
{
    /// <summary>
    /// What an intercom event means for the access-control system; HIPClient raises these and
    /// DORTEFENEventManager turns them into access-control events.
    /// </summary>
    enum HIPInternalEvent
    {
        AccessGranted,
        AccessDenied,
        DoorForcedOpen,
        DoorOpenTooLong,
        DoorOpen,
        DoorClose,
        DoorNormal,
        TamperSwitchActivated
    }
}
