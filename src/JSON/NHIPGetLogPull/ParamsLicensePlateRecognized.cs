/*
 * Adds the LicensePlate and a Session number to EnteredEvent's fields.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsLicensePlateRecognized : EnteredEvent
    {
        public string LicensePlate { get; set; }

        public int Session { get; set; }
    }
}
