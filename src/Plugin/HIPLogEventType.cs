namespace DORTEFEN.Plugin
{
    /// <summary>
    /// Intercom log events, named as the intercom names them; all of them are subscribed where the
    /// intercom supports them.
    /// </summary>
    enum HIPLogEventType
    {
        CodeEntered,
        CardEntered,
        FingerEntered,
        MobKeyEntered,
        LicensePlateRecognized,
        UserAuthenticated,
        UserRejected,
        DoorOpenTooLong,
        UnauthorizedDoorOpen,
        TamperSwitchActivated,
        DoorStateChanged,
        ApLockStateChanged,
        SwitchStateChanged,
        SwitchOperationChanged,
        SwitchesBlocked
    }
}
