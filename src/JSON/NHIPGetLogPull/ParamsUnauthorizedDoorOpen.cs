/*
 * State goes through InOutJsonConverter instead of a plain boolean read.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsUnauthorizedDoorOpen : IParams
    {
        [JsonConverter(typeof(InOutJsonConverter))]
        public bool State { get; set; }
    }
}
