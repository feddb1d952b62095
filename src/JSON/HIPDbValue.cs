/*
 * Result of a database read: IsError is true for any Status other than exactly "ok", null
 * included, and JsonIgnore keeps it out of output.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON
{
    internal class HIPDbValue
    {
        public bool IsDefault { get; set; }
        public string Status { get; set; }
        public string Value { get; set; }

        [JsonIgnore]
        public bool IsError { get { return Status != "ok"; } }
    }
}
