/*
 * One entry of a pulled log: an id, UTC and uptime counters, and the event type read from the JSON
 * key "Event" by its string name. Params is typed object, so Newtonsoft leaves it as a raw JSON
 * token.
 */
using DORTEFEN.Plugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class Event
    {
        public int Id { get; set; }

        public uint UtcTime { get; set; }

        public int UpTime { get; set; }

        [JsonProperty("Event")]
        [JsonConverter(typeof(StringEnumConverter))]
        public HIPLogEventType Type { get; set; }

        public object Params { get; set; }
    }
}
