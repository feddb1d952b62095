/*
 * System info reply that, beyond HIPResult's fields, carries only the device's software version
 * string.
 */
namespace DORTEFEN.JSON
{
    internal class HIPSystemInfo : HIPResult
    {
        public ResultData Result { get; set; }

        internal class ResultData
        {
            public string SwVersion { get; set; }
        }
    }
}
