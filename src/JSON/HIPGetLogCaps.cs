/*
 * Log capabilities reply: a success flag and a Result typed from the NHIPGetLogCaps namespace.
 */
using DORTEFEN.JSON.NHIPGetLogCaps;

namespace DORTEFEN.JSON
{
    internal class HIPGetLogCaps
    {
        public bool Success { get; set; }

        public Result Result { get; set; }
    }
}
