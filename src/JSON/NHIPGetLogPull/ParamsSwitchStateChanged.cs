/*
 * Params for a switch state change: the switch number and its boolean state.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsSwitchStateChanged : IParams
    {
        public int Switch { get; set; }

        public bool State { get; set; }
    }
}
