namespace DORTEFEN.JSON
{
    /// <summary>
    /// Error codes of the intercom HTTP API, numbered as the intercom sends them.
    /// </summary>
    internal enum HIPErrorCode
    {
        HTTP_API_ERROR_NOT_SUPPORTED = 1,
        HTTP_API_ERROR_INVALID_SID = 9,
        HTTP_API_ERROR_PROCESSING = 14
    }
}
