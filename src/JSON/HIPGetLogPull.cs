/*
 * Log pull reply: HIPResult's success and error fields plus a Result holding the pulled events.
 */
using DORTEFEN.JSON.NHIPGetLogPull;

namespace DORTEFEN.JSON
{
    internal class HIPGetLogPull : HIPResult
    {
        public Result Result { get; set; }
    }
}
