/*
 * State reaches this bool through InOutJsonConverter, not plain JSON.
 */
using Newtonsoft.Json;

namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsSwitchesBlocked : IParams
    {
        [JsonConverter(typeof(InOutJsonConverter))]
        public bool State { get; set; }
    }
}
