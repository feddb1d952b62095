namespace DORTEFEN.JSON.NHIPGetLogPull
{
    /// <summary>
    /// Parameters of one intercom log event.
    /// </summary>
    internal interface IParams
    {
    }
}
