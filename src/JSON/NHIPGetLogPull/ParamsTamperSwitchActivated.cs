/*
 * State is converted by InOutJsonConverter rather than read as boolean.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsTamperSwitchActivated : IParams
    {
        [JsonConverter(typeof(InOutJsonConverter))]
        public bool State { get; set; }
    }
}
