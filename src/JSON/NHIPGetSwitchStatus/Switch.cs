/*
 * One switch's status; the JSON key "switch" maps to Id, and Locked and Held stay null when
 * absent.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON.NHIPGetSwitchStatus
{
    internal class Switch
    {
        [JsonProperty("switch")]
        public int Id { get; set; }

        public bool Active { get; set; }

        public bool? Locked { get; set; }

        public bool? Held { get; set; }
    }
}
