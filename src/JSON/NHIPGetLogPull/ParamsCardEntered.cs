/*
 * Card event: adds the card Uid to EnteredEvent's fields.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsCardEntered : EnteredEvent
    {
        public string Uid { get; set; }
    }
}
