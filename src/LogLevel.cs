namespace DORTEFEN
{
    /// <summary>
    /// Rising detail: Logger drops an entry whose level is above Logger.Level.
    /// </summary>
    enum LogLevel
    {
        Error = 0,
        Info,
        Debug,
        Trace
    }
}
