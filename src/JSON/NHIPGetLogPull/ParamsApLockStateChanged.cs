/*
 * Lock change of one access point: its number and new state.
 */
namespace DORTEFEN.JSON.NHIPGetLogPull
{
    internal class ParamsApLockStateChanged : IParams
    {
        public int Ap { get; set; }

        public bool State { get; set; }
    }
}
