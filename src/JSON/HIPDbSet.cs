/*
 * Request body for db.set; with no JsonProperty attributes its keys follow the property names,
 * unlike HIPDbGet's lowercase keys.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON
{
    internal class HIPDbSet
    {
        public string Path { get; set; }

        public string Value { get; set; }

        public string Command { get; } = "db.set";
    }
}
