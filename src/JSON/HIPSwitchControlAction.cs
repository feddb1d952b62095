namespace DORTEFEN.JSON
{
    /// <summary>
    /// Actions of /api/switch/ctrl, sent in lower case.
    /// </summary>
    internal enum HIPSwitchControlAction
    {
        Trigger,
        Hold,
        Release,
        Lock,
        Unlock
    }
}
