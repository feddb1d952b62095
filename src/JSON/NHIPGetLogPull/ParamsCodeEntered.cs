/*
 * Code event: adds the entered Code to EnteredEvent's fields.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsCodeEntered : EnteredEvent
    {
        public string Code { get; set; }
    }
}
