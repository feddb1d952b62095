/*
 * Door state kept as the event's raw string, not converted.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsDoorStateChanged : IParams
    {
        public string State { get; set; }
    }
}
