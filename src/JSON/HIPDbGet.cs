/*
 * Request body for a db.get command; Newtonsoft serializes it as {"path":...,"command":"db.get"},
 * with Command fixed.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON
{
    internal class HIPDbGet
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("command")]
        public string Command { get; } = "db.get";
    }
}
