/*
 * Log subscribe reply: a success flag and a Result carrying the numeric subscription id.
 */
using DORTEFEN.JSON.NHIPGetLogSubscribe;

namespace DORTEFEN.JSON
{
    internal class HIPGetLogSubscribe
    {
        public bool Success { get; set; }

        public Result Result { get; set; }
    }
}
