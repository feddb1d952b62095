/*
 * Params for a switch operation change: the switch number, an enabled flag, and nullable locked
 * and held flags that stay null when absent.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsSwitchOperationChanged : IParams
    {
        public int Switch { get; set; }

        public bool Enabled { get; set; }

        public bool? Locked { get; set; }

        public bool? Held { get; set; }
    }
}
