/*
 * The user's Uuid, plus the Session number and LicensePlate of the event.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsUserAuthenticated : IParams
    {
        public string Uuid { get; set; }

        public int Session { get; set; }

        public string LicensePlate { get; set; }
    }
}
