/*
 * Adds only AuthId to the fields EnteredEvent carries.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsMobKeyEntered : EnteredEvent
    {
        public string AuthId { get; set; }
    }
}
