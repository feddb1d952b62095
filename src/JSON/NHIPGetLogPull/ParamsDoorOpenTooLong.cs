/*
 * State is bound through InOutJsonConverter, not as a plain JSON boolean.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsDoorOpenTooLong : IParams
    {
        [JsonConverter(typeof(InOutJsonConverter))]
        public bool State { get; set; }
    }
}
