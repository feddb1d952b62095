/*
 * Same fields as an authentication, plus the Reason for rejection.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsUserRejected : ParamsUserAuthenticated
    {
        public string Reason { get; set; }
    }
}
