/*
 * Abstract parameter base for log events that carry a validity flag and an identifier string.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal abstract class EnteredEvent : IParams
    {
        public bool Valid { get; set; }

        public string Uuid { get; set; }
    }
}
