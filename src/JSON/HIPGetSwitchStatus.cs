/*
 * Switch status reply: success, error, and a Result from NHIPGetSwitchStatus that lists switch
 * states.
 */
using DORTEFEN.JSON.NHIPGetSwitchStatus;

namespace DORTEFEN.JSON
{
    internal class HIPGetSwitchStatus
    {
        public bool Success { get; set; }

        public HIPErrorResult Error { get; set; }

        public Result Result { get; set; }
    }
}
